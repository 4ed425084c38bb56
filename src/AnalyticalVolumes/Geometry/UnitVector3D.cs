/*
 * Stores a 3D direction scaled to length one, built from an XYZ or from three components, and
 * replaces a null or near-zero input with the X axis after logging a warning. DotProduct
 * multiplies the stored components of two such vectors.
 */
namespace AnalyticalVolumes.Geometry
{
    using System;

    public class UnitVector3D
    {
        private XYZ _vector;

        public UnitVector3D(XYZ vector)
        {
            if (vector == null)
            {
                DebugMessage.Warn("Input XYZ is null.", "Alex Doe", "02/10/2012");
                _vector = new XYZ(1, 0, 0);
                return;
            }
            var length = vector.Length;
            if (MathUtils.AlmostZero(length))
            {
                DebugMessage.Warn(
                    "Input XYZ has zero length which cannot be converted to UnitVector3D, a default vector {1.0, 0.0, 0.0} is created instead.", "Alex Doe", "07/09/2012");

                _vector = new XYZ(1, 0, 0);
                return;
            }
            // Each component is divided by the length, so (3, 0, 4) with length 5 becomes (0.6, 0,
            // 0.8).
            _vector = new XYZ(vector.X / length, vector.Y / length, vector.Z / length);
        }

        public UnitVector3D(double x, double y, double z)
        {
            var sqLength = x * x + y * y + z * z;
            // Comparing the squared length with 1e-18 treats any length below 1e-9 as zero,
            // without taking a square root.
            if (sqLength < 1e-18)
            {
                DebugMessage.Warn("Zero x, y and z are passed so that UnitVector3D cannot be constructed," +
                    " a default vector {1.0, 0.0, 0.0} is created instead.", "Alex Doe", "07/09/2012");
                _vector = new XYZ(1, 0, 0);
                return;
            }
            var length = Math.Sqrt(sqLength);
            _vector = new XYZ(x / length, y / length, z / length);
        }

        public double DotProduct(UnitVector3D vector2)
        {
            // vector2 is dereferenced directly, so it must not be null.
            var nv2 = vector2.NormalizedXYZ;
            return nv2.X * _vector.X + nv2.Y * _vector.Y + nv2.Z * _vector.Z;
        }

        public XYZ NormalizedXYZ
        {
            get
            {
                return _vector;
            }
        }
    }
    
}
