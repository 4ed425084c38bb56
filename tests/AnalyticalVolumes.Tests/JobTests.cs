/*
 * Runs each job end to end as the CAD host does: an Importer is built over the building's extent,
 * StartAPC opens the import, Building feeds sampled surfaces under annotations, EndAPC computes
 * the spaces, and only then is the Model queried. Tests that hook Trace or DebugMessage undo it in
 * finally blocks, since those hooks are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.ImportExport;
using Xunit;

// DebugMessage's handlers and Trace's listeners are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyticalVolumes.Tests
{
    /// <summary>
    /// One test a job, through the Importer as the CAD host calls it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Mid-height points in the two rooms of Building.AddTwoRooms, whose interior wall at x = 8
        /// splits x into 0 to 8 and 8 to 20.
        /// </summary>
        static readonly XYZ WestRoom = new XYZ(4, 6, 1.5);
        static readonly XYZ EastRoom = new XYZ(14, 6, 1.5);

        static Importer ImportTwoRooms(double coreOffset = 0, bool dividePerimeter = false, double breadthLimit = -1)
        {
            var importer = new Importer(0.5, 0, 0, 0, 20, 12, 3, coreOffset, dividePerimeter, -1, breadthLimit);
            importer.StartAPC();
            Building.AddTwoRooms(importer, orientations: dividePerimeter);
            importer.EndAPC();
            return importer;
        }

        [Fact]
        public void SpacesOfTwoRoomsAreTheRoomsAndTheEnvironment()
        {
            Model model = ImportTwoRooms().Model;

            // Three spaces are expected: the two rooms and the environment, which the point 0.6 m
            // west of the west wall must fall in; Distinct proves the three points share no space.
            Assert.Equal(3, model.Spaces.NumSpaces);
            int outside = model.GetSpaceIdFor3DPoint(new XYZ(-0.6, 6, 1.5));
            Assert.Equal(model.GetEnvironmentSpaceId(), outside);
            Assert.Equal(3, new[] { model.GetSpaceIdFor3DPoint(WestRoom), model.GetSpaceIdFor3DPoint(EastRoom), outside }.Distinct().Count());
        }

        [Fact]
        public void HorizontalBoundingCurveOnTheFloorSeparatesTheRoom()
        {
            var importer = new Importer(0.5, 0, 0, 0, 10, 6, 3);
            importer.StartAPC();
            Building.AddBox(importer, 1, 0, 0, 0, 10, 6, 3);
            // Annotation 9 is only a line of points across the floor at x = 5, with no wall above
            // it, yet it must split the box into two rooms.
            importer.StartHorizontalBoundingCurve(9);
            Building.AddRectangle(importer, 5, 0, 0, 5, 6, 0);
            importer.EndHorizontalBoundingCurve();
            importer.EndAPC();

            Model model = importer.Model;
            Assert.Equal(3, model.Spaces.NumSpaces);
            Assert.NotEqual(model.GetSpaceIdFor3DPoint(new XYZ(2.5, 3, 1.5)), model.GetSpaceIdFor3DPoint(new XYZ(7.5, 3, 1.5)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ElementWithACavityFillsItsInside(bool asElement)
        {
            var importer = new Importer(0.5, 0, 0, 0, 10, 6, 3);
            importer.StartAPC();
            Building.AddBox(importer, 1, 0, 0, 0, 10, 6, 3);
            // The inner box from (3, 2, 1) to (6, 5, 2.5) encloses a cavity holding the probe
            // point. As element -5 the cavity must become bounding voxels carrying -5, leaving two
            // spaces; as plain surfaces it stays a third space.
            if (asElement)
            {
                importer.StartElement(-5);
            }
            Building.AddBox(importer, 11, 3, 2, 1, 6, 5, 2.5);
            if (asElement)
            {
                importer.EndElement();
            }
            importer.EndAPC();

            Model model = importer.Model;
            ISet<int> annotations;
            bool bounding = model.Vbs.VoxelIsBounding(model.Vbs.GetVoxelIdForPoint(new XYZ(4.5, 3.5, 1.75)), out annotations);
            Assert.Equal(asElement, bounding);
            if (asElement)
            {
                Assert.Contains(-5, annotations);
            }
            Assert.Equal(asElement ? 2 : 3, model.Spaces.NumSpaces);
        }

        [Fact]
        public void ThermalZonesSplitEachRoomIntoPerimeterAndCore()
        {
            Model model = ImportTwoRooms(coreOffset: 2).Model;

            // This point is 0.75 m from the west wall, within the 2 m core offset, so it is in the
            // perimeter space rather than WestRoom's core space; both must still report the same
            // two zones, none shared with the east room.
            var nearWall = new XYZ(0.75, 6, 1.5);
            Assert.NotEqual(model.GetSpaceIdFor3DPoint(nearWall), model.GetSpaceIdFor3DPoint(WestRoom));
            List<int> westGroup = model.GetThermalZonesFor3DPoint(WestRoom);
            Assert.Equal(westGroup.OrderBy(id => id), model.GetThermalZonesFor3DPoint(nearWall).OrderBy(id => id));
            Assert.Equal(2, westGroup.Count);
            Assert.Empty(westGroup.Intersect(model.GetThermalZonesFor3DPoint(EastRoom)));
        }

        [Fact]
        public void DividedPerimeterZonesSplitAtCornersAndAlongLongWalls()
        {
            Spaces zoned = ImportTwoRooms(coreOffset: 2).Model.Spaces;
            Spaces atCorners = ImportTwoRooms(coreOffset: 2, dividePerimeter: true).Model.Spaces;
            Spaces alongWalls = ImportTwoRooms(coreOffset: 2, dividePerimeter: true, breadthLimit: 4).Model.Spaces;

            // Corner division must add spaces and the breadth limit of 4 must add more, while the
            // voxel total stays the same in all three imports, so division only moves voxels
            // between spaces.
            Assert.True(atCorners.NumSpaces > zoned.NumSpaces);
            Assert.True(alongWalls.NumSpaces > atCorners.NumSpaces);
            int total = zoned.Sum(space => space.NumVoxels);
            Assert.Equal(total, atCorners.Sum(space => space.NumVoxels));
            Assert.Equal(total, alongWalls.Sum(space => space.NumVoxels));
        }

        [Fact]
        public void RayQueriesCrossWallsIntoTheRoomsBehindThem()
        {
            Model model = ImportTwoRooms().Model;
            int west = model.GetSpaceIdFor3DPoint(WestRoom);
            int east = model.GetSpaceIdFor3DPoint(EastRoom);

            int spaceId1, spaceId2;
            // The ray starts on the interior wall and runs along +x with annotation 7; it must
            // find that wall alone, with the west room first and the east room second.
            ISet<int> structure = model.IdentifyInterSpaceStructure(new XYZ(8, 6, 1.5), new XYZ(1, 0, 0), 7, out spaceId1, out spaceId2);
            Assert.Equal(new[] { 7 }, structure);
            Assert.Equal(new[] { west, east }, new[] { spaceId1, spaceId2 });

            IList<int> setSizes;
            int spaceId;
            // From 0.3 m outside the west wall, the ray's first set of annotated voxels holds only
            // 5, the west wall, and the space beyond it is the west room.
            IList<int> annotations = model.IdentifyOrderedVoxelAnnotations(new XYZ(-0.3, 6, 1.5), new XYZ(1, 0, 0), out setSizes, out spaceId);
            Assert.Equal(new[] { 5 }, annotations);
            Assert.Equal(new[] { 1 }, setSizes);
            Assert.Equal(west, spaceId);
        }

        [Fact]
        public void BackupLoadsIntoTheSameSpaces()
        {
            // The positional arguments mean coreOffset 2, dividePerimeter true and breadthLimit 4,
            // as in ImportTwoRooms; the curve at x = 14 splits the east room, and the probes at x
            // = 11 and 17 check that the split survives loading.
            var importer = new Importer(0.5, 0, 0, 0, 20, 12, 3, 2, true, -1, 4);
            importer.StartAPC();
            Building.AddTwoRooms(importer, orientations: true);
            importer.StartHorizontalBoundingCurve(9);
            Building.AddRectangle(importer, 14, 0, 0, 14, 12, 0);
            importer.EndHorizontalBoundingCurve();
            string path = Path.GetTempFileName();
            try
            {
                Assert.True(Utils.ToXmlFile(importer.Model, path));
                importer.EndAPC();
                var loader = new Importer(importer.Model, path);
                loader.setDebugMode("AV_DumpVoxelModelStatistics", true);
                loader.Load();

                Model loaded = loader.Model;
                Assert.NotSame(importer.Model, loaded);
                Assert.Equal(importer.Model.Spaces.Select(space => space.NumVoxels).OrderBy(n => n), loaded.Spaces.Select(space => space.NumVoxels).OrderBy(n => n));
                Assert.NotEqual(loaded.GetThermalZonesFor3DPoint(new XYZ(11, 6, 1.5)), loaded.GetThermalZonesFor3DPoint(new XYZ(17, 6, 1.5)));

                // a failed write or read leaves the file free
                Assert.False(Utils.ToXmlFile(new List<object> { new XYZ(1, 2, 3) }, path));
                // Opening with FileShare.None fails while any other handle is open, so this checks
                // that the failed write let go of the file; the same check follows the truncated
                // read.
                File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                File.WriteAllText(path, "<Model");
                Assert.False(Utils.FromXmlFile(out loaded, path));
                File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DiagnosticsReachTraceAndTheWarningHandler()
        {
            // Both hooks are process-wide, so the finally block removes them before other tests
            // run.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            var warnings = new List<string>();
            Trace.Listeners.Add(listener);
            DebugMessage.WarnMessageHandler = (info, person, date) => warnings.Add(info);
            try
            {
                var importer = new Importer(0.5, 0, 0, 0, 20, 12, 3);
                importer.setDebugMode("AV_DumpVoxelModelStatistics", true);
                importer.StartAPC();
                Building.AddTwoRooms(importer);
                importer.EndAPC();
                listener.Flush();
                Assert.Contains("--- AV: ---Start import", log.ToString());
                Assert.Contains("--- AV: ---Time For Space identification", log.ToString());

                // Once EndAPC has fixed the model, AddPoint must only warn: the west room's voxel
                // stays non-bounding.
                importer.AddPoint(4, 6, 1.5);
                Assert.Contains("Adding point to an already-fixed model will fail", warnings);
                Assert.False(importer.Model.Vbs.VoxelIsBounding(importer.Model.Vbs.GetVoxelIdForPoint(WestRoom)));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                DebugMessage.WarnMessageHandler = null;
            }
        }
    }
}
