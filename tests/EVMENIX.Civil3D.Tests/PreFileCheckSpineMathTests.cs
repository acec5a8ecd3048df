/*
 * Tests PreFileCheckSpineMath, which groups edges, given as pairs of node names, into connected
 * components. It returns each component's edge count, largest first, and gives zero components for
 * empty or null input.
 */
using EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;
using Xunit;

namespace EVMENIX.Civil3D.Tests;

/// <summary>
/// The road spine rule of the pre file check counts the connected spines of a drawing.
/// </summary>
public class PreFileCheckSpineMathTests
{
    private static KeyValuePair<string, string> Edge(string from, string to) => new(from, to);

    [Fact]
    public void EdgesThatShareNodesFormOneComponent()
    {
        var edges = new[] { Edge("a", "b"), Edge("b", "c"), Edge("c", "d") };

        Assert.Equal(new[] { 3 }, PreFileCheckSpineMath.ComponentEdgeCounts(edges));
    }

    [Fact]
    public void TwoSeparateSpinesCountAsTwoLargestFirst()
    {
        var edges = new[] { Edge("a", "b"), Edge("x", "y"), Edge("y", "z"), Edge("z", "w") };

        // a–b holds one edge and x–y–z–w holds three, so the counts come out as 3, then 1.
        Assert.Equal(new[] { 3, 1 }, PreFileCheckSpineMath.ComponentEdgeCounts(edges));
        Assert.Equal(2, PreFileCheckSpineMath.CountComponents(edges));
    }

    [Fact]
    public void NoEdgesGiveNoComponents()
    {
        Assert.Empty(PreFileCheckSpineMath.ComponentEdgeCounts(Array.Empty<KeyValuePair<string, string>>()));
        // Null input is accepted and counts as zero components.
        Assert.Equal(0, PreFileCheckSpineMath.CountComponents(null!));
    }
}
