/*
 * Splits a model's existing spaces into core and perimeter thermal zones.
 * ComputeThermalZonesForModel finds the bounding voxels that face the environment horizontally. It
 * then floods inward from them one layer at a time, storing each voxel's layer number in
 * FFVoxelInfoDictionary. Spaces that no short horizontal walk from those voxels reaches are kept
 * whole as core zones. In the remaining spaces, unlabeled voxels are grouped into core zones and
 * labeled voxels into perimeter zones, and all of them are gathered into one new Spaces set and
 * linked by group id. The print, save and draw helpers only dump the same flood-fill state for
 * inspection.
 */
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace AnalyticalVolumes.Algorithms
{
    /// <summary>
    /// Holds per-run state in fields (environment id, voxel depths, flood labels) that the
    /// predicate delegates read when they are invoked, so ComputeThermalZonesForModel must set them
    /// before any predicate runs.
    /// </summary>
    public class FloodFillThermalZoningAlgorithm : IThermalZoningAlgorithm
    {
        /// <summary>
        /// Assigned only at the end of a fully successful run; every early return leaves it null.
        /// </summary>
        public Spaces TZSpaces { get; private set; }
        /// <summary>
        /// Ids, inside TZSpaces, of the untouched non-periphery spaces and the core zones cut from
        /// periphery spaces; perimeter zone ids are never added.
        /// </summary>
        public HashSet<int> CoreZoneIds { get; private set; }
        public string Name { get { return "FloodFillThermalZoningAlgorithm"; } }
        /// <summary>
        /// Number of voxels a horizontal walk may cross through bounding voxels before it gives up
        /// looking for a space behind a facade.
        /// </summary>
        private int SolarRadiationVoxelDepth { get; set; }
        /// <summary>
        /// Read by both voxel predicates and passed to ConvertFaceConnectedComponentsToSpaces, so
        /// it must hold the model's value before either is used.
        /// </summary>
        private int EnvironmentSpaceId = Spaces.InvalidSpaceId;
        // new variables for floodfill algorithm
        private FloodFillVoxelInfoDictionary FFVoxelInfoDictionary;
        /// <summary>
        /// Perimeter depth in voxels; the flood fill stops after this many layers, so labels run
        /// from 0 to this value.
        /// </summary>
        private int CoreOffsetInNumOfVoxels;
        public IStatistics Statistics { get; set; }

        /// <summary>
        /// The flood-fill dictionary is created only here, so a second ComputeThermalZonesForModel
        /// call on the same instance writes labels into the entries left by the first.
        /// </summary>
        public FloodFillThermalZoningAlgorithm()
        {
            Statistics = new MinStatistics();
            FFVoxelInfoDictionary = new FloodFillVoxelInfoDictionary();
        }

        /// <summary>
        /// Returns false on bad input or any internal failure, and true either on success or when
        /// voxel size or core offset is not positive, in which case no zones are built and TZSpaces
        /// stays null. newEnvironmentSpaceId first receives the model's environment id and is
        /// replaced by the id in the new zone set only when zones are constructed.
        /// </summary>
        public bool ComputeThermalZonesForModel(IModel iModel, Spaces originalSpaces, out int newEnvironmentSpaceId)
        {
            // Stays 0 when statistics are off; EndTimer is called only under the same debug flag.
            int timerHandle = 0;
            if (iModel != null && iModel.isDebugModeSet("AV_DumpVoxelModelStatistics"))
            {
                Statistics.Log(string.Format("{0}.Process called", Name));
                Statistics.StartMemoryAllocationTracking();
                timerHandle = Statistics.StartTimer();
            }

            newEnvironmentSpaceId = Spaces.InvalidSpaceId;
            if (iModel == null || originalSpaces == null)
            {
                DebugMessage.Warn("Invalid input(s).", "Lee Harper", "02/25/2015");
                return false;
            }
            if (this.TZSpaces != null)
            {
                DebugMessage.Warn("Something's fishy - ComputeThermalZonesForModel was called after TZSpaces had already been computed. Please file a bug report.", "Lee Harper", "02/25/2015");
            }

            this.TZSpaces = null;
            // Must be set before the exterior-voxel filter, the flood fill and the predicates,
            // which all compare against it.
            EnvironmentSpaceId = iModel.GetEnvironmentSpaceId();
            newEnvironmentSpaceId = EnvironmentSpaceId;
            if (EnvironmentSpaceId == Spaces.InvalidSpaceId)
            {
                DebugMessage.Warn("The EnvironmentSpaceId is invalid.", "Lee Harper", "02/26/2015");
                return false;
            }

            double voxelSize = iModel.VoxelSize;
            if (voxelSize <= 0)
            {
                DebugMessage.Info("voxelSize is less than or equal to 0.0.", "Morgan Blake", "03/13/2015");
                return true;
            }

            double coreOffset = iModel.CoreOffset;
            if (coreOffset <= 0)
            {
                DebugMessage.Info("coreOffset is less than or equal to 0.0.", "Lee Harper", "03/13/2015");
                return true;
            }

            // Floor plus one makes any positive offset yield at least one layer; for example an
            // offset of 4.5 with voxel size 1.0 gives floor(4.5) + 1 = 5 layers.
            CoreOffsetInNumOfVoxels = (int)Math.Floor(coreOffset / voxelSize) + 1;
            if (CoreOffsetInNumOfVoxels < 1)
            {
                DebugMessage.Info("CoreOffsetInNumOfVoxels is less than 1, so there would be no zone being generated.", "Lee Harper", "02/25/2015");
                return true;
            }


            // Rounded to whole voxels but never below 2; for example a limit of 3.0 with voxel
            // size 0.5 gives 6, while a limit of 0.5 with voxel size 1.0 rounds to 0 and is raised
            // to 2.
            this.SolarRadiationVoxelDepth = Math.Max(2, (int)Math.Round(iModel.SolarRadiationDepthLimit / voxelSize));
            VoxelizedBoundingSpace vbs = iModel.VoxelizedBoundingSpace as VoxelizedBoundingSpace;

            // Seeds for both the flood fill and the periphery search: bounding voxels that
            // IsHorizontallyExteriorFacingVoxel reports as facing the environment space.
            HashSet<int> exteriorBoundingVoxels = new HashSet<int>(vbs.BoundingVoxelIds.Where(voxelId =>
                {
                    return vbs.IsHorizontallyExteriorFacingVoxel(voxelId, this.EnvironmentSpaceId);
                }));
                

            // Fills FFVoxelInfoDictionary, which the predicates below depend on, so this must
            // precede both GetSpacesByVoxelPredicate calls.
            if (!FFVoxelInfoDictionary.LabelFloodFillVoxelDictionary(vbs, EnvironmentSpaceId, exteriorBoundingVoxels, CoreOffsetInNumOfVoxels))
            {
                return false;
            }

            // Null only when the direction cache is found in an inconsistent state; an empty set
            // is a normal result.
            HashSet<int> nonperipherySpaceIdSet = FindNonPeripherySpaces(vbs, originalSpaces, exteriorBoundingVoxels);
            if(nonperipherySpaceIdSet == null)
            {
                return false;
            }

            Spaces coreSpacesFromPeriphery;
            // Core candidates are the unlabeled, non-environment voxels of periphery spaces,
            // grouped into connected spaces.
            if (!GetSpacesByVoxelPredicate(vbs, GetUnlabeledZoneVoxelPredicateExcluding(nonperipherySpaceIdSet), out coreSpacesFromPeriphery))
            {
                DebugMessage.Warn("Failed to find core zones.", "Lee Harper", "02/26/2015");
                return false;
            }

            // Having neither a generated core nor any whole non-periphery space is treated as
            // failure, so no zones are published.
            if (coreSpacesFromPeriphery.NumSpaces < 1 && nonperipherySpaceIdSet.Count < 1)
            {
                DebugMessage.Info("There is No core zone found without any error. Exit thermal zoning.", "Lee Harper", "02/26/2015");
                return false;
            }

            Spaces perimeterSpaces;
            // Perimeter zones are the labeled voxels of periphery spaces, excluding those in whole
            // non-periphery spaces.
            if (!GetSpacesByVoxelPredicate(vbs, GetLabeledZoneVoxelPredicateExcluding(nonperipherySpaceIdSet), out perimeterSpaces))
            {
                DebugMessage.Warn("Failed to find perimeter zones.", "Lee Harper", "02/26/2015");
                return false;
            }
   
            // first count all core zones, including one from periphery and those 
            // adjacent to only bounding voxels
            HashSet<int> coreZoneIdSet;
            Spaces thermalZones = ConstructThermalZones(originalSpaces, nonperipherySpaceIdSet, coreSpacesFromPeriphery, perimeterSpaces, out coreZoneIdSet, out newEnvironmentSpaceId);
            if (thermalZones == null)
            {
                return false;
            }

            this.CoreZoneIds = coreZoneIdSet;
            // Runs before TZSpaces is published, so callers never see zones without their shared
            // group lists.
            GroupThermalZones(thermalZones);
            this.TZSpaces = thermalZones;
            if (iModel.isDebugModeSet("AV_DumpVoxelModelStatistics"))
            {
                TimeSpan timerElapsed = Statistics.EndTimer(timerHandle);
                Statistics.LogAccumulators();
                Statistics.Log(string.Format("Time For FloodFillThermalZoning: {0}", timerElapsed));
            }

            return true;
        }

        /// <summary>
        /// Builds the final zone set in a fixed order: the environment space first, then whole
        /// non-periphery spaces, then core zones from periphery spaces, then perimeter zones. Ids
        /// come from thermalZones.Add, and only the ids of the two core kinds go into
        /// coreZoneIdSet. Returns null if any generated zone has no voxel ids.
        /// </summary>
        private Spaces ConstructThermalZones(Spaces originalSpaces, HashSet<int> nonperipherySpaceIdSet, Spaces coreSpacesFromPeriphery, Spaces perimeterSpaces, out HashSet<int> coreZoneIdSet, out int newEnvironmentSpaceId)
        {
            coreZoneIdSet = new HashSet<int>();

            // The extra slot holds the environment space copied from originalSpaces.
            var thermalZones = new Spaces(perimeterSpaces.NumSpaces + coreSpacesFromPeriphery.NumSpaces + nonperipherySpaceIdSet.Count + 1);
            newEnvironmentSpaceId = thermalZones.Add(originalSpaces[EnvironmentSpaceId]);

            //add back those space that are not overlapping at all, no need to do thermal zoning
            int newZoneId;
            foreach (int spaceId in nonperipherySpaceIdSet)
            {
                newZoneId = thermalZones.Add(originalSpaces[spaceId]);
                coreZoneIdSet.Add(newZoneId);
            }

            //add back those space that are overlapping with either env space or preiphery zones, do thermal zoning
            int newCoreZoneId;
            foreach (Space coreSpace in coreSpacesFromPeriphery)
            {
                // Generated zones must carry voxel ids; whole original spaces are not checked this
                // way.
                if (coreSpace.VoxelIds == null || coreSpace.VoxelIds.Count < 1)
                {
                    DebugMessage.Warn("The zone is invalid.", "Lee Harper", "02/26/2015");
                    return null;
                }
                newCoreZoneId = thermalZones.Add(coreSpace);
                coreZoneIdSet.Add(newCoreZoneId);
            }
            foreach (Space perimeterSpace in perimeterSpaces)
            {
                if (perimeterSpace.VoxelIds == null || perimeterSpace.VoxelIds.Count < 1)
                {
                    DebugMessage.Warn("The zone is invalid.", "Lee Harper", "02/26/2015");
                    return null;
                }
                thermalZones.Add(perimeterSpace);
            }

            return thermalZones;
        }

        /// <summary>
        /// Walks from each exterior bounding voxel in each horizontal direction through at most
        /// SolarRadiationVoxelDepth bounding voxels. A walk that ends on a non-bounding voxel marks
        /// that voxel's space, unless it is the environment, as a periphery space. Returns every
        /// other non-environment space, or null when the cache is inconsistent.
        /// </summary>
        private HashSet<int> FindNonPeripherySpaces(VoxelizedBoundingSpace vbs, Spaces originalSpaces, HashSet<int> exteriorBoundingVoxels)
        {
            //a hashtable of voxelid -> directions
            //a hashet of direction are created to store all horizontal directions that 
            //voxel can go along without hitting a solar space, index by sibling bounding voxels
            Dictionary<int, List<Direction>> horzDirectionCache = new Dictionary<int, List<Direction>>();

            //haslet of spaceids
            //a hashset of space ids are created to store the unique spaceIds of the voxel that 
            //a ray hits that is not outside the bounding space
            //in other words, 
            //this is the set of solar spaces whose distance to window is smaller or equal to solarRadiationDepthLimit,
            HashSet<int> peripherySpaceIdSet = new HashSet<int>();

            foreach (int exteriorBoundingVoxelId in exteriorBoundingVoxels)
            {
                foreach (Direction horzDirection in Directions.HorizontalFaces)
                {
                    int siblingVoxelId = vbs.NextInDirection(exteriorBoundingVoxelId, horzDirection);
                    int nextCount = 0;
                    // Post-increment makes the body run at most SolarRadiationVoxelDepth times;
                    // with depth 2, a run of two bounding voxels is crossed and the third voxel is
                    // the one tested after the loop.
                    while (nextCount++ < this.SolarRadiationVoxelDepth && vbs.VoxelIsBounding(siblingVoxelId))
                    {
                        List<Direction> knownDirections;
                        // The cache maps a bounding voxel to the directions already walked through
                        // it, so overlapping walks from neighboring exterior voxels stop early.
                        bool alreadyCheckedBefore = horzDirectionCache.TryGetValue(siblingVoxelId, out knownDirections);
                        bool repeatedWork = false;
                        if (alreadyCheckedBefore)
                        {
                            if (knownDirections == null)
                            {
                                DebugMessage.Warn("Direction cache list should NOT be null.", "Lee Harper", "02/26/2015");
                                return null;
                            }
                            foreach (Direction knownDir in knownDirections)
                            {
                                if (horzDirection.Equals(knownDir))
                                {
                                    repeatedWork = true;
                                    break;
                                }
                            }
                            // The first walk through a voxel in a given direction records it; a
                            // later walk in the same direction is repeated work.
                            if (!repeatedWork)
                            {
                                knownDirections.Add(horzDirection);
                            }
                        }
                        else
                        {
                            // if this node in cache is newly created, it should be initialized with this direction
                            knownDirections = new List<Direction>(4);
                            knownDirections.Add(horzDirection);
                            horzDirectionCache.Add(siblingVoxelId, knownDirections);
                        }

                        // if this direction went through this voxel before, then there is no point to go through the same thing
                        // all of the rest of the voxels, since they are also gone though this direction
                        if ((false == alreadyCheckedBefore)
                            ||
                            (false == repeatedWork))
                        {
                            // otherwise keep walking along this direction
                            siblingVoxelId = vbs.NextInDirection(siblingVoxelId, horzDirection);
                        }
                        else
                        {
                            // Leaving here keeps siblingVoxelId on a bounding voxel, so the check
                            // below adds nothing; the earlier walk along this line already reached
                            // the same space.
                            break;
                        }
                    }

                    // if we went through all voxels that are bounding within valid nexts, 
                    // this voxel is sure to be some thin windows that are oriented horizontally 
                    // that are too thin to perform core/perim zone division
                    if (!vbs.VoxelIsBounding(siblingVoxelId))
                    {
                        //we found a ray that hits remote area, using such ray we shouldn't run any further
                        var peripherySpaceId = vbs.GetSpaceId(siblingVoxelId);
                        // Walks that come out into the environment again, such as through a thin
                        // freestanding wall, do not mark any space.
                        if (peripherySpaceId != EnvironmentSpaceId)
                        {
                            if(Spaces.InvalidSpaceId == peripherySpaceId)
                            {
                                DebugMessage.Warn("The peripherySpaceId is invalid.", "Lee Harper", "02/26/2015");
                            }
                            else
                            {
                                peripherySpaceIdSet.Add(peripherySpaceId);
                            }
                        }
                    }
                }
            }

            HashSet<int> nonperipherySpaceId = new HashSet<int>();
            // If every non-environment space was reached, the set stays empty; for example with 5
            // spaces including the environment and 4 reached, 4 < 4 is false.
            if (peripherySpaceIdSet.Count < originalSpaces.NumSpaces - 1)
            {
                foreach (Space space in originalSpaces)
                {
                    if (!peripherySpaceIdSet.Contains(space.Id) && space.Id != EnvironmentSpaceId)
                    {
                        nonperipherySpaceId.Add(space.Id);
                    }
                }
            }
            return nonperipherySpaceId;
        }

        /// <summary>
        /// Groups voxels passing voxelPred with DetermineFaceConnectedComponents and converts the
        /// groups into Spaces. On an exception or a null conversion it returns false with an empty
        /// Spaces(0), so the out value is never null.
        /// </summary>
        private bool GetSpacesByVoxelPredicate(VoxelizedBoundingSpace vbs, VoxelPredicate voxelPred, out Spaces spaces, VoxelBoundingBox voxelBBox = null)
        {
            VoxelizedBoundingSpace.FaceConnectedComponents spaceFCC = null;
            try
            {
                spaceFCC = vbs.DetermineFaceConnectedComponents(voxelPred, voxelBBox);
            }
            catch
            {
                spaces = new Spaces(0);
                return false;
            }
            spaces = vbs.ConvertFaceConnectedComponentsToSpaces(spaceFCC, this.EnvironmentSpaceId);
            if (spaces == null)
            {
                spaces = new Spaces(0);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the perimeter predicate: a voxel qualifies if it is not bounding, its space is
        /// not excluded, and the flood fill gave it a label above 0. Environment voxels fail
        /// because the flood never labels them.
        /// </summary>
        private VoxelPredicate GetLabeledZoneVoxelPredicateExcluding(ISet<int> spaceExclusionSet)
        {
            return delegate(VoxelizedBoundingSpace vbs, int voxelId)
            {
                //when voxel is a bounding voxel, it's not in a space
                if (vbs.VoxelIsBounding(voxelId))
                {
                    return false;
                }
                int voxelSpaceId = vbs.GetSpaceId(voxelId);
                if (spaceExclusionSet.Contains(voxelSpaceId))
                {
                    return false;
                }

                FloodFillVoxelInfo ffVoxelInfo;
                bool ffVoxelInfoExists = FFVoxelInfoDictionary.TryGetValue(voxelId, out ffVoxelInfo);
                // Only logs; the result below still accepts such a voxel.
                if (ffVoxelInfo != null && ffVoxelInfo.LabelNum > CoreOffsetInNumOfVoxels)
                {
                    DebugMessage.Info("ffVoxelInfo.LabelNum should NOT be bigger than CoreOffsetInNumOfVoxels.", "Lee Harper", "05/11/2015");
                }
                return ffVoxelInfoExists && ffVoxelInfo != null && ffVoxelInfo.LabelNum > 0;
            };
        }

        /// <summary>
        /// Builds the core predicate: a non-bounding voxel outside the environment and the excluded
        /// spaces qualifies when the flood fill has no entry for it or left its label at 0.
        /// </summary>
        private VoxelPredicate GetUnlabeledZoneVoxelPredicateExcluding(ISet<int> spaceExclusionSet)
        {
            return delegate(VoxelizedBoundingSpace vbs, int voxelId)
            {
                //when voxel is a bounding voxel or in the exlusion set or in the environment space, it's not in a space
                if (vbs.VoxelIsBounding(voxelId))
                {
                    return false;
                }
                int voxelSpaceId = vbs.GetSpaceId(voxelId);
                if (voxelSpaceId == EnvironmentSpaceId || spaceExclusionSet.Contains(voxelSpaceId))
                {
                    return false;
                }

                FloodFillVoxelInfo ffVoxelInfo;
                bool ffVoxelInfoExists = FFVoxelInfoDictionary.TryGetValue(voxelId, out ffVoxelInfo);
                return !ffVoxelInfoExists || ffVoxelInfo.LabelNum == 0;
            };
        }

        /// <summary>
        /// group the thermal zones that have the same group id
        /// using the group id as the key to store zone ids in a list
        /// </summary>
        private void GroupThermalZones(Spaces thermalZones)
        {
            var allGroups = new Dictionary<int, List<int>>();
            var allThermalZones = from space in thermalZones
                                  where space is ThermalZone
                                  let curThermalZone = space as ThermalZone
                                  select curThermalZone;
            foreach (var thermalZone in allThermalZones)
            {
                if (!allGroups.ContainsKey(thermalZone.GroupId))
                {
                    allGroups.Add(thermalZone.GroupId, thermalZone.Group = new List<int>());
                }
                else
                {
                    thermalZone.Group = allGroups[thermalZone.GroupId];
                }
                thermalZone.Group.Add(thermalZone.Id);
            }
        }

        /// <summary>
        /// Dumps the middle z slice (VoxelCountZ / 2), one text row per x and one comma-ended cell
        /// per y; a cell is "B" for bounding plus the flood info string if any, for example "BE0"
        /// for a seed voxel.
        /// </summary>
        private string printMiddleSliceVoxelInfos(VoxelizedBoundingSpace vbs)
        {
            StringBuilder retStrBuilder = new StringBuilder();
            int voxelCountX = vbs.VoxelCountX;
            int voxelCountY = vbs.VoxelCountY;
            int voxelCountZ = vbs.VoxelCountZ;

            int middleZ = voxelCountZ / 2;
            for (int x = 0; x < voxelCountX; x++)
            {
                for (int y = 0; y < voxelCountY; y++)
                {
                    int voxelId = vbs.VoxelCoordinatesToId(x, y, middleZ);
                    if (vbs.VoxelIsBounding(voxelId))
                    {
                        retStrBuilder.Append("B");
                    }
                    FloodFillVoxelInfo ffVoxelInfo;
                    if (FFVoxelInfoDictionary.TryGetValue(voxelId, out ffVoxelInfo))
                    {
                        retStrBuilder.Append(ffVoxelInfo.AsString());
                    }
                    retStrBuilder.Append(",");
                }
                retStrBuilder.AppendLine();
            }

            return retStrBuilder.ToString();
        }

        /// <summary>
        /// Deletes every file in the target directory with the same extension, ignoring failures,
        /// then writes one dump per z level; for example "dumps/info.csv" produces
        /// "dumps/info-0.csv", "dumps/info-1.csv" and so on.
        /// </summary>
        private void SaveVoxelInfos(VoxelizedBoundingSpace vbs, string fpath)
        {
            string fileExtenion = fpath.Split('.').Last();
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fpath);
            string fileDirectory = Path.GetDirectoryName(fpath);
            foreach (string oldFilePath in Directory.EnumerateFiles(fileDirectory, string.Format("*.{0}", fileExtenion)))
            {
                try
                {
                    File.Delete(oldFilePath);
                }
                catch
                { 
                    //do nothing
                }
            }

            int voxelCountZ = vbs.VoxelCountZ;
            for(int z = 0; z < voxelCountZ; z++)
            {
                string newFPath = Path.Combine(fileDirectory, string.Format("{0}-{1}.{2}", fileNameWithoutExtension, z, fileExtenion));
                string hsInfo = printHorizontalSliceVoxelInfos(vbs, z);
                SaveDebugInfoToCSV(newFPath, hsInfo);
            }
        }

        /// <summary>
        /// Same cell format as the middle-slice dump, but for the given z level.
        /// </summary>
        private string printHorizontalSliceVoxelInfos(VoxelizedBoundingSpace vbs, int z)
        {
            StringBuilder retStrBuilder = new StringBuilder();
            int voxelCountX = vbs.VoxelCountX;
            int voxelCountY = vbs.VoxelCountY;

            for (int x = 0; x < voxelCountX; x++)
            {
                for (int y = 0; y < voxelCountY; y++)
                {
                    int voxelId = vbs.VoxelCoordinatesToId(x, y, z);
                    if (vbs.VoxelIsBounding(voxelId))
                    {
                        retStrBuilder.Append("B");
                    }
                    FloodFillVoxelInfo ffVoxelInfo;
                    if (FFVoxelInfoDictionary.TryGetValue(voxelId, out ffVoxelInfo))
                    {
                        retStrBuilder.Append(ffVoxelInfo.AsString());
                    }
                    retStrBuilder.Append(",");
                }
                retStrBuilder.AppendLine();
            }

            return retStrBuilder.ToString();
        }

        /// <summary>
        /// Writes space ids of non-bounding voxels in the middle slice; bounding voxels leave an
        /// empty cell.
        /// </summary>
        private string printMiddleSliceVoxelSpaceIds(VoxelizedBoundingSpace vbs)
        {
            StringBuilder retStrBuilder = new StringBuilder();
            int voxelCountX = vbs.VoxelCountX;
            int voxelCountY = vbs.VoxelCountY;
            int voxelCountZ = vbs.VoxelCountZ;

            int middleZ = voxelCountZ / 2;
            for (int x = 0; x < voxelCountX; x++)
            {
                for (int y = 0; y < voxelCountY; y++)
                {
                    int voxelId = vbs.VoxelCoordinatesToId(x, y, middleZ);
                    if (!vbs.VoxelIsBounding(voxelId))
                    {
                        retStrBuilder.Append(vbs.GetSpaceId(voxelId));
                    }
                    retStrBuilder.Append(",");
                }
                retStrBuilder.AppendLine();
            }

            return retStrBuilder.ToString();
        }

        /// <summary>
        /// Through VoxelDB, marks every bounding voxel and every voxel on the innermost flood layer
        /// (label equal to CoreOffsetInNumOfVoxels) outside non-periphery spaces, which outlines
        /// the core/perimeter split, and places a marker after each z level.
        /// </summary>
        private void DrawZoneBoundingVoxels(VoxelizedBoundingSpace vbs, HashSet<int> nonperipherySpaceIdSet)
        {
            int xCount = vbs.VoxelCountX;
            int yCount = vbs.VoxelCountY;
            int zCount = vbs.VoxelCountZ;
            for (int iz = 0; iz < zCount; iz++)
            {
                for (int ix = 0; ix < xCount; ix++)
                {
                    for (int iy = 0; iy < yCount; iy++)
                    {
                        int voxelId = vbs.VoxelCoordinatesToId(ix, iy, iz);
                        if (vbs.VoxelIsBounding(voxelId))
                        {
                            VoxelDB.Instance.Connection.SetExteriorBoundingVoxel(voxelId);
                        }
                        else
                        {
                            FloodFillVoxelInfo ffVoxelInfo;
                            if (FFVoxelInfoDictionary.TryGetValue(voxelId, out ffVoxelInfo) 
                                && ffVoxelInfo != null
                                && ffVoxelInfo.LabelNum == CoreOffsetInNumOfVoxels)
                            {
                                int voxelSpaceId = vbs.GetSpaceId(voxelId);
                                if (!nonperipherySpaceIdSet.Contains(voxelSpaceId))
                                {
                                    VoxelDB.Instance.Connection.SetExteriorBoundingVoxel(voxelId);
                                }
                            }
                        }
                    }
                }
                VoxelDB.Instance.Connection.PlaceMarker(string.Format("zLevel{0}", iz));
            }
        }

        /// <summary>
        /// Same marking as DrawZoneBoundingVoxels, restricted to the middle z slice and without
        /// markers.
        /// </summary>
        private void drawMiddleSliceBoundingVoxelInfosInRevit(VoxelizedBoundingSpace vbs, HashSet<int> nonperipherySpaceIdSet)
        {
            int xCount = vbs.VoxelCountX;
            int yCount = vbs.VoxelCountY;
            int zCount = vbs.VoxelCountZ;

            int middleZ = zCount / 2;
            for (int ix = 0; ix < xCount; ix++)
            {
                for (int iy = 0; iy < yCount; iy++)
                {
                    int voxelId = vbs.VoxelCoordinatesToId(ix, iy, middleZ);
                    if (vbs.VoxelIsBounding(voxelId))
                    {
                        VoxelDB.Instance.Connection.SetExteriorBoundingVoxel(voxelId);
                    }
                    else
                    {
                        FloodFillVoxelInfo ffVoxelInfo;
                        if (FFVoxelInfoDictionary.TryGetValue(voxelId, out ffVoxelInfo) 
                            && ffVoxelInfo != null 
                            && ffVoxelInfo.LabelNum == CoreOffsetInNumOfVoxels)
                        {
                            int voxelSpaceId = vbs.GetSpaceId(voxelId);
                            if (!nonperipherySpaceIdSet.Contains(voxelSpaceId))
                            {
                                VoxelDB.Instance.Connection.SetExteriorBoundingVoxel(voxelId);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each middle-slice voxel, scans every zone's VoxelIds and appends the id of each zone
        /// that contains it, so cost grows with zone count times slice size.
        /// </summary>
        private string printMiddleSliceZoneInfos(VoxelizedBoundingSpace vbs, Spaces zones)
        {
            StringBuilder retStrBuilder = new StringBuilder();
            int voxelCountX = vbs.VoxelCountX;
            int voxelCountY = vbs.VoxelCountY;
            int voxelCountZ = vbs.VoxelCountZ;

            int middleZ = voxelCountZ / 2;
            for (int x = 0; x < voxelCountX; x++)
            {
                for (int y = 0; y < voxelCountY; y++)
                {
                    int voxelId = vbs.VoxelCoordinatesToId(x, y, middleZ);

                    foreach (Space space in zones)
                    {
                        
                        if (space.VoxelIds.Contains(voxelId))
                        {
                            retStrBuilder.Append(space.Id);
                        }
                    }
                    retStrBuilder.Append(",");
                }
                retStrBuilder.AppendLine();
            }

            return retStrBuilder.ToString();
        }

        private void SaveDebugInfoToCSV(string filePath, string content)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            File.WriteAllText(filePath, content);
        }

        /// <summary>
        /// Per-voxel flood state: seed voxels are Exterior with label 0, flood-reached voxels are
        /// Interior with their layer number, and Unknown is only the default of a freshly created
        /// entry.
        /// </summary>
        private class FloodFillVoxelInfo
        {
            public enum PositionCategory : int
            {
                Unknown = 0,
                Exterior = 1,
                Interior = 2
            }

            public PositionCategory PosCategory { get; set; }
            public int LabelNum { get; set; }

            public FloodFillVoxelInfo()
            {
                PosCategory = PositionCategory.Unknown;
                LabelNum = 0;
            }

            /// <summary>
            /// Category letter followed by the label, for example "I3" for an interior voxel on the
            /// third layer.
            /// </summary>
            public string AsString()
            {
                string positionCategoryString = "U";
                if (PosCategory != PositionCategory.Unknown)
                {
                    positionCategoryString = PosCategory == PositionCategory.Exterior ? "E" : "I";
                }

                return positionCategoryString + LabelNum;
            }
        }

        /// <summary>
        /// Stores flood info in the two-level block and index layout of BigIntDictionary.
        /// </summary>
        private class FloodFillVoxelInfoDictionary : BigIntDictionary<FloodFillVoxelInfo>
        {
            /// <summary>
            /// Creating an entry also counts as having info for later TryGetValue checks, so any
            /// voxel passed here is no longer treated as absent by the core predicate.
            /// </summary>
            public FloodFillVoxelInfo GetOrCreate(int key)
            {
                FloodFillVoxelInfo tmpData;
                int block, index;
                IntKeySplitter.SplitKey(key, out block, out index);
                IDictionary<int, FloodFillVoxelInfo> dict;
                if (!m_BigIntDictionary.TryGetValue(block, out dict))
                {
                    dict = new Dictionary<int, FloodFillVoxelInfo>();
                    m_BigIntDictionary[block] = dict;
                }
                if (!dict.TryGetValue(index, out tmpData))
                {

                    tmpData = new FloodFillVoxelInfo();
                    dict[index] = tmpData;
                }
                return tmpData;
            }

            /// <summary>
            /// Layered breadth-first flood over horizontal face neighbors starting from the
            /// exterior bounding voxels. Pass k labels each not-yet-seen, non-environment neighbor
            /// of layer k as k + 1, so with coreOffsetInNumOfVoxels 2, seeds are 0, their neighbors
            /// 1 and the next ring 2. Bounding voxels are not excluded from the flood. Returns
            /// false when a previous-layer voxel lies in the environment, has an Unknown category,
            /// or a neighbor already carries a higher label.
            /// </summary>
            public bool LabelFloodFillVoxelDictionary(VoxelizedBoundingSpace vbs, int environmentSpaceId, HashSet<int> exteriorBoundingVoxels, int coreOffsetInNumOfVoxels)
            {
                foreach (int extBVId in exteriorBoundingVoxels)
                {
                    FloodFillVoxelInfo ffVoxelInfo = GetOrCreate(extBVId);
                    ffVoxelInfo.PosCategory = FloodFillVoxelInfo.PositionCategory.Exterior;
                }

                var noVisitZoneVoxels = new HashSet<int>();
                var prevVoxelLayer = new HashSet<int>(exteriorBoundingVoxels);
                var curVoxelLayer = new HashSet<int>();
                for (int prevLayerLabelNum = 0; prevLayerLabelNum < coreOffsetInNumOfVoxels; prevLayerLabelNum++)
                {
                    foreach (int prevVoxelId in prevVoxelLayer)
                    {
                        if(vbs.GetSpaceId(prevVoxelId) == environmentSpaceId)
                        {
                            DebugMessage.Warn("There shouldn't be any environment space voxel reachable here.", "Lee Harper", "02/26/2015");
                            return false;
                        }

                        // 4-flood neighbors
                        List<int> neighbors = vbs.Neighbors(prevVoxelId, Directions.HorizontalFaces);

                        FloodFillVoxelInfo prevVoxelInfo = GetOrCreate(prevVoxelId);
                        if (prevVoxelInfo.PosCategory == FloodFillVoxelInfo.PositionCategory.Unknown)
                        {
                            DebugMessage.Warn("There shouldn't be any voxel in previous layer with unknown position category.", "Lee Harper", "02/26/2015");
                            return false;
                        }

                        foreach (int neighbor in neighbors)
                        {
                            // Breadth-first neighbors differ by at most one layer, so checking the
                            // layer before the previous one, the previous one and the current one
                            // is enough to skip every voxel already labeled.
                            if (!noVisitZoneVoxels.Contains(neighbor)
                                && !prevVoxelLayer.Contains(neighbor)
                                && !curVoxelLayer.Contains(neighbor)
                                && vbs.GetSpaceId(neighbor) != environmentSpaceId)
                            {
                                FloodFillVoxelInfo curVoxelInfo = GetOrCreate(neighbor);
                                if(curVoxelInfo.LabelNum > prevLayerLabelNum)
                                {
                                    DebugMessage.Warn("There shouldn't be any voxel already labeled.", "Lee Harper", "02/26/2015");
                                    return false;
                                }
                                curVoxelInfo.LabelNum = prevLayerLabelNum + 1;
                                curVoxelInfo.PosCategory = FloodFillVoxelInfo.PositionCategory.Interior;
                                curVoxelLayer.Add(neighbor);
                            }
                        }
                    }
                    // Shifts the window: the previous layer becomes the no-visit layer, and the
                    // current layer becomes the source for the next pass.
                    noVisitZoneVoxels = prevVoxelLayer;
                    prevVoxelLayer = curVoxelLayer;
                    curVoxelLayer = new HashSet<int>();
                }
                return true;
            }
        }
    }
}
