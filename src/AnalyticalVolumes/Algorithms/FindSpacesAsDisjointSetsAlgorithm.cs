using AnalyticalVolumes.Interfaces;
using AnalyticalVolumes.Geometry;

namespace AnalyticalVolumes.Algorithms
{
    //////////////////////////////////////////////////////////////////////////
    // This algorithm uses the disjoint-sets algorithm to divide up
    /// the space between the bounding voxels.  Computing the disjoint-sets
    /// of the voxel array of the model's bounding space is a much faster
    /// way to find all of the spaces (as sets of voxels).
    /// @precondition The model's bounding voxels are set.
    /// @postcondition The model's bounding space is set.
    public class FindSpacesAsDisjointSetsAlgorithm : ISpaceDetectionAlgorithm
    {
        public Spaces Spaces { get; private set; }
        public string Name { get { return "FindSpacesAsDisjointSetsAlgorithm"; } }
        public IStatistics Statistics { get; set; }

        public FindSpacesAsDisjointSetsAlgorithm()
        {
            Statistics = new MinStatistics();
        }

        /// <summary>
        /// Checks to see if the supplied voxel is a deep space voxel, that is, none of
        /// its face neighbors is invalid or bounding.
        /// </summary>
        /// <param name="vbs">the voxelized bounding space</param>
        /// <param name="voxelId">the voxel to check</param>
        private bool IsDeepSpaceVoxel(VoxelizedBoundingSpace vbs, int voxelId)
        {
            //Now process voxels for deep space
            int siblingVoxelId;
            // A voxel on the edge of the grid has an invalid neighbour, so it is never deep.
            foreach (Direction di in Directions.Faces)
            {
                siblingVoxelId = vbs.NextInDirection(voxelId, di);
                //if the next direction is an invalid voxel, then this voxel isn't a deep space
                if (VoxelizedBoundingSpace.InvalidVoxelId == siblingVoxelId)
                    return (false);
                //if the sibling voxel is bounding, then this voxel isn't a deep space
                if (vbs.VoxelIsBounding(siblingVoxelId))
                    return (false);
            }
            //when you get here, this is clearly a deep space
            return (true);
        }

