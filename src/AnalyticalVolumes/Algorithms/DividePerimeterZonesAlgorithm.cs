using AnalyticalVolumes.Interfaces;
using AnalyticalVolumes.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.IO;


namespace AnalyticalVolumes.Algorithms
{
    /// <summary>
    /// Splits each perimeter zone into smaller zones. Division lines are cast inward from turning
    /// points where a wall's direction changes, and from evenly spaced points along long walls. The
    /// split is done one horizontal voxel layer at a time, and the pieces are then stacked back
    /// into whole zones.
    /// </summary>
    public class DividePerimeterZonesAlgorithm : IAlgorithm
    {
        /// <summary>
        /// This stays invalid until the constructor reads it from the model.
        /// </summary>
        private int EnvironmentSpaceId = Spaces.InvalidSpaceId;

        /// <summary>
        /// This is a 45-degree change in wall orientation.
        /// </summary>
        private static readonly double ORIENTATION_CHANGE_FOR_TURNING_POINT = Math.PI / 4;

        private int MinimumZoneLength;

        private VoxelizedBoundingSpace ZonedVbs;

        private bool DumpStatistics;

        public string Name
        {
            get { return "DividePerimeterZonesAlgorithm"; }
        }

        public IStatistics Statistics
        {
            get;
            set;
        }

        /// <summary>
        /// Solar radiation depth limit of the model, in voxels.
        /// </summary>
        private int SolarRadiationVoxelDepth
        {
            get;
            set;
        }

        /// <summary>
        /// Solar radiation breadth limit of the model, in voxels.
        /// </summary>
        private int SolarRadiationVoxelBreadth
        {
            get;
            set;
        }


        public DividePerimeterZonesAlgorithm(IModel iModel)
        {
            Statistics = new MinStatistics();
            DumpStatistics = iModel.isDebugModeSet("AV_DumpVoxelModelStatistics");

            double voxelSize = iModel.VoxelSize;
            // The warnings only log, and construction continues.
            if (voxelSize <= 0.0)
            {
                DebugMessage.Warn("voxelSize is less than or equal to 0.0.", "Dana Example", "03/13/2015");
            }
            double coreOffset = iModel.CoreOffset;
            if (coreOffset <= 0.0)
            {
                DebugMessage.Warn("coreOffset is less than or equal to 0.0.", "Dana Example", "03/13/2015");
            }

            // Example: a breadth limit of 6.0 with a voxel size of 0.5 gives 12 voxels.
            SolarRadiationVoxelBreadth = (int)Math.Round(iModel.SolarRadiationBreadthLimit / voxelSize);
            // The depth is at least 2 voxels.
            SolarRadiationVoxelDepth = Math.Max(2, (int)Math.Round(iModel.SolarRadiationDepthLimit / voxelSize));
            // Example: a core offset of 4.5 with a voxel size of 0.5 gives floor(9)+1 = 10 voxels.
            // The result is at least 1.
            MinimumZoneLength = Math.Max(1, (int)Math.Floor(coreOffset / voxelSize) + 1);

            EnvironmentSpaceId = iModel.GetEnvironmentSpaceId();
            if (EnvironmentSpaceId == Spaces.InvalidSpaceId)
            {
                DebugMessage.Warn("The EnvironmentSpaceId is invalid.", "Dana Example", "02/26/2015");
            }

            // This is null unless the model's space is this concrete type, and every pass below
            // uses it.
            ZonedVbs = iModel.VoxelizedBoundingSpace as VoxelizedBoundingSpace;
        }

        /// <summary>
        /// Main routine invoked by AV.
        /// </summary>
        /// <param name="thermalZones"></param>
        /// <param name="coreZoneIds">AV guarantees this set will have no duplicates.</param>
        public void DividePerimeterZones(Spaces thermalZones, ISet<int> coreZoneIds)
        {
            // This is only meaningful when DumpStatistics is set.
            int timerId = 0;
            if (DumpStatistics)
            {
                Statistics.Log(string.Format("{0}.Process called", Name));
                Statistics.StartMemoryAllocationTracking();
                timerId = Statistics.StartTimer();
            }

            WarnIfSpaceVoxelMismatch(thermalZones);

            IEnumerable<SortedSet<int>> exteriorVoxelShells = GetSortedExteriorVoxelShells(ZonedVbs);

            Dictionary<int, SortedSet<int>> turningPointIdSetOfSpaceIdDict;
            // Iterate over each shell that encloses a single thermal zone.
            foreach (SortedSet<int> shell in exteriorVoxelShells)
            {
                IDictionary<int, XYZ> turningPoints = ComputeTurningPointsForComponent(ZonedVbs, shell);

                // This also removes turning points without an adjacent space from turningPoints,
                // which the division lines read.
                turningPointIdSetOfSpaceIdDict = FindAdjacentSpacesForTurningPoints(ZonedVbs, turningPoints, coreZoneIds);

                // This runs in parallel for each enclosed perimeter space.
                ParallelQuery<Tuple<int, Spaces>> parallelDividedPerimeterSpaces = from kvp in Partitioner.Create(turningPointIdSetOfSpaceIdDict).AsParallel()
                                                                                   let spaceId = kvp.Key
                                                                                   let spaceTurningPointIds = kvp.Value

                                                                                   let separationLinesPerTurnIdOfSpaceId = ConstructDivisionLinesForSpace(ZonedVbs, spaceTurningPointIds, turningPoints)
                                                                                   let perimSpaceVoxelIdSet = new SortedSet<int>(thermalZones[spaceId].VoxelIds)

                                                                                   let dividedSpaces = DividePerimeterSpace(ZonedVbs, perimSpaceVoxelIdSet, spaceTurningPointIds, turningPoints, separationLinesPerTurnIdOfSpaceId)

                                                                                   select Tuple.Create(spaceId, dividedSpaces);
                // ToList runs every division of this shell before any is applied. All reads of
                // thermalZones and voxel space ids happen before the writes, and the writes run
                // one at a time on this thread.
                foreach (Tuple<int, Spaces> spaceIdWithDividedSpaces in parallelDividedPerimeterSpaces.ToList())
                {
                    ApplyDivisionToOriginalSpace(ZonedVbs, thermalZones, spaceIdWithDividedSpaces.Item1, spaceIdWithDividedSpaces.Item2);
                }
            }

            if (DumpStatistics)
            {
                TimeSpan elapsedTime = Statistics.EndTimer(timerId);
                Statistics.LogAccumulators();
                Statistics.Log(string.Format("Time For DividePerimeterZones: {0}", elapsedTime));
            }
        }

        /// <summary>
        /// Organizes the horizontally exterior facing bounding voxels into a list of exterior voxel shells, where
        /// each shell is a SortedSet of voxels that represent an enclosed volume. Each shell is guaranteed to be face-connected.
        /// </summary>
        /// <param name="vbs"></param>
        /// <returns></returns>
        private IEnumerable<SortedSet<int>> GetSortedExteriorVoxelShells(VoxelizedBoundingSpace vbs)
        {
            var faceConnectedComponents = vbs.DetermineFaceConnectedComponents((VoxelizedBoundingSpace locVbs, int voxelId) => { return locVbs.VoxelIsBounding(voxelId); }, null);
            var horizontallyConnectedComponents = new Dictionary<int, SortedSet<int>>();

            foreach (var objSubsetInfo in faceConnectedComponents.GetFaceConnectedComponentsEnumerator())
            {
                int objIdx = objSubsetInfo.ObjIndex;

                if (!vbs.IsVoxelIdValid(objIdx))
                {
                    DebugMessage.Warn("Inconsistency: invalid voxel id objSubsetInfo.ObjIndex.", "Dana Example", "03/11/2015");
                    continue;
                }
                if (!vbs.VoxelIsBounding(objIdx))
                {
                    DebugMessage.Warn("Inconsistency: it should be bounding voxel.", "Dana Example", "03/11/2015");
                    continue;
                }
                // Shells group the horizontally exterior-facing voxels by the face-connected
                // component of all bounding voxels they belong to.
                if (!vbs.IsHorizontallyExteriorFacingVoxel(objIdx, this.EnvironmentSpaceId))
                {
                    continue;
                }

                int subsetIdx = objSubsetInfo.SubsetIndex;
                if (!horizontallyConnectedComponents.ContainsKey(subsetIdx))
                {
                    horizontallyConnectedComponents[subsetIdx] = new SortedSet<int>();
                }
                horizontallyConnectedComponents[subsetIdx].Add(objIdx);
            }

            // Bounding components without an exterior-facing voxel produce no shell.
            return horizontallyConnectedComponents.Values;
        }

