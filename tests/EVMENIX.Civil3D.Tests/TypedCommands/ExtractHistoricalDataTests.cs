/*
 * Tests the historical-data extraction command by calling its protected Run through a subclass
 * that points the output folder at a fresh folder under the test run's folder. The first test
 * writes a drawing with one grading-layer line and one other line, then reads the JSON to check
 * that only the grading line appears under "lot_line"; a drawing without grading layers must write
 * no file. The second test nests the lines in a moved, turned block and checks where the extracted
 * ends land.
 */
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// EXTRACTHISTORICALDATA: its [CommandMethod] goes through BaseCommand.ExecuteCommand (WPF), so the
/// test starts at the command's Run, which names the file by the drawing's project id and has
/// HistoricalDataExtractor write the line work of the grading layers.
/// </summary>
public class ExtractHistoricalDataTests
{
    /// <summary>Opens Run to the test, with the bundle folder in the test run's folder.</summary>
    private sealed class ExtractCommand : ExtractHistoricalDataCommand
    {
        /// <summary>
        /// With the trailing separator, the path the command builds matches the
        /// Path.Combine(bundle, ...) expected below.
        /// </summary>
        public ExtractCommand(string bundleContents) => _documentFolderPath = bundleContents + Path.DirectorySeparatorChar;

        public void RunDirect(Document doc) => Run(doc);

        public string JsonPath => _historicalDataJsonPath;
    }

    [Fact]
    public void TheLineWorkOfTheGradingLayersIsWrittenUnderTheirJsonNamesAndADrawingWithoutThemWritesNothing()
    {
        // A new folder per test keeps this test's output apart from every other test's files.
        string bundle = Path.Combine(TestMachine.LocalApplicationData, "bundle-" + Guid.NewGuid().ToString("N"), "Contents");
        var doc = Drawings.Open("""{ "name": "C-LL" }, { "name": "NOTES" }""",
            """
            { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 0, 0], "end": [10, 0, 0] },
            { "type": "Line", "handle": "101", "layer": "NOTES", "start": [0, 5, 0], "end": [10, 5, 0] }
            """);
        var command = new ExtractCommand(bundle);

        string output = Drawings.EditorOutput(() => command.RunDirect(doc));

        // The id read here is the one Run already used, so the expected name is that id plus
        // "_extracted.json".
        Assert.Equal(Path.Combine(bundle, PersistentFileIdService.GetOrCreatePersistentFileId(doc) + "_extracted.json"), command.JsonPath);
        Assert.Contains("Historical data extracted to: " + command.JsonPath, output);
        var lotLines = (JArray)JObject.Parse(File.ReadAllText(command.JsonPath))["LotBlockElements"]!["lot_line"]!;
        var lotLine = Assert.Single(lotLines);
        Assert.Equal("100", (string?)lotLine["Handle"]);
        // The line runs from (0, 0) to (10, 0), so its length is 10.
        Assert.Equal(10.0, (double)lotLine["Length"]!, 6);

        // This drawing has only the NOTES layer, so no line is on a grading layer.
        var plain = Drawings.Open("""{ "name": "NOTES" }""",
            """{ "type": "Line", "handle": "100", "layer": "NOTES", "start": [0, 0, 0], "end": [10, 0, 0] }""");
        var nothing = new ExtractCommand(bundle);
        Assert.Contains("nothing was extracted", Drawings.EditorOutput(() => nothing.RunDirect(plain)));
        Assert.False(File.Exists(nothing.JsonPath));
    }

    [Fact]
    public void TheLineWorkOfAMovedAndTurnedBlockIsWrittenWhereTheBlockStandsAndOnlyItsGradingLayers()
    {
        string bundle = Path.Combine(TestMachine.LocalApplicationData, "bundle-" + Guid.NewGuid().ToString("N"), "Contents");
        var doc = Drawings.Open("""{ "name": "C-LL" }, { "name": "NOTES" }""",
            """{ "type": "BlockReference", "handle": "200", "layer": "NOTES", "block": "LOT", "position": [100, 50, 0], "rotation": 1.5707963267948966 }""",
            """
            { "name": "LOT", "entities": [
                { "type": "Line", "handle": "100", "layer": "C-LL", "start": [0, 0, 0], "end": [10, 0, 0] },
                { "type": "Line", "handle": "101", "layer": "NOTES", "start": [0, 5, 0], "end": [10, 5, 0] } ] }
            """);
        var command = new ExtractCommand(bundle);

        command.RunDirect(doc);

        var lotLine = Assert.Single((JArray)JObject.Parse(File.ReadAllText(command.JsonPath))["LotBlockElements"]!["lot_line"]!);
        // The block turns its content a quarter turn about its insertion point and moves it there:
        // (0, 0) lands on (100, 50), and (10, 0) becomes (0, 10), which lands on (100, 60).
        Assert.Equal((100.0, 50.0), Position(lotLine["StartNode"]!));
        Assert.Equal((100.0, 60.0), Position(lotLine["EndNode"]!));
    }

    /// <summary>
    /// Rounding to six places absorbs the tiny error left after rotating by a floating-point
    /// quarter turn.
    /// </summary>
    private static (double X, double Y) Position(JToken node) =>
        (Math.Round((double)node["Position"]!["X"]!, 6), Math.Round((double)node["Position"]!["Y"]!, 6));
}
