using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using AnalyticalVolumes.Algorithms;
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.Interfaces;

namespace AnalyticalVolumes
{
    /// <summary>
    /// Collects import points into a voxel grid and, after EndImport, answers space queries. Points
    /// are accepted only until EndImport. Queries return defaults until spaces have been computed.
    /// </summary>
    public class Model : IModel, IModelPointImporter, IXmlSerializable
    {
        private List<KeyValuePair<Curve, int>> _curvesAndAnnotations = new List<KeyValuePair<Curve, int>>();
        private int _separationCurveAnnotation = UnsetAnnotation;

        private ISpaceDetectionAlgorithm _algorithm = new FindSpacesAsDisjointSetsAlgorithm();

        private IThermalZoningAlgorithm _tzAlgorithm = new FloodFillThermalZoningAlgorithm();

        /// <summary>
        /// Add a buffer area along the bounding box to make sure the environment space 
        /// is surrounded by bounding voxels.
        /// </summary>
        internal static readonly int NumberOfBufferLayers = 2;

        private bool _bInImportingState = true;
        /// <summary>
        /// Marks that no horizontal curve is open.
        /// </summary>
        private const int UnsetAnnotation = -1;
        private VoxelizedBoundingSpace _voxelizedBoundingSpace;
        /// <summary>
        /// Voxels of the current element's points, held from StartElement to EndElement for cavity
        /// detection.
        /// </summary>
        private HashSet<int> _pudgyElementBoundingVoxelIds = new HashSet<int>();
        private bool _isAcceptingHorizBoundingCurve = false;
        private VoxelBoundingBox _voxelBB = new VoxelBoundingBox();
        private Curve _currHorizontalCurve = null;
        /// <summary>
        /// Stays InvalidSpaceId until ComputeSpaces succeeds.
        /// </summary>
        private int _environmentSpaceId = Spaces.InvalidSpaceId;
        private bool _bSpacesWereComputed;
        private bool _isAcceptingPudgyElem;
        private int _cavityAnnotation;

        private bool m_DBGStoreVoxelIdsInSpaces;

        protected HashSet<String> EnabledDebugModes { get; set; }

        private double _coreOffset = 0;

        private bool _bDividePerimeter = false;

        private XYZ _bboxMinCorner;

        private XYZ _bboxMaxCorner;

