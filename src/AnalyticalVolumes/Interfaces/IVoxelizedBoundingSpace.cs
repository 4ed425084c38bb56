using System.Collections.Generic;
using System.Collections.ObjectModel;
using AnalyticalVolumes.Geometry;

namespace AnalyticalVolumes.Interfaces
{
    public interface IVoxelizedBoundingSpace
    {
        // Dimension of cubic voxel (in meters).
        double VoxelSize { get; }

        // Total number of voxels in the bounding space.
        int VoxelCount { get; }

        // Low and high ends of the range of the bounding space.
        XYZ MinXYZ { get; }
        XYZ MaxXYZ { get; }

        // Returns the next voxel from the current one in a given direction.
		int NextInDirection(int current, Direction dir);




        // Calculates the ID of a voxel from its coordinates on the 3 axes.
        int VoxelCoordinatesToId(int nX, int nY, int nZ);

        /// <summary>
        /// One overload takes an XYZ, the other its three coordinates.
        /// </summary>
        int GetVoxelIdForPoint(XYZ xyz);
        int GetVoxelIdForPoint(double x, double y, double z);
        XYZ Center(int voxelId);
        XYZ MinCorner(int id);

        int StrideX { get; }
        int StrideY { get; }
        int StrideZ { get; }

        // Returns the (up to) 26 voxel IDs that directly neighbor the indicated
        // voxel id.
        List<int> Neighbors(int current);

        /// <summary>
        /// Subsets of Neighbors; FaceOrEdgeNeighbors joins the face and edge lists.
        /// </summary>
        List<int> FaceNeighbors(int current);
        List<int> EdgeNeighbors(int current);
        List<int> FaceOrEdgeNeighbors(int current);
        List<int> VertexNeighbors(int current);

        void AddAnnotationToBoundingVoxel(int voxelId, int annotation, bool create, bool clearExisting);

		/// <summary>
		/// The out set receives the voxel's annotations; use the overload below when they are not
		/// needed.
		/// </summary>
		bool VoxelIsBounding(int voxelId, out ISet<int> annotations);

		int GetSpaceId(int voxelId);
		/// <summary>
		/// bReplace is optional and defaults to false.
		/// </summary>
		bool SetSpaceId(int voxelId, int spaceId, bool bReplace = false);

		// Same as VoxelIsBounding(voxelId, out annotations)
		// but without extracting annotations.
		bool VoxelIsBounding(int voxelId);

		string VoxelInfoAsString(int voxelId);

		/// <summary>
		/// Exposed read-only, so callers cannot add, remove or replace basis vectors through this
		/// collection.
		/// </summary>
		ReadOnlyCollection<UnitVector3D> BasisVectors { get; }

		/// <summary>
		/// Check ids with this before passing them to the per-voxel lookups.
		/// </summary>
		bool IsVoxelIdValid(int voxelId);
    }
}
