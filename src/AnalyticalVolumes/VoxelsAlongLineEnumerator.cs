using AnalyticalVolumes;
using AnalyticalVolumes.Interfaces;
using AnalyticalVolumes.Geometry;
using System.Collections;
using System;
using System.Linq;

namespace AnalyticalVolumes
{
  /// <summary>
  /// The class implements the standard IEnumerator interface and provides the functionality
  /// to traverse all valid (non-invalid voxel Id) voxels along a given line from some entry
  /// point to some exit point.
  /// </summary>
  public class VoxelsAlongLineEnumerator : IEnumerator
  {
    /// <summary>
    /// Traversal state: _remainDistances holds, per axis, the distance along the line still left to
    /// the next grid plane (infinity when the line never crosses that axis's planes), and _spacings
    /// holds the distance between successive crossings.
    /// </summary>
    private IVoxelizedBoundingSpace _vbs = null;
    private XYZ _startPoint = null;
    private double[] _spacings = null;
    private double[] _remainDistances = null;
    private double _moveDistance = 0.0;
    private double _maxDistance = 0.0;
    private double[] _cosXYZ = null;
    private int _currentVoxelId = VoxelizedBoundingSpace.InvalidVoxelId;
    private Direction _moveDirection = null;

    /// <summary>
    /// Constructor of this class.
    /// </summary>
    /// <param name="vbs"> The voxelized bounding space instance (eventually used to obtain voxel information). </param>
    /// <param name="startPoint"> The start (3D) point from which the line is traversed. </param>
    /// <param name="direction"> The unit vector specifying the direction of movement. </param>
    public VoxelsAlongLineEnumerator(IVoxelizedBoundingSpace vbs, XYZ startPoint, UnitVector3D direction)
    {
      _vbs = vbs;
      _startPoint = startPoint;

      InitialCalculations(startPoint, direction);
    }

    /// <summary>
    /// Most of the calculations happens here after constructor is called.
    /// Anything that will be reused in MoveNext and Reset functions are also calculated here.
    /// </summary>
    /// <param name="startPoint"> Start (3D) point from which we will be traversing along a line. </param>
    /// <param name="direction"> The unit vector which specifies the main direction/slope along which we will traverse. </param>
    private void InitialCalculations(XYZ startPoint, UnitVector3D direction)
    {
      // Reuses the arrays when present, so the arrays keep their identity across calls.
      if (_cosXYZ == null)
      {
        _cosXYZ = new double[3];
      }
      var basisVectors = _vbs.BasisVectors;
      if (null == basisVectors || 3 != basisVectors.Count || null == basisVectors[0] || null == basisVectors[1] || null == basisVectors[2])
      {
        throw new InvalidOperationException("basisVectors is invalid which may indicate _vbs.BasisVectors failed.");
      }
      // Component of the unit direction along each basis vector; a zero component means the line
      // never crosses that axis's planes.
      _cosXYZ[0] = direction.DotProduct(basisVectors[0]);
      _cosXYZ[1] = direction.DotProduct(basisVectors[1]);
      _cosXYZ[2] = direction.DotProduct(basisVectors[2]);

      var originXYZ = _vbs.MinXYZ;
      var dirX = startPoint.X - originXYZ.X;
      var dirY = startPoint.Y - originXYZ.Y;
      var dirZ = startPoint.Z - originXYZ.Z;

      // && binds tighter than ||, so each line pair tests one axis. A line along one axis whose
      // offset in another axis is a whole number of voxel sizes runs inside a voxel boundary
      // plane, so it has no single voxel.
      if (MathUtils.AlmostOne(Math.Abs(_cosXYZ[0])) && 
          (MathUtils.AlmostZero(dirY % _vbs.VoxelSize) || MathUtils.AlmostZero(dirZ % _vbs.VoxelSize)) ||
          MathUtils.AlmostOne(Math.Abs(_cosXYZ[1])) && 
          (MathUtils.AlmostZero(dirX % _vbs.VoxelSize) || MathUtils.AlmostZero(dirZ % _vbs.VoxelSize)) ||
          MathUtils.AlmostOne(Math.Abs(_cosXYZ[2])) && 
          (MathUtils.AlmostZero(dirX % _vbs.VoxelSize) || MathUtils.AlmostZero(dirY % _vbs.VoxelSize)))
      {
        throw new InvalidOperationException("The given line is on one of the Voxel boundary planes. The voxelId is not defined in this case!");
      }

      // ComputeSpacings and InitRemainDistances both read _cosXYZ, so they must follow its
      // assignment above.
      ComputeSpacings(_cosXYZ);
      InitRemainDistances(startPoint, originXYZ);
      _maxDistance = ComputeMaxDistance(startPoint);
    }

