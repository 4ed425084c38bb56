/*
 * Lays an axis-aligned box over a regular grid of cubic voxels and converts between points,
 * integer voxel coordinates and one-dimensional voxel ids through a VoxelCoordinatizer. The grid
 * is fixed once by the constructor. All later id conversions, neighbour lookups and scans rely on
 * the counts it produced. Space ids per voxel and bounding-voxel data (annotations, orientations)
 * live in two dictionaries keyed by voxel id, written through SetSpaceId and
 * AddAnnotationToBoundingVoxel and read back by the query methods. Voxels passing a predicate are
 * grouped into face-connected components with a DisjointSets tracker, over the whole grid or over
 * a validated voxel bounding box whose ids are remapped to box-local ids and back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.Interfaces;

namespace AnalyticalVolumes
{
    /// <summary>
    /// VoxelizedBoundingSpace works with spaces in an instance of BuildingSpace. 
    /// VoxelizedBoundingSpace takes a cuboid bounding box and a voxel size, 
    /// it calculates all numbers needed for voxelization (number of voxels along each coordinate), and, starting at the bounding 
    /// box minimum corner and moving in the increasing coordinates (x-y-z) direction, it converts 
    /// a point (double x, y, z) into a unique 1d voxel id (voxel in which the point lies).
    /// 
    /// VoxelizedBoundingSpace also provides the id for any neighbor to a voxel given a direction (direction
    /// can be a face, an edge, or a corner).
    /// 
    /// The space id of each voxel and the data of bounding voxels are stored in dictionaries keyed by voxel id.
    /// </summary>
    public class VoxelizedBoundingSpace : IVoxelizedBoundingSpace
    {

        public static bool TRACE_VSPACE_GENERATION = false;


        /// <summary>
        /// Exposes the coordinatizer's invalid-id value so callers can compare results from
        /// GetVoxelIdForPoint, NextInDirection and the other id methods against one constant.
        /// </summary>
        public static readonly int InvalidVoxelId = VoxelCoordinatizer.InvalidVoxelId;

        /// <summary>
        /// Maps voxel id to space id; a voxel absent from this dictionary reads back as
        /// Spaces.InvalidSpaceId through GetOrSetSpaceIdForVoxelId.
        /// </summary>
        SpaceVoxelDictionary SpaceVoxelInfos = new SpaceVoxelDictionary();

        /// <summary>
        /// Holds only voxels marked as bounding; presence of a key is what VoxelIsBounding tests,
        /// and its keys are what BoundingVoxelIds returns.
        /// </summary>
        BoundingVoxelDictionary BoundingVoxelInfos = new BoundingVoxelDictionary();

        private double _voxelSize;

        /// <summary>
        /// Set once by SetPositionAndSizes to the snapped minimum corner; every point-to-voxel and
        /// voxel-to-point conversion measures from here.
        /// </summary>
        private XYZ _minXYZ;

        /// <summary>
        /// Upper corner after a small extension; points above it on any axis are out of range.
        /// </summary>
        private XYZ _maxXYZ;

        /// <summary>
        /// Axis-aligned unit vectors for x, y and z, in that order.
        /// </summary>
        private UnitVector3D[] _basisVectors = { new UnitVector3D(1, 0, 0), new UnitVector3D(0, 1, 0), new UnitVector3D(0, 0, 1) };
        public ReadOnlyCollection<UnitVector3D> BasisVectors
        {
            get
            {
                // Each call wraps the shared array in a new read-only view, so callers cannot
                // replace its elements through this property.
                return new ReadOnlyCollection<UnitVector3D>(_basisVectors);
            }
        }

        /// <summary>
        /// Created in SetPositionAndSizes from the computed voxel counts; every count, stride and
        /// id conversion below delegates to it, so it must exist before any of them are used.
        /// </summary>
        private VoxelCoordinatizer _voxelCoordinatizer;
        public int VoxelCountX
        {
            get { return _voxelCoordinatizer.VoxelCountX; }
        }
        public int VoxelCountY
        {
            get { return _voxelCoordinatizer.VoxelCountY; }
        }
        public int VoxelCountZ
        {
            get { return _voxelCoordinatizer.VoxelCountZ; }
        }
        public int VoxelCount
        {
            get { return _voxelCoordinatizer.VoxelCount; }
        }

        public int StrideX
        {
            get { return _voxelCoordinatizer.StrideX; }
        }
        public int StrideY
        {
            get { return _voxelCoordinatizer.StrideY; }
        }
        public int StrideZ
        {
            get { return _voxelCoordinatizer.StrideZ; }
        }


        /// <summary>
        /// spaceId has to be explicitly an integer rather than increasing naturally from 0, -1, 1 
        /// - since -1 has a concrete meaning
        /// </summary>
        public bool SetSpaceId(int voxelId, int spaceId, bool bReplace = false)
        {
            // Passing the invalid id only warns; GetOrSetSpaceIdForVoxelId then takes its read
            // path and stores nothing.
            if (spaceId == Spaces.InvalidSpaceId)
            {
                var e = new ArgumentException("Unexpected - adding -1 space id.");
                DebugMessage.Warn(e.Message, "Sam Porter", "03/27/2014");
            }

            //check if the voxel has been registered for a space

            int existingId = GetOrSetSpaceIdForVoxelId(voxelId, spaceId);
            // Without bReplace an existing id is kept: a differing registered id only raises a
            // warning, and the method reports false because the stored id does not match.
            if (!bReplace)
            {

                // Warns when the voxel already belongs to another real space; the stored id is
                // left unchanged.
                if (existingId != Spaces.InvalidSpaceId && existingId != spaceId)
                {
                    var e = new ArgumentException("Unexpected - registering multiple space ids.");
                    DebugMessage.Warn(e.Message, "Sam Porter", "03/27/2014");
                }

                // An invalid result here comes from the invalid-voxel or invalid-space paths of
                // GetOrSetSpaceIdForVoxelId and is treated as success.
                if (existingId == Spaces.InvalidSpaceId)
                {
                    return true;
                }
            }
            else
            {
                // With bReplace the new id overwrites any stored one, but the return value below
                // still compares against the id read before the overwrite.
                SpaceVoxelInfos.AddOrUpdate(voxelId, spaceId);
            }

            return existingId == spaceId;
        }

        public bool VoxelIsBounding(int voxelId, out ISet<int> annotations)
        {
            // Looked up without creating, so querying never adds an entry to BoundingVoxelInfos.
            BoundingVoxelInfo bvi = GetBoundingVoxelInfoFromVoxelId(voxelId, false);
            if (bvi == null)
            {
                annotations = null;
                return false;
            }
            else
            {
                annotations = bvi.Annotations;
                return true;
            }
        }

        /// <summary>
        /// Only this method can create bounding-voxel entries, when create is true; with
        /// clearExisting the stored info is cleared before the new annotation is added, so it ends
        /// up as the only one.
        /// </summary>
        public void AddAnnotationToBoundingVoxel(int voxelId, int annotation, bool create, bool clearExisting)
        {
            BoundingVoxelInfo bvi = GetBoundingVoxelInfoFromVoxelId(voxelId, create);
            if (bvi != null)
            {
                if (clearExisting)
                    bvi.ClearVoxelInfo();

                bvi.AddAnnotation(annotation);
            }
        }

        public void AddOrientationToBoundingVoxel(int voxelId, int annotation, XYZ orientation)
        {
            // Orientations are only attached to voxels already registered as bounding; other ids
            // are ignored silently.
            BoundingVoxelInfo bvi = GetBoundingVoxelInfoFromVoxelId(voxelId, false);
            if (bvi != null)
                bvi.AddOrientation(annotation, orientation);
        }

        public Dictionary<int, XYZ> GetOrientationsFromBoundingVoxel(int voxelId)
        {
            BoundingVoxelInfo bvi = GetBoundingVoxelInfoFromVoxelId(voxelId, false);
            // Falls back to a new empty dictionary so callers never receive null, even for unknown
            // voxels or infos without orientations.
            if ((bvi != null) && (bvi.Orientations != null))
                return bvi.Orientations;
            return new Dictionary<int, XYZ>();
        }

        public int GetSpaceId(int voxelId)
        {
            // Passing the invalid space id selects the read-only path, so asking for a space never
            // registers one.
            return GetOrSetSpaceIdForVoxelId(voxelId, Spaces.InvalidSpaceId);
        }



        #region Convert Voxel Coords. <-> VoxelId
        public int VoxelCoordinatesToId(int nX, int nY, int nZ)
        {
            return _voxelCoordinatizer.VoxelCoordinatesToId(nX, nY, nZ);
        }
        public bool VoxelIdToVoxelCoordinates(int voxelId, ref Int3 anXYZ)
        {
            return _voxelCoordinatizer.VoxelIdToVoxelCoordinates(voxelId, ref anXYZ);
        }
        #endregion Convert Voxel Coords. <-> VoxelId


        /// <summary>
        /// voxelSize is stored first because SetPositionAndSizes snaps and counts with it; it has
        /// to be positive for those divisions to give finite counts.
        /// </summary>
        public VoxelizedBoundingSpace(double voxelSize, XYZ minXYZ, XYZ maxXYZ)
        {
            _voxelSize = voxelSize;

            SetPositionAndSizes(minXYZ, maxXYZ);
        }


        /// <summary>
        /// Snaps each coordinate down to the nearest multiple of the voxel size, which equals
        /// floor(c / size) * size for both signs; with size 0.5, x = 1.3 gives floor(2.6) = 2, so
        /// 1.0, and x = -1.3 gives -ceil(2.6) = -3, so -1.5.
        /// </summary>
        private XYZ MinCornerBelow(XYZ pt)
        {
            double x = pt.X;
            double y = pt.Y;
            double z = pt.Z;

            double snappedCoord = x > 0 ? Math.Floor(Math.Abs(x) / _voxelSize) : -Math.Ceiling(Math.Abs(x) / _voxelSize);
            x = snappedCoord * _voxelSize;
            snappedCoord = y > 0 ? Math.Floor(Math.Abs(y) / _voxelSize) : -Math.Ceiling(Math.Abs(y) / _voxelSize);
            y = snappedCoord * _voxelSize;
            snappedCoord = z > 0 ? Math.Floor(Math.Abs(z) / _voxelSize) : -Math.Ceiling(Math.Abs(z) / _voxelSize);
            z = snappedCoord * _voxelSize;

            return new XYZ(x, y, z);
        }

        /// <summary>
        /// Fixes the grid geometry: snapped minimum corner, slightly extended maximum corner, then
        /// per-axis voxel counts that cover the whole span.
        /// </summary>
        private void SetPositionAndSizes(XYZ minXYZ, XYZ maxXYZ)
        {
            //Debug
            if (null != this._minXYZ || null != this._maxXYZ)
            {
                // Both corners are null only before the first call, so a second call is reported
                // but still goes on to rebuild the grid.
                var e = new InvalidOperationException("VoxelizedBoundingSpace.SetPositionAndSize should only be called once, when the VoxelizedBoundingSpace is initialized.");
                DebugMessage.Warn(e.Message, "Lee Harper", "4/11/2014");
            }

            _minXYZ = MinCornerBelow(minXYZ);
            _maxXYZ = new XYZ(maxXYZ);

            XYZ xmin_offset = new XYZ(-0.031492, -0.6535897, -0.93238462).Mult(_voxelSize);
            _minXYZ.Add(xmin_offset);

            // Pushes the maximum out by one hundredth of a voxel on each axis so a point lying
            // exactly on the supplied maximum stays in range.
            XYZ xmax_offset = new XYZ(0.01, 0.01, 0.01).Mult(_voxelSize);
            _maxXYZ = _maxXYZ.Add(xmax_offset);

            // Counts round up so the last partial voxel is included; with a minimum of 0, an
            // extended maximum of 2.005 and size 0.5, the span 4.01 voxels gives 5 voxels along
            // that axis.
            int nNumVoxelsX = (int)Math.Ceiling((_maxXYZ.X - _minXYZ.X) / _voxelSize);
            int nNumVoxelsY = (int)Math.Ceiling((_maxXYZ.Y - _minXYZ.Y) / _voxelSize);
            int nNumVoxelsZ = (int)Math.Ceiling((_maxXYZ.Z - _minXYZ.Z) / _voxelSize);

            _voxelCoordinatizer = new VoxelCoordinatizer(nNumVoxelsX, nNumVoxelsY, nNumVoxelsZ);
        }

        public XYZ MinXYZ { get { return _minXYZ; } }
        public XYZ MaxXYZ { get { return _maxXYZ; } }
        public double VoxelSize { get { return _voxelSize; } }

        public int NextInDirection(int current, Direction dir)
        {
            // Adds the direction's integer offset to the voxel's coordinates through the
            // coordinatizer; the resulting id may be invalid at the grid border, which callers
            // such as Neighbors filter out.
            return _voxelCoordinatizer.ComputeOffsetVoxelId(_voxelCoordinatizer, current, dir.ToInt3(), true);
        }

        public bool IsVoxelIdValid(int voxelId)
        {
            return _voxelCoordinatizer.IsVoxelIdValid(voxelId);
        }

        public bool AreVoxelCoordinatesValid(int coordX, int coordY, int coordZ)
        {
            return _voxelCoordinatizer.AreVoxelCoordinatesValid(coordX, coordY, coordZ);
        }

        /// <summary>
        /// Bounds are inclusive on both sides; a null point counts as out of range so
        /// GetVoxelIdForPoint can reject it too.
        /// </summary>
        public bool IsPointOutOfRange(XYZ point)
        {
            if (null == point)
            {
                DebugMessage.Info("IsPointOutOfRange function is passed a null parameter.", "Kim Walsh", "03/14/2012");
                return true;
            }

            return (point.X < MinXYZ.X || point.Y < MinXYZ.Y || point.Z < MinXYZ.Z
                || MaxXYZ.X < point.X || MaxXYZ.Y < point.Y || MaxXYZ.Z < point.Z);
        }

        public int GetVoxelIdForPoint(double x, double y, double z)
        {
            return GetVoxelIdForPoint(new XYZ(x, y, z));
        }

        public int GetVoxelIdForPoint(XYZ pt)
        {
            if (null == pt)
            {
                DebugMessage.Warn("GetVoxelIdForPoint has an invalid input.", "Kim Walsh", "03/14/2012");
                return VoxelizedBoundingSpace.InvalidVoxelId;
            }

            if (IsPointOutOfRange(pt))
            {
                return VoxelizedBoundingSpace.InvalidVoxelId;
            }

            //calculate if a voxel is valid
            int coordX = (int)Math.Floor((pt.X - MinXYZ.X) / _voxelSize);
            int coordY = (int)Math.Floor((pt.Y - MinXYZ.Y) / _voxelSize);
            int coordZ = (int)Math.Floor((pt.Z - MinXYZ.Z) / _voxelSize);

            int voxelId = VoxelCoordinatesToId(coordX, coordY, coordZ);
            // The range test above is on doubles, so a point near the maximum can still produce a
            // coordinate the coordinatizer rejects; such ids come back as InvalidVoxelId.
            if (false == IsVoxelIdValid(voxelId))
            {
                return VoxelizedBoundingSpace.InvalidVoxelId;
            }

            return voxelId;
        }

        /// <summary>
        /// Returns the lowest corner of the voxel as MinXYZ plus coordinate times voxel size on
        /// each axis; for an invalid id it warns and returns a copy of the grid's minimum corner
        /// instead.
        /// </summary>
        public XYZ MinCorner(int voxelId)
        {
            Int3 nIJK = new Int3();
            if (false == _voxelCoordinatizer.VoxelIdToVoxelCoordinates(voxelId, ref nIJK))
            {
                DebugMessage.Warn("VoxelizedBoundingSpace::MinCorner: input voxel id is not valid.", "Lee Harper", "10/3/2012");
                return new XYZ(MinXYZ.X, MinXYZ.Y, MinXYZ.Z);
            }

            return new XYZ(MinXYZ.X + nIJK.X * VoxelSize, MinXYZ.Y + nIJK.Y * VoxelSize, MinXYZ.Z + nIJK.Z * VoxelSize);
        }

        public XYZ Center(int id)
        {
            // Half a voxel on each axis from the minimum corner gives the voxel's centre.
            XYZ halves = new XYZ(VoxelSize / 2.0, VoxelSize / 2.0, VoxelSize / 2.0);
            return MinCorner(id).Add(halves);
        }

        /// <summary>
        /// Returns only neighbours that fall inside the grid, in the order of the given directions;
        /// an invalid starting voxel yields an empty list.
        /// </summary>
        public List<int> Neighbors(int current, List<Direction> directions)
        {
            if (false == IsVoxelIdValid(current))
            {
                DebugMessage.Warn("VoxelizedBoundingSpace::Neighbors: input voxel id is not valid.", "Lee Harper", "10/3/2012");
                return new List<int>(0);
            }

            List<int> neighbrIds = new List<int>();
            foreach (var dir in directions)
            {
                int nbrId = NextInDirection(current, dir);
                if (IsVoxelIdValid(nbrId))
                {
                    neighbrIds.Add(nbrId);
                }
            }
            return neighbrIds;
        }

        public List<int> Neighbors(int current)
        {
            return Neighbors(current, Directions.All);
        }

        public List<int> EdgeNeighbors(int current)
        {
            return Neighbors(current, Directions.Edges);
        }

        public List<int> FaceNeighbors(int current)
        {
            return Neighbors(current, Directions.Faces);
        }

        public List<int> VertexNeighbors(int current)
        {
            return Neighbors(current, Directions.Vertices);
        }

        public List<int> FaceOrEdgeNeighbors(int current)
        {
            return Neighbors(current, Directions.FacesAndEdges);
        }

        /// <summary>
        /// True when any horizontal face neighbour carries the given environment space id;
        /// neighbours with no registered space read as the invalid id and never match unless that
        /// is the id passed in.
        /// </summary>
        public bool IsHorizontallyExteriorFacingVoxel(int boundingVoxelId, int environmentSpaceId)
        {
            List<int> horizontalFaceNeighborIds = Neighbors(boundingVoxelId, Directions.HorizontalFaces);
            return horizontalFaceNeighborIds.Any(neighborId => GetSpaceId(neighborId) == environmentSpaceId);
        }

        public bool VoxelIsBounding(int voxelId)
        {
            return null != GetBoundingVoxelInfoFromVoxelId(voxelId, false);
        }

        /// <summary>
        /// With create false, returns the stored info or null; with create true, returns the stored
        /// info, adding one if missing. For an invalid id, create true yields a new info that is
        /// not stored, so changes made to it are not kept.
        /// </summary>
        private BoundingVoxelInfo GetBoundingVoxelInfoFromVoxelId(int voxelId, bool create)
        {
            if (false == IsVoxelIdValid(voxelId))
            {
                DebugMessage.Warn("VoxelizedBoundingSpace::GetBoundingVoxelInfoFromVoxelId: input voxel voxelId is not valid.", "Lee Harper", "10/3/2012");
                return create ? new BoundingVoxelInfo() : null;
            }

            BoundingVoxelInfo bvi = null; // filled by the following conditional branch

            if (false == create)
            {
                if (BoundingVoxelInfos.TryGetValue(voxelId, out bvi))
                {
                    return bvi;
                }
                return null;
            }
            else
            {
                return BoundingVoxelInfos.GetOrCreate(voxelId);
            }
        }

        /// <summary>
        /// Doubles as getter and setter: the invalid space id means read only, returning the stored
        /// id or the invalid id; any other id goes through GetOrCreate on the dictionary.
        /// </summary>
        private int GetOrSetSpaceIdForVoxelId(int voxelId, int spaceId)
        {
            if (false == IsVoxelIdValid(voxelId))
            {
                DebugMessage.Warn("VoxelizedBoundingSpace::GetOrSetSpaceIdForVoxelId: input voxel voxelId is not valid.", "Lee Harper", "10/3/2012");
                return Spaces.InvalidSpaceId;
            }

            bool create = spaceId != Spaces.InvalidSpaceId;

            //if the voxel doesn't exist due to any reason
            if (!create)
            {
                int getSpaceId;
                if (!SpaceVoxelInfos.TryGetValue(voxelId, out getSpaceId))
                {
                    return Spaces.InvalidSpaceId;
                }
                return getSpaceId;
            }

            return SpaceVoxelInfos.GetOrCreate(voxelId, spaceId);
        }

        public string VoxelInfoAsString(int nVoxelId)
        {
            Int3 nIJK = new Int3();

            // The conversion result is not checked, so for an invalid id the printed coordinates
            // are whatever the conversion left in nIJK.
            _voxelCoordinatizer.VoxelIdToVoxelCoordinates(nVoxelId, ref nIJK);

            string info = null;
            BoundingVoxelInfo bvi = GetBoundingVoxelInfoFromVoxelId(nVoxelId, false);
            // Bounding voxels print their own info string; other voxels print their space id
            // instead.
            if (null != bvi)
            {
                info = nVoxelId + "= [" + nIJK.X + "," + nIJK.Y + "," + nIJK.Z + "], " + bvi.AsString();
            }
            else
            {
                int spaceId = GetSpaceId(nVoxelId);
                info = nVoxelId + "= [" + nIJK.X + "," + nIJK.Y + "," + nIJK.Z + "], " + "[S: " + spaceId + "]";
            }

            return info;
        }


        #region space/temperatiure voxel info

        /// <summary>enumerate all voxel ids. </summary>
        /// <returns>IEnumerable of all voxels </returns>
        internal IEnumerable<int> GetVoxelIds()
        {
            // Yields ids 0 through VoxelCount - 1 lazily, so this treats the id range as
            // contiguous.
            for (int nextVoxelId = 0;
                nextVoxelId < VoxelCount;
                ++nextVoxelId)
            {
                yield return nextVoxelId;
            }
        }

        /// <summary>
        /// A box is usable only if its inclusive coordinate range lies fully within the grid, from
        /// zero up to each count minus one.
        /// </summary>
        public bool VoxelBBoxIsValid(VoxelBoundingBox voxelBBox)
        {
            Int3 minCoords = new Int3();
            Int3 maxCoords = new Int3();
            voxelBBox.GetMinMaxCoords(ref minCoords, ref maxCoords);

            if ((minCoords.X < 0) || (minCoords.Y < 0) || (minCoords.Z < 0) ||
                (maxCoords.X >= this.VoxelCountX) ||
                (maxCoords.Y >= this.VoxelCountY) ||
                (maxCoords.Z >= this.VoxelCountZ))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Grows a voxel box to enclose every given voxel; one Int3 is reused for each conversion,
        /// and a failed AddVoxel only warns, so the loop continues with the remaining ids.
        /// </summary>
        public VoxelBoundingBox GetBoundingBoxForVoxels(IEnumerable<int> voxelIds)
        {
            VoxelBoundingBox voxelBBox = new VoxelBoundingBox();
            bool newVoxelExceedsBounds = false;
            Int3 voxelCoords = new Int3();
            foreach (int voxelId in voxelIds)
            {
                this.VoxelIdToVoxelCoordinates(voxelId, ref voxelCoords);
                bool status = voxelBBox.AddVoxel(voxelCoords, ref newVoxelExceedsBounds);
                if (!status)
                {
                    DebugMessage.Warn("Can't compute space bounding box.", "Dana Brooks", "03/31/2015");
                }
            }
            return voxelBBox;
        }

        /// <summary>
        /// Tests every voxel in the grid, or in the given box, against the predicate and collects
        /// the matches; an empty or out-of-grid box gives an empty set.
        /// </summary>
        public HashSet<int> DetermineVoxelSet(VoxelPredicate voxelPred, VoxelBoundingBox voxelBBox = null)
        {
            HashSet<int> hashOfVoxels = new HashSet<int>();
            Int3 minCoords = new Int3(0, 0, 0);
            Int3 maxCoords = new Int3(this.VoxelCountX - 1, this.VoxelCountY - 1, this.VoxelCountZ - 1);

            if (voxelBBox != null)
            {
                if (voxelBBox.IsEmpty())
                {
                    DebugMessage.Warn("Invalid input for DetermineVoxelSet: voxelBBox is empty.", "Robin Hale", "05/14/2015");
                    return hashOfVoxels;
                }
                if (!this.VoxelBBoxIsValid(voxelBBox))
                {
                    DebugMessage.Warn("Invalid input for DetermineVoxelSet: voxelBBox is empty.", "Robin Hale", "05/14/2015");
                    return hashOfVoxels;
                }
                voxelBBox.GetMinMaxCoords(ref minCoords, ref maxCoords);
            }

            Int3 coords = new Int3();
            // Coordinates are visited x-outer, z-inner, over inclusive ranges, so each voxel in
            // the range is tested once.
            for (coords.X = minCoords.X; coords.X <= maxCoords.X; coords.X++)
            {
                for (coords.Y = minCoords.Y; coords.Y <= maxCoords.Y; coords.Y++)
                {
                    for (coords.Z = minCoords.Z; coords.Z <= maxCoords.Z; coords.Z++)
                    {
                        int voxelId = this.VoxelCoordinatesToId(coords.X, coords.Y, coords.Z);
                        if (voxelPred(this, voxelId))
                        {
                            hashOfVoxels.Add(voxelId);
                        }
                    }
                }
            }
            return hashOfVoxels;
        }

        public IEnumerable<int> BoundingVoxelIds
        {
            get { return BoundingVoxelInfos.Keys; }
        }

        /// <summary>
        /// Search for voxels that satisfy the 'voxelPred' argument, namely, a given predicate, 
        /// and group them into face-connected components.
        /// If the 'voxelBBox' argument is given, then the search space will be reduced.
        /// The validity of the result is the flag m_bValid found inside the returned FaceConnectedComponents. 
        /// </summary>
        /// <param name="voxelPred"></param>
        /// <param name="voxelBBox"></param>
        public FaceConnectedComponents DetermineFaceConnectedComponents(VoxelPredicate voxelPred, VoxelBoundingBox voxelBBox = null)
        {
            // The result starts with m_bValid false; every early return below leaves it false, and
            // GetFaceConnectedComponents checks that flag.
            FaceConnectedComponents fcc = new FaceConnectedComponents();

            fcc.m_bUseVoxelIdConverterForBBox = (voxelBBox != null);
            Int3 minCoords = new Int3(0, 0, 0);
            Int3 maxCoords = new Int3(this.VoxelCountX - 1, this.VoxelCountY - 1, this.VoxelCountZ - 1);
            int numVoxels = this.VoxelCount;

            // With a box, the disjoint-set tracker is sized to the box's voxel count instead of
            // the full grid, so ids must be translated to box-local ids before use.
            if (voxelBBox != null)
            {
                if (voxelBBox.IsEmpty())
                {
                    DebugMessage.Warn("Invalid input for GetFaceConnectedComponents: voxelBBox is empty.", "Lee Harper", "10/22/2012");
                    return fcc;
                }
                if (!this.VoxelBBoxIsValid(voxelBBox))
                {
                    DebugMessage.Warn("Invalid input for GetFaceConnectedComponents: voxelBBox is not valid.", "Lee Harper", "04/24/2012");
                    return fcc;
                }
                voxelBBox.GetMinMaxCoords(ref minCoords, ref maxCoords);
                numVoxels = voxelBBox.getNumVoxelsInBBox();

                int nbbx = voxelBBox.getNumVoxelsX();
                int nbby = voxelBBox.getNumVoxelsY();
                int nbbz = voxelBBox.getNumVoxelsZ();

                fcc.m_voxelIdConverterForBBox = new VoxelIdConverterForBBox(this.VoxelCountX, this.VoxelCountY, this.VoxelCountZ, minCoords, nbbx, nbby, nbbz);
                if (!fcc.m_voxelIdConverterForBBox.IsValid())
                {
                    DebugMessage.Warn("Failed to construct a valid VoxelIdConverterForBBox in GetFaceConnectedComponents.", "Lee Harper", "04/24/2012");
                    return fcc;
                }
            }

            // One disjoint-set slot per voxel in the scanned region, indexed by grid id or
            // box-local id.
            fcc.m_disjointSetsTracker = new DisjointSets(numVoxels);

            Int3 coords;
            coords = new Int3();
            for (coords.X = minCoords.X; coords.X <= maxCoords.X; coords.X++)
            {
                for (coords.Y = minCoords.Y; coords.Y <= maxCoords.Y; coords.Y++)
                {
                    for (coords.Z = minCoords.Z; coords.Z <= maxCoords.Z; coords.Z++)
                    {
                        int voxelId = VoxelCoordinatesToId(coords.X, coords.Y, coords.Z);
                        if (voxelPred(this, voxelId))
                        {
                            int bboxVoxelId = voxelId;
                            if (voxelBBox != null)
                            {
                                bboxVoxelId = fcc.m_voxelIdConverterForBBox.ConvertVoxelIdToBBoxVoxelId(voxelId);
                                if (!IsVoxelIdValid(bboxVoxelId))
                                {
                                    return fcc;
                                }
                            }

                            // Uniting a voxel with itself registers it as a member, so isolated
                            // matching voxels still form their own component.
                            fcc.m_disjointSetsTracker.makeUnion(bboxVoxelId, bboxVoxelId);

                            // check the face neighbors in the increasing X, Y and Z directions
                            for (int d = 0; d < 3; d++)
                            {
                                // Skips the step when the voxel is on the upper face of the
                                // scanned range, so the neighbour never leaves the box or grid.
                                if (coords[d] != maxCoords[d])
                                {
                                    Int3 xyz1 = coords;
                                    xyz1[d]++;
                                    int voxelId1 = VoxelCoordinatesToId(xyz1.X, xyz1.Y, xyz1.Z);
                                    if (voxelPred(this, voxelId1))
                                    {
                                        int bboxVoxelId1 = voxelId1;
                                        if (voxelBBox != null)
                                        {
                                            bboxVoxelId1 = fcc.m_voxelIdConverterForBBox.ConvertVoxelIdToBBoxVoxelId(voxelId1);
                                            if (!IsVoxelIdValid(bboxVoxelId1))
                                            {
                                                return fcc;
                                            }
                                        }
                                        fcc.m_disjointSetsTracker.makeUnion(bboxVoxelId, bboxVoxelId1);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reached only after the full scan, so a valid result holds every union for the
            // region.
            fcc.m_bValid = true;
            return fcc;
        }

        /// <summary>
        /// By calling DetermineFaceConnectedComponents, this routine fills up a 
        /// DisjointSets object and collects its sets. The overall result is an array of sets of voxel ids, each set will
        /// contain the voxel ids of voxels satisfying the given predicate function and 
        /// all distinct sets will not be face-connected.
        /// </summary>
        /// <param name="voxelPred"></param>
        /// <param name="voxelBBox"></param>
        public HashSet<int>[] GetFaceConnectedComponents(VoxelPredicate voxelPred, VoxelBoundingBox voxelBBox = null)
        {
            // Turns the tracker's sets into arrays of grid voxel ids; failure at any stage returns
            // an empty array rather than a partial result.
            FaceConnectedComponents fcc = DetermineFaceConnectedComponents(voxelPred, voxelBBox);
            if (!fcc.m_bValid)
            {
                DebugMessage.Warn("Cannot determine face-connected components in the voxel grid.", "Lee Harper", "04/22/2014");
                return new HashSet<int>[0];
            }

            HashSet<int>[] allSets = fcc.m_disjointSetsTracker.getAllSets();
            // Without a box the tracker already used grid ids, so its sets are returned as they
            // are.
            if (voxelBBox == null)
            {
                return allSets;
            }

            if (fcc.m_voxelIdConverterForBBox == null)
            {
                DebugMessage.Warn("Inconsistency in GetFaceConnectedComponents: FaceConnectedComponents.m_voxelIdConverterForBBox is null.", "Lee Harper", "04/22/2014");
                return new HashSet<int>[0];
            }

            int nSets = allSets.Count();
            HashSet<int>[] allVoxelIdSets = new HashSet<int>[nSets];
            // Each box-local id is mapped back to its grid id; one bad conversion discards the
            // whole result.
            for (int setIndex=0; setIndex < nSets; setIndex++)
            {
                allVoxelIdSets[setIndex] = new HashSet<int>();
                foreach (int bboxVoxelId in allSets[setIndex])
                {
                    int voxelId = fcc.m_voxelIdConverterForBBox.ConvertBBoxVoxelIdToVoxelId(bboxVoxelId);
                    if (!IsVoxelIdValid(voxelId))
                    {
                        return new HashSet<int>[0];
                    }
                    allVoxelIdSets[setIndex].Add(voxelId);
                }
            }
            return allVoxelIdSets;
        }

        /// <summary>
        /// Builds one Space per component, expecting subset indices to arrive starting at 0, each
        /// new index exactly one above the last created. The kind of space is chosen from the space
        /// id of the first voxel seen in that component.
        /// </summary>
        public Spaces ConvertFaceConnectedComponentsToSpaces(FaceConnectedComponents fcc, int environmentSpaceId)
        {
            Spaces newSpaces = new Spaces(0);
            foreach (ObjectInSubsetInfo objSubsetInfo in fcc.GetFaceConnectedComponentsEnumerator())
            {
                Space newSpace;
                int spaceId;
                // A subset index at or above the current count is new: the first voxel's space id
                // picks an ordinary space for the environment id, or a thermal zone carrying that
                // id otherwise.
                if (objSubsetInfo.SubsetIndex >= newSpaces.NumSpaces)
                {
                    spaceId = GetSpaceId(objSubsetInfo.ObjIndex);

                    if (spaceId == environmentSpaceId)
                    {
                        newSpace = newSpaces.NewSpace();
                    }
                    else
                    {
                        newSpace = newSpaces.NewThermalZone(spaceId);
                    }

                    // If an index skipped ahead, for example 2 arriving while only one space
                    // exists, the counts disagree and the whole conversion returns null.
                    if (newSpaces.NumSpaces != objSubsetInfo.SubsetIndex + 1)
                    {
                        DebugMessage.Warn("Inconsistency between newSpaceId and objSubsetInfo.SubsetIndex.", "Kim Walsh", "03/06/2014");
                        return null;
                    }
                }
                else
                {
                    newSpace = newSpaces[objSubsetInfo.SubsetIndex];
                }

                int voxelId = objSubsetInfo.ObjIndex;
                // Invalid or bounding voxels are skipped after any space creation above, so a
                // component made only of such voxels still yields an empty space.
                if (!this.IsVoxelIdValid(voxelId))
                {
                    DebugMessage.Warn("Inconsistency: invalid voxel id objSubsetInfo.ObjIndex.", "Kim Walsh", "02/26/2015");
                    continue;
                }
                if (this.VoxelIsBounding(voxelId))
                {
                    DebugMessage.Warn("Inconsistency: there should NOT be any bounding voxel here.", "Kim Walsh", "02/26/2015");
                    continue;
                }
                newSpace.IncrementNumVoxels();
                newSpace.StoreVoxel(voxelId);
            }

            return newSpaces;
        }

        /// <summary>
        /// Splits a set of voxels into components where two members join only if they are +X, +Y or
        /// +Z face neighbours and connPred accepts the pair; the tracker covers the id range from
        /// the set's smallest to largest id.
        /// </summary>
        public FaceConnectedComponents DivideOrderedConnectedVoxelSet(SortedSet<int> voxelIdSet, ConnectednessPredicate connPred)
        {
            FaceConnectedComponents fcc = new FaceConnectedComponents();

            HashSet<int> tempVoxelIdHashSet = new HashSet<int>(voxelIdSet);
            fcc.m_disjointSetsTracker = new DisjointSets(voxelIdSet.Min, voxelIdSet.Max);

            foreach (int voxelId in voxelIdSet)
            {
                // Registers each member so it forms its own component even if it has no accepted
                // neighbour.
                fcc.m_disjointSetsTracker.makeUnion(voxelId, voxelId);

                Int3 coords = new Int3();
                if (!this.VoxelIdToVoxelCoordinates(voxelId, ref coords))
                {
                    continue;
                }

                // check the face neighbors in the increasing X, Y and Z directions
                for (int d = 0; d < 3; d++)
                {
                    Int3 xyz1 = coords;
                    xyz1[d]++;
                    int voxelId1 = VoxelCoordinatesToId(xyz1.X, xyz1.Y, xyz1.Z);
                    // Membership in the hash copy limits unions to voxels inside the given set;
                    // connPred can still keep adjacent members apart.
                    if (tempVoxelIdHashSet.Contains(voxelId1) && connPred(voxelId, voxelId1))
                    {
                        fcc.m_disjointSetsTracker.makeUnion(voxelId, voxelId1);
                    }
                }
            }

            fcc.m_bValid = true;
            return fcc;
        }

        #endregion space/temperatiure voxel info

        #region clone

        /// <summary>
        /// MemberwiseClone copies the fields as references, so afterwards only SpaceVoxelInfos is
        /// replaced with a deep clone. BoundingVoxelInfos, the coordinatizer, the corner points and
        /// the basis array stay shared with the original, so changes to bounding data show in both.
        /// </summary>
        public VoxelizedBoundingSpace CustomizedClone()
        {
            VoxelizedBoundingSpace cloneThis = this.MemberwiseClone() as VoxelizedBoundingSpace;
            if (null == cloneThis)
            {
                throw new InvalidCastException();
            }
            cloneThis.SpaceVoxelInfos = SpaceVoxelInfos.DeepClone();

            return cloneThis;
        }

        #endregion clone

        /// <summary>
        /// Result of a component search: the disjoint-set tracker, the box id converter when a box
        /// was used, and the m_bValid flag that says the search finished.
        /// </summary>
        public class FaceConnectedComponents
        {
            public bool m_bUseVoxelIdConverterForBBox;
            public VoxelIdConverterForBBox m_voxelIdConverterForBBox;
            public DisjointSets m_disjointSetsTracker;
            public bool m_bValid;
            /// <summary>
            /// Reused for every item yielded by the enumerator below, so it only holds the latest
            /// item.
            /// </summary>
            public ObjectInSubsetInfo m_curOSI;

            /// <summary>
            /// Walks the tracker's members and yields each with its subset index. A search that did
            /// not finish throws instead of yielding partial data.
            /// </summary>
            public IEnumerable<ObjectInSubsetInfo> GetFaceConnectedComponentsEnumerator()
            {
                if (!m_bValid)
                {
                    DebugMessage.Warn("Invalid FaceConnectedComponents object.", "Lee Harper", "04/22/2014");
                    throw new InvalidOperationException("Invalid FaceConnectedComponents object.");
                }

                foreach (ObjectInSubsetInfo osi in m_disjointSetsTracker)
                {
                    // The same object is filled and yielded each time, so callers must read or
                    // copy its values before moving to the next item.
                    if (m_curOSI == null)
                    {
                        m_curOSI = new ObjectInSubsetInfo();
                    }
                    m_curOSI.ObjIndex = osi.ObjIndex;
                    m_curOSI.SubsetIndex = osi.SubsetIndex;
                    m_curOSI.SubsetSortIndex = osi.SubsetSortIndex;

                    int objIndex = osi.ObjIndex;
                    // When a box was used, the tracker holds box-local ids, so each is converted
                    // back to its grid voxel id before being handed out.
                    if (m_bUseVoxelIdConverterForBBox)
                    {
                        m_curOSI.ObjIndex = m_voxelIdConverterForBBox.ConvertBBoxVoxelIdToVoxelId(objIndex);
                    }
                    yield return m_curOSI;
                }
            }
        }
    }


}
