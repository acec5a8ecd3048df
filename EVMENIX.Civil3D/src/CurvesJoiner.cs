using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Greedily chains lines and polylines whose ends meet within tolerance and whose end segments line
/// up, producing one polyline per chain.
/// </summary>
public class CurvesJoiner
{
    private readonly double tolerance;

    /// <summary>
    /// The same value serves as the distance tolerance between endpoints and, in degrees, as the
    /// angle tolerance for collinearity.
    /// </summary>
    public CurvesJoiner(double tolerance)
    {
        this.tolerance = tolerance;
    }

    public List<Polyline> JoinLinesAndPolylines(List<Curve> curves)
    {
        List<Polyline> joinedPolylines = new List<Polyline>();

        // Collect all Lines and Polylines
        List<Line> lines = curves.OfType<Line>().ToList();
        List<Polyline> polylines = curves.OfType<Polyline>().ToList();

        // Convert Lines to Polylines and add to polylines list
        foreach (var line in lines)
        {
            // Lines become two-vertex polylines with zero bulge and width so that a single merge
            // path handles both kinds.
            Polyline newPoly = new Polyline();
            newPoly.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0, 0, 0);
            newPoly.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0, 0, 0);
            polylines.Add(newPoly);
        }

        // Each pass takes the first remaining polyline as a seed and keeps growing it until no
        // other polyline attaches; every input ends up in exactly one output.
        while (polylines.Any())
        {
            Polyline current = polylines[0];
            polylines.RemoveAt(0);

            bool foundMatch;
            do
            {
                foundMatch = false;
                for (int i = 0; i < polylines.Count; i++)
                {
                    Polyline nextPoly = polylines[i];

                    // Check for connection and collinearity
                    if (AreConnected(current, nextPoly, out bool reverse))
                    {
                        if (reverse)
                        {
                            // Both polylines are reversed in place, so the caller's Polyline
                            // objects can be left modified.
                            current.ReverseCurve();
                            nextPoly.ReverseCurve();
                        }

                        MergePolylines(current, nextPoly);
                        // Removing at i while breaking out of the for loop is safe because the
                        // scan restarts from index 0 on the next do-while pass.
                        polylines.RemoveAt(i);
                        foundMatch = true;
                        break;
                    }
                }
            } while (foundMatch);

            joinedPolylines.Add(current);
        }

        return joinedPolylines;
    }

    /// <summary>
    /// Only end-to-start and start-to-end pairings are tested; two polylines that meet end-to-end
    /// or start-to-start are never joined.
    /// </summary>
    private bool AreConnected(Polyline poly1, Polyline poly2, out bool reverse)
    {
        reverse = false;
        if (IsConnectedAndCollinear(poly1.EndPoint, poly2.StartPoint, poly1, poly2))
        {
            return true;
        }

        if (IsConnectedAndCollinear(poly1.StartPoint, poly2.EndPoint, poly1, poly2))
        {
            reverse = true;
            return true;
        }

        return false;
    }

    private bool IsConnectedAndCollinear(Point3d pt1, Point3d pt2, Polyline poly1, Polyline poly2)
    {
        // Check if the points are within tolerance for distance
        if (pt1.DistanceTo(pt2) <= tolerance)
        {
            // Check angular difference to ensure collinearity
            bool atStart = pt1 != poly1.EndPoint;
            Vector3d dir1 = (poly1.GetPoint3dAt(atStart ? 1 : poly1.NumberOfVertices - 2) - pt1).GetNormal();
            // Both directions need at least two vertices; a polyline with a single vertex would
            // make index 1 or NumberOfVertices - 2 invalid.
            Vector3d dir2 = (pt2 - poly2.GetPoint3dAt(atStart ? poly2.NumberOfVertices - 2 : 1)).GetNormal();

            double dotProduct = dir1.DotProduct(dir2);
            double cosTolerance = Math.Cos(tolerance * (Math.PI / 180)); // Convert tolerance to radians for cosine
            // Abs accepts both parallel and anti-parallel directions, so a segment that doubles
            // back along the same line also counts as collinear.
            return Math.Abs(dotProduct) >= cosTolerance;
        }
        return false;
    }

    private void MergePolylines(Polyline target, Polyline source)
    {
        // Every source vertex is appended, including the first, which lies on the target's last
        // point, and each vertex keeps its bulge and widths.
        int startVertex = target.NumberOfVertices;
        for (int i = 0; i < source.NumberOfVertices; i++)
        {
            Point2d point = source.GetPoint2dAt(i);
            target.AddVertexAt(startVertex + i, point, source.GetBulgeAt(i), source.GetStartWidthAt(i), source.GetEndWidthAt(i));
        }
    }
}