        /** Whether do thermal zone devison based on core offset or dividePerimeter option **/
        private bool IsThermalZoningEnabled
        {
            get
            {
                // Zoning runs when a non-zero core offset or perimeter division is requested. With
                // both off, only the plain spaces are computed.
                if (CoreOffset != 0 || IsDividePerimeter)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Analytical model constructor. A Voxelized Bounding Space will be constructed here.
        /// Note: We expand the user-specified bounding box with a buffer layer of NumberOfBufferLayers
        ///       at both the minCorner and maxCorner. This is done to ensure that the environment space
        ///       is always bounded.
        /// </summary>
        /// <param name="voxelSize">user-specified voxel size</param>
        /// <param name="bboxMinCorner">user-specified minimum bounding of the voxelized bounding space is one of the corners of the bounding box which should have the smallest (x,y,z) three-tuple values among them.</param>
        /// <param name="bboxMaxCorner">user-specified maximum bounding of the voxelized bounding space is one of the corners of the bounding box which should have the largest (x,y,z) three-tuple values among them.</param>
        /// <param name="coreOffset">user specified core area offset value</param>
        /// <param name="dividePerimeter">whether perimeter zones are divided</param>
        /// <param name="solarRadiationDepthLimit">user specified solar radiation depth limit</param>
        /// <param name="solarRadiationBreadthLimit">user specified solar radiation breadth limit</param>
        public Model(double voxelSize, XYZ bboxMinCorner, XYZ bboxMaxCorner, double coreOffset = 0, bool dividePerimeter = false, double solarRadiationDepthLimit = -1, double solarRadiationBreadthLimit = -1)
        {
            // Equal corners on an axis are accepted. A coreOffset of 0 turns off core-offset
            // zoning.
            if (bboxMinCorner == null || bboxMaxCorner == null)
            {
                DebugMessage.Warn("bboxMinCorner or bboxMaxCorner is null", "Alex Doe", "07/11/12");
                throw new ArgumentNullException("bboxMinCorner or bboxMaxCorner is null");
            }
            if (bboxMinCorner.X > bboxMaxCorner.X || bboxMinCorner.Y > bboxMaxCorner.Y || bboxMinCorner.Z > bboxMaxCorner.Z)
            {
                DebugMessage.Warn("Empty Bounding box", "Alex Doe", "07/11/12");
                throw new ArgumentException("Empty Bounding box");
            }
            if (coreOffset < 0.0)
            {
                DebugMessage.Warn("coreOffset is less than 0.0.", "Alex Doe", "03/16/2015");
                throw new ArgumentException("coreOffset value is invalid");
            }
            Initialize(voxelSize, bboxMinCorner, bboxMaxCorner, coreOffset, dividePerimeter, solarRadiationDepthLimit, solarRadiationBreadthLimit);
        }

        /// <summary>
        /// For XmlSerializer, which sets the model up through ReadXml.
        /// </summary>
        private Model()
        {
        }

        /// <summary>
        /// Sets the model up from the user's settings: VoxelDB connection, statistics, voxelized bounding space and debug modes.
        /// </summary>
        private void Initialize(double voxelSize, XYZ bboxMinCorner, XYZ bboxMaxCorner, double coreOffset, bool dividePerimeter, double solarRadiationDepthLimit, double solarRadiationBreadthLimit)
        {
            _bboxMinCorner = bboxMinCorner;
            _bboxMaxCorner = bboxMaxCorner;
            // Connect comes before SetVoxelizedBoundingSpace, which hands the grid to the
            // connection. EndImport disposes the connection, so every model set-up connects anew.
            VoxelDB.Instance.Connect();
            Statistics = new MinStatistics();
            SetVoxelizedBoundingSpace(bboxMinCorner, bboxMaxCorner, voxelSize);
            EnabledDebugModes = new HashSet<String>();
            CoreOffset = coreOffset;
            IsDividePerimeter = dividePerimeter;
            SolarRadiationDepthLimit = solarRadiationDepthLimit;
            SolarRadiationBreadthLimit = solarRadiationBreadthLimit;
        }

        private void SetVoxelizedBoundingSpace(XYZ bboxMinCorner, XYZ bboxMaxCorner, double voxelSize)
        {
            // Copies, so the stored user corners that WriteXml later writes keep their unbuffered
            // values.
            XYZ bufferedMinCorner = new XYZ(bboxMinCorner);
            XYZ bufferedMaxCorner = new XYZ(bboxMaxCorner);
            // Example: voxel size 0.5 and corners (0,0,0) and (10,10,10) give a grid from
            // (-1,-1,-1) to (11,11,11), with two empty voxel layers on each side.
            bufferedMinCorner.Add(new XYZ(voxelSize, voxelSize, voxelSize).Mult(-NumberOfBufferLayers));
            bufferedMaxCorner.Add(new XYZ(voxelSize, voxelSize, voxelSize).Mult(NumberOfBufferLayers));
            _voxelizedBoundingSpace = new VoxelizedBoundingSpace(voxelSize, bufferedMinCorner, bufferedMaxCorner);
            VoxelDB.Instance.Connection.SetVoxelizedBoundingSpace(
                _voxelizedBoundingSpace.MinXYZ.X, _voxelizedBoundingSpace.MinXYZ.Y, _voxelizedBoundingSpace.MinXYZ.Z,
                _voxelizedBoundingSpace.MaxXYZ.X, _voxelizedBoundingSpace.MaxXYZ.Y, _voxelizedBoundingSpace.MaxXYZ.Z, voxelSize);
        }

        public bool DBGStoreVoxelIdsInSpaces(bool bValue)
        {
            // Returns the old value so a caller can restore it. It only takes effect if set before
            // EndImport.
            bool oldValue = m_DBGStoreVoxelIdsInSpaces;
            m_DBGStoreVoxelIdsInSpaces = bValue;
            return oldValue;
        }

        /// <summary>
        /// This method enables or disables optional run-time debug modes, which are limited. In future releases
        /// we hope to abstract these debug modes away.
        /// </summary>
        /// <param name="strDebugModeName">A string indicating the debug mode.
        /// Valid modes are:
        /// AV_DumpVoxelModelStatistics - Print time and memory statistics for model space identification
        /// </param>
        /// <param name="bOnOrOff">True if this mode is enabled, false if not.</param>
        public void setDebugMode(String strDebugModeName, bool bOnOrOff)
        {
            bool alreadyIn = EnabledDebugModes.Contains(strDebugModeName);
            // Turning a mode on when it is already on, or off when it is already off, changes
            // nothing.
            if (bOnOrOff == false && alreadyIn == true)
            {
                EnabledDebugModes.Remove(strDebugModeName);
                return;
            }
            if (bOnOrOff && !alreadyIn)
            {
                EnabledDebugModes.Add(strDebugModeName);
            }
        }

        /// <summary>
        /// Return whether a given debug mode is on or off.
        /// </summary>
        /// <param name="strDebugModeName"></param>
        /// <returns>bool indicating whether the requested debug mode is on (true) or off (false).</returns>
        public bool isDebugModeSet(String strDebugModeName)
        {
            return EnabledDebugModes.Contains(strDebugModeName);
        }

        #region IModel impl.

        public Visualizers.ModelVisualizer Visualizer
        {
            // A new visualizer is built on every get.
            get { return new Visualizers.ModelVisualizer(this); }
        }

        public IVoxelizedBoundingSpace VoxelizedBoundingSpace
        {
            get { return _voxelizedBoundingSpace; }
        }

        public VoxelizedBoundingSpace Vbs
        {
            get { return _voxelizedBoundingSpace; }
        }

        public IStatistics Statistics { get; set; }

        public Spaces Spaces { get; private set; }

        public double VoxelSize
        {
            get { return _voxelizedBoundingSpace.VoxelSize; }
        }

        public double CoreOffset
        {
            get { return _coreOffset; }
            private set { _coreOffset = value; }
        }

        public bool IsDividePerimeter
        {
            get { return _bDividePerimeter; }
            private set { _bDividePerimeter = value; }
        }

        public double SolarRadiationDepthLimit { get; private set; }

        public double SolarRadiationBreadthLimit { get; private set; }

        public void AddPoint(int annotation, XYZ xyz)
        {
            // After EndImport, points are dropped with a warning and nothing is thrown. The
            // exception is built only for its message.
            if (!_bInImportingState)
            {
                var ex = new System.InvalidOperationException("Adding point to an already-fixed model will fail");
                DebugMessage.Warn(ex.Message, "Alex Doe", "12/15/2011");
                return;
            }

            // While a horizontal curve is open, points only extend the curve. They are voxelized
            // later, in ExtrudeHorizCurveVoxels.
            if (_isAcceptingHorizBoundingCurve)
            {
                if (_currHorizontalCurve != null)
                {
                    _currHorizontalCurve.Add(xyz);
                }
                return;
            }

            var voxelId = _voxelizedBoundingSpace.GetVoxelIdForPoint(xyz);

            //
            // Bounding voxel processing for pudgy elements
            // This would get changed in AddAnnotationToBoundingVoxel

            if (_isAcceptingPudgyElem)
            {
                if(_pudgyElementBoundingVoxelIds == null || _voxelBB == null)
                {
                    DebugMessage.Warn("_pudgyElementBoundingVoxelIds or _voxelBB is null in Model::AddPoint().", "Sam Roe", "5/23/2012");
                }
                else
                {
                    // An element's own point voxels are its boundary. RemoveCavities looks for air
                    // enclosed by them inside their box.
                    _pudgyElementBoundingVoxelIds.Add(voxelId);
                    bool ignoreOutOfBounds = true;

                    // Convert voxel Id to coordinates.
                    Int3 voxelCoord = new Int3();
                    Vbs.VoxelIdToVoxelCoordinates(voxelId, ref voxelCoord);
                    // Add the voxel coords to the bbox.
                    if (!_voxelBB.AddVoxel(voxelCoord, ref ignoreOutOfBounds))
                    {
                        DebugMessage.Warn("VoxelBoundingBox::AddVoxel() failed in Model::AddPoint().", "Sam Roe", "5/23/2012");
                    }
                }
            }

            // The annotation is added whether or not an element is open.
            _voxelizedBoundingSpace.AddAnnotationToBoundingVoxel(voxelId, annotation, true, false);
        }

        public void AddPointWithOrientation(int annotation, XYZ point, XYZ orientation)
        {
            AddPoint(annotation, point);
            // The voxel is looked up again from the same point, so the orientation lands on the
            // voxel AddPoint annotated, under the same annotation.
            var voxelId = _voxelizedBoundingSpace.GetVoxelIdForPoint(point);
            _voxelizedBoundingSpace.AddOrientationToBoundingVoxel(voxelId, annotation, orientation);
        }

        public void StartHorizontalBoundingCurve(int annotation)
        {
            // Opening a curve while another is open discards the unfinished one.
            _isAcceptingHorizBoundingCurve = true;
            _separationCurveAnnotation = annotation;
            _currHorizontalCurve = new Curve();
        }

        public void EndHorizontalBoundingCurve()
        {
            if (!_isAcceptingHorizBoundingCurve)
            {
                var ex = new System.InvalidOperationException("Calling EndHorizontalBoundingCurve before StartHorizontalBoundingCurve");
                DebugMessage.Warn(ex.Message, "Alex Doe", "04/27/2012");
                return;
            }
            // A clone is stored because the working curve is dropped on the next line.
            _curvesAndAnnotations.Add(new KeyValuePair<Curve, int>(_currHorizontalCurve.Clone, _separationCurveAnnotation));
            _separationCurveAnnotation = UnsetAnnotation;
            _currHorizontalCurve = null;
            _isAcceptingHorizBoundingCurve = false;
        }

        /// <summary>
        /// Called to start adding an element.
        /// </summary>
        /// <param name="nCavityAnnotation">The annotation ID to be used for the cavities inside this pudgy element.</param>
        public void StartElement(int nCavityAnnotation)
        {
            // A nested StartElement is ignored, so the open element keeps its cavity annotation
            // and its voxels.
            if (_isAcceptingPudgyElem)
            {
                DebugMessage.Warn("StartElement called before EndElement was called for previous element", "Alex Doe", "06/07/2012");
                return;
            }

            _cavityAnnotation = nCavityAnnotation;
            _isAcceptingPudgyElem = true;
            // Each element's cavities are found from its own points only.
            _pudgyElementBoundingVoxelIds.Clear();
            _voxelBB.MakeEmpty();
        }

        /// <summary>
        /// Called when finished adding an element.
        /// </summary>
        public void EndElement()
        {
            if (!_isAcceptingPudgyElem)
            {
                DebugMessage.Warn("EndElement called before StartElement", "Alex Doe", "06/07/2012");
                return;
            }

            _isAcceptingPudgyElem = false;

            // Cavities are filled as soon as each element ends, while its point voxels are still
            // held.
            RemoveCavities();
        }

        private void RemoveCavities()
        {
            // Validate input.
            if (_pudgyElementBoundingVoxelIds == null || _voxelBB == null)
            {
                DebugMessage.Warn("_pudgyElementBoundingVoxelIds or _voxelBB is null in Model::RemoveCavities().", "Sam Roe", "5/23/2012");
                return;
            }
            if (_pudgyElementBoundingVoxelIds.Count == 0)
            {
                DebugMessage.Warn("_pudgyElementBoundingVoxelIds is empty in RemoveCavities(). This may be because point cloud generation failed, or it may be due to a bug in the Model class.", "Sam Roe", "5/23/2012");
                return;
            }
            if (_voxelBB.IsEmpty())
            {
                DebugMessage.Warn("_voxelBB is empty in RemoveCavities(), but _pudgyElementBoundingVoxelIds is not empty. This must be due to a bug in the Model class.", "Sam Roe", "5/23/2012");
                return;
            }

            // Create a projection of the set, to use when creating a predicate.
            VoxelIdIsInSet set = new VoxelIdIsInSet(_pudgyElementBoundingVoxelIds);
            // The predicate accepts every voxel that is not one of the element's point voxels, so
            // the components are pockets of air split by the element's boundary.
            VoxelPredicateNegation negation = new VoxelPredicateNegation(new VoxelPredicate(set.IsVoxelInSet));

            // Expand the bounding box by 1 cell in each direction.
            // This should always succeed due to the fact that we added NumberOfBufferLayers buffer layers to the bounding box volume.
            _voxelBB.Expand(1);

            // We must validate the results of the Expand operation.
            if (!Vbs.VoxelBBoxIsValid(_voxelBB))
            {
                Exception e = new ArgumentException(String.Format("VoxelBBox is not valid."));
                DebugMessage.Warn(e.Message, "Alex Doe", "05/08/2012");
                return;
            }

            //
            // Find connected components, starting at origin of bounding box.
            // This could be optimized by using a smaller subset as the bounding box (e.g. intersect it with the bounding voxels).

            // First, find all connected components in the voxel grid using face connectivity.
            HashSet<int>[] connectedComponents = Vbs.GetFaceConnectedComponents(new VoxelPredicate(negation.GetNegation), _voxelBB);

            // Get the VoxelId of the origin of the VoxelBoundingBox.
            // The origin SHOULD always be at the minimum corner, because the bounding volume is formed in such a way to ensure
            // that the minimum corner is an air corner. If we change that, the code below will need to change.
            Int3 minCoords = new Int3();
            Int3 maxCoords = new Int3();
            _voxelBB.GetMinMaxCoords(ref minCoords, ref maxCoords);
            // After Expand(1) the min corner lies one voxel beyond the element's points on each
            // axis; e.g. point voxels spanning x 5..8 give a box spanning 4..9. So the corner is
            // never a boundary voxel.
            int minCornerVoxelId = Vbs.VoxelCoordinatesToId(minCoords.X, minCoords.Y, minCoords.Z);

            bool foundExteriorSpace = false;
            foreach (HashSet<int> component in connectedComponents)
            {
                // This is the air surrounding the element.
                if (component.Contains(minCornerVoxelId))
                {
                    foundExteriorSpace = true;
                    continue;
                }

                // All other components must be cavities.
                foreach (int id in component)
                {
                    // Annotating the enclosed air makes those voxels bounding, so space detection
                    // counts the pocket as part of the element rather than as a space of its own.
                    Vbs.AddAnnotationToBoundingVoxel(id, _cavityAnnotation, true, false);
                }
            }

            // If no component holds the corner, every component in the box has already been
            // annotated as cavity.
            if (!foundExteriorSpace)
            {
                DebugMessage.Warn("No exterior space was identified in RemoveCavities()", "Alex Doe", "05/09/2012");
            }
        }

        public void EndImport()
        {
            try
            {
                // A repeated EndImport is only warned about and runs the whole pipeline again.
                if (!_bInImportingState)
                {
                    DebugMessage.Warn("Calling EndImport on an already-fixed model.", "Alex Doe", "12/15/2011");
                }

                // An element still open here never has its cavities filled.
                if (_isAcceptingPudgyElem)
                {
                    DebugMessage.Warn("EndImport called after StartElement was called, without a matching call to EndElement.", "Sam Roe", "5/23/2012");
                }

                // Extrusion must run before importing ends: FillAirSurface adds its voxels through
                // AddPoint, which drops points once _bInImportingState is false.
                ExtrudeHorizCurveVoxels();

                _bInImportingState = false;

                // If thermal zoning is needed, we ALWAYS want to store voxel ids of a Space, which
                // has heavy i/o costs on db.
                bool bStoreVoxelIds = IsThermalZoningEnabled || m_DBGStoreVoxelIdsInSpaces;

                // Call the ComputeSpaces. The result will be OrgSpaces.
                bool isSpaceComputed = ComputeSpaces(bStoreVoxelIds);
                // A failure here is only warned about. EndImport still returns normally, and
                // callers see it through the query methods.
                if (!isSpaceComputed)
                {
                    DebugMessage.Warn("Cannot compute analytic spaces.", "Sam Roe", "4/14/2014");
                }

                // Then call the ComputeThermalZones if thermal zoning is enabled.
                if (IsThermalZoningEnabled)
                {
                    // The result will be TZSpaces.
                    bool isTZComputed = ComputeThermalZones();
                    if (!isTZComputed)
                    {
                        DebugMessage.Info("Cannot compute thermal zones.", "Kim Poe", "02/25/2015");
                    }
                }
            }
            catch (System.InvalidOperationException invalidopex)
            {
                throw invalidopex;
            }
            catch (System.Exception e)
            {
                string s = string.Format("Exception caught in Model.EndImport(): {0}", e.Message);
                if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
                {
                    Statistics.Log(s);
                }
                DebugMessage.Warn(s, "Alex Doe", "12/15/2011");

                throw e;
            }
            finally
            {
                // Architectural decision: Ensure database connection is closed no
                // matter what happens in the algorithms above.
                VoxelDB.Instance.Dispose();
            }
        }

        /// <summary>
        /// Use the set-specific algorithm to decide voxels for the building envelop spaces.
        /// </summary>
        /// <returns></returns>
        private bool ComputeSpaces(bool bStoreVoxelIdsInSpaces)
        {
            if (_algorithm == null)
            {
                DebugMessage.Warn("Model.Algorithm was not initialized. Please file a bug report.", "Sam Roe", "4/16/2014");
                return false;
            }

            int timerId;
            try
            {
                // timerId stays 0 when statistics are off. It is only passed to EndTimer under the
                // same mode.
                timerId = 0;
                if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
                {
                    Statistics.StartMemoryAllocationTracking();
                    timerId = Statistics.StartTimer();
                }

                // The out argument writes straight into _environmentSpaceId, so on failure it
                // holds InvalidSpaceId.
                _bSpacesWereComputed = _algorithm.ComputeSpacesForModel(this, bStoreVoxelIdsInSpaces, out _environmentSpaceId);
                if (!_bSpacesWereComputed)
                {
                    DebugMessage.Warn("Cannot compute analytic spaces.", "Sam Roe", "4/14/2014");
                    return false;
                }

                // Spaces are set before the environment id check. If that check fails they stay
                // set, and _bSpacesWereComputed stays true.
                this.Spaces = _algorithm.Spaces;

                if (!this.Spaces.IsSpaceIdValid(_environmentSpaceId))
                {
                    DebugMessage.Warn("Environment space id was not determined.", "Sam Roe", "4/14/2014");
                    return false;
                }

                if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
                {
                    TimeSpan elapsedTimeForSpaceIdent = Statistics.EndTimer(timerId);
                    Statistics.LogAccumulators();

                    this.Statistics.Log(string.Format("Time For Space identification: {0}", elapsedTimeForSpaceIdent));
                }
            }
            catch (System.InvalidOperationException invalidopex)
            {
                throw invalidopex;
            }
            catch (Exception e)
            {
                string s =  string.Format("Exception caught in Model.ComputeSpaces(): {0}\n {1}", e.Message, e.StackTrace);
                if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
                {
                    this.Statistics.Log(s);
                }
                DebugMessage.Warn(s, "BPA team", "10/13/2011");
                throw e;
            }

            return true;
        }

        /// <summary>
        /// Call the thermal zoning algorithm which identifies thermal zones out of identified analytic spaces.
        /// </summary>
        /// <returns></returns>
        private bool ComputeThermalZones()
        {
            if (_tzAlgorithm == null)
            {
                DebugMessage.Warn("Model.Algorithm was not initialized. Please file a bug report.", "Kim Poe", "02/27/2015");
                return false;
            }

            try
            {
                int timerId = 0;
                if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
                {
                    Statistics.StartMemoryAllocationTracking();
                    timerId = Statistics.StartTimer();
                }

                if (_algorithm.Spaces == null || _algorithm.Spaces.NumSpaces < 1)
                {
                    DebugMessage.Warn("There is NO space detected or space detection has NOT been done yet.", "Kim Poe", "02/27/2015");
                    return false;
                }

                // The out parameter overwrites this copy either way. _environmentSpaceId only
                // takes the new value on success.
                int envSpaceId = _environmentSpaceId;
                bool isTZDone = _tzAlgorithm.ComputeThermalZonesForModel(this, _algorithm.Spaces, out envSpaceId);

                if (!isTZDone || _tzAlgorithm.TZSpaces == null || _tzAlgorithm.TZSpaces.NumSpaces < 1)
                {
                    DebugMessage.Info("Thermal zoning failed.", "Kim Poe", "02/27/2015");

                    // No thermal zones are created in the model, and use original spaces instead for subsequent analysis.
                    this.Spaces = _algorithm.Spaces;
                    return false;
                }

                // From here Spaces holds thermal zones. Each voxel's space id is overwritten
                // (replace true) to point at its zone.
                this.Spaces = _tzAlgorithm.TZSpaces;
                _environmentSpaceId = envSpaceId;

                // Update the voxel ids which are associated with each thermal zone.
                foreach (Space tz in this.Spaces)
                {
                    foreach (int voxID in tz.VoxelIds)
                    {
                        Vbs.SetSpaceId(voxID, tz.Id, true);
                    }
                }

                // Divide each perimeter zone into two zones
                if(IsDividePerimeter)
                {
                    DividePerimeterZonesAlgorithm dzAlg = new DividePerimeterZonesAlgorithm(this);
                    dzAlg.DividePerimeterZones(Spaces, _tzAlgorithm.CoreZoneIds);
                }


                // Clearing comes after the voxel-to-zone update above, which reads VoxelIds.
                if (!m_DBGStoreVoxelIdsInSpaces) 
                {
                    // Voxel ids were only stored for thermal zoning, so clear them now.
                    foreach (Space tz in this.Spaces)
                    {
                        tz.VoxelIds.Clear();
                    }
                }

                if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
                {
                    TimeSpan elapsedTimeForTZ = Statistics.EndTimer(timerId);
                    Statistics.LogAccumulators();

                    this.Statistics.Log(string.Format("Total time For Thermal Zoning: {0}", elapsedTimeForTZ));
                }
            }
            catch (Exception e)
            {
                // Unlike ComputeSpaces, exceptions here are logged and turned into false, so a
                // zoning failure never ends EndImport.
                string s = string.Format("Exception caught in Model.ComputeThermalZones(): {0}\n {1}", e.Message, e.StackTrace);
                if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
                {
                    this.Statistics.Log(s);
                }
                DebugMessage.Warn(s, "BPA team", "02/27/2015");
                return false;
            }

            return true;
        }

        /// <summary>
        ///  Return the invalid space id.
        /// </summary>
        public int InvalidSpaceId()
        {
            // Spaces here names the type, so this works before any spaces exist.
            return Spaces.InvalidSpaceId;
        }

        /// <summary>
        /// Return the environment space id.
        /// </summary>
        public int GetEnvironmentSpaceId()
        {
            return _environmentSpaceId;
        }
        #endregion

        /// <summary>
        /// This method should be dealt with at a higher level of abstraction from Model,
        /// because what we are dealing with here is really a way to handle a vertical
        /// building segment separator.
        ///
        /// We will extrude the horizontal bounding edges to solid to get a correct
        /// separation of vertical segment.
        /// </summary>
        private void ExtrudeHorizCurveVoxels()
        {
            if (_curvesAndAnnotations.Count == 0)
            {
                return;
            }

            foreach (var kvp in _curvesAndAnnotations)
            {
                // FillAirSurface reads _currHorizontalCurve, so each stored curve is made current
                // before its points are walked.
                _currHorizontalCurve = kvp.Key;      // Perimeter Line point set
                int annot = kvp.Value;               // Separation curve annotation id

                int idx = 0;
                // idx advances inside the body, and FillAirSurface may move it forward past points
                // it already covered.
                for(; idx <= _currHorizontalCurve.Count - 1; )
                {
                    XYZ ptOrig = _currHorizontalCurve.GetItemAt(idx);

                    int voxelId = _voxelizedBoundingSpace.GetVoxelIdForPoint(ptOrig);
                    if(!Vbs.IsVoxelIdValid(voxelId))
                    {
                        idx++;
                        continue;
                    }

                    XYZ voxCenter = Vbs.Center(voxelId);

                    // Only curve points that land in bounding voxels start a fill.
                    if(Vbs.VoxelIsBounding(voxelId))
                    {
                        XYZ tmpPt = voxCenter.Clone;
                        bool bFound = false;

                        // The condition moves tmpPt up one voxel before testing it. The scan
                        // therefore starts with the voxel above and stops at the top of the grid.
                        while(!Vbs.IsPointOutOfRange(tmpPt.Add(new XYZ(0, 0, VoxelSize))))
                        {
                            int upVoxelId = Vbs.GetVoxelIdForPoint(tmpPt);
                            if(!Vbs.IsVoxelIdValid(upVoxelId))
                            {
                                DebugMessage.Warn("ExtrudeHorizCurveVoxels: newPtUpVoxelId is invalid even though newPtUp is within the voxel grid.", "Sam Roe", "10/3/2012");

                                idx++;
                                continue;
                            }

                            // bFound records that air has been passed above the start voxel.
                            if(!Vbs.VoxelIsBounding(upVoxelId))
                            {
                                bFound = true;
                            }

                            // The first bounding voxel above that air closes the gap. Filling
                            // starts from the air voxel just below it, and idx resumes after the
                            // highest curve index the fill reached.
                            if(Vbs.VoxelIsBounding(upVoxelId) && bFound)
                            {
                                XYZ tmpFillStation = tmpPt.Clone;
                                tmpFillStation.Add(new XYZ(0, 0, -VoxelSize));

                                idx = FillAirSurface(tmpFillStation, idx, annot);
                                break;
                            }
                        }
                    }
                    idx++;
                }
            }
        }

        /// <summary>
        /// The critical function to fill up current xy-plane cutoff area after bounding voxels are added.
        /// This func does not check voxel annotation when filling up voxels associated with newly added points.
        /// Optimization may be done here by not adding point for already non-air voxel with different annots.
        /// But as of now, voxel::AddAnnotation takes care of it.
        /// </summary>
        /// <param name="ptOrig">Starting point</param>
        /// <param name="startIdx">current point index of perimeter curve</param>
        /// <param name="annotation">current annotation numb</param>
        private int FillAirSurface(XYZ ptOrig, int startIdx, int annotation)
        {
            // Each stack entry pairs a curve index with a point at some height. The fill spreads
            // to neighbouring curve points and up and down through air, until bounding voxels stop
            // it. It returns the highest curve index at which it met a bounding voxel.
            int maxIdx = startIdx;

            Stack<KeyValuePair<int, XYZ>> skPoints = new Stack<KeyValuePair<int, XYZ>>();
            skPoints.Push(new KeyValuePair<int, XYZ>(startIdx, ptOrig));

            // Each filled voxel becomes bounding through AddPoint. Later entries stop on it and
            // never refill it, which is what ends the loop.
            while(skPoints.Count != 0)
            {
                KeyValuePair<int, XYZ> skpt = skPoints.Pop();
                int idx = skpt.Key;
                XYZ ptOrg = skpt.Value;

                int orgVoxId = Vbs.GetVoxelIdForPoint(ptOrg);
                if(!Vbs.IsVoxelIdValid(orgVoxId))
                {
                    // in case caller passes invalid param in
                    continue;
                }

                XYZ orgVoxCenter = Vbs.Center(orgVoxId);
                int targVoxId = Vbs.GetVoxelIdForPoint(orgVoxCenter);

                // A bounding voxel ends the spread in this direction, though it still gets the
                // annotation.
                if (Vbs.VoxelIsBounding(orgVoxId))
                {
                    AddPoint(annotation, orgVoxCenter);

                    if (Vbs.IsVoxelIdValid(targVoxId))
                    {
                        if (idx > maxIdx)
                        {
                            maxIdx = idx;                               // Indicates that new surface is well bounded and the max index should be changed.
                        }
                        continue;
                    }
                }

                if(Vbs.IsPointOutOfRange(orgVoxCenter) || !Vbs.IsVoxelIdValid(targVoxId))
                {
                    DebugMessage.Warn("Space shouldn't expand here", "Alex Doe", "02/24/12");
                    continue;
                }

                // Need to fill the xy-plane sequentially
                AddPoint(annotation, orgVoxCenter);

                // One more voxel layer downward
                if(orgVoxCenter.Z - 2 * VoxelSize - MathUtils.DOUBLE_EPS > Vbs.MinXYZ.Z)
                {
                    // Example: voxel size 1 and grid bottom at z 0. A voxel centred at 2.5 pushes
                    // 1.5, but 1.5 does not push 0.5, so the bottom layer is never filled.
                    XYZ below = new XYZ(orgVoxCenter.X, orgVoxCenter.Y, orgVoxCenter.Z - VoxelSize);
                    skPoints.Push(new KeyValuePair<int, XYZ>(idx, below));
                }

                //One more voxel to the RIGHT
                if(idx < _currHorizontalCurve.Count - 1)
                {
                    int idxRight = idx + 1;
                    XYZ pt = _currHorizontalCurve.GetItemAt(idxRight);
                    XYZ ptOnHoriz = new XYZ(pt.X, pt.Y, orgVoxCenter.Z);

                    // Curve points in the same voxel are skipped, so each step moves at least one
                    // voxel along the curve unless the curve ends.
                    while(Vbs.GetVoxelIdForPoint(ptOnHoriz) == orgVoxId && idxRight < _currHorizontalCurve.Count - 1)
                    {
                        ++idxRight;
                        pt = _currHorizontalCurve.GetItemAt(idxRight);
                        ptOnHoriz = new XYZ(pt.X, pt.Y, orgVoxCenter.Z);
                    }
                    skPoints.Push(new KeyValuePair<int, XYZ>(idxRight, ptOnHoriz));
                }

                // One more voxel to the LEFT
                if(idx > 0)
                {
                    int idxLeft = idx - 1;
                    XYZ pt = _currHorizontalCurve.GetItemAt(idxLeft);
                    XYZ ptOnHoriz = new XYZ(pt.X, pt.Y, orgVoxCenter.Z);

                    // Same skipping as for the right side, towards index 0.
                    while(Vbs.GetVoxelIdForPoint(ptOnHoriz) == orgVoxId && idxLeft > 0)
                    {
                        --idxLeft;
                        pt = _currHorizontalCurve.GetItemAt(idxLeft);
                        ptOnHoriz = new XYZ(pt.X, pt.Y, orgVoxCenter.Z);
                    }
                    skPoints.Push(new KeyValuePair<int, XYZ>(idxLeft, ptOnHoriz));
                }

                // One more voxel upward
                if (orgVoxCenter.Z + 2 * VoxelSize + MathUtils.DOUBLE_EPS < Vbs.MaxXYZ.Z)
                {
                    // Mirrors the downward limit: the top layer of the grid is never filled.
                    XYZ above = new XYZ(orgVoxCenter.X, orgVoxCenter.Y, orgVoxCenter.Z + VoxelSize);
                    skPoints.Push(new KeyValuePair<int, XYZ>(idx, above));
                }
            } // while
            
            return maxIdx;
        }

        public bool IsSpaceIdValid(int spaceId){
            // Before spaces are computed, every query returns a default with a warning.
            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("IsSpaceIdValid called before spaces have been computed.", "Sam Roe", "4/11/2014");
                return false;
            }
            return Spaces.IsSpaceIdValid(spaceId);
        }

        public int GetNumSpaces(){
            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("GetNumSpaces called before spaces have been computed.", "Sam Roe", "4/11/2014");
                return 0;
            }
            return Spaces.NumSpaces;
        }

