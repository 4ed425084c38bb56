using System;
using AnalyticalVolumes;
using AnalyticalVolumes.Geometry;
using AnalyticalVolumes.ImportExport;

namespace TwoRooms
{
    /// <summary>
    /// Plays the CAD host's part: samples the surfaces of a 20 m x 12 m x 3 m box building with an
    /// interior wall at x = 8 m, feeds the points to the Importer and prints the spaces it finds.
    /// </summary>
    class Program
    {
        const double Spacing = 0.2;

        static void Main()
        {
            var importer = new Importer(0.5, 0, 0, 0, 20, 12, 3, coreOffset: 2);
            importer.StartAPC();
            AddSurface(importer, 1, 0, 0, 0, 20, 12, 0);    // floor
            AddSurface(importer, 2, 0, 0, 3, 20, 12, 3);    // roof
            AddSurface(importer, 3, 0, 0, 0, 20, 0, 3);     // south wall
            AddSurface(importer, 4, 0, 12, 0, 20, 12, 3);   // north wall
            AddSurface(importer, 5, 0, 0, 0, 0, 12, 3);     // west wall
            AddSurface(importer, 6, 20, 0, 0, 20, 12, 3);   // east wall
            AddSurface(importer, 7, 8, 0, 0, 8, 12, 3);     // interior wall
            importer.EndAPC();

            Model model = importer.Model;
            foreach (Space space in model.Spaces)
            {
                Console.WriteLine("Space {0}: {1} voxels, {2} m3", space.Id, model.GetNumVoxelsInSpace(space.Id), model.GetVoxelizedSpaceVolume(space.Id));
            }
            Console.WriteLine("Environment space: {0}", model.GetEnvironmentSpaceId());
            Console.WriteLine("Thermal zones of the west room: {0}", string.Join(", ", model.GetThermalZonesFor3DPoint(new XYZ(4, 6, 1.5))));
            Console.WriteLine("Thermal zones of the east room: {0}", string.Join(", ", model.GetThermalZonesFor3DPoint(new XYZ(14, 6, 1.5))));
        }

        /// <summary>
        /// Samples the axis-aligned rectangle between two corners every Spacing metres under one annotation.
        /// </summary>
        static void AddSurface(Importer importer, int annotation, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            importer.SetCurrentAnnotation(annotation);
            int nx = (int)Math.Round((x1 - x0) / Spacing);
            int ny = (int)Math.Round((y1 - y0) / Spacing);
            int nz = (int)Math.Round((z1 - z0) / Spacing);
            for (int i = 0; i <= nx; i++)
            {
                for (int j = 0; j <= ny; j++)
                {
                    for (int k = 0; k <= nz; k++)
                    {
                        importer.AddPoint(x0 + i * Spacing, y0 + j * Spacing, z0 + k * Spacing);
                    }
                }
            }
        }
    }
}
