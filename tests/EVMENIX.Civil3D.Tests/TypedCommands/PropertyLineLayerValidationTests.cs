/*
 * Checks the dropdown validation of a limit-of-grade layer against three layers, one holding a
 * closed feature line, one an open one and one nothing at all.
 */
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using Xunit;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// The web page's <c>ValidatePropertyLineLayer</c> message (WebView2ViewModel) checks the layer picked
/// in the wizard's dropdown with PropertyLineLayerValidator.ValidateLayerForDropdownSelection; a
/// limit-of-grade layer must hold a closed, elevated Civil feature line.
/// </summary>
public class PropertyLineLayerValidationTests
{
    [Fact]
    public void AClosedElevatedFeatureLineLayerIsAcceptedAndAnOpenOneOrAnEmptyOneIsRejected()
    {
        // Ring repeats its first point at the end and so closes, while Hook stops at (0,10,5).
        var doc = Drawings.Open("""{ "name": "LOG-CLOSED" }, { "name": "LOG-OPEN" }, { "name": "LOG-EMPTY" }""",
            """
            { "type": "FeatureLine", "handle": "100", "layer": "LOG-CLOSED", "name": "Ring",
              "points": [[0, 0, 5], [10, 0, 5], [10, 10, 5], [0, 10, 5], [0, 0, 5]] },
            { "type": "FeatureLine", "handle": "101", "layer": "LOG-OPEN", "name": "Hook",
              "points": [[0, 0, 5], [10, 0, 5], [10, 10, 5], [0, 10, 5]] }
            """);
        string limitOfGrade = LayerManager.LIMIT_OF_GRADE_JSON_NAME;

        var closed = PropertyLineLayerValidator.ValidateLayerForDropdownSelection(doc, "LOG-CLOSED", limitOfGrade);
        Assert.True(closed.IsValid);
        Assert.False(closed.IsWarningOnly);
        Assert.Equal(new[] { "100" }, closed.EntityHandles);
        Assert.Equal(1, closed.BoundaryEntityCount);

        // The lower-case name still finds LOG-OPEN, so the layer lookup ignores case.
        var open = PropertyLineLayerValidator.ValidateLayerForDropdownSelection(doc, "log-open", limitOfGrade);
        Assert.False(open.IsValid);
        Assert.Equal("OpenBoundaryFeatureLine", open.FailureCode);
        // The gap is the distance from Hook's end (0,10,5) back to its start (0,0,5), which is 10.
        Assert.Equal(10, open.EndpointGap!.Value, 6);

        var empty = PropertyLineLayerValidator.ValidateLayerForDropdownSelection(doc, "LOG-EMPTY", limitOfGrade);
        Assert.False(empty.IsValid);
        // LOG-EMPTY holds no boundary entity, so it fails the count check that the closed layer
        // passes with exactly one.
        Assert.Equal("InvalidBoundaryEntityCount", empty.FailureCode);
    }
}
