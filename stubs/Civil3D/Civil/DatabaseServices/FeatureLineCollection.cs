// Stand-in for the Civil 3D .NET API: the corridor feature lines of one point code.
using System.Collections;

namespace Autodesk.Civil.DatabaseServices;

public sealed class FeatureLineCollection : IEnumerable<CorridorFeatureLine>
{
    private readonly IReadOnlyList<CorridorFeatureLine> _featureLines;

    internal FeatureLineCollection(IReadOnlyList<CorridorFeatureLine> featureLines) => _featureLines = featureLines;

    public IEnumerator<CorridorFeatureLine> GetEnumerator() => _featureLines.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
