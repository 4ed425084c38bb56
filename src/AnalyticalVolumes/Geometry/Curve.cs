using System.Collections.Generic;

namespace AnalyticalVolumes.Geometry
{
  /// <summary>
  /// A class that represents 3D or 2D curve as an ordered list of points.
  /// </summary>
  public class Curve
  {
    private List<XYZ> _xyzs = new List<XYZ>();

    public void Add(XYZ xyz)
    {
      _xyzs.Add(xyz);
    }

    public void Add(IList<XYZ> xyzs)
    {
      _xyzs.AddRange(xyzs);
    }

    /// <summary>
    /// Index must lie in [0, Count).
    /// </summary>
    public XYZ GetItemAt(int index)
    {
      return _xyzs[index];
    }

    public int Count
    {
      get
      {
        return _xyzs.Count;
      }
    }

    public Curve Clone
    {
      get
      {
        // The new list holds the same XYZ instances, so XYZ's in-place mutators change points seen
        // by both curves.
        var cloned = new Curve();
        cloned.Add(_xyzs);
        return cloned;
      }
    }
  }
}
