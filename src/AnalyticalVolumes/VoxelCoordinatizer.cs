/*
 * Maps between 3D voxel coordinates and a single linear id for a grid of a given size, with X
 * varying fastest: id = x + y*countX + z*countX*countY. Sizes that are zero or negative leave the
 * object invalid with zero counts, and the conversions then return InvalidVoxelId or coordinates
 * of -1. ComputeOffsetVoxelId decodes an id in this grid, shifts its coordinates and re-encodes
 * them in another grid, which is how ids move between a whole grid and a sub-box of it.
 */
using System;

namespace AnalyticalVolumes
{
    public class VoxelCoordinatizer
    {
        public int VoxelCountX { get { return (_numVoxelsX); } }
        public int VoxelCountY { get { return (_numVoxelsY); } }
        public int VoxelCountZ { get { return (_numVoxelsZ); } }
        public int VoxelCount { get { return (_totalNumVoxels); } }

        public int StrideX { get { return (_strideX); } }
        public int StrideY { get { return (_strideY); } }
        public int StrideZ { get { return (_strideZ); } }

        public bool IsValid() { return _isValid; }


        public static readonly int InvalidVoxelId = -1;


        private int _numVoxelsX;
        private int _numVoxelsY;
        private int _numVoxelsZ;
        private int _totalNumVoxels;

        private int _strideX = 1;
        private int _strideY;
        private int _strideZ;

        private bool _isValid;

        /// <summary>
        /// For a 4 x 3 x 2 grid the strides are 1, 4 and 12 and the total is 24 voxels.
        /// </summary>
        public VoxelCoordinatizer(int numVoxelsX, int numVoxelsY, int numVoxelsZ)
        {
            _isValid = false;

            if (numVoxelsX <= 0 || numVoxelsY <= 0 || numVoxelsZ <= 0)
            {
                _numVoxelsX = _numVoxelsY = _numVoxelsZ = _totalNumVoxels = 0;
                DebugMessage.Warn("Invalid input for VoxelCoordinatizer constructor.", "Alex Harper", "10/23/2012");
                return;
            }

            _numVoxelsX = numVoxelsX;
            _numVoxelsY = numVoxelsY;
            _numVoxelsZ = numVoxelsZ;
            _totalNumVoxels = _numVoxelsX * _numVoxelsY * _numVoxelsZ;

            _strideX = 1;
            _strideY = numVoxelsX * _strideX;
            _strideZ = numVoxelsY * _strideY;
            _isValid = true;
        }

        public bool IsVoxelIdValid(int voxelId)
        {
            return (0 <= voxelId) && (voxelId < _totalNumVoxels);
        }

        public bool AreVoxelCoordinatesValid(int voxelCoordX, int voxelCoordY, int voxelCoordZ)
        {
            return (0 <= voxelCoordX) && (voxelCoordX < _numVoxelsX)
                && (0 <= voxelCoordY) && (voxelCoordY < _numVoxelsY)
                && (0 <= voxelCoordZ) && (voxelCoordZ < _numVoxelsZ);
        }

        public int VoxelCoordinatesToId(int nX, int nY, int nZ)
        {
            // Out-of-range coordinates return InvalidVoxelId instead of wrapping onto another
            // voxel; in the 4 x 3 x 2 grid, (2,1,1) maps to 2 + 4 + 12 = 18.
            if (!_isValid || !AreVoxelCoordinatesValid(nX, nY, nZ))
            {
                return (InvalidVoxelId);
            }

            return (nX * _strideX) + (nY * _strideY) + (nZ * _strideZ);
        }

        /// <summary>
        /// Decodes from the slowest axis down: 18 DivRem 12 gives z = 1 with 6 left, then 6 DivRem
        /// 4 gives y = 1 and x = 2.
        /// </summary>
        public bool VoxelIdToVoxelCoordinates(int voxelId, ref Int3 coord)
        {
            if (!_isValid || !IsVoxelIdValid(voxelId))
            {
                // Failure writes -1 into all three coordinates so stale values are not left in the
                // caller's struct.
                coord.X = coord.Y = coord.Z = -1;
                return false;
            }

            int yz;
            int z = Math.DivRem(voxelId, _strideZ, out yz);
            int x;
            int y = Math.DivRem(yz, _strideY, out x);

            coord.Z = z;
            coord.Y = y;
            coord.X = x;

            return true;
        }

        /// <summary>
        /// The id is decoded with this grid's strides and encoded with the target's, so the two
        /// grids may differ in size; coordinates outside the target grid yield InvalidVoxelId.
        /// </summary>
        public int ComputeOffsetVoxelId(VoxelCoordinatizer targetCoordinatizer, int voxelId, Int3 offset, bool validate)
        {
            Int3 coord;

            coord = new Int3();

            if (!VoxelIdToVoxelCoordinates(voxelId, ref coord))
            {
                DebugMessage.Warn("Error in ConvertVoxelIdToBBoxVoxelId: cannot get voxel coordinates.", "Alex Harper", "10/22/2012");
                return (InvalidVoxelId);
            }

            int offsetX = coord.X + offset.X;
            int offsetY = coord.Y + offset.Y;
            int offsetZ = coord.Z + offset.Z;

            if (validate && !targetCoordinatizer.AreVoxelCoordinatesValid(offsetX, offsetY, offsetZ))
            {
                return InvalidVoxelId;
            }

            int targetVoxelId = targetCoordinatizer.VoxelCoordinatesToId(offsetX, offsetY, offsetZ);

            return targetVoxelId;
        }
    }
}
