namespace AnalyticalVolumes
{
    // This class has the responsibility of converting the VoxelId used by the global
    // _vbs to an appropriate total VoxelId needed for lists/arrays used to store the
    // Voxels within the bounding box of one item (either a Space or a boundary surface).

    public class VoxelIdConverterForBBox
    {
        private VoxelCoordinatizer _vbsCoordinatizer;
        private VoxelCoordinatizer _voxelBBoxCoordinatizer;
        private Int3 _bboxMinVoxelCoords;

        /// <summary>
        /// The default constructor leaves both coordinatizers null. The conversions check this flag
        /// before using them.
        /// </summary>
        private bool _isValid;

        public VoxelIdConverterForBBox()
        {
            _isValid = false;
            _bboxMinVoxelCoords = new Int3();
            _bboxMinVoxelCoords.X = _bboxMinVoxelCoords.Y = _bboxMinVoxelCoords.Z = 0;
        }

        public VoxelIdConverterForBBox(int vbsVoxelCountX, int vbsVoxelCountY, int vbsVoxelCountZ,
                                       Int3 bboxMinVoxelCoords,
                                       int bboxVoxelCountX, int bboxVoxelCountY, int bboxVoxelCountZ)
        {
            _isValid = false;

            // Rejects non-positive counts, a negative min corner, or a box reaching past the
            // global grid. For example, global X count 10, min X 7 and box X count 4 gives 11 >
            // 10, which is rejected.
            if (   (vbsVoxelCountX <= 0)
                || (vbsVoxelCountY <= 0)
                || (vbsVoxelCountZ <= 0)
                || (bboxVoxelCountX <= 0)
                || (bboxVoxelCountY <= 0)
                || (bboxVoxelCountZ <= 0)
                || (bboxMinVoxelCoords.X < 0)
                || (bboxMinVoxelCoords.Y < 0)
                || (bboxMinVoxelCoords.Z < 0)
                || (bboxMinVoxelCoords.X + bboxVoxelCountX > vbsVoxelCountX)
                || (bboxMinVoxelCoords.Y + bboxVoxelCountY > vbsVoxelCountY)
                || (bboxMinVoxelCoords.Z + bboxVoxelCountZ > vbsVoxelCountZ)
               )
            {
                // On rejection the instance stays invalid; no exception is thrown.
                DebugMessage.Warn("Invalid input for VoxelIdConverterForBBox constructor.", "Alex Harper", "10/22/2012");
                return;
            }

            _vbsCoordinatizer = new VoxelCoordinatizer(vbsVoxelCountX, vbsVoxelCountY, vbsVoxelCountZ);
            _voxelBBoxCoordinatizer = new VoxelCoordinatizer(bboxVoxelCountX, bboxVoxelCountY, bboxVoxelCountZ);

            _bboxMinVoxelCoords = bboxMinVoxelCoords;

            _isValid = true;
        }

        public bool IsValid()
        {
            return (_isValid);
        }

        // WARNING: this function can't be used on a voxelId that is not within the bounding box.
        // We do not check for this and return an invalid voxel id if the given voxel id is
        // not within the bounding box.  
        public int ConvertVoxelIdToBBoxVoxelId(int voxelId)
        {
            // Bad input yields VoxelCoordinatizer.InvalidVoxelId after a warning, so callers must
            // check the return value.
            if (!_isValid || !_vbsCoordinatizer.IsVoxelIdValid(voxelId))
            {
                DebugMessage.Warn("Invalid input for VoxelIdConverterForBBox::ConvertVoxelIdToBBoxVoxelId", "Alex Harper", "10/22/2012");
                return (VoxelCoordinatizer.InvalidVoxelId);
            }

            // The offset is the negated min corner, moving global coordinates into the box's local
            // frame.
            return _vbsCoordinatizer.ComputeOffsetVoxelId(_voxelBBoxCoordinatizer, voxelId, _bboxMinVoxelCoords.Negate(), false);
        }

        // WARNING: this function can't be used on a bboxVoxelId that is not within the global _vbs, so 
        // it should only be applied to voxel ids within the bounding box.
        public int ConvertBBoxVoxelIdToVoxelId(int bboxVoxelId)
        {
            if (!_isValid || !_voxelBBoxCoordinatizer.IsVoxelIdValid(bboxVoxelId))
            {
                DebugMessage.Warn("Invalid input for VoxelIdConverterForBBox::ConvertBBoxVoxelIdToVoxelId", "Alex Harper", "10/22/2012");
                return (VoxelCoordinatizer.InvalidVoxelId);
            }

            // The reverse conversion passes the min corner unnegated.
            return _voxelBBoxCoordinatizer.ComputeOffsetVoxelId(_vbsCoordinatizer, bboxVoxelId, _bboxMinVoxelCoords, false);
        }
    }
}
