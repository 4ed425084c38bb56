using System.Collections.Generic;
using System.Linq;
using AnalyticalVolumes.Geometry;

namespace AnalyticalVolumes
{
    /// <summary>
    /// The data of one bounding voxel: the annotations of the points that fell into it,
    /// and the orientation given with the points of each annotation.
    /// </summary>
    class BoundingVoxelInfo
    {
        /// <summary>
        /// A set, so an annotation given by many points is held once.
        /// </summary>
        private HashSet<int> _annotations = new HashSet<int>();

        /// <summary>
        /// One orientation per annotation. AddOrientation overwrites, so the last orientation given
        /// for an annotation wins.
        /// </summary>
        private Dictionary<int, XYZ> _orientations = new Dictionary<int, XYZ>();

        public ISet<int> Annotations
        {
            get { return _annotations; }
        }

        public Dictionary<int, XYZ> Orientations
        {
            get { return _orientations; }
        }

        public void AddAnnotation(int annotation)
        {
            _annotations.Add(annotation);
        }

        public void AddOrientation(int annotation, XYZ orientation)
        {
            _orientations[annotation] = orientation;
        }

        public void ClearVoxelInfo()
        {
            _annotations.Clear();
            _orientations.Clear();
        }

        public string AsString()
        {
            return "[B: " + Utils.MakeString(_annotations.ToList(), ',') + "]";
        }
    }
}
