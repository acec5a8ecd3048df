/*
 * Turns the swales on each lot into Civil 3D feature lines. SwaleFeatureLinePaths.Generate yields
 * point paths for each swale: the valid main-segment points when there are no subsegments, or else
 * depth-first walks from main-segment points through a graph built from the subsegments. Each path
 * becomes a temporary 3D polyline in model space, a feature line is created from it in the given
 * site, and the polyline is erased. It all runs under one document lock and one transaction, and
 * the created ids are stored under the given name and returned.
 */
#pragma warning disable 162
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Commands.Production;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Handles generation of Swale features in AutoCAD/Civil 3D.
/// </summary>
static class SwaleManager
{
    private const bool DEBUG_PRINT = false;

    /// <summary>
    /// Only ids that are not null are returned. A path whose creation throws is logged and skipped.
    /// The list is stored under name, even when it is empty, replacing any earlier list for that
    /// name.
    /// </summary>
    internal static List<ObjectId> GenerateSwaleFeaturelines(
        string name,
        BlockLots blockLots,
        ObjectId siteId)
    {
        var doc = DocumentManager.ActiveDocument;
        var db = doc.Database;
        var ed = DocumentManager.DocumentEditor;

        var createdFeaturelines = new List<ObjectId>();

        // The commit happens once, after all lots. An exception outside the per-path try, such as
        // one while building a polyline, disposes the transaction uncommitted, and nothing from
        // the call is kept.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = GetModelSpace(tr, db);

            foreach (var lot in blockLots.Lots)
            {
                if (lot?.Elements?.Swales == null || lot.Elements.Swales.Count == 0)
                    continue;

                double lotId = lot.Id ?? 0;

                foreach (var swale in lot.Elements.Swales)
                {
                    if (swale == null)
                        continue;

                    if (DEBUG_PRINT && ed != null)
                        PrintSwaleSegment(ed, lotId, swale);

                    var paths = SwaleFeatureLinePaths.Generate(swale);

                    if (paths.Count == 0)
                        continue;

                    foreach (var path in paths)
                    {
                        if (path.Count < 2)
                            continue;

                        var tempPoly = CreateTempPolyline(ms, tr, path);

                        try
                        {
                            // The handle plus a GUID in N format (32 hex digits, no hyphens) keeps
                            // names unique across swales and repeated runs.
                            string flName = $"Swale_{tempPoly.Handle}_{Guid.NewGuid():N}";

                            var fl = FeatureLine.Create(flName, tempPoly.ObjectId, siteId);

                            if (!fl.IsNull)
                                createdFeaturelines.Add(fl);
                        }
                        catch (Exception ex)
                        {
                            GradingFeatureLinesLogger.Debug(
                                $"\n[SwaleManager] Failed to create FeatureLine for Lot {lot.Id}: {ex.Message}");
                        }
                        finally
                        {
                            // This runs whether creation succeeded or threw, so no temporary
                            // polyline is left in model space at commit.
                            EraseTemporaryPolyline(tempPoly);
                        }
                    }
                }
            }

            tr.Commit();
        }

        GradingStateManager.SwalesFeatureline[name] = createdFeaturelines;
        return createdFeaturelines;
    }

    // ====================================================================
    // AutoCAD Helpers
    // ====================================================================

    private static BlockTableRecord GetModelSpace(Transaction tr, Database db)
    {
        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)tr.GetObject(
            blockTable[BlockTableRecord.ModelSpace],
            OpenMode.ForWrite);
    }

    private static Polyline3d CreateTempPolyline(
        BlockTableRecord ms,
        Transaction tr,
        List<List<double>> points)
    {
        // The polyline is added to model space and the transaction while still empty, so each
        // vertex can be appended and registered with the same transaction as it is made.
        var poly = new Polyline3d(
            Poly3dType.SimplePoly,
            new Autodesk.AutoCAD.Geometry.Point3dCollection(),
            false);

        poly.SetDatabaseDefaults();
        ms.AppendEntity(poly);
        tr.AddNewlyCreatedDBObject(poly, true);

        foreach (var pt in points)
        {
            // Indexes 0 to 2 are read as X, Y, Z; every path from Generate holds only points that
            // passed IsValidPoint, so three coordinates are present.
            var vertex = new PolylineVertex3d(
                new Autodesk.AutoCAD.Geometry.Point3d(pt[0], pt[1], pt[2]));

            poly.AppendVertex(vertex);
            tr.AddNewlyCreatedDBObject(vertex, true);
        }

        return poly;
    }

    private static void EraseTemporaryPolyline(Polyline3d poly)
    {
        try
        {
            // The polyline is upgraded to write only if needed; errors here are swallowed so that
            // cleanup in the finally block cannot replace the outcome of creating the feature
            // line.
            if (poly != null && !poly.IsErased)
            {
                if (!poly.IsWriteEnabled)
                    poly.UpgradeOpen();
                poly.Erase();
            }
        }
        catch
        {
            // Ignore cleanup errors
        }
    }

    // ====================================================================
    // Debug Printing
    // ====================================================================

    private static void PrintSwaleSegment(
        Autodesk.AutoCAD.EditorInput.Editor ed,
        double lotId,
        SwaleSegmentModel swale)
    {
        GradingFeatureLinesLogger.Debug(
            $"\n========================================" +
            $"\nLot    : {lotId}" +
            $"\nSwale  : Type={swale.Type}, Grade={swale.Grade}" +
            $"\n========================================");

        PrintPointList(ed, "Main Segment", swale.Segment);

        if (swale.SubSegments == null || swale.SubSegments.Count == 0)
        {
            GradingFeatureLinesLogger.Debug("\n--- SubSegments ---\n  (None)");
            return;
        }

        for (int i = 0; i < swale.SubSegments.Count; i++)
        {
            var sub = swale.SubSegments[i];

            GradingFeatureLinesLogger.Debug(
                $"\n--- SubSegment #{i} | Grade={sub.Grade} ---");

            PrintPointList(ed, $"SubSegment #{i} Points", sub.Segment);
        }
    }

    private static void PrintPointList(
        Autodesk.AutoCAD.EditorInput.Editor ed,
        string title,
        List<List<double>> points)
    {
        GradingFeatureLinesLogger.Debug("\n--- " + title + " ---");

        if (points == null || points.Count == 0)
        {
            GradingFeatureLinesLogger.Debug("\n  (No points)");
            return;
        }

        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];

            if (p == null || p.Count < 3)
            {
                GradingFeatureLinesLogger.Debug($"\n  [{i}] Invalid point");
                continue;
            }

            GradingFeatureLinesLogger.Debug(
                $"\n  [{i}] X={p[0]:0.###}, Y={p[1]:0.###}, Z={p[2]:0.###}");
        }
    }
}

