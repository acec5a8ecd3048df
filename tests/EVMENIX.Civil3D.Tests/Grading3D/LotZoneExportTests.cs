/*
 * Runs the lot-set grading export against a small drawing and checks what it leaves in model
 * space. Each test gets a drawing and payload from LotSet, optionally edits the raw JSON first,
 * then calls Execute and raises Idle. Execute only schedules the work, and the idle event runs it,
 * so drawing assertions must come after RaiseIdle. Results are read back by opening model space in
 * a fresh transaction and filtering by type and name. The last test calls
 * ExportManager.ExportToCAD directly and checks that a bad identity is rejected before anything is
 * drawn.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Grading3D;

/// <summary>
/// Lot and zone grading export: the web app's UpdateGradingFeatureLines payload builds the
/// grading in the drawing. (The ack and progress go over the loopback WebSocket server.)
/// </summary>
public class LotZoneExportTests
{
    /// <summary>
    /// These values replace the placeholders in the payload, and the tests build expected surface
    /// and feature line names from them.
    /// </summary>
    private const string LotSetUuid = "3f2a1c9e-1111-4a2b-8c3d-000000000001";
    private const string LotUuid = "5d6e7f80-3333-4c4d-8e5f-000000000003";
    private const string SecondLotUuid = "8e9f0a1b-5555-4e6f-a071-000000000004";
    private const string ZoneUuid = "7a8b9c0d-4444-4d5e-9f60-000000000005";

    /// <summary>
    /// Two lots side by side, each with a flat side lot line (feature lines 200 and 201 in
    /// GradingSite) that the payload grades, and a curb along the road; the first lot has a swale,
    /// the second a graded zone. Lot type and finished floor labels and surface elevation points
    /// are asked for.
    /// </summary>
    private static (Document Doc, BlockLots Lots) LotSet(Action<JObject>? edit = null)
    {
        // Both lot lines sit at z 0 and are 30 apart in x, so any elevation found after the export
        // must have come from the payload.
        var doc = Drawings.Open("""
        {
          "layers": [ { "name": "C-LL" } ],
          "entities": [
            { "type": "Site", "name": "GradingSite" },
            { "type": "FeatureLine", "handle": "200", "layer": "C-LL", "name": "LL-1", "site": "GradingSite",
              "points": [[0, 0, 0], [0, 50, 0]] },
            { "type": "FeatureLine", "handle": "201", "layer": "C-LL", "name": "LL-2", "site": "GradingSite",
              "points": [[30, 0, 0], [30, 50, 0]] }
          ]
        }
        """);
        // SECOND_LOT_UUID is replaced before LOT_UUID because LOT_UUID is a substring of it; in
        // the other order, the second lot's id would be corrupted to "SECOND_" plus the first
        // lot's UUID.
        var payload = JObject.Parse("""
        {"uuid":"LOT_SET_UUID","project_id":"9c1b2d3e-2222-4b3c-9d4e-000000000002","lot_set_id":"LS-1",
         "active_project_export_ids":["LOT_SET_UUID"],
         "export_settings":{"surface_elevation_points":true,"lot_type":true,"finished_floor":true},
         "elements":[
          {"id":1,"uuid":"LOT_UUID","type":"SFD","finished_floor":101.5,"pad":101.0,"elements":{
            "lot_lines_side":[{"handleId":"200","featureline_reference_handleid":"200","line_type":"side",
                               "segment":[[0,0,100.0],[0,50,100.6]],"sub_segments":[{"segment":[[0,25,100.3]]}]}],
            "road_boundary_segments":[{"start_node":{"position":{"x":0,"y":-5,"z":99.5}},"end_node":{"position":{"x":30,"y":-5,"z":99.8}}}],
            "swales":[{"type":"swale","segment":[[15,5,100.1],[15,45,100.4]]}],
            "setback_lines":[[[5,5,0],[25,5,0],[25,45,0],[5,45,0]]]}},
          {"id":2,"uuid":"SECOND_LOT_UUID","type":"TH","finished_floor":102.5,"pad":102.0,"elements":{
            "lot_lines_side":[{"handleId":"201","featureline_reference_handleid":"201","line_type":"side",
                               "segment":[[30,0,100.2],[30,50,100.9]],"sub_segments":[{"segment":[[30,25,100.5]]}]}],
            "road_boundary_segments":[{"start_node":{"position":{"x":30,"y":-5,"z":99.8}},"end_node":{"position":{"x":60,"y":-5,"z":100.1}}}],
            "setback_lines":[[[35,5,0],[55,5,0],[55,45,0],[35,45,0]]],
            "zone":{"uuid":"ZONE_UUID","zone_type":"lot","boundary":[[30,0,100.2],[60,0,100.4],[60,50,101.0],[30,50,100.9]]}}}],
         "limit_of_grade_handles":[],"drainage_check":[]}
        """.Replace("SECOND_LOT_UUID", SecondLotUuid).Replace("LOT_SET_UUID", LotSetUuid).Replace("LOT_UUID", LotUuid)
           .Replace("ZONE_UUID", ZoneUuid));
        // The edit runs on the raw JObject before deserialising, so a test can remove keys, null
        // nodes or add arrays that the typed BlockLots would not let it express.
        edit?.Invoke(payload);
        return (doc, payload.ToObject<BlockLots>()!);
    }

    /// <summary>
    /// Opens every model space object for read and keeps those of type T or a subtype; the returned
    /// objects are only usable while the caller's transaction is open.
    /// </summary>
    private static List<T> ModelSpace<T>(Transaction tr, Database db) where T : DBObject
    {
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
    }

    /// <summary>
    /// AllPoints includes elevation points as well as PIs, so a sub_segment point added mid-line
    /// shows up in the result.
    /// </summary>
    private static Point3d[] Points(FeatureLine featureLine) =>
        featureLine.GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToArray();

    [Fact]
    public void ExportBuildsTheGradedLotsCurbsSwaleZoneSurfaceAndLabelsAndSucceeds()
    {
        var (doc, lots) = LotSet();

        var export = new UpdateGradingFeatureLines(lots, new SiteModel("GradingSite"));
        export.Execute();
        Assert.True(export.IsExportScheduled);
        // Without this, the scheduled export never runs and ImmediateResult would not reflect a
        // finished run.
        Application.RaiseIdle();

        var result = export.ImmediateResult!;
        Assert.Equal(ExportStatus.Succeeded, result.Status);
        // Only applicable categories are compared, each as an (expected, actual) pair, so a
        // category that fell short would show a smaller second number.
        Assert.Equal(
            new Dictionary<string, (int, int)>
            {
                ["graded_feature_lines"] = (2, 2),
                ["generated_curbs"] = (2, 2),
                ["swale_feature_lines"] = (1, 1),
                ["lot_labels"] = (2, 2),
                ["zone_boundary_feature_lines"] = (1, 1),
                ["created_surface"] = (1, 1),
            },
            result.Verification.Categories.Where(c => c.Applicable).ToDictionary(c => c.Name, c => (c.Expected, c.Actual)));

        using var tr = doc.Database.TransactionManager.StartTransaction();
        var featureLines = ModelSpace<FeatureLine>(tr, doc.Database);
        // Rounding to 9 places hides floating noise from elevation assignment while still telling
        // 100.3 from 100.30001.
        double[] Z(FeatureLine f) => Points(f).Select(p => Math.Round(p.Z, 9)).ToArray();
        // The segment ends give 100.0 and 100.6, and the sub_segment point at (0, 25) inserts
        // 100.3 between them in order along the line.
        Assert.Equal(new[] { 100.0, 100.3, 100.6 }, Z(featureLines.Single(f => f.Name == "LL-1")));
        Assert.Equal(new[] { 100.2, 100.5, 100.9 }, Z(featureLines.Single(f => f.Name == "LL-2")));

        // Curbs are checked against the export's own site, not GradingSite, which holds the lot
        // lines.
        var exportSite = ModelSpace<Site>(tr, doc.Database).Single(s => s.Name == "drtwrk_Site");
        var exportSiteLines = exportSite.GetFeatureLineIds().Cast<ObjectId>().ToHashSet();
        var curbs = featureLines.Where(f => f.Name.StartsWith("Curb_")).ToList();
        // "Curb_" plus a 36-character UUID is 41 characters, so the expected names keep only the
        // first 32; sorting puts the "5d6e…" lot before "8e9f…".
        Assert.Equal(new[] { ("Curb_" + LotUuid)[..32], ("Curb_" + SecondLotUuid)[..32] }, curbs.Select(c => c.Name).Order());
        Assert.All(curbs, c => Assert.Contains(c.ObjectId, exportSiteLines));
        // The first lot's curb takes its elevations from the road boundary node z values, 99.5 and
        // 99.8.
        Assert.Equal(new[] { 99.5, 99.8 }, Z(curbs.Single(c => c.Name == ("Curb_" + LotUuid)[..32])));
        Assert.Equal(new[] { 100.1, 100.4 }, Z(featureLines.Single(f => f.Name.StartsWith("Swale_"))));

        var surfaces = ModelSpace<TinSurface>(tr, doc.Database);
        var main = surfaces.Single(s => s.Name == "drtwrk_surface_" + LotSetUuid);
        // The main surface passes through the sub_segment point on LL-1, giving 100.3 at (0, 25).
        Assert.Equal(100.3, main.FindElevationAtXY(0, 25), 6);
        var zone = surfaces.Single(s => s.Name == "drtwrk_zonesurface_" + LotSetUuid + "_lot1");
        // The zone surface is built from the second lot's zone boundary, whose corner (60, 0)
        // carries 100.4.
        Assert.Equal(100.4, zone.FindElevationAtXY(60, 0), 6);

        // Each label reads "Lot {id}", then the type, then the finished floor to two decimals; for
        // example, 101.5 becomes "FF: 101.50".
        Assert.Equal(
            new[] { "Lot 1\nType: SFD\nFF: 101.50", "Lot 2\nType: TH\nFF: 102.50" },
            ModelSpace<MText>(tr, doc.Database).Select(m => m.Contents).Order());
        var spotLabels = ModelSpace<SurfaceElevationLabel>(tr, doc.Database);
        // Every spot label must reference the main surface, and at least one must sit on the
        // sub_segment point.
        Assert.All(spotLabels, l => Assert.Equal(main.ObjectId, l.FeatureId));
        Assert.Contains(spotLabels, l => l.Location == new Point2d(0, 25));
    }

    [Fact]
    public void SetbackSegmentsBrokenByAMissingNodeMakeOneWholeSetbackFeatureLineAndLeaveNoPolyline()
    {
        // In the third setback segment the end node has no position, and the fourth starts at (5,
        // 45), so the gap from (25, 45) must be bridged for the outline to close.
        var (doc, lots) = LotSet(p =>
        {
            p["export_settings"]!["setbacks_in_2d"] = true;
            p["elements"]![0]!["elements"]!["setback_segments"] = JArray.Parse("""
                [{"start_node":{"position":{"x":5,"y":5,"z":0}},"end_node":{"position":{"x":25,"y":5,"z":0}}},
                 {"start_node":{"position":{"x":25,"y":5,"z":0}},"end_node":{"position":{"x":25,"y":45,"z":0}}},
                 {"start_node":{"position":{"x":25,"y":45,"z":0}},"end_node":{}},
                 {"start_node":{"position":{"x":5,"y":45,"z":0}},"end_node":{"position":{"x":5,"y":5,"z":0}}}]
                """);
        });

        var export = new UpdateGradingFeatureLines(lots, new SiteModel("GradingSite"));
        export.Execute();
        Application.RaiseIdle();

        using var tr = doc.Database.TransactionManager.StartTransaction();
        // The name is "Setback_" plus the lot UUID, cut to 32 characters like the curb names.
        var setback = ModelSpace<FeatureLine>(tr, doc.Database).Single(f => f.Name == ("Setback_" + LotUuid)[..32]);
        // The gap is closed and the ring returns to (5, 5), giving five vertices in one feature
        // line.
        Assert.Equal(new[] { (5.0, 5.0), (25.0, 5.0), (25.0, 45.0), (5.0, 45.0), (5.0, 5.0) },
            Points(setback).Select(p => (Math.Round(p.X, 9), Math.Round(p.Y, 9))));
        // No Polyline may remain in model space, not even a leftover piece of the broken setback.
        Assert.Empty(ModelSpace<Polyline>(tr, doc.Database));
    }

    [Fact]
    public void AClockwiseSetbackArcGivenByItsAnglesKeepsItsClockwiseSweep()
    {
        // Centre (15, 25), radius 5, from 10° clockwise to -200° (= 160°): 210° below the chord.
        double X(double deg) => 15 + 5 * Math.Cos(deg * Math.PI / 180);
        // X and Y map an angle in degrees to the circle with centre (15, 25) and radius 5.
        double Y(double deg) => 25 + 5 * Math.Sin(deg * Math.PI / 180);
        var (doc, lots) = LotSet(p =>
        {
            p["export_settings"]!["setbacks_in_2d"] = true;
            p["elements"]![0]!["elements"]!["setback_segments"] = JArray.FromObject(new object[]
            {
                new
                {
                    // The end angle is lower than the start, so the sweep runs clockwise through
                    // 210°; the second segment is a straight chord back to the start.
                    start_node = new { position = new { x = X(10), y = Y(10), z = 0 } },
                    end_node = new { position = new { x = X(160), y = Y(160), z = 0 } },
                    center = new { x = 15, y = 25, z = 0 }, radius = 5, start_angle = 10, end_angle = -200
                },
                new
                {
                    start_node = new { position = new { x = X(160), y = Y(160), z = 0 } },
                    end_node = new { position = new { x = X(10), y = Y(10), z = 0 } }
                },
            });
        });

        var export = new UpdateGradingFeatureLines(lots, new SiteModel("GradingSite"));
        export.Execute();
        Application.RaiseIdle();

        using var tr = doc.Database.TransactionManager.StartTransaction();
        var setback = ModelSpace<FeatureLine>(tr, doc.Database).Single(f => f.Name == ("Setback_" + LotUuid)[..32]);
        // The arc runs through its middle at -95°, below the chord, not through 85° above it.
        var closest = setback.GetClosestPointTo(new Point3d(X(-95), Y(-95), 101.0), false);
        // The midpoint of 10° and -200° is -95°; a counter-clockwise arc would miss this point by
        // roughly the diameter. Only X and Y are compared, so the query z is irrelevant.
        Assert.Equal(0, new Point2d(closest.X, closest.Y).GetDistanceTo(new Point2d(X(-95), Y(-95))), 6);
    }

    [Fact]
    public void ZonesWithoutAnIdEachGetTheirOwnZoneSurface()
    {
        // The second lot's zone loses its uuid, and the first lot gains a zone without one, so
        // neither zone has an id to name its surface after.
        var (doc, lots) = LotSet(p =>
        {
            ((JObject)p["elements"]![1]!["elements"]!["zone"]!).Remove("uuid");
            p["elements"]![0]!["elements"]!["zone"] = JObject.Parse("""
                {"zone_type":"lot","boundary":[[0,0,100.0],[30,0,100.2],[30,50,100.9],[0,50,100.6]]}
                """);
        });

        var export = new UpdateGradingFeatureLines(lots, new SiteModel("GradingSite"));
        export.Execute();
        Application.RaiseIdle();

        using var tr = doc.Database.TransactionManager.StartTransaction();
        // Each zone gets its own numbered surface, _1 and _2, instead of both ending up under one
        // name.
        Assert.Equal(
            new[] { "drtwrk_zonesurface_" + LotSetUuid + "_1", "drtwrk_zonesurface_" + LotSetUuid + "_2" },
            ModelSpace<TinSurface>(tr, doc.Database).Select(s => s.Name).Where(n => n.StartsWith("drtwrk_zonesurface_")).Order());
    }

    [Fact]
    public void ACurbSegmentWithoutANodeKeepsTheLotsOtherSegmentsInItsOneCurbWithTheirElevations()
    {
        // The middle segment has a null start node, but it shares x = 20 with its neighbour's
        // start, and the first segment ends at x = 10.
        var (doc, lots) = LotSet(p => p["elements"]![0]!["elements"]!["road_boundary_segments"] = JArray.Parse("""
            [{"start_node":{"position":{"x":0,"y":-5,"z":99.5}},"end_node":{"position":{"x":10,"y":-5,"z":99.6}}},
             {"start_node":null,"end_node":{"position":{"x":20,"y":-5,"z":99.7}}},
             {"start_node":{"position":{"x":20,"y":-5,"z":99.7}},"end_node":{"position":{"x":30,"y":-5,"z":99.8}}}]
            """));

        var export = new UpdateGradingFeatureLines(lots, new SiteModel("GradingSite"));
        export.Execute();
        Application.RaiseIdle();

        using var tr = doc.Database.TransactionManager.StartTransaction();
        var curb = ModelSpace<FeatureLine>(tr, doc.Database).Single(f => f.Name == ("Curb_" + LotUuid)[..32]);
        // All four vertices survive with their z values, in x order, in the single curb for the
        // first lot.
        Assert.Equal(new[] { (0.0, 99.5), (10.0, 99.6), (20.0, 99.7), (30.0, 99.8) },
            Points(curb).Select(p => (Math.Round(p.X, 9), Math.Round(p.Z, 9))));
        // No piece of the curb is left behind as a polyline.
        Assert.Empty(ModelSpace<Polyline>(tr, doc.Database));
    }

    [Fact]
    public void ExportWithAnIncompleteIdentityIsRejectedAndDrawsNothing()
    {
        // One identity lacks project_id, and the other's active export list names an id other than
        // the lot set's uuid.
        foreach (Action<JObject> stale in new Action<JObject>[]
                 {
                     p => p.Remove("project_id"),
                     p => p["active_project_export_ids"] = new JArray("00000000-0000-0000-0000-000000000000"),
                 })
        {
            var (doc, lots) = LotSet(stale);
            // Handle 0x200 is the first lot line, which the drawing declares with handle "200".
            var featureLineId = doc.Database.GetObjectId(false, new Handle(0x200), 0);

            // ExportToCAD returns its result directly, so no idle event is raised here.
            var result = ExportManager.ExportToCAD(new List<ObjectId> { featureLineId }, lots);

            Assert.Equal(ExportStatus.ValidationFailed, result.Status);
            Assert.Equal("invalid_export_identity", result.ErrorCode);
            Assert.Equal("Project ID, export UUID, and active project export inventory must agree.", result.ErrorMessage);
            using var tr = doc.Database.TransactionManager.StartTransaction();
            // Rejection leaves no surfaces, and only the drawing's original two feature lines
            // remain.
            Assert.Empty(ModelSpace<TinSurface>(tr, doc.Database));
            Assert.Equal(2, ModelSpace<FeatureLine>(tr, doc.Database).Count);
        }
    }
}
