// Stand-in for the Civil 3D / AutoCAD .NET API: a multileader carrying an MText label.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class MLeader : Entity
{
    private MText? _mtext;
    private List<Point3d> _leaderPoints = new();

    /// <summary>A copy of the label text; setting stores a copy.</summary>
    public MText? MText
    {
        get => _mtext is null ? null : (MText)_mtext.Clone();
        set { AssertWriteEnabled(); _mtext = value is null ? null : (MText)value.Clone(); }
    }

    private ContentType _contentType = ContentType.MTextContent;

    /// <summary>What the leader carries; kept as set.</summary>
    public ContentType ContentType { get => _contentType; set { AssertWriteEnabled(); _contentType = value; } }

    /// <summary>Adds a leader line whose arrow head is at <paramref name="point"/>; returns its index.</summary>
    public int AddLeaderLine(Point3d point)
    {
        AssertWriteEnabled();
        _leaderPoints.Add(point);
        return _leaderPoints.Count - 1;
    }

    protected internal override IEnumerable<Point3d> ExtentsPoints() =>
        _leaderPoints.Concat(_mtext?.ExtentsPoints() ?? Enumerable.Empty<Point3d>());

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        _leaderPoints = _leaderPoints.Select(p => p.TransformBy(transform)).ToList();
        _mtext?.TransformBy(transform);
    }

    protected internal override void OnCloned(DBObject source) => _mtext = (MText?)_mtext?.Clone();
}

/// <summary>The kind of content a multileader carries.</summary>
public enum ContentType
{
    MTextContent = 2
}