// ============================================================
// Path Generation Helper
// ============================================================
static class SwaleFeatureLinePaths
{
    /// <summary>
    /// When there are subsegments, the main segment itself is not emitted. Example: main [A,B,C]
    /// with subsegment [B,D,E] gives the graph B→[D,E]. Starts A and C give one-point paths, which
    /// are dropped. Start B pushes D then E, and the stack pops E first, so the result is [B,E]
    /// then [B,D].
    /// </summary>
    internal static List<List<List<double>>> Generate(SwaleSegmentModel swale)
    {
        var paths = new List<List<List<double>>>();

        if (swale?.Segment == null || swale.Segment.Count < 2)
            return paths;

        // SIMPLE SWALE
        if (swale.SubSegments == null || swale.SubSegments.Count == 0)
        {
            var simple = swale.Segment.FindAll(IsValidPoint);
            if (simple.Count >= 2)
                paths.Add(simple);

            return paths;
        }

        var graph = BuildGraph(swale);
        // Holds the key of every partial path already expanded, so a repeated main-segment point,
        // or a route that reaches the same sequence twice, is walked only once.
        var emittedPaths = new HashSet<string>();

        foreach (var start in swale.Segment)
        {
            if (!IsValidPoint(start))
                continue;

            var stack = new Stack<(List<double> Point, List<List<double>> Path)>();
            stack.Push((start, new List<List<double>>()));

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                var point = current.Point;
                // A fresh list per step keeps sibling branches pushed from one parent from sharing
                // a path.
                var path = new List<List<double>>(current.Path) { point };
                string pathKey = PathKey(path);

                if (!emittedPaths.Add(pathKey))
                    continue;

                // A point with no outgoing edges ends its path; a one-point path is dropped.
                if (!graph.TryGetValue(PointKey(point), out var nextPoints) || nextPoints.Count == 0)
                {
                    if (path.Count >= 2)
                        paths.Add(path);

                    continue;
                }

                bool hasUnvisitedNext = false;

                foreach (var nextPoint in nextPoints)
                {
                    string nextKey = PointKey(nextPoint);
                    // Rounded keys are compared, so a neighbor already on the path is skipped,
                    // which stops cycles; when every neighbor is skipped, the path ends at this
                    // point.
                    if (path.Exists(existing => PointKey(existing) == nextKey))
                        continue;

                    stack.Push((nextPoint, path));
                    hasUnvisitedNext = true;
                }

                if (!hasUnvisitedNext && path.Count >= 2)
                    paths.Add(path);
            }
        }

        return paths;
    }

    // ============================================================
    // BUILD GRAPH
    // ============================================================
    private static Dictionary<string, List<List<double>>> BuildGraph(SwaleSegmentModel swale)
    {
        var graph = new Dictionary<string, List<List<double>>>();

        foreach (var sub in swale.SubSegments)
        {
            if (sub?.Segment == null || sub.Segment.Count < 2)
                continue;

            // CRITICAL:
            // The start point connects to the rest of THIS SubSegment.
            // Do not create edges between the later branch points, because those may
            // already be visited/split by the parent segment.
            string startKey = PointKey(sub.Segment[0]);

            // Subsegments that share a start point add to the same neighbor list. Each later point
            // links straight to the start, so [B,D,E] gives B→D and B→E, which are walked as
            // separate two-point paths unless D or E starts a subsegment itself.
            if (!graph.TryGetValue(startKey, out var nextList))
            {
                nextList = new List<List<double>>();
                graph[startKey] = nextList;
            }

            for (int i = 1; i < sub.Segment.Count; i++)
            {
                if (IsValidPoint(sub.Segment[i]))
                    nextList.Add(sub.Segment[i]);
            }
        }

        return graph;
    }

    private static bool IsValidPoint(List<double> point)
    {
        return point != null &&
               point.Count >= 3 &&
               !double.IsNaN(point[0]) &&
               !double.IsNaN(point[1]) &&
               !double.IsNaN(point[2]);
    }

    private static string PointKey(List<double> p)
    {
        // Rounds each coordinate to three decimals with Math.Round's default to-even rounding, so
        // (1.0004, 2, 3.12345) keys as "1_2_3.123"; points that round alike share one graph node.
        return $"{Math.Round(p[0], 3)}_{Math.Round(p[1], 3)}_{Math.Round(p[2], 3)}";
    }

    private static string PathKey(List<List<double>> path)
    {
        // Keys are joined with ">" in order, so the same points reversed give a different key.
        return string.Join(">", path.ConvertAll(PointKey));
    }
}
