// Stand-in for the Civil 3D .NET API: a TIN surface, triangulated from its points and breaklines.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>
/// A TIN surface: Delaunay triangles over its points, conforming to its breaklines. Heights inside the
/// triangles are interpolated linearly; <see cref="FindElevationAtXY"/> throws outside them.
/// </summary>
public class TinSurface : Surface
{
    internal const string OutsideMessage = "Point Outside Surface";

    private List<Point3d> _points = new();
    private List<Point3d[]> _breaklines = new();
    private bool _autoRebuild;
    private TinTriangulation? _triangulation;

    internal TinSurface() { }

    /// <summary>Creates an empty surface in the working drawing; returns its id (the style is not kept).</summary>
    public static ObjectId Create(string surfaceName, ObjectId styleId)
    {
        var db = HostApplicationServices.WorkingDatabase ?? throw new InvalidOperationException("There is no working drawing.");
        return Create(db, surfaceName);
    }

    /// <summary>Creates an empty surface in the drawing; returns its id.</summary>
    public static ObjectId Create(Database database, string surfaceName)
    {
        var surface = new TinSurface();
        surface.InitName(surfaceName);
        surface.SetDatabaseDefaults(database);
        return CivilDrawing.AppendToModelSpace(database, surface);
    }

    public bool AutoRebuild
    {
        get => _autoRebuild;
        set { AssertWriteEnabled(); _autoRebuild = value; }
    }

    public TinSurfaceTriangleCollection Triangles => new(Triangulation.Count);

    /// <summary>The surface's breakline definition: adds breaklines from entities or point lists.</summary>
    public SurfaceDefinitionBreaklines BreaklinesDefinition => new(this);

    /// <summary>The surface's boundary definition: boundaries are kept; triangles are not clipped by them.</summary>
    public SurfaceDefinitionBoundaries BoundariesDefinition => new(this);

    /// <summary>The surface's point definition: adds points.</summary>
    public SurfaceDefinitionPoints PointsDefinition => new(this);

    /// <summary>The boundaries added to the surface, with their types.</summary>
    internal List<(Point3d[] Ring, SurfaceBoundaryType Type)> Boundaries { get; } = new();

    internal void AddBreakline(IEnumerable<Point3d> points)
    {
        AssertWriteEnabled();
        var line = points.ToArray();
        if (line.Length >= 2)
        {
            _breaklines.Add(line);
            _triangulation = null;
        }
    }

    internal void AddPoints(IEnumerable<Point3d> points)
    {
        AssertWriteEnabled();
        _points.AddRange(points);
        _triangulation = null;
    }

    /// <summary>The surface height at (x, y); throws an <see cref="ArgumentException"/> when no triangle holds the point.</summary>
    public double FindElevationAtXY(double x, double y)
    {
        if (!Triangulation.TryFindElevation(x, y, out double elevation))
        {
            throw new ArgumentException(OutsideMessage);
        }

        return elevation;
    }

    /// <summary>
    /// Pastes another surface into this one: inside the other surface's area its points and breaklines
    /// replace this surface's points, and its outline becomes a breakline.
    /// </summary>
    public void PasteSurface(ObjectId surfaceId)
    {
        AssertWriteEnabled();
        if (surfaceId.Resolve() is not TinSurface source || source.IsErased || ReferenceEquals(source, this))
        {
            throw new ArgumentException("The id is not another TIN surface.", nameof(surfaceId));
        }

        var area = source.Triangulation;
        _points = _points.Where(p => !area.TryFindElevation(p.X, p.Y, out _)).Concat(source._points).ToList();
        _breaklines = _breaklines.Concat(source._breaklines).ToList();
        if (area.Outline.Count >= 3)
        {
            _breaklines.Add(area.Outline.ToArray());
        }

        _triangulation = null;
    }

    internal TinTriangulation Triangulation => _triangulation ??= new TinTriangulation(_points, _breaklines);

    protected internal override IEnumerable<Point3d> ExtentsPoints() => _points.Concat(_breaklines.SelectMany(b => b));

    protected internal override string? DrawingType => "TinSurface";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["name"] = Name;
        json["points"] = CivilDrawing.ToJson(_points);
        if (_breaklines.Count > 0)
        {
            json["breaklines"] = new JsonArray(_breaklines.Select(b => (JsonNode)CivilDrawing.ToJson(b)).ToArray());
        }
    }

    /// <summary>Reads a drawing-file entry: name, points and breaklines (lists of points).</summary>
    internal static TinSurface FromDrawingJson(JsonObject json)
    {
        var surface = new TinSurface
        {
            _points = CivilDrawing.ReadPoints(json["points"]),
            _breaklines = (json["breaklines"] as JsonArray ?? new JsonArray())
                .Select(line => CivilDrawing.ReadPoints(line).ToArray())
                .ToList(),
        };
        surface.InitName((string?)json["name"] ?? string.Empty);
        return surface;
    }
}
