using System;
using AnalyticalVolumes.ImportExport;

namespace AnalyticalVolumes.Tests
{
    /// <summary>
    /// Feeds the sampled surfaces of axis-aligned buildings to an Importer, as the CAD host does.
    /// </summary>
    static class Building
    {
        const double Spacing = 0.2;

        /// <summary>
        /// The example's building, 20 m x 12 m x 3 m: a box with annotations 1 to 6 and an interior wall (7) at x = 8 m.
        /// </summary>
        public static void AddTwoRooms(Importer importer, bool orientations = false)
        {
            // Annotations 1 to 6 go to the outer box; wall 7 spans the full depth and height at x
            // = 8. This splits the building into a west room (x 0 to 8) and an east room (x 8 to
            // 20).
            AddBox(importer, 1, 0, 0, 0, 20, 12, 3, orientations);
            importer.SetCurrentAnnotation(7);
            AddRectangle(importer, 8, 0, 0, 8, 12, 3);
        }

        /// <summary>
        /// Adds floor, roof and the south, north, west and east walls of a box under annotations firstAnnotation to firstAnnotation + 5;
        /// with orientations, each wall gets its outward normal.
        /// </summary>
        public static void AddBox(Importer importer, int firstAnnotation, double x0, double y0, double z0, double x1, double y1, double z1, bool orientations = false)
        {
            importer.SetCurrentAnnotation(firstAnnotation);
            AddRectangle(importer, x0, y0, z0, x1, y1, z0);
            importer.SetCurrentAnnotation(firstAnnotation + 1);
            AddRectangle(importer, x0, y0, z1, x1, y1, z1);
            // Annotation order is floor, roof, south (y0), north (y1), west (x0), then east (x1).
            AddWall(importer, firstAnnotation + 2, orientations, 0, -1, x0, y0, z0, x1, y0, z1);
            AddWall(importer, firstAnnotation + 3, orientations, 0, 1, x0, y1, z0, x1, y1, z1);
            AddWall(importer, firstAnnotation + 4, orientations, -1, 0, x0, y0, z0, x0, y1, z1);
            AddWall(importer, firstAnnotation + 5, orientations, 1, 0, x1, y0, z0, x1, y1, z1);
        }

        /// <summary>
        /// Samples the axis-aligned rectangle between two corners every 0.2 m under the importer's current annotation.
        /// </summary>
        public static void AddRectangle(Importer importer, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // One extent is zero, so its loop runs once. Rounding keeps, for example, 3 / 0.2 from
            // truncating to 14, which would drop the last row. A reversed corner gives a negative
            // count and adds nothing.
            int nx = (int)Math.Round((x1 - x0) / Spacing);
            int ny = (int)Math.Round((y1 - y0) / Spacing);
            int nz = (int)Math.Round((z1 - z0) / Spacing);
            for (int i = 0; i <= nx; i++)
            {
                for (int j = 0; j <= ny; j++)
                {
                    for (int k = 0; k <= nz; k++)
                    {
                        // Positions are computed from the indices rather than accumulated, so
                        // there is no drift. Both edges are included, for example 61 points along
                        // 12 m.
                        importer.AddPoint(x0 + i * Spacing, y0 + j * Spacing, z0 + k * Spacing);
                    }
                }
            }
        }

        static void AddWall(Importer importer, int annotation, bool orientations, double normalX, double normalY, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            importer.SetCurrentAnnotation(annotation);
            if (orientations)
            {
                // Walls are vertical, so the normal has no z component.
                importer.SetCurrentOrientation(normalX, normalY, 0);
            }
            AddRectangle(importer, x0, y0, z0, x1, y1, z1);
        }
    }
}
