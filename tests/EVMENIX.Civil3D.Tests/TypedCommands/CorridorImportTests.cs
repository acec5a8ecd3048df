/*
 * Checks that importing a roads export builds, for each road, an alignment, its profile and a
 * corridor whose single baseline ties them to an assembly, and that an export with no roads builds
 * nothing. Each test opens an empty drawing, lets Import write the roads into a uniquely named
 * file in the per-user Data folder and answer the file prompt with that name, and keeps the
 * editor's output. ModelSpace then reads back every model-space entity inside the transaction the
 * test holds open.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Experiments.LandXml;
using Xunit;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// LORDETEC_CORRIDOR: its [CommandMethod] goes through BaseCommand.ExecuteCommand (WPF); its Run
/// is LandXmlImportService.ImportFromUserSelection, which the test calls with the export picked.
/// </summary>
public class CorridorImportTests
{
    [Fact]
    public void EachRoadOfAnExportGetsItsAlignmentProfileAndACorridorOnThemWithAnAssembly()
    {
        var doc = Drawings.Open("", "");
        string output = Import(doc, """
            { "alignment": { "name": "Main", "points": [[0, 0], [100, 0]] }, "profile": { "points": [[0, 10], [50, 12], [100, 11]] } },
            { "alignment": { "name": "Oak", "points": [[0, 50], [0, 150]] }, "profile": { "points": [[0, 9], [100, 9.5]] } }
            """);

        // Both roads in the export must come through, as the command's own summary reports.
        Assert.Contains("2 of 2 road(s) imported", output);
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var entities = ModelSpace(doc, tr);
        Assert.Equal(2, entities.OfType<Alignment>().Count());
        Assert.Equal(2, entities.OfType<Profile>().Count());
        // The map goes from corridor name to the number of entities in its profile, so each
        // corridor is tied to its own road's profile.
        var tangents = new Dictionary<string, int>();
        foreach (var corridor in entities.OfType<Corridor>())
        {
            var baseline = corridor.Baselines.Single();
            var profile = (Profile)tr.GetObject(baseline.ProfileId, OpenMode.ForRead);
            Assert.Equal(baseline.AlignmentId, profile.AlignmentId);
            // Each corridor carries its alignment's name, which is why the corridor name can serve
            // as the key below.
            Assert.Equal(corridor.Name, ((Alignment)tr.GetObject(baseline.AlignmentId, OpenMode.ForRead)).Name);
            Assert.IsType<Assembly>(tr.GetObject(baseline.BaselineRegions.Single().AssemblyId, OpenMode.ForRead));
            tangents[corridor.Name] = profile.Entities.Count;
        }

        // Main's profile has three points and so two segments, while Oak's two points give one
        // segment.
        Assert.Equal(new Dictionary<string, int> { ["Main"] = 2, ["Oak"] = 1 }, tangents);
    }

    [Fact]
    public void AnExportWithNoRoadsSaysSoAndBuildsNothing()
    {
        var doc = Drawings.Open("", "");
        // An empty string leaves the file as { "roads": [  ] }.
        string output = Import(doc, "");

        Assert.Contains("holds no roads.", output);
        using var tr = doc.Database.TransactionManager.StartTransaction();
        Assert.Empty(ModelSpace(doc, tr));
    }

    /// <summary>Writes an export of the roads to the Data folder and imports it, picking it at the prompt.</summary>
    private static string Import(Autodesk.AutoCAD.ApplicationServices.Document doc, string roads)
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDETEC", "Civil3D", "Data");
        // The GUID keeps this run's file apart from others in the shared folder, and the file name
        // ends in -data.json, the ending the list test shows is reported as an export.
        string name = "import-" + Guid.NewGuid().ToString("N") + "-data.json";
        Directory.CreateDirectory(data);
        // With $$, doubled braces mark the interpolation, so the single braces stay literal JSON.
        File.WriteAllText(Path.Combine(data, name), $$"""{ "roads": [ {{roads}} ] }""");
        doc.Editor.AnswerPromptsWith(new[] { name });
        return Drawings.EditorOutput(() => LandXmlImportService.ImportFromUserSelection(doc));
    }

    private static List<Entity> ModelSpace(Autodesk.AutoCAD.ApplicationServices.Document doc, Transaction tr)
    {
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
    }
}
