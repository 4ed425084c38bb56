/*
 * Checks the data structures and argument rules under the jobs one at a time, each against a small
 * hand-built input whose expected numbers the comments derive. Grid gives every test a fresh
 * space, so no test sees another's voxels; the one test that sets DebugMessage's process-wide
 * warning handler clears it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.ImportExport;
using Xunit;

namespace AnalyticalVolumes.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A 10 x 10 x 10 grid of 1 m voxels; its corner is shifted by the grid's odd fractions of a voxel.
        /// </summary>
        static VoxelizedBoundingSpace Grid()
        {
            return new VoxelizedBoundingSpace(1, new XYZ(0, 0, 0), new XYZ(9, 9, 9));
        }

        [Fact]
        public void DisjointSetsGiveTheUnitedSetsOnly()
        {
            var sets = new DisjointSets(10);
            sets.makeUnion(1, 2);
            sets.makeUnion(2, 3);
            sets.makeUnion(5, 5);
            sets.makeUnion(7, 8);
            // makeUnion(5, 5) still makes 5 a set; elements never passed to makeUnion are in no
            // set, so a fresh instance has none.
            Assert.Equal(new[] { "1,2,3", "5", "7,8" }, sets.getAllSets().Select(set => string.Join(",", set.OrderBy(value => value))).OrderBy(set => set));
            Assert.Empty(new DisjointSets(10).getAllSets());

            var offsetSets = new DisjointSets(100, 109);
            offsetSets.makeUnion(100, 109);
            // The range is 100 to 109, so the union with 110 must be ignored, leaving the one set
            // {100, 109}.
            offsetSets.makeUnion(110, 100);
            Assert.Equal(new[] { 100, 109 }, offsetSets.getAllSets().Single().OrderBy(value => value));
            Assert.Equal(new[] { 100, 109 }, offsetSets.Select(info => info.ObjIndex));

            // union by rank: the single element joins the root of the two-element set; collected items stay distinct
            var ranked = new DisjointSets(3);
            ranked.makeUnion(0, 1);
            ranked.makeUnion(0, 2);
            List<ObjectInSubsetInfo> infos = ranked.ToList();
            Assert.Equal(new[] { 0, 1, 2 }, infos.Select(info => info.ObjIndex));
            // All three share SubsetSortIndex 1, the index of their one set.
            Assert.All(infos, info => Assert.Equal(1, info.SubsetSortIndex));
        }

        [Fact]
        public void BigHashSetIntCountsEachKeyOnceAcrossBlocks()
        {
            var set = new BigHashSetInt();
            set.Add(3);
            set.Add(3);
            // 5 << 20 = 5242880 lies far from 3 and 7, and the repeated 3 counts once, so the
            // count is 3.
            set.Add(5 << 20);
            set.Add(7);
            Assert.Equal(3, set.Count());
            Assert.True(set.Remove(7));
            Assert.False(set.Remove(7));
            Assert.False(set.Contains(7));
            Assert.Equal(new[] { 3, 5 << 20 }, set.OrderBy(key => key));

            IEnumerator<int> enumerator = set.GetEnumerator();
            enumerator.Reset();
            Assert.True(enumerator.MoveNext());
        }

        [Fact]
        public void VoxelIdsAndCoordinatesConvertBothWays()
        {
            var coordinatizer = new VoxelCoordinatizer(4, 5, 6);
            int id = coordinatizer.VoxelCoordinatesToId(3, 2, 1);
            // x runs fastest: id = x + 4y + 20z, so (3, 2, 1) gives 3 + 8 + 20 = 31; x = 4 and id
            // 120 = 4 * 5 * 6 are each one past the end and are refused.
            Assert.Equal(3 + 2 * 4 + 1 * 20, id);
            Int3 coords = new Int3();
            Assert.True(coordinatizer.VoxelIdToVoxelCoordinates(id, ref coords));
            Assert.Equal((3, 2, 1), (coords.X, coords.Y, coords.Z));
            Assert.Equal(VoxelCoordinatizer.InvalidVoxelId, coordinatizer.VoxelCoordinatesToId(4, 0, 0));
            Assert.False(coordinatizer.VoxelIdToVoxelCoordinates(120, ref coords));
            Assert.False(new VoxelCoordinatizer(0, 5, 6).IsValid());

            // The box starts at (1, 2, 1) and is 3 x 2 x 2, so voxel (3, 2, 1) is box voxel (2, 0,
            // 0), id 2, and 12 is one past the last box id; a box starting at x = 2 with width 3
            // would reach x = 4, outside the 4 columns.
            var converter = new VoxelIdConverterForBBox(4, 5, 6, new Int3(1, 2, 1), 3, 2, 2);
            int bboxId = converter.ConvertVoxelIdToBBoxVoxelId(id);
            Assert.Equal(2, bboxId);
            Assert.Equal(id, converter.ConvertBBoxVoxelIdToVoxelId(bboxId));
            Assert.Equal(VoxelCoordinatizer.InvalidVoxelId, converter.ConvertBBoxVoxelIdToVoxelId(12));
            Assert.False(new VoxelIdConverterForBBox(4, 5, 6, new Int3(2, 0, 0), 3, 2, 2).IsValid());
        }

        [Fact]
        public void VoxelBoundingBoxGrowsWithItsVoxelsAndExpandsOnlyWhenSet()
        {
            var box = new VoxelBoundingBox();
            Assert.True(box.IsEmpty());
            Assert.False(box.Expand(1));

            bool enlarged = false;
            // enlarged reports growth: (1, 5, 4) lowers min x and raises max y, while (2, 4, 4)
            // lies inside. Expand(1) turns (1, 3, 4)..(2, 5, 4) into (0, 2, 3)..(3, 6, 5), holding
            // 4 * 5 * 3 = 60 voxels; an empty box or a negative amount is refused.
            Assert.True(box.AddVoxel(new Int3(2, 3, 4), ref enlarged));
            Assert.True(enlarged);
            box.AddVoxel(new Int3(1, 5, 4), ref enlarged);
            Assert.True(enlarged);
            box.AddVoxel(new Int3(2, 4, 4), ref enlarged);
            Assert.False(enlarged);
            Assert.False(box.Expand(-1));
            Assert.True(box.Expand(1));

            Int3 min = new Int3();
            Int3 max = new Int3();
            box.GetMinMaxCoords(ref min, ref max);
            Assert.Equal((0, 2, 3, 3, 6, 5), (min.X, min.Y, min.Z, max.X, max.Y, max.Z));
            Assert.Equal(4 * 5 * 3, box.getNumVoxelsInBBox());
        }

        [Fact]
        public void VoxelizedBoundingSpaceKeepsEachVoxelInOneSpace()
        {
            VoxelizedBoundingSpace vbs = Grid();
            Assert.Equal(VoxelizedBoundingSpace.InvalidVoxelId, vbs.GetVoxelIdForPoint(new XYZ(-1, 5, 5)));
            Assert.Equal(VoxelizedBoundingSpace.InvalidVoxelId, vbs.GetVoxelIdForPoint(new XYZ(5, 5, 9.5)));

            int voxelId = vbs.GetVoxelIdForPoint(new XYZ(5, 5, 5));
            // A voxel's space is set once: a second SetSpaceId fails and keeps space 1 unless
            // bReplace is passed.
            Assert.True(vbs.SetSpaceId(voxelId, 1));
            Assert.False(vbs.SetSpaceId(voxelId, 2));
            Assert.Equal(1, vbs.GetSpaceId(voxelId));
            vbs.SetSpaceId(voxelId, 2, bReplace: true);
            Assert.Equal(2, vbs.GetSpaceId(voxelId));
        }

        [Fact]
        public void FaceConnectedComponentsInsideABoundingBoxAreSplitByBoundingVoxels()
        {
            VoxelizedBoundingSpace vbs = Grid();
            for (int y = 0; y < 10; y++)
            {
                for (int z = 0; z < 10; z++)
                {
                    // The x = 4 plane becomes bounding. The box (2, 3, 3)..(6, 5, 5) holds 45
                    // voxels; the plane takes 9, leaving x = 2..3 and x = 5..6, 18 voxels each.
                    vbs.AddAnnotationToBoundingVoxel(vbs.VoxelCoordinatesToId(4, y, z), 1, true, false);
                }
            }
            var box = new VoxelBoundingBox();
            box.Set(new Int3(2, 3, 3), new Int3(6, 5, 5));

            HashSet<int>[] components = vbs.GetFaceConnectedComponents(VoxelPredicateFunctions.IsSpaceVoxel, box);

            Assert.Equal(2, components.Length);
            Assert.All(components, component => Assert.Equal(2 * 3 * 3, component.Count));
            Int3 coords = new Int3();
            Assert.All(components.SelectMany(component => component), voxelId =>
            {
                vbs.VoxelIdToVoxelCoordinates(voxelId, ref coords);
                Assert.InRange(coords.X, 2, 6);
                Assert.NotEqual(4, coords.X);
                Assert.InRange(coords.Y, 3, 5);
                Assert.InRange(coords.Z, 3, 5);
            });
        }

        [Fact]
        public void VoxelsAlongALineAreConsecutiveAndALineOnAVoxelFaceThrows()
        {
            VoxelizedBoundingSpace vbs = Grid();
            int start = vbs.VoxelCoordinatesToId(2, 5, 5);
            XYZ centre = vbs.Center(start);

            // From the centre of (2, 5, 5), +x visits x = 2 to 9, eight consecutive ids since x
            // runs fastest, and -x visits x = 2, 1, 0; a start on a y face throws once enumeration
            // begins.
            var forward = new VoxelsAlongLineCollection(vbs, centre, new UnitVector3D(1, 0, 0)).Cast<int>();
            Assert.Equal(Enumerable.Range(start, 8), forward);
            var backward = new VoxelsAlongLineCollection(vbs, centre, new UnitVector3D(-1, 0, 0)).Cast<int>();
            Assert.Equal(new[] { start, start - 1, start - 2 }, backward);

            var onFace = new XYZ(centre.X, vbs.MinXYZ.Y, centre.Z);
            Assert.Throws<InvalidOperationException>(() => new VoxelsAlongLineCollection(vbs, onFace, new UnitVector3D(1, 0, 0)).GetEnumerator());
        }

        [Fact]
        public void SpacesAddCopiesTheSpaceUnderANewId()
        {
            var spaces = new Spaces();
            Space original = spaces.NewSpace();
            original.IncrementNumVoxels();
            original.StoreVoxel(5);

            // Add stores a copy under the next id, 1, with its voxel count; afterwards the copy
            // and the original change apart, and the original keeps id 0. Null gives
            // InvalidSpaceId, and an id without a space reads as null.
            Assert.Equal(1, spaces.Add(original));
            spaces[1].StoreVoxel(6);
            original.StoreVoxel(7);
            Assert.Equal(new[] { 5, 7 }, original.VoxelIds.OrderBy(id => id));
            Assert.Equal(new[] { 5, 6 }, spaces[1].VoxelIds.OrderBy(id => id));
            Assert.Equal(0, original.Id);
            Assert.NotSame(original, spaces[1]);
            Assert.Equal((1, 1), (spaces[1].Id, spaces[1].NumVoxels));
            Assert.Equal(Spaces.InvalidSpaceId, spaces.Add(null));
            Assert.Null(spaces[2]);
        }

        [Fact]
        public void ImporterRefusesAnEmptyBoundingBoxAndANegativeCoreOffset()
        {
            // Min x 1 above max x 0 gives an empty box, which is refused, as is a negative core
            // offset.
            Assert.Throws<ArgumentException>(() => new Importer(0.5, 1, 0, 0, 0, 1, 1));
            Assert.Throws<ArgumentException>(() => new Importer(0.5, 0, 0, 0, 1, 1, 1, coreOffset: -1));
        }

        [Fact]
        public void ModelWarnsOfCallsOutOfOrder()
        {
            var warnings = new List<string>();
            DebugMessage.WarnMessageHandler = (info, person, date) => warnings.Add(info);
            try
            {
                var importer = new Importer(0.5, 0, 0, 0, 10, 6, 3);
                importer.StartAPC();
                // Both End calls lack a Start and the query precedes EndAPC; each must warn, in
                // this order, and the query gives InvalidSpaceId.
                importer.EndHorizontalBoundingCurve();
                importer.EndElement();
                Assert.Equal(Spaces.InvalidSpaceId, importer.Model.GetSpaceIdFor3DPoint(new XYZ(5, 3, 1.5)));
                Assert.Equal(new[]
                {
                    "Calling EndHorizontalBoundingCurve before StartHorizontalBoundingCurve",
                    "EndElement called before StartElement",
                    "GetSpaceIdFor3DPoint called before spaces have been computed.",
                }, warnings);
            }
            finally
            {
                DebugMessage.WarnMessageHandler = null;
            }
        }
    }
}
