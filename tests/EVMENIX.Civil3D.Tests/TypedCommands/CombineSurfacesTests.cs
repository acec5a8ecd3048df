using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common;
using Xunit;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// COMBINE_SURFACES: its [CommandMethod] shows the WPF progress palette before
/// BaseCommand.ExecuteCommand, so the test starts at the command's Run, answering its two prompts
/// (the surfaces, the new name).
/// </summary>
public class CombineSurfacesTests
{
    private sealed class CombineCommand : CombineSurfacesCommand
    {
        public void RunDirect(Document doc) => Run(doc);
    }

    private const string TwoSurfaces = """
        { "type": "TinSurface", "handle": "100", "layer": "EG", "name": "West", "points": [[0, 0, 10], [10, 0, 10], [10, 10, 10], [0, 10, 10]] },
        { "type": "TinSurface", "handle": "101", "layer": "EG", "name": "East", "points": [[20, 0, 20], [30, 0, 20], [30, 10, 20], [20, 10, 20]] },
        { "type": "Line", "handle": "102", "layer": "EG", "start": [0, 0, 0], "end": [30, 0, 0] }
        """;

    [Fact]
    public void TwoPickedSurfacesMakeOneNewTinSurfaceUnderTheGivenNameAndTooFewOrNoNameMakeNone()
    {
        var doc = Drawings.Open("""{ "name": "EG" }""", TwoSurfaces);
        doc.Editor.AnswerPromptsWith(new[] { "100,101,102", "West and East" });

        string output = Drawings.EditorOutput(() => new CombineCommand().RunDirect(doc));

        Assert.Contains("Successfully created combined surface: 'West and East'", output);
        var combined = Assert.Single(Surfaces(doc), s => s.Name == "West and East");
        // Both inputs' points are in it: it reaches from the west surface to the east one.
        Assert.Equal(10, combined.FindElevationAtXY(5, 5), 6);
        Assert.Equal(20, combined.FindElevationAtXY(25, 5), 6);

        // One surface (the line is filtered out), or a cancelled name, creates nothing.
        foreach (var answers in new[] { new[] { "100,102", "Only" }, new[] { "100,101" } })
        {
            var other = Drawings.Open("""{ "name": "EG" }""", TwoSurfaces);
            other.Editor.AnswerPromptsWith(answers);
            Drawings.EditorOutput(() => new CombineCommand().RunDirect(other));
            Assert.Equal(new[] { "East", "West" }, Surfaces(other).Select(s => s.Name).OrderBy(n => n));
        }
    }

    private static List<TinSurface> Surfaces(Document doc)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<TinSurface>().ToList();
    }
}
