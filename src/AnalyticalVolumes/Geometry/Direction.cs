namespace AnalyticalVolumes.Geometry
{
  /// <summary>
  /// A direction models the relative movement of three orthogonal dimentions to a target. This is Point's Equivalent
  /// </summary>
  public class Direction
  {
    /// <summary>
    /// Gets or sets X
    /// </summary>
    public Move X
    {
      // X, Y and Z are views over _dirs[0], _dirs[1] and _dirs[2], so SetValue with index 0, 1 or
      // 2 changes the same values.
      get { return _dirs[0]; }
      private set { _dirs[0] = value; }
    }

    /// <summary>
    /// Gets or sets Y
    /// </summary>
    public Move Y
    {
      get { return _dirs[1]; }
      private set { _dirs[1] = value; }
    }

    /// <summary>
    /// Gets or sets Z
    /// </summary>
    public Move Z
    {
      get { return _dirs[2]; }
      private set { _dirs[2] = value; }
    }

    /// <summary>
    /// This is a general method to set the move value given an n-dimensional index.
    /// </summary>
    /// <param name="nDim"> n-dimensional index </param>
    /// <param name="move"> The move to be set </param>
    public void SetValue(int nDim, Move move)
    {
      // nDim must be 0, 1 or 2; any other index throws IndexOutOfRangeException.
      _dirs[nDim] = move;
    }

    /// <summary>
    /// This is mainly function mainly useful in debugging to print out informative current status.
    /// </summary>
    public override string ToString()
    {
      string str = string.Format("dir[{0},{1},{2}]", (int)X, (int)Y, (int)Z);
      return str;
    }

    /// <summary>
    /// Mutator to all 3 values - need this public as it is called outside.
    /// </summary>
    /// <param name="x"> Move for X dimension </param>
    /// <param name="y"> Move for Y dimension </param>
    /// <param name="z"> Move for Z dimension </param>
    public void Init(Move x, Move y, Move z)
    {
      X = x;
      Y = y;
      Z = z;
    }

    /// <summary>
    /// Implements the underlying data structure.
    /// </summary>
    public Move[] _dirs = new Move[3];

    /// <summary>
    /// Main constructor.
    /// </summary>
    public Direction(Move x, Move y, Move z)
    {
      Init(x, y, z);
    }

    /// <summary>
    /// Copy constructor with another direction.
    /// </summary>
    /// <param name="dir"> The direction to copy values from </param>
    public Direction(Direction dir)
    {
      // Values go into this instance's own array, so later changes to either direction do not
      // affect the other.
      Init(dir.X, dir.Y, dir.Z);
    }

    /// <summary>
    /// Converts direction to an equivalent Int3 Direction structure.
    /// </summary>
    /// <returns> An equivalent Int3 Direction structure. </returns>
    public Int3 ToInt3()
    {
      return new Int3((int)X, (int)Y, (int) Z);
    }

    /// <summary>
    /// Mutate the current object to 180 degree rotated version.
    /// </summary>
    public void Invert()
    {
      // Negates each component's integer value in place; callers that need the original must copy
      // it first with the copy constructor.
      X = (Move)(-1 * (int)X);
      Y = (Move)(-1 * (int)Y);
      Z = (Move)(-1 * (int)Z);
    }
  }
}