        #region Methods for dividing up space voxel region and creating new spaces.

        /// <summary>
        /// Divides the voxels of a perimeter space slice by slice along the division lines of its turning points,
        /// and stacks the divided slices into the resulting spaces.
        /// </summary>
        /// <param name="space">The voxels of the space divided by this method</param>
        /// <param name="spaceTurningPointIdSet">The union of all the turnpoint voxels associated with this perimeter space.</param>
        /// <param name="turningPoints">Inward pointing unit vectors at the turning points.</param>
        /// <param name="turningPointIdsToDivLines">key = startingTurnPoint voxelId, value = list of voxelIds that form the line.</param>
        /// <returns></returns>
        private Spaces DividePerimeterSpace(VoxelizedBoundingSpace vbs, SortedSet<int> space, SortedSet<int> spaceTurningPointIdSet, IDictionary<int, XYZ> turningPoints, Dictionary<int, List<int>> turningPointIdsToDivLines)
        {
            // null means no division, and ApplyDivisionToOriginalSpace leaves the zone unchanged.
            if (spaceTurningPointIdSet.Count < 1)
            {
                return null;
            }

            int zStride = vbs.StrideZ;
            // A layer index is voxelId / StrideZ, and each layer is a contiguous id range. For
            // example, with a stride of 1000, voxel 2345 lies in layer 2, with ids 2000 to 2999.
            int minSpaceZLayerNdx = space.Min / zStride;
            int maxSpaceZLayerNdx = space.Max / zStride;

            // AsOrdered keeps the layers in ascending z so the stacking step sees each layer right
            // after the one below it.
            ParallelQuery<int> orderedSpaceZLevels = Partitioner.Create(Enumerable.Range(minSpaceZLayerNdx, maxSpaceZLayerNdx - minSpaceZLayerNdx + 1)).AsParallel().AsOrdered();

            ParallelQuery<SortedSet<int>> spaceVoxelSlices = from zLevel in orderedSpaceZLevels
                                                             select space.GetViewBetween(zLevel * zStride, ((zLevel + 1) * zStride) - 1) into sliceVoxels
                                                             where sliceVoxels.Count > 0
                                                             select sliceVoxels;

            ParallelQuery<Spaces> dividedSlices = from spaceSlice in spaceVoxelSlices
                                                  let minZLayerNdx = spaceSlice.Min / zStride
                                                  let zLayerMinVoxId = minZLayerNdx * zStride
                                                  let zLayerMaxVoxId = (minZLayerNdx + 1) * zStride - 1
                                                  let turningPointsInSlice = spaceTurningPointIdSet.GetViewBetween(zLayerMinVoxId, zLayerMaxVoxId)
                                                  let divLineVoxelsToTurningPointsMap = GetDivisionLineVoxelsToTurningPointMap(turningPointsInSlice, turningPointIdsToDivLines)
                                                  select DivideSpaceSlice(vbs, spaceSlice, turningPoints, divLineVoxelsToTurningPointsMap);

            Dictionary<int, int> topVoxelIdsToSpaceIds = null;

            // The aggregate threads ref state from layer to layer. It must therefore run
            // sequentially in ascending z, which is why the layers were ordered. The null seed
            // marks the first slice.
            Spaces result = dividedSlices.AsSequential().Aggregate((Spaces)null, (curDivSpaces, dividedSlice) =>
                AssignDividedSliceToDividedSpaces(vbs, dividedSlice, ref topVoxelIdsToSpaceIds, ref curDivSpaces));

            return result;
        }

        private static Dictionary<int, int> GetDivisionLineVoxelsToTurningPointMap(SortedSet<int> turningPointIdsForLevel, Dictionary<int, List<int>> turningPointIdsToDivLines)
        {
            var divLineVoxelsToTurningPointsMap = new Dictionary<int, int>();
            foreach (int voxelId in turningPointIdsForLevel)
            {
                // Every id in the set must have a line. ConstructDivisionLinesForSpace removes the
                // turning points that have none.
                List<int> lineVoxelIds = turningPointIdsToDivLines[voxelId];
                foreach (int lineVoxelId in lineVoxelIds)
                {
                    // The set is walked in ascending id order, so the lower turning point keeps a
                    // shared voxel. The rest of the later line stays unmapped.
                    if (divLineVoxelsToTurningPointsMap.ContainsKey(lineVoxelId))
                    {
                        // This may happen if two bounding or space voxels are directly adjacent or nearly adjacent (diagonally). In that case we allow the Bresenham lines of two turning points to overlap.
                        break;
                    }
                    divLineVoxelsToTurningPointsMap[lineVoxelId] = voxelId;
                }
            }

            return divLineVoxelsToTurningPointsMap;
        }

        /// <summary>
        /// Divides a slice of the space into multiple spaces by separating voxels into disconnected components. Moreover,
        /// small slice fragments are merged into larger ones.
        /// </summary>
        /// <param name="vbs">the voxelized bounding space</param>
        /// <param name="spaceSlice">This slice's voxels that belong to some perimeter space.</param>
        /// <param name="turningPoints">The directions of the turning points.</param>
        /// <param name="divLineVoxelsToTurningPoints">Maps each division line voxel of this slice to the turning point of its line.</param>
        /// <returns></returns>
        private Spaces DivideSpaceSlice(VoxelizedBoundingSpace vbs, SortedSet<int> spaceSlice, IDictionary<int, XYZ> turningPoints, Dictionary<int, int> divLineVoxelsToTurningPoints)
        {
            // Break the slice down into fragments separated by the division lines.
            VoxelizedBoundingSpace.FaceConnectedComponents subsetsInfo =
                vbs.DivideOrderedConnectedVoxelSet(spaceSlice, (int voxelId, int adjacentVoxelId) =>
                {    // Two adjacent voxels will remain in the same set only if they are not on opposite sides of a line.
                    XYZ directionVec = null;

                    // TryGetValue leaves the out value at 0 for a voxel on no line. The tests
                    // below use 0 to mean no line.
                    int voxelTurningPointId;
                    if (divLineVoxelsToTurningPoints.TryGetValue(voxelId, out voxelTurningPointId))
                    {
                        directionVec = turningPoints[voxelTurningPointId];
                    }
                    int adjacentTurningPointId;
                    if (divLineVoxelsToTurningPoints.TryGetValue(adjacentVoxelId, out adjacentTurningPointId))
                    {
                        directionVec = turningPoints[adjacentTurningPointId];
                    }
                    // No lines are involved.
                    if (voxelTurningPointId == 0 && adjacentTurningPointId == 0)
                    {
                        return true;
                    }
                    // Voxels on two different lines are separated.
                    if (voxelTurningPointId != 0 && adjacentTurningPointId != 0 && voxelTurningPointId != adjacentTurningPointId)
                    {
                        return false;
                    }
                    // Both voxels are tested against the same line, starting at its turning
                    // point's center. A voxel exactly on the line counts as not left.
                    var center = vbs.Center(adjacentTurningPointId != 0 ? adjacentTurningPointId : voxelTurningPointId);
                    return IsPointLeftOfLine(vbs.Center(voxelId), center, directionVec) == IsPointLeftOfLine(vbs.Center(adjacentVoxelId), center, directionVec);
                });

            Spaces resultSpaces = vbs.ConvertFaceConnectedComponentsToSpaces(subsetsInfo, EnvironmentSpaceId);
            WarnIfSpaceVoxelMismatch(resultSpaces);

            int resultSpacesVoxelCount = resultSpaces.Aggregate(0, (count, space) => count + space.NumVoxels);
            if (resultSpacesVoxelCount != spaceSlice.Count)
            {
                // This may happen, e.g., if sufficiently many of the turn point lines are adjacent.
                DebugMessage.Warn("A divided slice is missing some of its original voxels.", "Dana Example", "14/10/15");
            }

            // Fragments of at most this many voxels are merged into a neighbor.
            var voxelCountCutoff = 2;

            // Merge the small fragments into larger fragments.
            Spaces mergedSlices = MergeSmallSlicesToLargerOnes(vbs, resultSpaces, voxelCountCutoff);
            WarnIfSpaceVoxelMismatch(mergedSlices);

            int mergedVoxelCount = mergedSlices.Aggregate(0, (count, space) => count + space.NumVoxels);
            if (mergedVoxelCount != resultSpacesVoxelCount)
            {
                // This should never happen, as small fragments are always merged into larger ones here.
                DebugMessage.Warn("A merged slice is missing some of its original voxels.", "Dana Example", "14/10/15");
            }

            return mergedSlices;
        }

