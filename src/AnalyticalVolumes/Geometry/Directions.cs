/*
 * Fills, once in the static constructor, shared lists of Direction values built from every
 * combination of Move values on X, Y and Z. Each combination is sorted by how many axes move: one
 * goes to Faces, two to Edges, three to Vertices. Those with Z at S are also added to the
 * horizontal lists, and the combined lists are appended after the loop.
 */
using System.Collections.Generic;

namespace AnalyticalVolumes.Geometry
{
  public static class Directions
  {
    public static readonly List<Direction> All = new List<Direction>();
    public static readonly List<Direction> Faces = new List<Direction>();
    public static readonly List<Direction> Edges = new List<Direction>();
    public static readonly List<Direction> Vertices = new List<Direction>();
    public static readonly List<Direction> FacesAndEdges = new List<Direction>();
    public static readonly List<Direction> HorizontalFaces = new List<Direction>();
    public static readonly List<Direction> HorizontalEdges = new List<Direction>();
    public static readonly List<Direction> HorizontalFacesAndEdges = new List<Direction>();
    
    static Directions()
    {
      foreach (Move x in System.Enum.GetValues(typeof(Move)))
      {
        foreach (Move y in System.Enum.GetValues(typeof(Move)))
        {
          foreach (Move z in System.Enum.GetValues(typeof(Move)))
          {
            var isNonSelfMoveX = (x != Move.S);
            var isNonSelfMoveY = (y != Move.S);
            var isNonSelfMoveZ = (z != Move.S);
            var nonSelfMoveTotal = (isNonSelfMoveX ? 1 : 0) + (isNonSelfMoveY ? 1 : 0) + (isNonSelfMoveZ ? 1 : 0);
            // Skipping the all-S combination keeps the zero move out of every list.
            if (nonSelfMoveTotal > 0)
            {
              All.Add(new Direction(x, y, z));
              if (nonSelfMoveTotal == 1)
              {
                // Faces and HorizontalFaces share this instance, so mutating it through Invert or
                // SetValue changes both lists.
                var face = new Direction(x, y, z);
                Faces.Add(face);
                if (!isNonSelfMoveZ)
                {
                  HorizontalFaces.Add(face);
                }
              }
              else if (nonSelfMoveTotal == 2)
              {
                var edge = new Direction(x, y, z);
                Edges.Add(edge);
                if (!isNonSelfMoveZ)
                {
                  HorizontalEdges.Add(edge);
                }
              }
              else if (nonSelfMoveTotal == 3)
              {
                var vertex = new Direction(x, y, z);
                Vertices.Add(vertex);
              }
            }
          }
        }
      }
      // Faces come before edges; these lists hold the same objects as Faces and Edges.
      FacesAndEdges.AddRange(Faces);
      FacesAndEdges.AddRange(Edges);

      HorizontalFacesAndEdges.AddRange(HorizontalFaces);
      HorizontalFacesAndEdges.AddRange(HorizontalEdges);
    }
  }
}