        public int GetNumVoxelsInSpace(int spaceId){
            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("GetNumVoxelsInSpace called before spaces have been computed.", "Sam Roe", "4/16/2014");
                return 0;
            }

            if (!IsSpaceIdValid(spaceId))
            {
                DebugMessage.Warn("Invalid input for GetNumVoxelsInSpace: spaceId is out of range.", "Sam Roe", "4/16/2014");
                return 0;
            }
            // The space id is used directly as the index into Spaces.
            return Spaces[spaceId].NumVoxels;
        }
        public double GetVoxelizedSpaceVolume(int spaceId){
            int numVoxels = GetNumVoxelsInSpace(spaceId);
            double voxelSize = VoxelizedBoundingSpace.VoxelSize;
            // Example: 10 voxels of size 0.5 give 10 × 0.125 = 1.25. An invalid id gives 0.
            double volume = numVoxels * voxelSize * voxelSize * voxelSize;
            return volume;
        }
        public bool IsPointOutOfRange(XYZ point){
            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("IsPointOutOfRange called before spaces have been computed.", "Sam Roe", "4/11/2014");
                // Before spaces exist, every point counts as out of range.
                return true;
            }
            return Vbs.IsPointOutOfRange(point);
        }
        public int GetSpaceIdFor3DPoint(XYZ point){
            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("GetSpaceIdFor3DPoint called before spaces have been computed.", "Sam Roe", "4/11/2014");
                return InvalidSpaceId();
            }
            int vId = Vbs.GetVoxelIdForPoint(point);
            if (!Vbs.IsVoxelIdValid(vId))
            {
                return InvalidSpaceId();
            }
            return Vbs.GetSpaceId(vId);
        }

        public List<int> GetThermalZonesFor3DPoint(XYZ point){
            int spaceId = GetSpaceIdFor3DPoint(point);
            // A thermal zone reports its group. Any other space, or an invalid id, comes back as a
            // one-item list holding that id.
            if (spaceId != InvalidSpaceId())
            {
                Space space = Spaces[spaceId];
                if (space is ThermalZone)
                {
                    return ((ThermalZone)space).Group;
                }
            }
            return new List<int>() { spaceId };
        }

        public int nTotalVoxels{
            get{ return this.VoxelizedBoundingSpace.VoxelCount; }
        }

        /// <summary>
        /// Collects the annotations on both sides of a point along a line: the reverse walk first,
        /// then the forward one.
        /// </summary>
        public ISet<int> IdentifyInterSpaceStructure(XYZ startPoint, XYZ direction, int annotation, out int spaceId1, out int spaceId2)
        {
            spaceId1 = Spaces.InvalidSpaceId;
            spaceId2 = Spaces.InvalidSpaceId;

            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("IdentifyInterSpaceStructure called before spaces have been computed.", "Sam Roe", "4/11/2014");
                return new SortedSet<int>();
            }

            if (startPoint == null || direction == null || annotation < 0)
            {
                DebugMessage.Warn("IdentifyInterSpaceStructure has Invalid input(s).", "Kim Poe", "02/13/2012");
                return new SortedSet<int>();
            }

            try
            {
                // Shared by ref across both calls, so only the first bounding voxel met overall is
                // skipped: the reverse walk's if it meets one, otherwise the forward walk's.
                bool ignoreFirst = true;
                ISet<int> set1 = IdentifyOrderedVoxelAnnotationsSetReturn(startPoint, direction.ReverseCopy, ref ignoreFirst, out spaceId1);
                if (Spaces.InvalidSpaceId == spaceId1)
                {
                    // Caught below. The caller gets an empty set, and spaceId1 may already hold a
                    // valid id.
                    throw new InvalidOperationException("IdentifyOrderedVoxelAnnotations returns invalid spaceId(s).");
                }

                ISet<int> set2 = IdentifyOrderedVoxelAnnotationsSetReturn(startPoint, direction, ref ignoreFirst, out spaceId2);
                if (Spaces.InvalidSpaceId == spaceId2)
                {
                    throw new InvalidOperationException("IdentifyOrderedVoxelAnnotations returns invalid spaceId(s).");
                }

                // set1 is extended in place and returned.
                ISet<int> combinedSet = set1;
                combinedSet.UnionWith(set2);
                // A non-empty result always holds the given annotation, even if neither walk met
                // it.
                combinedSet.Add(annotation);

                return combinedSet;
            }
            catch (ArgumentException e)
            {
                DebugMessage.Warn(e.Message, "Kim Poe", "03/16/2013");
                return new SortedSet<int>();
            }
            catch (InvalidOperationException e)
            {
                DebugMessage.Warn(e.Message, "Kim Poe", "03/16/2013");
                return new SortedSet<int>();
            }
        }

        /// <summary>
        /// Returns the annotations of each bounding voxel along the line, in order, and setSizes
        /// gives the count per voxel so the flat list can be split. E.g. voxels with {2,5} then {7}
        /// give three annotations and setSizes [2,1].
        /// </summary>
        public IList<int> IdentifyOrderedVoxelAnnotations(XYZ startPoint, XYZ direction, out IList<int> setSizes, out int spaceId)
        {
            spaceId = Spaces.InvalidSpaceId;
            setSizes = new List<int>();

            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("IdentifyOrderedVoxelAnnotations called before spaces have been computed.", "Sam Roe", "4/11/2014");
                return new List<int>();
            }

            if (startPoint == null || direction == null)
            {
                DebugMessage.Warn("IdentifyOrderedVoxelAnnotations has Invalid input(s).", "Kim Poe", "02/13/2012");
                return new List<int>();
            }

            IVoxelizedBoundingSpace voxBS = this.VoxelizedBoundingSpace;

            try
            {
                // UnitVector3D turns a zero direction into (1, 0, 0) instead of failing.
                VoxelsAlongLineCollection coll = new VoxelsAlongLineCollection(voxBS, startPoint, new UnitVector3D(direction));
                List<int> allAnnotations = new List<int>();

                bool isFirstVoxel = true;

                bool isFirstVoxelBounding = false;

                foreach (int voxelId in coll)
                {
                    ISet<int> voxelSet;
                    bool bIsBounding = voxBS.VoxelIsBounding(voxelId, out voxelSet);

                    if (bIsBounding)
                    {
                        if (null == voxelSet)
                        {
                            throw new InvalidOperationException("A bounding voxel should have at least 1 annotation inside.");
                        }

                        setSizes.Add(voxelSet.Count);
                        allAnnotations.AddRange(voxelSet);
                    }

                    // The first voxel never supplies the space id. The walk stops at the first
                    // non-bounding voxel after it.
                    if (isFirstVoxel)
                    {
                        isFirstVoxel = false;
                        isFirstVoxelBounding = !bIsBounding;
                    }
                    else if (!bIsBounding)
                    {
                        spaceId = voxBS.GetSpaceId(voxelId);
                        break;
                    }
                }

                // Still true only if the line yielded no voxel at all.
                if (isFirstVoxel)
                {
                    throw new ArgumentException("voxelCollection is empty which may result from the start point lies outside the Voxelized Bounding Space.");
                }

                if(Spaces.InvalidSpaceId == spaceId)
                {
                    // When no such voxel is reached, the environment space is reported only if the
                    // first voxel was not bounding. Otherwise the call fails.
                    if (isFirstVoxelBounding)
                    {
                        spaceId = GetEnvironmentSpaceId();
                    }
                    else
                    {
                        throw new InvalidOperationException("A space voxel is not reached.");
                    }
                }

                return allAnnotations;
            }
            catch (ArgumentException e)
            {
                DebugMessage.Warn(e.Message, "Kim Poe", "03/16/2013");
                return new List<int>();
            }
            catch (InvalidOperationException e)
            {
                DebugMessage.Warn(e.Message, "Kim Poe", "03/16/2013");
                return new List<int>();
            }
        }

        public ISet<int> IdentifyOrderedVoxelAnnotationsSetReturn(XYZ startPoint, XYZ direction, ref bool ignoreFirst, out int spaceId)
        {
            spaceId = Spaces.InvalidSpaceId;

            if (!_bSpacesWereComputed)
            {
                DebugMessage.Warn("IdentifyOrderedVoxelAnnotationsSetReturn called before spaces have been computed.", "Sam Roe", "4/11/2014");
                return new SortedSet<int>();
            }

            if (startPoint == null || direction == null)
            {
                DebugMessage.Warn("IdentifyOrderedVoxelAnnotations has Invalid input(s).", "Kim Poe", "02/13/2012");
                return new SortedSet<int>();
            }

            IVoxelizedBoundingSpace voxBS = this.VoxelizedBoundingSpace;

            try
            {
                // Sorted and duplicate-free, unlike the list form.
                SortedSet<int> allAnnotations = new SortedSet<int>();
                VoxelsAlongLineCollection coll = new VoxelsAlongLineCollection(voxBS, startPoint, new UnitVector3D(direction));
                bool isFirstVoxel = true;
                bool isFirstVoxelBounding = false;

                foreach (int voxelId in coll)
                {
                    ISet<int> voxelSet;
                    bool bIsBounding = voxBS.VoxelIsBounding(voxelId, out voxelSet);

                    if (bIsBounding)
                    {
                        if (null == voxelSet)
                        {
                            throw new InvalidOperationException("A bounding voxel should have at least 1 annotation inside.");
                        }
                        if (ignoreFirst)
                        {
                            ignoreFirst = false; // The first bounding voxel is only ignored once (in this function).
                        }
                        else
                        {
                            allAnnotations.UnionWith(voxelSet);
                        }
                    }

                    if (isFirstVoxel)
                    {
                        isFirstVoxel = false;
                        isFirstVoxelBounding = !bIsBounding;
                    }
                    else if (!bIsBounding)
                    {
                        spaceId = voxBS.GetSpaceId(voxelId);
                        break;
                    }
                }

                if (isFirstVoxel)
                {
                    throw new ArgumentException("voxelCollection is empty which may result from the start point lies outside the Voxelized Bounding Space.");
                }

                if (Spaces.InvalidSpaceId == spaceId)
                {
                    if (isFirstVoxelBounding)
                    {
                        spaceId = GetEnvironmentSpaceId();
                    }
                    else
                    {
                        throw new InvalidOperationException("A space voxel is not reached.");
                    }
                }

                return allAnnotations;
            }
            catch (ArgumentException e)
            {
                DebugMessage.Warn(e.Message, "Kim Poe", "03/16/2013");
                return new SortedSet<int>();
            }
            catch (InvalidOperationException e)
            {
                DebugMessage.Warn(e.Message, "Kim Poe", "03/16/2013");
                return new SortedSet<int>();
            }
        }

        #region IXmlSerializable impl.

        public XmlSchema GetSchema()
        {
            // IXmlSerializable implementations return null here.
            return null;
        }

        /// <summary>
        /// Writes what the import gave the model: its settings, its bounding voxels with their annotations
        /// and orientations, and its horizontal bounding curves.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("VoxelSize", XmlConvert.ToString(VoxelSize));
            writer.WriteAttributeString("CoreOffset", XmlConvert.ToString(CoreOffset));
            writer.WriteAttributeString("DividePerimeter", XmlConvert.ToString(IsDividePerimeter));
            writer.WriteAttributeString("SolarRadiationDepthLimit", XmlConvert.ToString(SolarRadiationDepthLimit));
            writer.WriteAttributeString("SolarRadiationBreadthLimit", XmlConvert.ToString(SolarRadiationBreadthLimit));
            // The unbuffered corners are written. ReadXml passes them to Initialize, which adds
            // the buffer again, so buffered corners would grow the grid on every round trip.
            XYZToXml("MinCorner", _bboxMinCorner).WriteTo(writer);
            XYZToXml("MaxCorner", _bboxMaxCorner).WriteTo(writer);
            // Voxel ids are written as they are. They stay valid on read because the same voxel
            // size and corners rebuild the same grid.
            foreach (int voxelId in Vbs.BoundingVoxelIds)
            {
                ISet<int> annotations;
                Vbs.VoxelIsBounding(voxelId, out annotations);
                new XElement("BoundingVoxel",
                    new XAttribute("Id", voxelId),
                    new XAttribute("Annotations", string.Join(" ", annotations.Select(annotation => XmlConvert.ToString(annotation)))),
                    Vbs.GetOrientationsFromBoundingVoxel(voxelId).Select(kvp => XYZToXml("Orientation", kvp.Value, new XAttribute("Annotation", kvp.Key)))).WriteTo(writer);
            }
            // Points are written in curve order, which the extrusion walks by index.
            foreach (var kvp in _curvesAndAnnotations)
            {
                new XElement("HorizontalBoundingCurve",
                    new XAttribute("Annotation", kvp.Value),
                    Enumerable.Range(0, kvp.Key.Count).Select(index => XYZToXml("Point", kvp.Key.GetItemAt(index)))).WriteTo(writer);
            }
        }

        /// <summary>
        /// Sets the model up as the public constructor does from the settings that WriteXml wrote, then restores
        /// its bounding voxels and horizontal bounding curves. The model stays in its importing state.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Reads the whole element, leaving the reader past it.
            XElement model = (XElement)XNode.ReadFrom(reader);
            Initialize((double)model.Attribute("VoxelSize"), XYZFromXml(model.Element("MinCorner")), XYZFromXml(model.Element("MaxCorner")),
                (double)model.Attribute("CoreOffset"), (bool)model.Attribute("DividePerimeter"),
                (double)model.Attribute("SolarRadiationDepthLimit"), (double)model.Attribute("SolarRadiationBreadthLimit"));
            // Cavity voxels were already annotated when written, so elements are not replayed.
            // Curves are restored unextruded and are extruded at EndImport.
            foreach (XElement voxel in model.Elements("BoundingVoxel"))
            {
                int voxelId = (int)voxel.Attribute("Id");
                // Splits on the single space that WriteXml joins with.
                foreach (string annotation in ((string)voxel.Attribute("Annotations")).Split(' '))
                {
                    _voxelizedBoundingSpace.AddAnnotationToBoundingVoxel(voxelId, XmlConvert.ToInt32(annotation), true, false);
                }
                foreach (XElement orientation in voxel.Elements("Orientation"))
                {
                    _voxelizedBoundingSpace.AddOrientationToBoundingVoxel(voxelId, (int)orientation.Attribute("Annotation"), XYZFromXml(orientation));
                }
            }
            foreach (XElement curve in model.Elements("HorizontalBoundingCurve"))
            {
                Curve points = new Curve();
                points.Add(curve.Elements("Point").Select(XYZFromXml).ToList());
                _curvesAndAnnotations.Add(new KeyValuePair<Curve, int>(points, (int)curve.Attribute("Annotation")));
            }
        }

        private static XElement XYZToXml(string name, XYZ xyz, params object[] content)
        {
            // content carries extra attributes, such as an orientation's annotation.
            return new XElement(name, new XAttribute("X", xyz.X), new XAttribute("Y", xyz.Y), new XAttribute("Z", xyz.Z), content);
        }

        private static XYZ XYZFromXml(XElement element)
        {
            return new XYZ((double)element.Attribute("X"), (double)element.Attribute("Y"), (double)element.Attribute("Z"));
        }

        #endregion
    }
}
