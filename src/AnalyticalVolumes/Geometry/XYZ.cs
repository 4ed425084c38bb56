using System;

namespace AnalyticalVolumes.Geometry
{
  /// <summary>
  /// Models a 3D point or vector. Pretty straightforward.
  /// </summary>
  public class XYZ
  {
    /// <summary>
    /// Length tolerance
    /// </summary>
    public const double LENGTH_TOLERANCE = 0.0001;

    /// <summary>
    /// X of the vector
    /// </summary>
    private double _x;

    /// <summary>
    /// Y of the vector
    /// </summary>
    private double _y;

    /// <summary>
    /// Z of the vector
    /// </summary>
    private double _z;

    /// <summary>
    /// Constructor with assignment to each X,Y,Z value.
    /// </summary>
    public XYZ(double x, double y, double z)
    {
      _x = x;
      _y = y;
      _z = z;
    }
    public XYZ(XYZ other)
    {
      _x = other.X;
      _y = other.Y;
      _z = other.Z;
    }

    public double X
    {
      get { return _x; }
    }

    public double Y
    {
      get { return _y; }
    }

    public double Z
    {
      get { return _z; }
    }

    public XYZ AsUnit
    {
      get
      {
        // Returns null when Length is within DOUBLE_EPS of zero, so callers must check before use.
        if (MathUtils.AlmostZero(Length))
        {
          DebugMessage.Warn("The length of the XYZ is 0.0 so it cannot be normalized.", "Ixvirio Zenvano", "03/14/2012");
          return null;
        }
        return new XYZ(X / Length, Y / Length, Z / Length);
      }
    }

    /// <summary>
    /// Hashes exact component values to match the exact comparison in Equals, so points equal only
    /// within a tolerance can hash differently.
    /// </summary>
    public override int GetHashCode()
    {
      int hash = 17;
      hash = hash * 23 + X.GetHashCode();
      hash = hash * 23 + Y.GetHashCode();
      hash = hash * 23 + Z.GetHashCode();
      return hash;
    }

    public override bool Equals(object obj)
    {
      var o = obj as XYZ;
      return (null != o) && (o.X == X && o.Y == Y && o.Z == Z);
    }

    /// <summary>
    /// Gets an XYZ object indicating the directed vector from this XYZ to the given object's value.
    /// </summary>
    /// <param name="To"> The XYZ object pointed to </param>
    public XYZ VectorTo(XYZ To)
    {
      // Returns a new XYZ; neither operand changes.
      return new XYZ(To.X - X, To.Y - Y, To.Z - Z);
    }

    /// <summary>
    /// Gets the cross product of this object and the given XYZ object.
    /// </summary>
    /// <param name="vec"> The XYZ object to take cross product with </param>
    /// <returns> An XYZ object representing the result. </returns>
    public XYZ CrossProduct(XYZ vec)
    {
      return new XYZ(Y * vec.Z - Z * vec.Y,  Z * vec.X - X * vec.Z, X * vec.Y - Y * vec.X);
    }

    /// <summary>
    /// Length of the vector
    /// </summary>
    public double Length
    {
      get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
    }

    /// <summary>
    /// Scales this object by the given scalar.
    /// </summary>
    /// <param name="step"> The step value to scale this </param>
    public XYZ Mult(double step)
    {
      // Mutates this instance and returns it for chaining; use Clone first to keep the original.
      _x *= step;
      _y *= step;
      _z *= step;
      return this;
    }

    /// <summary>
    /// Divides this object by a scalar.
    /// </summary>
    /// <param name="step"> The scalar to divide by </param>
    public XYZ Divide(double step)
    {
      // On a near-zero divisor, returns null and leaves the components unchanged.
      if (MathUtils.AlmostZero(step))
      {
        DebugMessage.Warn("Divide function is passed a 0.0 parameter.", "Ixvirio Zenvano", "03/14/2012");
        return null;
      }
      _x /= step;
      _y /= step;
      _z /= step;
      return this;
    }

    /// <summary>
    /// Add another XYZ object
    /// </summary>
    /// <param name="other"> The XYZ to be added to this object </param>
    /// <returns> The result of this add operation</returns>
    public XYZ Add(XYZ other)
    {
      // Mutates in place like Mult.
      _x += other.X;
      _y += other.Y;
      _z += other.Z;
      return this;
    }

    /// <summary>
    /// Substract this XYZ object by given another object
    /// </summary>
    /// <param name="other"> The XYZ to be subtracted from this one </param>
    public XYZ Subtract(XYZ other)
    {
      _x -= other.X;
      _y -= other.Y;
      _z -= other.Z;
      return this;
    }

    /// <summary>
    /// Clone this object.
    /// </summary>
    /// <returns> The XYZ object cloned instance </returns>
    public XYZ Clone
    {
      get
      {
        return new XYZ(X, Y, Z);
      }
    }

    /// <summary>
    /// Returns a new XYZ object with its values reversed.
    /// </summary>
    /// <returns> The XYZ cloned object instance with reversed values </returns>
    public XYZ ReverseCopy
    {
      get
      {
        return new XYZ(-X, -Y, -Z);
      }
    }

    /// <summary>
    /// Calculates the next XYZ for the given direction and distance.
    /// </summary>
    /// <param name="dir"> The XYZ which holds the direction </param>
    /// <param name="distance"> The distance to proceed </param>
    public XYZ NextXYZAlongDirection(XYZ dir, double distance)
    {
      // dir need not be unit length; only its direction counts, but its length must be nonzero.
      // Example: dir (3,4,0) with distance 10 gives step 2 and offset (6,8,0).
      var step = distance / dir.Length;
      return new XYZ(X + dir.X * step, Y + dir.Y * step, Z + dir.Z * step);
    }

    /// <summary>
    /// Return the angle in 2D in radians in the range [-Pi, Pi].
    /// </summary>
    public double Angle2D(XYZ other)
    {
      // Signed angle from this to other in the XY plane, positive counterclockwise; Z is ignored.
      // Example: (1,0) to (0,1) gives cross 1 and dot 0, so Pi/2.
      var crossX = X * other.Y - Y * other.X;
      var dotXY = X * other.X + Y * other.Y;
      var ret = Math.Atan2(crossX, dotXY);
      // Snaps tiny rounding results to exactly 0.
      if (MathUtils.AlmostZero(ret))
      {
        ret = 0.0;
      }
      return ret;
    }
  }
}
