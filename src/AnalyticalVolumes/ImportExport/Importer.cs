using System;
using System.Collections.Generic;
using System.Diagnostics;
using AnalyticalVolumes.Geometry;

namespace AnalyticalVolumes.ImportExport
{
    /// <summary>
    /// This class is used to bridge the point data from DGNV8 and internal voxel model.
    /// </summary>
    public class Importer
    {
        /// <summary>
        /// Analytical model
        /// </summary>
        private Interfaces.IModel _model;

        /// <summary>
        /// An annotation of the points to be imported. This can be the height or location index.
        /// - positive level = occupied (model space)
        /// - negative level = void inside occupied space (cavity)
        /// </summary>
        int _annotation;

        /// <summary>
        /// Gets the statistics of model.
        /// </summary>
        public Interfaces.IStatistics Statistics { get; set; }

        /// <summary>
        /// Gets or sets the statistics header.
        /// </summary>
        /// <value>The statistics header.</value>
        private String StatisticsHeader { get; set; }

        public Model Model
        {
            get
            {
                // Null when the importer was given an IModel that is not a Model.
                return _model as Model;
            }
        }
        
        // Records the time consumption of the import
        int importStatsId;
                
        /// <summary>
        /// Orientation vector of the next point.
        /// </summary>
        XYZ _orientation;
        
        /// <summary>
        /// Constructor with model as argument.
        /// </summary>
        /// <param name="model">Analytical model</param>
        public Importer(Interfaces.IModel model)
        {
            _model = model;
            Statistics = new MinStatistics();
            StatisticsHeader = "Importer: ";
            EnabledDebugModes = new HashSet<String>();
        }

        public Importer(
            double voxelSize, double minX, double minY, double minZ, double maxX, double maxY, 
            double maxZ, double coreOffset = 0, bool dividePerimeter = false, 
            double solarRadiationDepthLimit = -1, double solarRadiationBreadthLimit = -1)
        {
            // Min equal to max on an axis is accepted. Only an inverted box is rejected, and this
            // happens before any model is built.
            if (minX > maxX || minY > maxY || minZ > maxZ)
            {
                DebugMessage.Warn("Empty Bounding box", "Sam Roe", "07/11/12");
                // Empty bounding box
                throw new ArgumentException("Empty Bounding box");
            }

            _model = new Model(
                voxelSize, new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ), coreOffset, 
                dividePerimeter, solarRadiationDepthLimit, solarRadiationBreadthLimit);
            AttachStatistics();
            EnabledDebugModes = new HashSet<String>();
        }
        /// <summary>
        /// Gets the threshold of cavity size to removed from the model.
        /// This threshold is the voxel size of the model.
        /// </summary>
        /// <value>The cavity size threshold.</value>
        public double CavitySizeThreshold
        {
            get { return _model.VoxelSize; }
        }

        /// <summary>
        /// Attach the statistics as the same as model's
        /// </summary>
        private void AttachStatistics()
        {
            Statistics = new MinStatistics();
            // From here the importer and the model log into one statistics object.
            Model.Statistics = Statistics;
            StatisticsHeader = "Importer: ";
        }
        
        /// <summary>
        /// Before importing the point data from DGNV8, this method must be called to clear the old voxel model
        /// if existed.
        /// </summary>
        public void StartAPC()
        {
            // The model keeps its own debug modes, so this mode must be set on the importer before
            // StartAPC for it to reach the model.
            _model.setDebugMode("AV_DumpVoxelModelStatistics", isDebugModeSet("AV_DumpVoxelModelStatistics"));
            // Timer and memory tracking start only if the mode is on here. Leave the mode
            // unchanged until EndAPC, which ends them under the same test.
            if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
            {
                Statistics.StartMemoryAllocationTracking();

                Statistics.Log("Start import");
                // Start import timer
                importStatsId = Statistics.StartTimer();
            }
        }

        /// <summary>
        /// Set the current annotation of the DGNV8 data to be imported
        /// </summary>
        /// <param name="annotation">A negative value indicates the void inside the model. A non-negative value indicates the model to be added.</param>
        public void SetCurrentAnnotation(int annotation)
        {
            // An orientation does not carry across annotations. Points are added without one until
            // SetCurrentOrientation is called again.
            _annotation = annotation;

            // Reset the orientation of the next point, which will be set in the future through setCurrentOrientation()
            _orientation = null;
        }
        
