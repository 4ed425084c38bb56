/*
 * Provides small building blocks for voxel tests: a static check that treats every non-bounding
 * voxel as a space voxel, a wrapper that inverts another predicate, and a set-membership test.
 * These share the (vbs, voxelId) to bool shape that VoxelPredicateNegation invokes. Int3 is a
 * mutable three-int value type with index access, used for coordinates and offsets throughout.
 */
using System.Collections.Generic;
using System.Linq;

namespace AnalyticalVolumes
{
    public class VoxelPredicateFunctions
    {
        public static bool IsSpaceVoxel(VoxelizedBoundingSpace vbs, int voxelId)
        {
            return !vbs.VoxelIsBounding(voxelId);
        }

    }

    public struct Int3
    {
        private int _x;
        private int _y;
        private int _z;

        public int X
        {
            get { return _x; }
            set { _x = value; }
        }

        public int Y
        {
            get { return _y; }
            set { _y = value; }
        }

        public int Z
        {
            get { return _z;  }
            set { _z = value; }
        }


        public Int3(int xx, int yy, int zz)
        {
            _x = xx;
            _y = yy;
            _z = zz;
        }

        public Int3(Int3 other)
        {
            _x = other.X;
            _y = other.Y;
            _z = other.Z;
        }

        /// <summary>
        /// The getter returns Z for any index other than 0 or 1, while the setter ignores indexes
        /// outside 0 to 2.
        /// </summary>
        public int this[int ii]
        {
            get { return 0 == ii ? X : 1 == ii ? Y : Z; }
            set
            {
                if (0 == ii)  X = value; else
                if (1 == ii)  Y = value; else
                if (2 == ii)  Z = value;
            }
        }

        /// <summary>
        /// Returns a new value and leaves this one unchanged; the bounding-box converter uses it to
        /// shift global coordinates into box-local ones.
        /// </summary>
        public Int3 Negate()
        {
            return (new Int3 (-X,-Y,-Z));
        }

    };




    public class VoxelPredicateNegation
    {
        private VoxelPredicate _voxelPredicate;

        public VoxelPredicateNegation(VoxelPredicate voxelPredicate)
        {
            _voxelPredicate = voxelPredicate;
        }

        public bool GetNegation(VoxelizedBoundingSpace vbs, int voxelId)
        {
            return !_voxelPredicate(vbs, voxelId);
        }
    }



    public class VoxelIdIsInSet
    {
        IEnumerable<int> _voxelIds;

        /// <summary>
        /// Keeps a reference to the caller's collection, so later changes to it change the results.
        /// </summary>
        public VoxelIdIsInSet(IEnumerable<int> voxelIdsOfInterest)
        {
            _voxelIds = voxelIdsOfInterest;
        }
        public void Set(IEnumerable<int> voxelIdsOfInterest)
        {
            _voxelIds = voxelIdsOfInterest;
        }

        /// <summary>
        /// Enumerable.Contains uses a hash lookup when the collection is a HashSet and scans it
        /// element by element otherwise.
        /// </summary>
        public bool IsVoxelInSet(VoxelizedBoundingSpace vbs, int voxelId)
        {
            if (_voxelIds == null)
            {
                DebugMessage.Warn("Unexpectedly the set of voxel ids is null", "Alex Harper", "05/08/2012");
                return false;
            }

            return _voxelIds.Contains(voxelId);
        }

    }

}
