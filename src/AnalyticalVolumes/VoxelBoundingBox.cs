/*
 * Tracks an axis-aligned box in integer voxel coordinates as inclusive min and max corners. The
 * box counts as empty when min exceeds max on any axis, and MakeEmpty sets min to (0,0,0) and max
 * to (-1,-1,-1) to get that state. AddVoxel grows the box to cover a point and reports whether it
 * grew, Expand pads it by whole layers, and the count methods give the inclusive extent on each
 * axis.
 */
using System;

namespace AnalyticalVolumes
{
    public class VoxelBoundingBox
    {
        public VoxelBoundingBox()
        {
            MakeEmpty();
        }

        public bool Set(Int3 minVoxel, Int3 maxVoxel)
        {
            _minCoord = minVoxel;
            _maxCoord = maxVoxel;

            return true;
        }

        public void MakeEmpty()
        {
            _minCoord = new Int3(    0, 0,  0);     // sets _minCoord.X, _minCoord.Y, _minCoord.Z
            _maxCoord = new Int3 (  -1,-1, -1);     // sets _maxCoord.X, _maxCoord.Y, _maxCoord.Z
        }

        /// <summary>
        /// Checks each axis in turn; one inverted axis is enough to make the box empty.
        /// </summary>
        public bool IsEmpty()
        {
            for (int ii = 0; ii < 3; ++ii)
            {
                if (_minCoord[ii] > _maxCoord[ii])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An empty box collapses onto the first voxel. Otherwise each axis widens on its own:
        /// adding (3,1,-1) to (0,0,0)-(2,2,2) sets max X to 3 and min Z to -1 and sets the flag.
        /// </summary>
        public bool AddVoxel(Int3 voxelCoords, ref bool bEnlargedBoundingBox)
        {
            bEnlargedBoundingBox = false;

            if (IsEmpty())
            {
                bool retVal = Set(voxelCoords, voxelCoords);

                if (retVal)
                {
                    bEnlargedBoundingBox = true;
                }

                return retVal;
            }

            for (int cc = 0; cc < 3; ++cc) // For each coordinate
            {
                // The corners must stay fields, because setting through the indexer on a struct
                // property would change a copy.
                if (_minCoord[cc] > voxelCoords[cc])
                {
                    _minCoord[cc] = voxelCoords[cc];
                    bEnlargedBoundingBox = true;
                }

                if (_maxCoord[cc] < voxelCoords[cc])
                {
                    _maxCoord[cc] = voxelCoords[cc];
                    bEnlargedBoundingBox = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Int3 is a struct, so callers receive copies and cannot change the box through them.
        /// </summary>
        public void GetMinMaxCoords(ref Int3 minVoxelCoord, ref Int3 maxVoxelCoord)
        {
            minVoxelCoord = _minCoord;
            maxVoxelCoord = _maxCoord;
        }

        /// <summary>
        /// Negative layer counts and empty boxes are rejected with a warning and false. Otherwise
        /// every axis grows on both sides: one layer turns (2,2,2)-(4,4,4) into (1,1,1)-(5,5,5).
        /// </summary>
        public bool Expand(int nLayers)
        {
            if (nLayers < 0)
            {
                Exception e = new ArgumentException(string.Format("Shrinking the VoxelBoundingBox not supported for now."));
                DebugMessage.Warn(e.Message, "Jordan Pike", "05/08/2012");
                return false;
            }

            if (IsEmpty())
            {
                Exception e = new ArgumentException(string.Format("The min/max of the VoxelBoundingBox have not been set even once."));
                DebugMessage.Warn(e.Message, "Jordan Pike", "05/08/2012");
                return false;
            }

            for (int ii = 0; ii < 3; ++ii) // For up to 3 coordinates
            {
                _minCoord[ii] = _minCoord[ii] - nLayers;
                _maxCoord[ii] = _maxCoord[ii] + nLayers;
            }

            return true;
        }

        /// <summary>
        /// The extent on each axis is inclusive, so the box (1,1,1)-(5,5,5) holds 5*5*5 = 125
        /// voxels; the MakeEmpty state gives 0 on each axis and 0 in total.
        /// </summary>
        public int getNumVoxelsInBBox()
        {
            int retNumVoxels = getNumVoxelsX() * getNumVoxelsY() * getNumVoxelsZ();
            return retNumVoxels;
        }

        public int getNumVoxelsX()
        {
            return (1 + _maxCoord.X - _minCoord.X);
        }

        public int getNumVoxelsY()
        {
            return (1 + _maxCoord.Y - _minCoord.Y);
        }

        public int getNumVoxelsZ()
        {
            return (1 + _maxCoord.Z - _minCoord.Z);
        }

        private Int3 _minCoord;
        private Int3 _maxCoord;
    }
}
