using System;

namespace AnalyticalVolumes
{
  /// <summary>
  /// This class contains a set of static utility functions commonly used in many places.
  /// Therefore, I think it makes sense to group them here.
  /// </summary>
  public class MathUtils
  {
    /// <summary>
    /// Default double epsilon value.
    /// </summary>
    public const double DOUBLE_EPS = 0.000000001;

    /// <summary>
    /// Determine if the 2 given doubles are equal within a relative tolerance.
    /// </summary>
    /// <param name="d1"> The 1st double number. </param>
    /// <param name="d2"> The 2nd double number. </param>
    public static bool AlmostEqual(double d1, double d2)
    {
      // The tolerance scales with |d1|+|d2|. Example: 1e6 and 1e6+0.001 sum to about 2e6, allowing
      // 0.002, so they count as equal.
      double diff = Math.Abs(d1) + Math.Abs(d2);
      // Near zero the relative tolerance vanishes, so pairs whose magnitudes sum below DOUBLE_EPS
      // are treated as equal.
      if (diff < DOUBLE_EPS)
      {
        return true;
      }

      return Math.Abs(d1 - d2) <= (diff * DOUBLE_EPS);
    }

    /// <summary>
    /// Determine if the given double is close enough to 0 so we can treat it as 0.
    /// </summary>
    /// <param name="d1"> The double number </param>
    public static bool AlmostZero(double d1)
    {
      // Absolute test with strict bounds: exactly plus or minus DOUBLE_EPS is not zero.
      return d1 < DOUBLE_EPS && d1 > -DOUBLE_EPS;
    }

    /// <summary>
    /// Determine if the given double is close enough to 1 so we can treat it as 1.
    /// </summary>
    /// <param name="d1"> The double number </param>
    public static bool AlmostOne(double d1)
    {
      // Absolute tolerance of 2e-9 around 1.
      return Math.Abs(d1 - 1.0) <= 2 * DOUBLE_EPS;
    }
  }
}