        /// <summary>
        /// Takes the small fragments in divisionSlices and merges them with the spaces that are adjacent to them.
        /// If more than one space is adjacent to a fragment then it merges to the one with the most neighboring voxels.
        /// </summary>
        /// <param name="vbs"></param>
        /// <param name="divisionSlices"></param>
        /// <param name="voxelCountCutoff"></param>
        /// <returns></returns>
        private Spaces MergeSmallSlicesToLargerOnes(VoxelizedBoundingSpace vbs, Spaces divisionSlices, int voxelCountCutoff)
        {
            // The indices are positions in divisionSlices. The code below uses them
            // interchangeably with slice.Id, so each slice's Id must equal its position.
            var smallSliceIndices = new HashSet<int>(from t in divisionSlices.Select((slice, index) => new { slice = slice, index = index })
                                                     where t.slice.NumVoxels <= voxelCountCutoff
                                                     select t.index);
            if (smallSliceIndices.Count == 0)
            {
                return divisionSlices;
            }

            // Map that has the voxelIds of every division slice as keys and, as values, the index of the slice in
            // divisionSlices that they belong to.
            var voxelIdToSliceIndexDict = divisionSlices.SelectMany((slice) => slice.VoxelIds.Select((voxelId) => new KeyValuePair<int, int>(voxelId, slice.Id))).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            var smallSliceIndexNeighborMap = new Dictionary<int, List<int>>(divisionSlices.NumSpaces);
            // The indices are copied into an array because smallSliceIndices is changed while the
            // fragments are visited.
            int[] smallSliceIndicesArray = smallSliceIndices.ToArray();

            for (int i = 0; i < smallSliceIndicesArray.Length; i++)
            {
                int idx = smallSliceIndicesArray[i];

                HashSet<int> currSliceVoxels = divisionSlices[idx].VoxelIds;
                // Distinct counts each touching voxel once. The neighbor with the most distinct
                // contact voxels then wins.
                IEnumerable<int> currSliceBoundingNeighbors = currSliceVoxels.SelectMany((voxelId) =>
                    vbs.Neighbors(voxelId, Directions.HorizontalFacesAndEdges).Where((nbrVoxelId) =>
                        !(divisionSlices[idx].VoxelIds.Contains(nbrVoxelId)))).Distinct();

                IEnumerable<int> nbrSliceIndices = currSliceBoundingNeighbors.SelectMany<int, int>((neighborId) =>
                {
                    int nbrSliceId;
                    // Neighbors outside every slice, such as bounding voxels or other spaces, do
                    // not count.
                    if (!voxelIdToSliceIndexDict.TryGetValue(neighborId, out nbrSliceId))
                    {
                        return new int[0]; // Nothing
                    }
                    return new int[] { nbrSliceId };
                });

                // Only fragments above the cutoff are candidates. On a tie, the neighbor met first
                // wins, because GroupBy keeps first-seen order and OrderByDescending is stable.
                int mergeIndex = nbrSliceIndices.Where((nbrSliceId) => !smallSliceIndices.Contains(nbrSliceId)).GroupBy((nbrSliceId) => nbrSliceId).OrderByDescending((g) => g.Count()).Select((g) => g.Key).DefaultIfEmpty(-1).FirstOrDefault();
                if (mergeIndex == -1)
                {
                    // A fragment with no large neighbor is kept as its own space. From then on, it
                    // also counts as a large candidate for the fragments visited after it.
                    smallSliceIndices.Remove(idx);
                }
                else
                {
                    if (!smallSliceIndexNeighborMap.ContainsKey(mergeIndex))
                    {
                        smallSliceIndexNeighborMap[mergeIndex] = new List<int>();
                    }
                    smallSliceIndexNeighborMap[mergeIndex].Add(idx);
                }
            }

            var resultSpaces = new Spaces(divisionSlices.NumSpaces - smallSliceIndices.Count);
            foreach (var space in divisionSlices)
            {
                if (smallSliceIndices.Contains(space.Id))
                {
                    continue;
                }
                // Copies get new Ids that are positions in resultSpaces, not the Ids of
                // divisionSlices.
                var spaceToAddTo = AddSpaceCopyToSpaces(resultSpaces, space);
                if (smallSliceIndexNeighborMap.ContainsKey(space.Id))
                {
                    foreach (var smallSliceIndex in smallSliceIndexNeighborMap[space.Id])
                    {
                        HashSet<int> smallSliceVoxelIds = divisionSlices[smallSliceIndex].VoxelIds;
                        // NumVoxels is kept in step by hand. This is exact because the fragments
                        // partition the slice and never share voxels.
                        spaceToAddTo.SetNumVoxels(spaceToAddTo.NumVoxels + smallSliceVoxelIds.Count);
                        spaceToAddTo.VoxelIds.UnionWith(smallSliceVoxelIds);
                    }
                }
            }

            return resultSpaces;
        }

        /// <summary>
        /// Associate the divided slice with its corresponding new Space. Associating is done by checking whether the "topVoxelIdsToSpaceIds"
        /// dictionary contains a voxel neighbor that the new Space shares a face with. This is a necessary condition for solar radiation calculations to
        /// work - otherwise the zones no longer share their boundary faces.
        /// </summary>
        /// <param name="vbs"></param>
        /// <param name="dividedSlice"></param>
        /// <param name="topVoxelIdsToSpaceIds"></param>
        /// <param name="dividedSpaces"></param>
        /// <returns></returns>
        private Spaces AssignDividedSliceToDividedSpaces(VoxelizedBoundingSpace vbs, Spaces dividedSlice, ref Dictionary<int, int> topVoxelIdsToSpaceIds, ref Spaces dividedSpaces)
        {
            // The first slice becomes the result object itself. Its voxel-to-index map therefore
            // also indexes dividedSpaces.
            if (topVoxelIdsToSpaceIds == null)
            {
                dividedSpaces = dividedSlice;

                // Fill the dict for the next guaranteed iteration.
                topVoxelIdsToSpaceIds = dividedSlice.SelectMany((s, idx) => s.VoxelIds.Select((voxelId) => new KeyValuePair<int, int>(voxelId, idx))).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                return dividedSpaces;
            }
            int srcVoxelCount = dividedSlice.Aggregate(0, (count, space) => count + space.NumVoxels);
            var curTopVoxelIdsToSpaceIds = topVoxelIdsToSpaceIds;
            var topVoxelIdsToSpaceIdsBuilder = new Dictionary<int, int>(srcVoxelCount);
            foreach (Space src in dividedSlice)
            {
                int overlapCountCutoff = 0;
                HashSet<int> srcVoxelIds = src.VoxelIds;
                // Locating adjacent spaces for overlap purposes must be done via top voxels.
                // IE, if a source voxel's top neighbor is the only adjacent space voxel, no consideration is given
                // to the source voxel's side neighbors.
                // Note: the srcVoxelIds represent the current horizontal layer, but the topVoxelIdsToSpaceIds dictionary
                // represents the previous layer.
                int destIndex = (srcVoxelIds.SelectMany((vId) =>
                                                       {
                                                           // Ids are z-major, so subtracting StrideZ gives the
                                                           // voxel at the same x,y in the previous layer. For
                                                           // example, with a stride of 1000, voxel 3456 maps to
                                                           // 2456.
                                                           int newTopVoxelId = vId - vbs.StrideZ;
                                                           int spaceId;
                                                           if (!curTopVoxelIdsToSpaceIds.TryGetValue(newTopVoxelId, out spaceId))
                                                           {
                                                               return new int[0];
                                                           }
                                                           return new int[] { spaceId };
                                                       }).GroupBy(spaceId => spaceId).Where(g => g.Count() > overlapCountCutoff).OrderByDescending(g => g.Count()).Select(g => g.Key).DefaultIfEmpty(-1)).FirstOrDefault();
                if (destIndex != -1)
                {
                    // Several slices of one layer can merge into the same space.
                    Space destSpace = dividedSpaces[destIndex];
                    destSpace.SetNumVoxels(destSpace.NumVoxels + src.NumVoxels);
                    destSpace.VoxelIds.UnionWith(src.VoxelIds);
                }
                else
                {
                    Space newSpace = AddSpaceCopyToSpaces(dividedSpaces, src);
                    // The new space's Id is used as its index in dividedSpaces.
                    destIndex = newSpace.Id;
                }

                // fill in hash entries for next iteration's lookup here.
                foreach (var voxelId in src.VoxelIds)
                {
                    topVoxelIdsToSpaceIdsBuilder[voxelId] = destIndex;
                }
            }
            // Only the layer just placed is kept, so the next layer is matched against this one
            // alone.
            topVoxelIdsToSpaceIds = topVoxelIdsToSpaceIdsBuilder;
            return dividedSpaces;
        }

