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

    /// <summary>Stand-in only: the leader line vertices (arrow head first).</summary>
    public IList<Point3d> LeaderPoints => _leaderPoints;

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
