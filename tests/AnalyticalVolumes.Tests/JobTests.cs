using System.Linq;
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.ImportExport;
using Xunit;

namespace AnalyticalVolumes.Tests
{
    /// <summary>
    /// One test a job, through the Importer as the CAD host calls it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void SpacesOfTwoRoomsAreTheRoomsAndTheEnvironment()
        {
            var importer = new Importer(0.5, 0, 0, 0, 20, 12, 3);
            importer.StartAPC();
            Building.AddTwoRooms(importer);
            importer.EndAPC();

            Model model = importer.Model;
            Assert.Equal(3, model.Spaces.NumSpaces);
            int west = model.GetSpaceIdFor3DPoint(new XYZ(4, 6, 1.5));
            int east = model.GetSpaceIdFor3DPoint(new XYZ(14, 6, 1.5));
            int outside = model.GetSpaceIdFor3DPoint(new XYZ(-0.6, 6, 1.5));
            Assert.Equal(model.GetEnvironmentSpaceId(), outside);
            Assert.Equal(3, new[] { west, east, outside }.Distinct().Count());
        }
    }
}
