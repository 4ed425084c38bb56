/*
 * Holds a voxelized bounding space, a start point and a unit direction, checked once at
 * construction, and hands them to a new VoxelsAlongLineEnumerator each time it is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AnalyticalVolumes.Interfaces;
using AnalyticalVolumes.Geometry;

namespace AnalyticalVolumes
{
    public class VoxelsAlongLineCollection : IEnumerable
    {
        private IVoxelizedBoundingSpace _vbs;
        private XYZ _startPoint;
        private UnitVector3D _direction;

        public VoxelsAlongLineCollection(IVoxelizedBoundingSpace vbs, XYZ startPoint, UnitVector3D direction)
        {
            if (vbs == null || startPoint == null || direction == null)
                throw new ArgumentNullException("VoxelsAlongLineCollection constructor has Invalid input(s).");

            // Rejects any voxel size below MathUtils.DOUBLE_EPS, which includes zero and negative
            // sizes.
            if (vbs.VoxelSize < MathUtils.DOUBLE_EPS)
                throw new ArgumentException("VoxelSize should be greater than zero.");

            _vbs = vbs;
            _startPoint = startPoint;
            _direction = direction;
        }

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        /// <summary>
        /// The public typed method lets foreach bind to it directly instead of going through the
        /// non-generic interface; each call starts a fresh walk from the stored inputs.
        /// </summary>
        public VoxelsAlongLineEnumerator GetEnumerator()
        {
            return new VoxelsAlongLineEnumerator(_vbs, _startPoint, _direction);
        }
    }
}
