/*
 * Checks that listing the Data folder reports each -data.json file with its road count, or as
 * unreadable, and leaves out other JSON files. A GUID stem makes the assertions match only this
 * run's files in the shared per-user folder, and the finally block deletes them even when an
 * assertion fails.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Experiments.LandXml;
using Xunit;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// LORDETEC_CORRIDOR_LIST: its [CommandMethod] goes through BaseCommand.ExecuteCommand (WPF); its
/// Run is LandXmlImportService.ListDataFiles, which the test calls.
/// </summary>
public class CorridorListTests
{
    [Fact]
    public void TheDataFolderExportsAreListedWithTheirRoadCountsAndOtherJsonFilesAreNot()
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDETEC", "Civil3D", "Data");
        Directory.CreateDirectory(data);
        string stem = "corridor-" + Guid.NewGuid().ToString("N");
        var files = new Dictionary<string, string>
        {
            [stem + "-a-data.json"] = """{ "roads": [ { "name": "Main" }, { "name": "Oak" } ] }""",
            [stem + "-b-data.json"] = "not json",
            [stem + "-drawing.json"] = """{ "roads": [] }""",
        };
        try
        {
            foreach (var (name, text) in files)
            {
                File.WriteAllText(Path.Combine(data, name), text);
            }

            // The listing reads only the folder, so a new empty database is enough as the
            // document.
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Add(new Database());
            string output = Drawings.EditorOutput(() => LandXmlImportService.ListDataFiles(doc));

            Assert.Contains($"Corridor exports in {data}:", output);
            Assert.Contains($"  {stem}-a-data.json: 2 road(s)", output);
            // A file that does not parse is reported as unreadable and the rest of the list still
            // prints.
            Assert.Contains($"  {stem}-b-data.json: unreadable", output);
            Assert.DoesNotContain($"{stem}-drawing.json", output);
        }
        finally
        {
            foreach (var name in files.Keys)
            {
                File.Delete(Path.Combine(data, name));
            }
        }
    }
}