        private static Space AddSpaceCopyToSpaces(Spaces spaces, Space spaceToAdd)
        {
            int groupId = Spaces.InvalidSpaceId;
            ThermalZone thermalZone = spaceToAdd as ThermalZone;
            if (thermalZone != null)
            {
                groupId = thermalZone.GroupId;
            }

            // A ThermalZone with a valid group stays in that group. Anything else is copied as a
            // plain space.
            Space newSpace = (groupId != Spaces.InvalidSpaceId) ? spaces.NewThermalZone(groupId) : spaces.NewSpace();

            newSpace.SetNumVoxels(spaceToAdd.NumVoxels);
            newSpace.StoreVoxels(spaceToAdd.VoxelIds);

            return newSpace;
        }

        private static XYZ ComputeCentroidForVoxelSet(VoxelizedBoundingSpace vbs, ISet<int> voxelIdSet)
        {
            int setLength = voxelIdSet.Count;
            // Each center is divided before summing. An empty set returns (0,0,0) without any
            // division.
            return voxelIdSet.Aggregate(new XYZ(0.0, 0.0, 0.0), (centroid, voxelId) =>
            {
                return centroid.Add(vbs.Center(voxelId).Divide(setLength));
            });
        }

        private static bool IsPointLeftOfLine(XYZ point, XYZ startingPoint, XYZ direction)
        {
            // This is the z of the 2D cross product of direction and point - startingPoint, where
            // positive means left. Example: direction (1,0) with the point one unit above the
            // start gives 1, which is left.
            return (direction.X * (point.Y - startingPoint.Y) - direction.Y * (point.X - startingPoint.X)) > MathUtils.DOUBLE_EPS;
        }

        /// <summary>
        /// Interprets the division of the zone by the spaces the division had generated and applies that to the original thermal zones data structure.
        /// </summary>
        /// <param name="thermalZones"></param>
        /// <param name="spaceId"></param>
        /// <param name="dividedSpaces"></param>
        private static void ApplyDivisionToOriginalSpace(VoxelizedBoundingSpace vbs, Spaces thermalZones, int spaceId, Spaces dividedSpaces)
        {
            if (dividedSpaces == null)
            {
                return;
            }
            int divisionCount = dividedSpaces.Count();
            if (divisionCount <= 1)
            {
                return;
            }

            // The original zone keeps its Id and takes subspace 0. Its voxels already carry
            // spaceId, so only the new zones' voxels are relabelled.
            WarnIfSpaceVoxelMismatch(dividedSpaces);

            int origNumVoxels = thermalZones[spaceId].NumVoxels;
            int totalVoxels = 0;
            // The original space that started the division process gets one of the subzones. Applying this subspace to it is the same as leaving it alone.
            Space firstSubspace = dividedSpaces[0];
            thermalZones[spaceId].SetNumVoxels(firstSubspace.NumVoxels);
            thermalZones[spaceId].StoreVoxels(firstSubspace.VoxelIds);
            totalVoxels += firstSubspace.NumVoxels;

            int groupId = Spaces.InvalidSpaceId;
            ThermalZone zone = null;
            if (thermalZones[spaceId] is ThermalZone)
            {
                zone = (ThermalZone)thermalZones[spaceId];
                groupId = zone.GroupId;
            }

            for (int i = 1; i < divisionCount; i++)
            {
                Space subspace = dividedSpaces[i];
                Space currThermalZone;
                if (groupId != Spaces.InvalidSpaceId)
                {
                    // New zones join the original zone's group and are added to its member list.
                    var toAdd = thermalZones.NewThermalZone(groupId) as ThermalZone;
                    toAdd.Group = zone.Group;
                    toAdd.Group.Add(toAdd.Id);
                    currThermalZone = toAdd;
                }
                else
                {
                    currThermalZone = thermalZones.NewSpace();
                }
                currThermalZone.SetNumVoxels(subspace.NumVoxels);
                currThermalZone.StoreVoxels(subspace.VoxelIds);
                totalVoxels += subspace.NumVoxels;

                foreach (int voxelId in currThermalZone.VoxelIds)
                {
                    vbs.SetSpaceId(voxelId, currThermalZone.Id, true);
                }
            }

            // The totals use the stored NumVoxels of each subspace.
            if (totalVoxels != origNumVoxels)
            {
                // This may happen if one of the divided spaces is completely disconnected from the rest (i.e., if it will end up having no connected faces).
                DebugMessage.Warn("A divided space is missing some of its original voxels. This may lead to disconnected pieces.", "Dana Example", "14/10/15");
            }
        }

        #endregion Methods for dividing up space voxel region and creating new spaces.

        #region Methods for computing where to divide the perimeter

        /// <summary>
        /// Determines the adjacent space of each turning point and groups the turning points by that space.
        /// Turning points without an adjacent space are removed.
        /// </summary>
        /// <param name="vbs"></param>
        /// <param name="turningPoints"></param>
        /// <param name="coreZoneIds"></param>
        /// <returns></returns>
        private Dictionary<int, SortedSet<int>> FindAdjacentSpacesForTurningPoints(VoxelizedBoundingSpace vbs, IDictionary<int, XYZ> turningPoints, ISet<int> coreZoneIds)
        {
            var turningPointIdSetOfSpaceIdDict = new Dictionary<int, SortedSet<int>>();
            var turningPointsWithNoSpace = new List<int>();

            foreach (var pair in turningPoints)
            {
                int turningPointId = pair.Key;
                XYZ startingOrientation = pair.Value;

                int adjacentSpaceId = DetermineAdjacentSpaceForTurningPoint(vbs, turningPointId, startingOrientation, coreZoneIds);
                if (adjacentSpaceId == Spaces.InvalidSpaceId)
                {
                    // When the Bresenham line search for an adjacent space failed, we have to discard the associated turn point.
                    turningPointsWithNoSpace.Add(pair.Key);
                    continue;
                }

                if (!turningPointIdSetOfSpaceIdDict.ContainsKey(adjacentSpaceId))
                {
                    turningPointIdSetOfSpaceIdDict[adjacentSpaceId] = new SortedSet<int>();
                }
                turningPointIdSetOfSpaceIdDict[adjacentSpaceId].Add(pair.Key);
            }

            foreach (int turningPointId in turningPointsWithNoSpace)
            {
                // Removal waits until the loop ends because the dictionary cannot change while it
                // is being enumerated. This changes the caller's dictionary.
                turningPoints.Remove(turningPointId);
            }
            return turningPointIdSetOfSpaceIdDict;
        }

        private int DetermineAdjacentSpaceForTurningPoint(VoxelizedBoundingSpace vbs, int voxelId, XYZ direction, ISet<int> coreZoneIds)
        {
            int voxelCounter = 0;
            foreach (int lineVoxelId in GetBresenhamLine(vbs, voxelId, direction))
            {
                voxelCounter++;
                // Bounding voxels are stepped over. The first non-bounding voxel decides the
                // result.
                if (vbs.VoxelIsBounding(lineVoxelId))
                {
                    continue;
                }

                var foundSpaceId = vbs.GetSpaceId(lineVoxelId);

                if (foundSpaceId == EnvironmentSpaceId)
                {
                    // The environment is reported only when it lies within the solar radiation
                    // depth.
                    if (voxelCounter <= SolarRadiationVoxelDepth)
                    {
                        DebugMessage.Info("Adjacent space search for turning point has found the environment space.", "Dana Example", "03/31/2015");
                    }
                    return Spaces.InvalidSpaceId;
                }
                // Turning points facing a core zone are not used for division.
                return coreZoneIds.Contains(foundSpaceId) ? Spaces.InvalidSpaceId : foundSpaceId;
            }

            return Spaces.InvalidSpaceId;
        }

