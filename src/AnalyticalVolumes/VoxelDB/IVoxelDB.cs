/*
 * Declares a disposable voxel store that takes a bounding box and voxel size, tags voxel ids by
 * kind, level, label or orientation, and records named markers, with IsPresent as a flag callers
 * can test.
 */
using System;

namespace AnalyticalVolumes.VoxelDB
{
    // A very simple database of voxels.
    interface IVoxelDB : IDisposable
    {
        bool IsPresent { get; }

        void SetVoxelizedBoundingSpace(double xmin, double ymin, double zmin,
                                       double xmax, double ymax, double zmax, double voxelsize);
        void SetExteriorBoundingVoxel(int id);
        void SetInteriorBoundingVoxel(int id);
        void SetVirtualBoundingVoxel(int id);
        void SetSpaceVoxel(int id);
        void SetTurnPointVoxel(int id);
        void SetVoxelLevel(int id, int level);
        void SetVoxelLabel(int id, string label);
        void SetVoxelOrientation(int id, double xDir, double yDir, double zDir);
        void PlaceMarker(string name);
    }
}