    private void ComputeSpacings(double[] _cosXYZ)
    {
      if (null == _cosXYZ || 3 != _cosXYZ.Count())
      {
        throw new ArgumentException("ComputeSpacings in VoxelsAlongLineEnumerator has Invalid input(s).");
      }

      if (_spacings == null)
      {
        _spacings = new double[3];
      }
      for (int nDim = 0; nDim < 3; ++nDim)
      {
        // Line length between two crossings of this axis's planes. For example, voxel size 0.5 and
        // component 0.5 give 1.0; a zero component gives infinity, which is never the minimum
        // step.
        _spacings[nDim] = MathUtils.AlmostZero(_cosXYZ[nDim]) ? double.PositiveInfinity : Math.Abs(_vbs.VoxelSize / _cosXYZ[nDim]);
      }
    }

    private void InitRemainDistances(XYZ startPoint, XYZ originXYZ)
    {
      if (null == _cosXYZ || 3 != _cosXYZ.Count())
      {
        throw new ArgumentException("InitRemainDistances in VoxelsAlongLineEnumerator has Invalid input(s).");
      }

      var vxlSize = _vbs.VoxelSize;
      if (_remainDistances == null)
      {
        // Only allowed before the first voxel is found; Reset clears _currentVoxelId before
        // nulling this array for that reason.
        if (VoxelizedBoundingSpace.InvalidVoxelId == _currentVoxelId)
        {
          //first time initialization has to be all infinity as voxelId is invalid.
          _remainDistances = new double[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        }
        else
        {
          throw new InvalidOperationException("_remainDistances should have been instantiated already. It implies something wrong in previous calculations.");
        }
      }

      // Axes with a near-zero component keep their infinity, so they never take part in a step.
      if (!MathUtils.AlmostZero(_cosXYZ[0]))
      {
        // Offsets are taken from the grid origin. For example, origin 0, start 1.2, voxel size 0.5
        // and component 0.8 put the next plane at 1.5, giving (1.5 - 1.2) / 0.8 = 0.375.
        _remainDistances[0] = Math.Abs((GetNextGridLineValue(startPoint.X, originXYZ.X, vxlSize, _cosXYZ[0]) - (startPoint.X - originXYZ.X)) / _cosXYZ[0]);
      }
      if (!MathUtils.AlmostZero(_cosXYZ[1]))
      {
        _remainDistances[1] = Math.Abs((GetNextGridLineValue(startPoint.Y, originXYZ.Y, vxlSize, _cosXYZ[1]) - (startPoint.Y - originXYZ.Y)) / _cosXYZ[1]);
      }
      if (!MathUtils.AlmostZero(_cosXYZ[2]))
      {
        _remainDistances[2] = Math.Abs((GetNextGridLineValue(startPoint.Z, originXYZ.Z, vxlSize, _cosXYZ[2]) - (startPoint.Z - originXYZ.Z)) / _cosXYZ[2]);
      }
    }

    /// <summary>
    /// Internal function to get next grid line value for a given direction and grid size.
    /// </summary>
    /// <param name="current"> current value </param>
    /// <param name="originValue"> The origin value of the grid </param>
    /// <param name="gridSize"> The grid size </param>
    /// <param name="dirValue"> The direction value </param>
    private double GetNextGridLineValue(double current, double originValue, double gridSize, double dirValue)
    {
      if (MathUtils.AlmostZero(dirValue))
      {
        throw new ArgumentException("A zero dirValue is passed to GetNextGridLineValue function.");
      }

      // Returns an offset from originValue, not a coordinate. For example, offset 1.2 and size 0.5
      // give 1.5 moving forward (ceiling) and 1.0 moving backward (floor). A start exactly on a
      // plane returns its own offset.
      return dirValue > 0 ? Math.Ceiling((current - originValue) / gridSize) * gridSize : Math.Floor((current - originValue) / gridSize) * gridSize;
    }

    /// <summary>
    /// Distance along the line to the first face of the bounding space that the line meets in its
    /// direction of travel. The smallest per-axis distance wins because leaving through any one
    /// face ends the traversal.
    /// </summary>
    private double ComputeMaxDistance(XYZ startPoint)
    {
      double maxDistance = double.PositiveInfinity;
      if (!MathUtils.AlmostZero(_cosXYZ[0]))
      {
        maxDistance = Math.Abs((startPoint.X - ((_cosXYZ[0] > 0) ? _vbs.MaxXYZ.X : _vbs.MinXYZ.X)) / _cosXYZ[0]);
      }
      if (!MathUtils.AlmostZero(_cosXYZ[1]))
      {
        maxDistance = Math.Min(maxDistance, Math.Abs((startPoint.Y - ((_cosXYZ[1] > 0) ? _vbs.MaxXYZ.Y : _vbs.MinXYZ.Y)) / _cosXYZ[1]));
      }
      if (!MathUtils.AlmostZero(_cosXYZ[2]))
      {
        maxDistance = Math.Min(maxDistance, Math.Abs((startPoint.Z - ((_cosXYZ[2] > 0) ? _vbs.MaxXYZ.Z : _vbs.MinXYZ.Z)) / _cosXYZ[2]));
      }

      return maxDistance;
    }

    /// <summary>
    /// Moves to the next valid voxel if possible from current valid voxel. 
    /// The first call starts from the position of start point.
    /// The current valid voxel can be retrieved from property <see cref="Current"/>.
    /// </summary>
    /// <returns> True if it is able to move to next voxel, false when there is no more to iterate. </returns>
    public bool MoveNext()
    {
      var nextVxlId = VoxelizedBoundingSpace.InvalidVoxelId;
      // The first call locates the start voxel; later calls step from the current voxel.
      if (VoxelizedBoundingSpace.InvalidVoxelId == _currentVoxelId)
      {
        nextVxlId = _vbs.GetVoxelIdForPoint(_startPoint);
      }
      else
      {
        nextVxlId = CalculateNextVoxelId();
      }

      // A start outside the space, or a step past its end, ends the enumeration and keeps
      // _currentVoxelId at the last valid voxel.
      if (!_vbs.IsVoxelIdValid(nextVxlId))
      {
        return false;
      }

      _currentVoxelId = nextVxlId;
      return true;
    }

    private int CalculateNextVoxelId()
    {
      if (_moveDirection == null)
      {
        // Every axis is reset to Move.S, so only the axes crossed in this step are set below.
        _moveDirection = new Direction(Move.S, Move.S, Move.S);
      }
      else
      {
        _moveDirection.Init(Move.S, Move.S, Move.S);
      }
      // The nearest plane crossing decides how far this step goes.
      var nextMoveDistance = MinAmong3Doubles(_remainDistances[0], _remainDistances[1], _remainDistances[2]);
      if (double.IsInfinity(nextMoveDistance))
      {
        throw new InvalidOperationException("Invalid (infinity) _remainDistances which implies something wrong in InitialCalculations function.");
      }

      _moveDistance += nextMoveDistance;
      // Steps that reach beyond the exit face by more than DOUBLE_EPS end the traversal; the
      // tolerance absorbs accumulated rounding.
      if ((_moveDistance - _maxDistance) > MathUtils.DOUBLE_EPS)
      {
        return VoxelizedBoundingSpace.InvalidVoxelId;
      }

      for (int nDim = 0; nDim < 3; ++nDim)
      {
        var remainDist = _remainDistances[nDim];
        if (!double.IsInfinity(remainDist))
        {
          // Ties within AlmostEqual move on several axes at once, which happens when the line
          // passes through a voxel edge or corner.
          if (MathUtils.AlmostEqual(remainDist, nextMoveDistance))
          {
            _moveDirection.SetValue(nDim, _cosXYZ[nDim] < 0 ? Move.B : Move.F);
            // A crossed axis restarts with a full spacing; the other finite axes shrink by the
            // distance just travelled.
            _remainDistances[nDim] = _spacings[nDim];
          }
          else
          {
            _remainDistances[nDim] -= nextMoveDistance;
          }
        }
      }

      return _vbs.NextInDirection(_currentVoxelId, _moveDirection);
    }

    /// <summary>
    /// Find out the min among 3 given doubles.
    /// </summary>
    /// <param name="d1"> The 1st double </param>
    /// <param name="d2"> The 2nd double </param>
    /// <param name="d3"> The 3rd double </param>
    private double MinAmong3Doubles(double d1, double d2, double d3)
    {
      return Math.Min(Math.Min(d1, d2), d3);
    }

    /// <summary>
    /// Resets the current state to start from the very beginning again.
    /// </summary>
    public void Reset()
    {
      // Clear this before nulling _remainDistances, or InitRemainDistances throws. Spacings and
      // the maximum distance depend only on the start point and direction, so they stay valid.
      _currentVoxelId = VoxelizedBoundingSpace.InvalidVoxelId;
      _moveDistance = 0.0;
      _remainDistances = null;
      InitRemainDistances(_startPoint, _vbs.MinXYZ);
    }

    /// <summary>
    /// The function implemented for the IEnumerator interface as required.
    /// </summary>
    object IEnumerator.Current
    {
      get
      {
        // Unlike the typed Current, this never throws; before MoveNext it returns InvalidVoxelId
        // boxed.
        return _currentVoxelId;
      }
    }

    /// <summary>
    /// The (non-invalid) voxelId for the current point (3D) if any.
    /// </summary>
    public int Current
    {
      get
      {
        if (VoxelizedBoundingSpace.InvalidVoxelId == _currentVoxelId)
        {
          throw new InvalidOperationException("Current voxel is invalid, please call MoveNext() function first.");
        }
        return _currentVoxelId;
      }
    }
  }
}