        /// <summary>
        /// Constructs the separation lines that will divide the space by computing a ray that starts at each turning point and heads in the
        /// direction of the turning point.
        /// </summary>
        /// <param name="vbs"></param>
        /// <param name="spaceTurningPointIdSet"></param>
        /// <param name="turningPoints"></param>
        /// <returns></returns>
        private Dictionary<int, List<int>> ConstructDivisionLinesForSpace(VoxelizedBoundingSpace vbs, SortedSet<int> spaceTurningPointIdSet, IDictionary<int, XYZ> turningPoints)
        {
            // The query is lazy and runs once per enumeration below, so each line is constructed
            // more than once.
            var turningPointIdsToDivLines = spaceTurningPointIdSet.Select(startingVoxelId =>
                {
                    XYZ currentDirection = turningPoints[startingVoxelId];
                    return Tuple.Create(startingVoxelId, ConstructDivisionLineForTurningPoint(vbs, startingVoxelId, currentDirection));
                });
            var filteredPoints = turningPointIdsToDivLines.Where(t => t.Item2 != null);
            var filteredDivLines = filteredPoints.ToDictionary(t => t.Item1, t => t.Item2);
            // The lazy query enumerates spaceTurningPointIdSet. Materializing it before the
            // removals keeps the set from changing while it is being enumerated.
            var filteredOutItemIds = turningPointIdsToDivLines.Where(t => t.Item2 == null).Select(t => t.Item1).ToList();

            // Turning points for which no division line could be constructed are dropped from the space's set.
            foreach (int voxelId in filteredOutItemIds)
            {
                spaceTurningPointIdSet.Remove(voxelId);
            }
            return filteredDivLines;
        }

        /// <summary>
        /// Constructs a ray starting at the given voxel and going in the given direction. Collects the consecutive
        /// non-bounding voxels of the first space the ray enters.
        /// </summary>
        /// <param name="voxelId"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        private List<int> ConstructDivisionLineForTurningPoint(VoxelizedBoundingSpace vbs, int voxelId, XYZ direction)
        {
            var voxelIdList = new List<int>();
            int lineSpaceId = Spaces.InvalidSpaceId;
            foreach (int lineVoxelId in GetBresenhamLine(vbs, voxelId, direction))
            {
                if (vbs.VoxelIsBounding(lineVoxelId))
                {
                    continue;
                }
                int spaceId = vbs.GetSpaceId(lineVoxelId);
                // Environment met before entering a space is only stepped over. Environment met
                // after entering a space means the line leaves the building, and the turning point
                // is dropped.
                if (spaceId == EnvironmentSpaceId)
                {
                    if (lineSpaceId != Spaces.InvalidSpaceId)
                    {
                        return null;
                    }
                    DebugMessage.Warn("Division line construction has reached the environment space.", "Dana Example", "03/31/2015");
                    continue;
                }

                if (lineSpaceId == Spaces.InvalidSpaceId)
                {
                    lineSpaceId = spaceId;
                }
                else if (spaceId != lineSpaceId)
                {
                    // The line ends at the first voxel of another space. It holds only
                    // non-bounding voxels of one space.
                    return voxelIdList;
                }
                voxelIdList.Add(lineVoxelId);
            }

            // The walk reached the edge of the grid without leaving the space.
            DebugMessage.Info("A very long division line was skipped.", "Dana Example", "04/16/2015");
            return null;
        }

        private static IEnumerable<int> GetBresenhamLine(VoxelizedBoundingSpace vbs, int startingVoxelId, XYZ direction, int voxelDepth = -1)
        {
            Int3 currVoxelIntCoords = new Int3();
            if (!vbs.VoxelIdToVoxelCoordinates(startingVoxelId, ref currVoxelIntCoords))
            {
                DebugMessage.Warn("Invalid voxel id in GetBresenhamLine", "Dana Example", "03/31/2015");
                yield break;
            }

            int xDir = Math.Sign(direction.X);
            int yDir = Math.Sign(direction.Y);

            // When |Y| exceeds |X|, the axes swap roles. Every iteration then steps one voxel
            // along the major axis, and the minor axis advances through the accumulated error.
            bool steep = Math.Abs(direction.Y) > (Math.Abs(direction.X) + MathUtils.DOUBLE_EPS);
            XYZ downstepDirection = null;
            if (!steep)
            {
                // Both components are made non-negative, so the ratio is minor/major in [0, 1] and
                // the direction signs are reapplied through xDir and yDir.
                downstepDirection = new XYZ(direction.X * xDir, direction.Y * yDir, direction.Z);
            }
            else
            {
                downstepDirection = new XYZ(direction.Y * yDir, direction.X * xDir, direction.Z);
            }

            double downstepRatio = downstepDirection.Y / downstepDirection.X;

            double downstepError = 0.0;
            int downstepCount = 0;
            int upstepCount = 0;
            // A voxelDepth of -1 means no limit. The walk then ends only when the coordinates
            // leave the grid and the id is invalid.
            for (int iteratorCount = 0; voxelDepth == -1 || iteratorCount < voxelDepth; iteratorCount++)
            {
                // The line stays in the starting voxel's z layer. The first voxel yielded is the
                // starting voxel itself.
                int downstepId = (!steep) ? vbs.VoxelCoordinatesToId((currVoxelIntCoords.X + iteratorCount * xDir), (currVoxelIntCoords.Y + downstepCount * yDir), currVoxelIntCoords.Z)
                                          : vbs.VoxelCoordinatesToId((currVoxelIntCoords.X + downstepCount * xDir), (currVoxelIntCoords.Y + iteratorCount * yDir), currVoxelIntCoords.Z);
                if (downstepId == VoxelCoordinatizer.InvalidVoxelId)
                {
                    yield break;
                }
                yield return downstepId;

                upstepCount = downstepCount;
                // The error grows by the ratio times one voxel per major step, and the minor
                // offset advances once it reaches half a voxel. Example direction (0.8,0.6), ratio
                // 0.75: the offsets yielded are (0,0), (1,1), (2,2), (3,2), (4,3), (5,4).
                downstepError += downstepRatio * vbs.VoxelSize;
                while (downstepError >= vbs.VoxelSize / 2.0)
                {
                    if (upstepCount != downstepCount)
                    {
                        int upstepId = (!steep) ? vbs.VoxelCoordinatesToId((currVoxelIntCoords.X + iteratorCount * xDir), (currVoxelIntCoords.Y + downstepCount * yDir), currVoxelIntCoords.Z)
                                                : vbs.VoxelCoordinatesToId((currVoxelIntCoords.X + downstepCount * xDir), (currVoxelIntCoords.Y + iteratorCount * yDir), currVoxelIntCoords.Z);
                        if (upstepId == VoxelCoordinatizer.InvalidVoxelId)
                        {
                            yield break;
                        }
                        yield return upstepId;
                        upstepCount = downstepCount;
                    }
                    downstepCount++;
                    downstepError -= vbs.VoxelSize;
                }
            }
        }

        private IDictionary<int, XYZ> ComputeTurningPointsForComponent(VoxelizedBoundingSpace vbs, SortedSet<int> component)
        {
            int zStride = vbs.StrideZ;
            int minSpaceZLayerNdx = component.Min / zStride;
            int maxSpaceZLayerNdx = component.Max / zStride;

            // These layers are unordered, so loops arrive in scheduling order. Which of two
            // duplicate turning points is kept is therefore not fixed.
            ParallelQuery<int> orderedSpaceZLevels = Partitioner.Create(Enumerable.Range(minSpaceZLayerNdx, maxSpaceZLayerNdx - minSpaceZLayerNdx + 1)).AsParallel();

            ParallelQuery<SortedSet<int>> componentVoxelSlices = (from zLevel in orderedSpaceZLevels
                                                                  select component.GetViewBetween(zLevel * zStride, ((zLevel + 1) * zStride) - 1));
            ParallelQuery<SortedSet<int>> sufficientlyLargeSlices = from slice in componentVoxelSlices
                                                                    where slice.Count >= 12
                                                                    select slice;

            ParallelQuery<List<int>> voxelLoops = from slice in sufficientlyLargeSlices
                                                  from loop in ConvertSliceToBoundaryLoops(new HashSet<int>(slice), vbs)
                                                  select loop;

            ParallelQuery<KeyValuePair<int, XYZ>> turningPoints = voxelLoops.SelectMany(voxelLoop =>
            {
                RefineOrientationsForLoop(voxelLoop, vbs);
                HashSet<int> slidingPoints;
                Dictionary<int, XYZ> loopTurningPoints = ComputeTurningPointsForLoop(voxelLoop, vbs, out slidingPoints);
                // Short segments are removed first, so the division points are spaced between the
                // turning points that survive.
                RemoveTurningPointsAtMinimumLengthSegments(voxelLoop, slidingPoints, loopTurningPoints, MinimumZoneLength);
                // Turning points and division points are returned together. Both carry inward unit
                // directions.
                return loopTurningPoints.Concat(ComputeDivisionPointsForLoop(voxelLoop, vbs, loopTurningPoints));
            });

            var allTurningPoints = new Dictionary<int, XYZ>();
            foreach (var turnPoint in turningPoints)
            {
                if (!allTurningPoints.ContainsKey(turnPoint.Key))
                {
                    allTurningPoints[turnPoint.Key] = turnPoint.Value;
                    continue;
                }
                DebugMessage.Info("Duplicate turning points detected. Possible touching or overlapping loops.", "Dana Example", "06/29/2015");
            }

            return allTurningPoints;
        }

