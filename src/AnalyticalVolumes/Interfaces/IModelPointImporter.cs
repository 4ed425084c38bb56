/*
 * Declares how points are fed into a model: annotated points, optionally with an orientation, are
 * added inside paired Start/End calls for horizontal bounding curves and elements, and EndImport
 * closes the import.
 */
using AnalyticalVolumes.Geometry;

namespace AnalyticalVolumes.Interfaces
{
    public interface IModelPointImporter
    {
        void AddPoint(int annotation, XYZ xyz);
        void AddPointWithOrientation(int annotation, XYZ point, XYZ orientation);
        void EndImport();
        void StartHorizontalBoundingCurve(int annotation);
        void EndHorizontalBoundingCurve();
        void StartElement(int nCavityAnnotation);
        void EndElement();
        int nTotalVoxels { get; }
    }
}
