using System;
using System.Linq;

namespace AnalyticalVolumes
{
    // Delegate for checking connectedness between a voxel and its neighbor
    // along the direction from voxel to its neighbor.
    public delegate bool ConnectednessPredicate(int voxelId, int adjacentVoxelId);

    // Delegate for checking whether a voxel satisfies some condition.
    public delegate bool VoxelPredicate(VoxelizedBoundingSpace vbs, int voxelId);
}

namespace AnalyticalVolumes.Interfaces
{
    public interface ISpaceDetectionAlgorithm : IAlgorithm
    {
        /// <summary>
        /// Returns success as a bool; the environment space id comes back through the out parameter
        /// and the detected spaces through Spaces.
        /// </summary>
        bool ComputeSpacesForModel(IModel iModel, bool bStoreVoxelIdsInSpaces, out int environmentSpaceId);

        Spaces Spaces { get; }
    }
}