        /// <summary>
        /// Returns a dictionary of voxel ids as keys, and, as values, vectors representing the inward facing direction of the space's wall at that voxel.
        /// Also returns the sliding points.
        /// </summary>
        /// <param name="voxelLoop"> A loop of voxels, visited once each, that enclose open space.</param>
        /// <param name="vbs"></param>
        /// <returns></returns>
        private static Dictionary<int, XYZ> ComputeTurningPointsForLoop(List<int> voxelLoop, VoxelizedBoundingSpace vbs, out HashSet<int> slidingPoints)
        {
            Dictionary<int, XYZ> turningPoints = new Dictionary<int, XYZ>();
            slidingPoints = new HashSet<int>();

            // Seeding with the last voxel's orientations lets the first voxel be compared with its
            // predecessor around the closed loop.
            var prevOrientations = vbs.GetOrientationsFromBoundingVoxel(voxelLoop.Last());

            Tuple<XYZ, XYZ> minMaxOrientation = null;
            var currOrientations = prevOrientations;
            var renewedMinMax = GetUpdatedMinMaxForOrientations(null, currOrientations.Values);

            bool firstTurnPointFound = false;
            int turnPointStartId = -1;
            foreach (int voxelId in voxelLoop.Concat(new[] { voxelLoop.First() })) // Compare the last voxel orientations with those of the first voxel.
            {
                currOrientations = vbs.GetOrientationsFromBoundingVoxel(voxelId);
                // Voxels without orientations are skipped entirely. They do not become
                // turnPointStartId or prevOrientations.
                if (!(currOrientations.Count >= 1))
                {
                    continue;
                }

                var updatedMinMax = GetUpdatedMinMaxForOrientations(renewedMinMax, currOrientations.Values);
                if (updatedMinMax != null)
                {
                    if (renewedMinMax == null)
                    {
                        renewedMinMax = updatedMinMax;
                    }

                    // The spread is measured over every orientation seen since the last reset. A
                    // gradual curve therefore accumulates until it passes the threshold, just as a
                    // sharp corner does.
                    double minMaxDiff = Math.Abs(updatedMinMax.Item1.Angle2D(updatedMinMax.Item2));
                    if (minMaxDiff + MathUtils.DOUBLE_EPS > ORIENTATION_CHANGE_FOR_TURNING_POINT)
                    {
                        // A turning point needs two successive voxels over the threshold. The
                        // first one marks the candidate, and the second one commits it at the
                        // candidate voxel, which turnPointStartId still holds here.
                        if (firstTurnPointFound)
                        {
                            var prevMinMaxForSliding = minMaxOrientation;
                            minMaxOrientation = GetUpdatedMinMaxForOrientations(minMaxOrientation, currOrientations.Values);
                            // Example: extremes (1,0) and (0,1) give (-0.5,-0.5), which normalizes
                            // to about (-0.707,-0.707).
                            XYZ resultOrientation = minMaxOrientation.Item1.Clone.Add(minMaxOrientation.Item2).Divide(-2.0); // -2.0 is a combination of -1 for middle point and -1 for direction (inward pointing)
                            // Opposite extremes cancel out. For example, (1,0) and (-1,0) give a
                            // zero vector, and then no turning point is stored.
                            if (resultOrientation.Length > MathUtils.DOUBLE_EPS)
                            {
                                turningPoints[turnPointStartId] = resultOrientation.Divide(resultOrientation.Length);
                                // prevMinMaxForSliding is the spread of the candidate voxel and
                                // its predecessor alone. If that spread was under the threshold,
                                // the turn was only reached by sliding along a curve, and the
                                // point is recorded as sliding.
                                var prevMinMaxDiff = Math.Abs(prevMinMaxForSliding.Item1.Angle2D(prevMinMaxForSliding.Item2));
                                if (prevMinMaxDiff + MathUtils.DOUBLE_EPS < ORIENTATION_CHANGE_FOR_TURNING_POINT)
                                {
                                    slidingPoints.Add(turnPointStartId);
                                }
                            }
                            firstTurnPointFound = false;
                            minMaxOrientation = null;
                            // After a turning point is found, "renewedMinMax" represents all the minimum and maximum pairs in the current sequence of orientations. We need to reset renewedMinMax to look for a larger change in orientation value for the hypothetical next turn point.
                            renewedMinMax = GetUpdatedMinMaxForOrientations(null, currOrientations.Values);
                        }
                        else
                        {
                            firstTurnPointFound = true;
                            minMaxOrientation = GetUpdatedMinMaxForOrientations(null, prevOrientations.Values, currOrientations.Values);
                        }
                    }
                    else
                    {
                        // Below the threshold, the accumulated spread is kept rather than reset,
                        // and any pending candidate is dropped.
                        renewedMinMax = updatedMinMax;
                        firstTurnPointFound = false;
                        minMaxOrientation = null;
                    }

                    turnPointStartId = voxelId;
                    prevOrientations = currOrientations;
                }
            }

            return turningPoints;
        }

        /// <summary>
        /// Takes in an existing Tuple of unit vectors and a collection of unit vectors. Returns an updated tuple,
        /// where Item1 is the combination of that existing tuple's Item1 and the given XYZ object, and Item2 is the combination of that existing tuple's Item2 and the given XYZ.
        /// Uses the Angle2D method to find the pair of techincally maximum angle.
        /// </summary>
        /// <param name="minMaxOrientation"></param>
        /// <param name="orientations"></param>
        /// <returns></returns>
        private static Tuple<XYZ, XYZ> GetUpdatedMinMaxForOrientations(Tuple<XYZ, XYZ> minMaxOrientation, params ICollection<XYZ>[] orientations)
        {
            if (minMaxOrientation == null)
            {
                // Only the first collection seeds the pair. If it is empty, null is returned even
                // when later collections have vectors.
                var first = orientations.First().FirstOrDefault();
                if (first == null)
                {
                    return null;
                }
                minMaxOrientation = Tuple.Create(first, first);
            }

            // The pair is kept as the two orientations with the widest angle found so far. A new
            // vector replaces the end it is nearer to, but only when the new pair would be wider.
            double prev = Math.Abs(minMaxOrientation.Item1.Angle2D(minMaxOrientation.Item2));
            foreach (var orientation in orientations)
            {
                foreach (var xyz in orientation)
                {
                    double rightDiff = Math.Abs(minMaxOrientation.Item2.Angle2D(xyz));
                    double leftDiff = Math.Abs(minMaxOrientation.Item1.Angle2D(xyz));
                    if (rightDiff > leftDiff + MathUtils.DOUBLE_EPS)
                    {
                        if (rightDiff > prev + MathUtils.DOUBLE_EPS)
                        {
                            minMaxOrientation = Tuple.Create(xyz, minMaxOrientation.Item2);
                            prev = rightDiff;
                        }
                    }
                    else if (leftDiff > prev + MathUtils.DOUBLE_EPS)
                    {
                        minMaxOrientation = Tuple.Create(minMaxOrientation.Item1, xyz);
                        prev = leftDiff;
                    }
                }
            }

            return minMaxOrientation;
        }

