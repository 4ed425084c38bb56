/*
 * Declares a zoning step over a model and its spaces, exposing the resulting zone spaces and core
 * ids.
 */
using System.Collections.Generic;

namespace AnalyticalVolumes.Interfaces
{
    public interface IThermalZoningAlgorithm : IAlgorithm
    {
        bool ComputeThermalZonesForModel(IModel iModel, Spaces originalSpaces, out int environmentSpaceId);
        Spaces TZSpaces { get; }
        HashSet<int> CoreZoneIds { get; }
    }
}
