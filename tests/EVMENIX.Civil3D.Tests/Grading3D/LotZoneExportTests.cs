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
/// Job 8, lot and zone grading export: the web app's UpdateGradingFeatureLines payload builds the
/// grading in the drawing. (The ack and progress go over the loopback WebSocket server.)
/// </summary>
public class LotZoneExportTests
{
    private const string LotSetUuid = "3f2a1c9e-1111-4a2b-8c3d-000000000001";
    private const string LotUuid = "5d6e7f80-3333-4c4d-8e5f-000000000003";

    /// <summary>One lot whose side lot line (feature line 200 in GradingSite) gets a graded point and a curb.</summary>
    private static (Document Doc, BlockLots Lots) LotSet(Action<JObject>? edit = null)
    {
        var doc = Drawings.Open("""
        {
          "layers": [ { "name": "C-LL" } ],
          "entities": [
            { "type": "Site", "name": "GradingSite" },
            { "type": "FeatureLine", "handle": "200", "layer": "C-LL", "name": "LL-1", "site": "GradingSite",
              "points": [[0, 0, 100.0], [50, 0, 100.6]] }
          ]
        }
        """);
        var payload = JObject.Parse("""
        {"uuid":"LOT_SET_UUID","project_id":"9c1b2d3e-2222-4b3c-9d4e-000000000002","lot_set_id":"LS-1",
         "active_project_export_ids":["LOT_SET_UUID"],
         "export_settings":{"setbacks_in_2d":false,"surface_elevation_points":true,"surface_slope_labels":false,"drainage_labels":false,
                            "lot_type":false,"finished_floor":false,"pad_labels":false,"wall_labels":false},
         "elements":[{"id":1,"uuid":"LOT_UUID","type":"SFD","finished_floor":101.5,"pad":101.0,"elements":{
           "lot_lines_side":[{"handleId":"200","featureline_reference_handleid":"200","line_type":"side",
                              "segment":[[0,0,100.0],[50,0,100.6]],"sub_segments":[{"segment":[[25,0,100.3]],"grade":0.012}]}],
           "road_boundary_segments":[{"start_node":{"position":{"x":0,"y":-5,"z":99.5}},"end_node":{"position":{"x":50,"y":-5,"z":99.8}}}]}}],
         "limit_of_grade_handles":[],"drainage_check":[]}
        """.Replace("LOT_SET_UUID", LotSetUuid).Replace("LOT_UUID", LotUuid));
        edit?.Invoke(payload);
        return (doc, payload.ToObject<BlockLots>()!);
    }

    private static List<T> ModelSpace<T>(Transaction tr, Database db) where T : DBObject
    {
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
    }

    private static Point3d[] Points(FeatureLine featureLine) =>
        featureLine.GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToArray();

    [Fact]
    public void ExportBuildsTheGradedLotLineCurbAndSurfaceAndSucceeds()
    {
        var (doc, lots) = LotSet();

        var export = new UpdateGradingFeatureLines(lots, new SiteModel("GradingSite"));
        export.Execute();
        Assert.True(export.IsExportScheduled);
        Application.RaiseIdle();

        var result = export.ImmediateResult!;
        Assert.Equal(ExportStatus.Succeeded, result.Status);
        Assert.All(result.Verification.Categories.Where(c => c.Applicable), c => Assert.Equal(c.Expected, c.Actual));

        using var tr = doc.Database.TransactionManager.StartTransaction();
        var featureLines = ModelSpace<FeatureLine>(tr, doc.Database);
        var lotLine = featureLines.Single(f => f.Name == "LL-1");
        Assert.Contains(Points(lotLine), p => p.X == 25 && p.Y == 0 && Math.Abs(p.Z - 100.3) < 1e-9);

        var curb = featureLines.Single(f => f.Name == ("Curb_" + LotUuid)[..32]);
        var exportSite = ModelSpace<Site>(tr, doc.Database).Single(s => s.Name == "drtwrk_Site");
        Assert.Contains(curb.ObjectId, exportSite.GetFeatureLineIds().Cast<ObjectId>());
        Assert.Equal(new[] { 99.5, 99.8 }, Points(curb).Select(p => p.Z).ToArray());

        Assert.Contains(ModelSpace<TinSurface>(tr, doc.Database), s => s.Name == "drtwrk_surface_" + LotSetUuid);
    }

    [Fact]
    public void ExportWithAnIncompleteIdentityIsRejectedAndDrawsNothing()
    {
        foreach (Action<JObject> stale in new Action<JObject>[]
                 {
                     p => p.Remove("project_id"),
                     p => p["active_project_export_ids"] = new JArray("00000000-0000-0000-0000-000000000000"),
                 })
        {
            var (doc, lots) = LotSet(stale);
            var featureLineId = doc.Database.GetObjectId(false, new Handle(0x200), 0);

            var result = ExportManager.ExportToCAD(new List<ObjectId> { featureLineId }, lots);

            Assert.Equal(ExportStatus.ValidationFailed, result.Status);
            Assert.Equal("invalid_export_identity", result.ErrorCode);
            Assert.Equal("Project ID, export UUID, and active project export inventory must agree.", result.ErrorMessage);
            using var tr = doc.Database.TransactionManager.StartTransaction();
            Assert.Empty(ModelSpace<TinSurface>(tr, doc.Database));
            Assert.Single(ModelSpace<FeatureLine>(tr, doc.Database));
        }
    }
}