        /// <summary>
        /// Splits a slice of bounding voxels into closed loops of voxels, keeping the loops of at least 12 voxels.
        /// </summary>
        /// <param name="slice"></param>
        /// <returns></returns>
        private static List<List<int>> ConvertSliceToBoundaryLoops(ICollection<int> slice, VoxelizedBoundingSpace vbs)
        {
            List<List<int>> voxelLoops = new List<List<int>>();

            while (slice.Count > 0)
            {
                var loop = new List<int>(slice.Count);
                var voxelIdsProcessed = new HashSet<int>();
                var voxelStack = new Stack<Tuple<int, int>>();
                var voxelDictionary = new Dictionary<int, int>(slice.Count);

                // The root's parent of 0 is never looked up, because the backtrack check needs at
                // least two path entries.
                voxelStack.Push(Tuple.Create(slice.First(), 0));

                while (voxelStack.Count > 0)
                {
                    var poppedItem = voxelStack.Pop();
                    int currVoxelId = poppedItem.Item1;
                    int prevVoxelId = poppedItem.Item2;

                    if (voxelIdsProcessed.Contains(currVoxelId))
                    {
                        continue;
                    }

                    // If this is the case we are backtracking to a shorter path. The skipped elements should be deleted.
                    if (loop.Count > 1 && loop[loop.Count - 1] != prevVoxelId)
                    {
                        int prevVoxelIndex = voxelDictionary[prevVoxelId];

                        List<int> removedList = loop.GetRange(prevVoxelIndex + 1, loop.Count - prevVoxelIndex - 1);
                        loop.RemoveRange(prevVoxelIndex + 1, loop.Count - prevVoxelIndex - 1);

                        foreach (var removedVoxelId in removedList)
                        {
                            voxelDictionary.Remove(removedVoxelId);
                        }
                    }
                    voxelDictionary[currVoxelId] = loop.Count;
                    loop.Add(currVoxelId);
                    voxelIdsProcessed.Add(currVoxelId);

                    var sliceNeighbors = vbs.Neighbors(currVoxelId, Directions.HorizontalFacesAndEdges).Where(slice.Contains); // Filters the neighbors to the ones we need.

                    foreach (var neighborId in sliceNeighbors)
                    {
                        if (!voxelIdsProcessed.Contains(neighborId))
                        {
                            voxelStack.Push(Tuple.Create(neighborId, currVoxelId));
                        }
                        else if (voxelDictionary.ContainsKey(neighborId))
                        {
                            // Found a cycle.
                            int upTo = voxelDictionary[neighborId];
                            List<int> closedCycle = loop.GetRange(upTo, loop.Count - upTo);
                            if (closedCycle.Count >= 12)
                            {
                                voxelLoops.Add(closedCycle);
                            }
                        }
                    }
                }

                // The whole connected component is removed from slice, so the caller's collection
                // is consumed. The outer loop then starts over on the voxels still left.
                foreach (var voxelId in voxelIdsProcessed)
                {
                    slice.Remove(voxelId);
                }
            }

            return voxelLoops;
        }

        private List<XYZ> GetExteriorFaceNormalsForBoundingVoxel(int voxelId, VoxelizedBoundingSpace vbs)
        {
            var horizontalNeighbors = vbs.Neighbors(voxelId, Directions.HorizontalFaces);

            List<XYZ> exteriorFaceNormals = new List<XYZ>();
            for (int i = 0; i < horizontalNeighbors.Count; i++)
            {
                if (vbs.VoxelIsBounding(horizontalNeighbors[i]))
                {
                    continue;
                }
                if (vbs.GetSpaceId(horizontalNeighbors[i]) != EnvironmentSpaceId)
                {
                    continue;
                }

                // This relies on Neighbors returning one entry per direction, in the order of
                // Directions.HorizontalFaces.
                var dirAsInt3 = Directions.HorizontalFaces[i].ToInt3();
                var dirAsXyz = new XYZ(dirAsInt3.X, dirAsInt3.Y, dirAsInt3.Z);
                dirAsXyz = dirAsXyz.Divide(dirAsXyz.Length);
                exteriorFaceNormals.Add(dirAsXyz);
            }
            return exteriorFaceNormals;
        }

        /// <summary>
        /// Takes all orientations of the voxel and removes those which aren't a small angle
        /// away from an exterior face normal. The kept orientations are projected onto the horizontal plane.
        /// </summary>
        /// <param name="voxelId"></param>
        /// <param name="vbs"></param>
        private void RefineVoxelOrientations(int voxelId, VoxelizedBoundingSpace vbs)
        {
            var exteriorFaceNormals = GetExteriorFaceNormalsForBoundingVoxel(voxelId, vbs);
            var compareOrientations = vbs.GetOrientationsFromBoundingVoxel(voxelId);

            // The keys are copied because the dictionary is changed inside the loop.
            List<int> keys = new List<int>(compareOrientations.Keys);
            foreach (int key in keys)
            {
                bool removeOrientation = true;

                var orientation = compareOrientations[key];
                // The orientation is flattened to the horizontal plane. A purely vertical
                // orientation has near-zero length and is removed.
                var adjustedZOrient = new XYZ(orientation.X, orientation.Y, 0);
                var length = adjustedZOrient.Length;

                if (length > MathUtils.DOUBLE_EPS)
                {
                    adjustedZOrient.Divide(length);

                    foreach (XYZ xyzDir in exteriorFaceNormals)
                    {
                        var orientationDiff = Math.Abs(adjustedZOrient.Angle2D(xyzDir));

                        // An angle of exactly 45 degrees is kept.
                        if (orientationDiff < (Math.PI / 4) + MathUtils.DOUBLE_EPS)
                        {
                            removeOrientation = false;
                            break;
                        }
                    }
                }

                if (removeOrientation)
                {
                    compareOrientations.Remove(key);
                }
                else
                {
                    compareOrientations[key] = adjustedZOrient;
                }
            }

            if (compareOrientations.Count <= 0)
            {
                DebugMessage.Info("No good orientations for exterior bounding voxel.", "Dana Example", "03/11/2015");
            }
        }

        private void RefineOrientationsForLoop(List<int> voxelLoop, VoxelizedBoundingSpace vbs)
        {
            foreach (int voxelId in voxelLoop)
            {
                RefineVoxelOrientations(voxelId, vbs);
            }

            // Escape clause where pre-binned lines aren't prevalent enough to make this task worthwhile.
            if (voxelLoop.Count < 3)
            {
                return;
            }

            // The first two voxels are appended so every voxel, including the first and last, has
            // a neighbor on each side.
            List<Dictionary<int, XYZ>> orientationLoop = voxelLoop.Concat(voxelLoop.Take(2)).Select((voxelId) => vbs.GetOrientationsFromBoundingVoxel(voxelId)).ToList();
            // Process all those orientations of a voxel that are present in neither of its two neighbors along the loop.
            var collisionList = (from runIndex in Enumerable.Range(0, voxelLoop.Count)
                                 let dictionaryMiddle = orientationLoop.GetRange(runIndex + 1, 1)
                                 let dictionaryFirst = orientationLoop[runIndex]
                                 let dictionaryLast = orientationLoop[runIndex + 2]
                                 from middleDictionary in dictionaryMiddle
                                 from dictionaryOrientation in middleDictionary
                                 let orientationAnnotation = dictionaryOrientation.Key
                                 where !dictionaryFirst.ContainsKey(orientationAnnotation) && !dictionaryLast.ContainsKey(orientationAnnotation)
                                 select Tuple.Create(orientationAnnotation, middleDictionary));

            // The collisions are collected before removing anything, so every decision uses the
            // orientations as they were. Count > 1 keeps at least one orientation per voxel.
            foreach (var collision in collisionList.ToList())
            {
                if (collision.Item2.Count > 1)
                {
                    collision.Item2.Remove(collision.Item1);
                }
            }
        }

        private static void RemoveTurningPointsAtMinimumLengthSegments(List<int> voxelLoop, HashSet<int> slidingPoints, Dictionary<int, XYZ> turningPoints, int minSegmentLength)
        {
            // The segment query is lazy and reads turningPoints. Copying it into a list first
            // keeps the removals below from changing the segments being walked.
            var turningPointSegments = new LinkedList<Tuple<int, int>>(TraverseLoopTurnPointSegmentLengths(voxelLoop, turningPoints));

            if (turningPointSegments.Count < 3)
            {
                return;
            }

            LinkedListNode<Tuple<int, int>> currentNode = turningPointSegments.First;

            while (currentNode != null)
            {
                var currentNodeValue = currentNode.Value;
                int segment = currentNodeValue.Item2;

                if (segment >= minSegmentLength)
                {
                    currentNode = currentNode.Next;
                    continue;
                }

                // Segments form a cycle, so the neighbors wrap around the ends of the list.
                var previousNode = currentNode.Previous ?? turningPointSegments.Last;
                var nextNode = currentNode.Next ?? turningPointSegments.First;

                bool mergeWithNext = false;

                int startId = voxelLoop[currentNodeValue.Item1];
                int destroyId = voxelLoop[nextNode.Value.Item1];
                bool startSlide = slidingPoints.Contains(startId);
                bool destroySlide = slidingPoints.Contains(destroyId);

                // A sliding point is discarded in preference. Otherwise the short segment joins
                // the shorter of its two neighbors.
                if (startSlide != destroySlide)
                {
                    mergeWithNext = destroySlide;
                }
                else
                {
                    mergeWithNext = nextNode.Value.Item2 < previousNode.Value.Item2;
                }

                if (mergeWithNext)
                {
                    // Magnitude is the size of all merged nodes. Expand next node by size of current node. Effectively extends the segment forward.
                    nextNode.Value = Tuple.Create(currentNodeValue.Item1, (nextNode.Value.Item2 + segment));
                }
                else
                {
                    // Expand previous node by size of current node. Effectively extends the segment backwards.
                    previousNode.Value = Tuple.Create(previousNode.Value.Item1, (previousNode.Value.Item2 + segment));
                }
                // After a forward merge, the enlarged next node is visited next, so it is checked
                // again against the minimum.
                nextNode = currentNode.Next;
                turningPointSegments.Remove(currentNode);
                currentNode = nextNode;

                // Discard the turning point that no longer starts a segment.
                turningPoints.Remove(mergeWithNext ? destroyId : startId);
            }
        }