        /// <summary>
        /// Run the space detection algorithm with the supplied model.
        /// </summary>
        /// <param name="iModel">the model whose voxelized bounding space is divided up</param>
        /// <param name="bStoreVoxelIdsInSpaces">store all of the voxel ids in the spaces structure</param>
        /// <param name="environmentSpaceId">the id of the space that contains the exterior voxel</param>
        /// <returns>
        /// false on failure, otherwise true.
        /// The algorithm sets the Spaces of the model's bounding space.
        /// </returns>
        public bool ComputeSpacesForModel(IModel iModel, bool bStoreVoxelIdsInSpaces, out int environmentSpaceId)
        {
            // A second run on the same instance is allowed and replaces the earlier spaces. The
            // warning only flags it.
            if (Spaces != null)
            {
                DebugMessage.Warn("Something's fishy - ComputeSpacesForModel was called after spaces had already been computed. Please file a bug report.", "Dana Reed", "4/14/2014");
            }

            // Every failure path leaves the out value at InvalidSpaceId and Spaces null, because
            // Spaces is only assigned once every voxel has been placed.
            environmentSpaceId = Spaces.InvalidSpaceId;

            Spaces = null;
            VoxelizedBoundingSpace vbs = iModel.VoxelizedBoundingSpace as VoxelizedBoundingSpace;


            //Run the actual algorithm to create the spaces from the "voxel array"
            VoxelizedBoundingSpace.FaceConnectedComponents faceConnectedDisjointSets = null;
            try
            {
                // Any exception while building the components fails the run with false instead of
                // reaching the model.
                faceConnectedDisjointSets = vbs.DetermineFaceConnectedComponents(VoxelPredicateFunctions.IsSpaceVoxel);
            }
            catch
            {
                return false;
            }


            // Subset indices are taken to start at 0, so the count is the largest index plus one;
            // e.g. indices 0, 1 and 3 give 4 spaces. With no components at all the count is 0.
            int numSpaces = -1;
            foreach (var objSubsetInfo in faceConnectedDisjointSets.GetFaceConnectedComponentsEnumerator())
            {
                if (objSubsetInfo.SubsetIndex > numSpaces)
                    numSpaces = objSubsetInfo.SubsetIndex;
            }
            numSpaces = numSpaces + 1;

            if (iModel.isDebugModeSet("AV_DumpVoxelModelStatistics"))
            {
                Statistics.Log(string.Format("{0}.Process called", Name));
                Statistics.Log(string.Format(" VBS dimensions: {0}*{1}*{2}={3} voxels", 
                    vbs.VoxelCountX, vbs.VoxelCountY, vbs.VoxelCountZ, vbs.VoxelCount));
                Statistics.Accumulate("Spaces found using DisjointSets", numSpaces);
            }


            //allocate a new model space array
            Spaces spaces = new Spaces(numSpaces);
            
            //This is the voxel id of the first voxel which is guaranteed to be end up
            //in the exterior space (outside the model).
            int firstExteriorVoxelId = vbs.VoxelCoordinatesToId(0, 0, 0);
            int exteriorSpaceId = Spaces.InvalidSpaceId;

            foreach (var objSubsetInfo in faceConnectedDisjointSets.GetFaceConnectedComponentsEnumerator())
            {
                Space newSpace;
                // A subset index past the spaces held so far must be exactly the next one. Any gap
                // means the enumeration and the spaces disagree, and the run fails.
                if (objSubsetInfo.SubsetIndex >= spaces.NumSpaces)
                {
                    newSpace = spaces.NewSpace();
                    if (spaces.NumSpaces != objSubsetInfo.SubsetIndex + 1)
                    {
                        DebugMessage.Warn("Inconsistency between newSpaceId and objSubsetInfo.SubsetIndex.", "Dana Reed", "4/22/2014");
                        return false;
                    }
                }
                else
                {
                    newSpace = spaces[objSubsetInfo.SubsetIndex];
                }

                int currentVoxelId = objSubsetInfo.ObjIndex;
                if (!vbs.IsVoxelIdValid(currentVoxelId))
                {
                    DebugMessage.Warn("Inconsistency: invalid voxel id objSubsetInfo.ObjIndex.", "Dana Reed", "4/22/2014");
                    return false;
                }

                //increment the number of voxels in the space, regardless of whether the voxel ids are stored
                newSpace.IncrementNumVoxels();

                // The grid corner (0,0,0) lies in the buffer layers the model adds around its box,
                // so the component holding it is the exterior.
                if (currentVoxelId == firstExteriorVoxelId)
                {
                    //remember which one is the exterior space
                    exteriorSpaceId = objSubsetInfo.SubsetIndex;
                }

                //set the space id of the voxel
                bool spaceIdSet = vbs.SetSpaceId(currentVoxelId, newSpace.Id, bReplace:false);
                // bReplace false keeps the first space a voxel was given. A second assignment is
                // only warned about, and the voxel is still counted in this space.
                if (!spaceIdSet)
                {
                    DebugMessage.Warn("Voxel added to more than one space?", "Dana Reed", "4/25/2014");
                }
                if (bStoreVoxelIdsInSpaces)
                    newSpace.StoreVoxel(currentVoxelId);
            }

            // If no component holds the corner voxel there is no environment space, and the whole
            // run fails.
            if(exteriorSpaceId == Spaces.InvalidSpaceId)
            {
                //This means we...didn't find the exterior space...  Uh-oh.
                DebugMessage.Warn("Failed to find exterior space.", "Dana Reed", "4/25/2014");
                return false;
            }

            //return the id of the space that contains the exterior voxel
            environmentSpaceId = spaces[exteriorSpaceId].Id;

            if (iModel.isDebugModeSet("AV_DumpVoxelModelStatistics"))
            {
                Statistics.Accumulate("Spaces Reported", spaces.NumSpaces);
            }

            // Assigned last, so callers never see partly filled spaces.
            Spaces = spaces;

            return true;
        }
    }

} //end of namespace AnalyticalVolumes