        /// <summary>
        /// Set the orientation of the next point.
        /// Method setCurrentAnnotation(int annotation) will reset the orientation to null.
        /// </summary>
        /// <param name="x">X component for orientation vector</param>
        /// <param name="y">Y component for orientation vector</param>
        /// <param name="z">Z component for orientation vector</param>
        public void SetCurrentOrientation(double x, double y, double z)
        {
            _orientation = new XYZ(x, y, z);
        }

        /// <summary>
        /// Adding a data point to the model
        /// </summary>
        /// <param name="x">X component</param>
        /// <param name="y">Y component</param>
        /// <param name="z">Z component</param>
        public void AddPoint(double x, double y, double z)
        {
            XYZ point = new XYZ(x, y, z);
            // Null means no orientation was set since the last annotation change.
            if (_orientation != null)
            {
                _model.AddPointWithOrientation(_annotation, point, _orientation);
            }
            else
            {
                _model.AddPoint(_annotation, point);
            }
        }

        /// <summary>
        /// The method to be called after all data has been imported.
        /// </summary>
        public void EndAPC()
        {
            // Copied just before EndImport so the model sees the mode during it.
            _model.setDebugMode("AV_UseFloodFillAlgorithm", isDebugModeSet("AV_UseFloodFillAlgorithm"));
            // EndImport runs space detection and any thermal zoning. The model rejects points
            // added after it.
            this._model.EndImport();

            if (isDebugModeSet("AV_DumpVoxelModelStatistics"))
            {
                long allocatedBytes = Statistics.EndMemoryAllocationTracking();
                
                TimeSpan importRunTime = Statistics.EndTimer(importStatsId);

                if (_model != null)
                {
                    Statistics.Log(String.Format("{0} bounding box contains {1} voxels", StatisticsHeader, _model.nTotalVoxels));
                }


                Statistics.Log(String.Format("End Import -- Elapsed time: {0}", importRunTime));
                Statistics.Log(String.Format("After Import, Used {0:N} bytes", allocatedBytes));
            }
        }

        /// <summary>
        /// Used to start a horizontal bounding curve with specified annotation.
        /// </summary>
        /// <param name="annotation">Specify a negative value indicates an inside curve, while a non-negative value indicates an external curve.</param>
        public void StartHorizontalBoundingCurve(int annotation)
        {
            _model.StartHorizontalBoundingCurve(annotation);
        }
        
        /// <summary>
        /// Need to be called after horizontal bonding curve has been added with all points.
        /// </summary>
        public void EndHorizontalBoundingCurve()
        {
            _model.EndHorizontalBoundingCurve();
        }
        
        /// <summary>
        /// Used to start a cavity element with specified annotation.
        /// </summary>
        /// <param name="nCavityAnnotation">Specify a negative value indicates an inside cavity.</param>
        public void StartElement(int nCavityAnnotation)
        {
            _model.StartElement(nCavityAnnotation);
        }

        /// <summary>
        /// Need to be called after a cavity element has been added with all points of curves.
        /// </summary>
        public void EndElement()
        {
            _model.EndElement();       
        }

        public Importer(Model model, String fileName)
        {
            _model = model;
            _fileName = fileName;
            EnabledDebugModes = new HashSet<String>();
        }

        String _fileName;
        /// <summary>
        /// Load model from the backup file.
        /// </summary>
        public void Load()
        {
            Model importedData;
            Utils.FromXmlFile(out importedData, _fileName);

            // The model given to the constructor is replaced by the one read from the file, and
            // statistics are re-attached to it.
            _model = importedData;
            AttachStatistics();
            // Running StartAPC and EndAPC at once puts the loaded model through the same space
            // detection as a fresh import.
            StartAPC();
            EndAPC();
        }

        #region Debug Mode APIs

        public void setDebugMode(String strDebugModeName, bool bOnOrOff)
        {
            // Turning a mode on when it is already on, or off when it is already off, changes
            // nothing.
            Boolean bIsModeSet = EnabledDebugModes.Contains(strDebugModeName);
            if ( bOnOrOff == false )
            {
                                   // If debug mode is set, and input is for turning it OFF,
                 if ( bIsModeSet == true )
                     EnabledDebugModes.Remove(strDebugModeName); // Remove from hash set, thereby setting debug mode to OFF
            } else {               // If input is requesting that debug mode is to be ON,
                 if ( bIsModeSet == false )
                    EnabledDebugModes.Add(strDebugModeName);  // And debug mode is not already ON,
                                               // add it to the hash set, setting the debug mode to ON
            }
        }

        public bool isDebugModeSet(String strDebugModeName)
        {
            return EnabledDebugModes.Contains(strDebugModeName);
        }


        protected HashSet<String> EnabledDebugModes { get; set; }

        #endregion
    }
}