        private Dictionary<int, XYZ> ComputeDivisionPointsForLoop(List<int> voxelLoop, VoxelizedBoundingSpace vbs, Dictionary<int, XYZ> turningPoints)
        {
            Dictionary<int, XYZ> divisions = new Dictionary<int, XYZ>(); // List of voxels that act as the endpoints for division lines in the X or Y direction.
            // A breadth below 1 turns off division points and keeps the divisions below from
            // dividing by zero.
            if (SolarRadiationVoxelBreadth < 1)
            {
                return divisions;
            }

            foreach (var segment in TraverseLoopTurnPointSegmentLengths(voxelLoop, turningPoints).Where((pair) => pair.Item2 > SolarRadiationVoxelBreadth))
            {
                // Guarantee at least one division point per segment.
                int divisionCount = Math.Max(1, (segment.Item2 / SolarRadiationVoxelBreadth) - 1);
                int strideLength = segment.Item2 / (divisionCount + 1);

                for (int i = 0; i < divisionCount; i++)
                {
                    int strideIndex = segment.Item1 + (i + 1) * strideLength;
                    // The segment length is at most the loop length, so a single wrap brings the
                    // index back into range.
                    if (strideIndex >= voxelLoop.Count)
                    {
                        strideIndex -= voxelLoop.Count;
                    }

                    int divisionId = voxelLoop[strideIndex];
                    var orientations = vbs.GetOrientationsFromBoundingVoxel(divisionId);

                    XYZ meanVec;
                    if (ComputeMeanOrientation(orientations.Values, out meanVec) && meanVec.Length > MathUtils.DOUBLE_EPS)
                    {
                        // Orientations point outward, so the mean is negated, which makes the
                        // division line run inward like a turning point's.
                        divisions.Add(divisionId, meanVec.Divide(-1.0 * meanVec.Length));
                    }
                }
            }

            return divisions;
        }

        private static bool ComputeMeanOrientation(IEnumerable<XYZ> list, out XYZ meanVec)
        {
            meanVec = null;
            // false means no mean, for a null or empty list.
            if (list == null || list.Count() == 0)
            {
                return false;
            }

            meanVec = new XYZ(list.Average(dir => dir.X), list.Average(dir => dir.Y), list.Average(dir => dir.Z));
            return true;
        }

        private static IEnumerable<Tuple<int, int>> TraverseLoopTurnPointSegmentLengths(List<int> voxelLoop, Dictionary<int, XYZ> turningPoints)
        {
            if (voxelLoop == null || turningPoints == null || voxelLoop.Count < 2 || turningPoints.Count < 2)
            {
                return Enumerable.Empty<Tuple<int, int>>();
            }

            // The turning point voxels of the loop with their indices in the bounding loop.
            var filteredVoxelIds = voxelLoop.Select((voxelId, index) => new { voxelId = voxelId, index = index })
                                            .Where(tuple => turningPoints.ContainsKey(tuple.voxelId));
            // With fewer than two turning points there are no segments, so such a loop gets no
            // merging and no division points.
            if (filteredVoxelIds.Count() < 2)
            {
                return Enumerable.Empty<Tuple<int, int>>();
            }

            // Each turning point is paired with the next one, and the last is paired with the
            // first. Example with a 20-voxel loop and turning points at 3, 9 and 15: (3,6), (9,6),
            // (15,8). The lengths always sum to the loop length.
            var nextPointEnumeration = filteredVoxelIds.Skip(1).Concat(filteredVoxelIds.Take(1));

            // For each turning point, select its index in the loop and the number of loop voxels up to the next turning point.
            return nextPointEnumeration.Zip(filteredVoxelIds, (next, current) => Tuple.Create(current.index, ((next.index < current.index) ?
                                                                                    next.index - current.index + voxelLoop.Count :
                                                                                    next.index - current.index)));
        }

        #endregion Methods for computing where to divide the perimeter


        #region Debug methods

        private static void WarnIfSpaceVoxelMismatch(IEnumerable<Space> spaces)
        {
            foreach (var space in spaces)
            {
                WarnIfSpaceVoxelMismatch(space);
            }
        }

        private static void WarnIfSpaceVoxelMismatch(Space space)
        {
            int storedVoxelCount = space.NumVoxels;
            int voxelSetCount =  space.VoxelIds.Count;
            // NumVoxels is stored apart from the voxel set. Every merge must update both.
            if (storedVoxelCount != voxelSetCount)
            {
                DebugMessage.Warn("Detected mismatch between a space's NumVoxels and its actual voxel count.", "Dana Example", "14/10/15");
            }
        }

        private static void DrawTurningPoints(IDictionary<int, XYZ> turningPoints)
        {
            foreach (var turnpoint in turningPoints)
            {
                int voxelId = turnpoint.Key;
                XYZ orientation = turnpoint.Value;
                // Create a new turn voxel.
                VoxelDB.Instance.Connection.SetTurnPointVoxel(voxelId);
                VoxelDB.Instance.Connection.SetVoxelOrientation(voxelId, orientation.X, orientation.Y, orientation.Z);
            }
        }

        private static void DumpToFile(string filePath, string content)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
            File.WriteAllText(filePath, content);
        }

        /// <summary>
        /// dumps voxels of multiple spaces into single text file
        /// </summary>
        /// <param name="vbs"></param>
        /// <param name="spaces"></param>
        /// <param name="offsetFactor"></param>
        /// <returns></returns>
        private static string GenerateVoxelSpacesDump(VoxelizedBoundingSpace vbs, IEnumerable<Space> spaces, double offsetFactor = 1.0)
        {
            // NOTE: using StringBuilder for string concatenation is efficient
            StringBuilder fileData = new StringBuilder();

            // calculate center for offsets
            XYZ offset = new XYZ(vbs.MaxXYZ);
            offset.Add(vbs.MinXYZ);
            offset.Divide(2);

            // Each space gets its own category code, in the order given.
            int spaceCategoryId = 0;
            foreach (var space in spaces)
            {
                XYZ centroid = ComputeCentroidForVoxelSet(vbs, space.VoxelIds);

                XYZ centroidOffset = centroid.Subtract(offset);
                centroidOffset.Mult(offsetFactor);

                fileData.Append(GenerateVoxelSpaceDump(vbs, space, centroidOffset, spaceCategoryId++));
            }

            return fileData.ToString();
        }

        /// <summary>
        /// dump voxel info of set of voxel ids, add big offset so voxels are grouped together for visualization
        /// </summary>
        /// <param name="vbs"></param>
        /// <param name="spaceVoxelIds"></param>
        /// <param name="offset"></param>
        /// <param name="categoryCode"></param>
        /// <returns></returns>
        private static string GenerateVoxelSetDump(VoxelizedBoundingSpace vbs, IEnumerable<int> spaceVoxelIds, XYZ offset, int categoryCode)
        {
            // NOTE: using StringBuilder for string concatenation is efficient
            StringBuilder fileData = new StringBuilder();

            foreach (var voxelId in spaceVoxelIds)
            {
                XYZ center = new XYZ(vbs.Center(voxelId));
                if (offset != null)
                {
                    center.Add(offset);
                }
                // Each line holds x, y, z and the category, written with the current culture's
                // number format.
                fileData.AppendFormat("{0}, {1}, {2}, {3}\n", center.X, center.Y, center.Z, categoryCode);
            }

            return fileData.ToString();
        }

        /// <summary>
        /// dump space by adding big offset so voxels are grouped together for visualization
        /// </summary>
        /// <param name="vbs"></param>
        /// <param name="space"></param>
        /// <param name="offset"></param>
        /// <param name="categoryCode"></param>
        /// <returns></returns>
        private static string GenerateVoxelSpaceDump(VoxelizedBoundingSpace vbs, Space space, XYZ offset, int categoryCode)
        {
            return GenerateVoxelSetDump(vbs, space.VoxelIds, offset, categoryCode);
        }

        #endregion Debug methods
    }
}
