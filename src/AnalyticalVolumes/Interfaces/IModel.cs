using System.Collections.Generic;
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.Visualizers;

namespace AnalyticalVolumes.Interfaces
{
    /// <summary>
    /// A model is also a point importer, so its geometry is fed in through the IModelPointImporter
    /// members.
    /// </summary>
    public interface IModel : IModelPointImporter
    {
        // Dimension of cubic voxel (in meters).
        double VoxelSize { get; }

        // The VoxelizedBoundingSpace underlying this model.
        IVoxelizedBoundingSpace VoxelizedBoundingSpace { get; }

        // this is the distance, in meters, for which "Core" is defined as a neighborhood
        // around any BE voxel.
        double CoreOffset { get; }

        double SolarRadiationDepthLimit { get; }
        double SolarRadiationBreadthLimit { get; }
        bool IsDividePerimeter { get; }

        // The Statistics object to be used by the model.
        IStatistics Statistics { get; set; }

        bool DBGStoreVoxelIdsInSpaces(bool bValue);
        void setDebugMode(string strDebugModeName, bool bOnOrOff);
        bool isDebugModeSet(string strDebugModeName);

        Spaces Spaces { get; }
        int GetNumVoxelsInSpace(int spaceId);
        double GetVoxelizedSpaceVolume(int spaceId);
        /// <summary>
        /// Compare space ids through IsSpaceIdValid rather than against a hard-coded value.
        /// </summary>
        int InvalidSpaceId();
        bool IsSpaceIdValid(int spaceId);
        int GetEnvironmentSpaceId();

        int GetSpaceIdFor3DPoint(XYZ point);
        /// <summary>
        /// Returns a list, so a point may map to no thermal zone or to several.
        /// </summary>
        List<int> GetThermalZonesFor3DPoint(XYZ point);
        ModelVisualizer Visualizer { get; }
    }
}
