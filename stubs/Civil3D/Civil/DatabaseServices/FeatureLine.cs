// Stand-in for the Civil 3D .NET API: a feature line, a plan line through PI points with elevation points along its spans.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>
/// A feature line. Its PI points shape it in plan (straight or arc spans, by bulge); elevation points sit on
/// the spans and only carry a height. Points are kept in order along the line; a closed line repeats its first
/// PI point at the end. Point indexes (SetPointElevation) count all points in that order.
/// </summary>
public class FeatureLine : Curve
{
    internal const string AlreadyThereMessage = "The point is already a PI point or elevation point.";
    private const double PlanTolerance = 1e-6;

    private List<FeatureLineVertex> _vertices = new();
    private List<double> _bulges = new();
    private string _name = string.Empty;
    private string _description = string.Empty;
    private ObjectId _styleId;
    private ObjectId _siteId;
    private string? _siteNameToResolve;
    private CurveSegment[]? _segments;

    internal FeatureLine(IReadOnlyList<Point3d> piPoints, IReadOnlyList<double>? bulges)
    {
        SetGeometry(piPoints, bulges);
    }

    public string Name
    {
        get => _name;
        set { AssertWriteEnabled(); _name = value ?? string.Empty; }
    }

    public string Description
    {
        get => _description;
        set { AssertWriteEnabled(); _description = value ?? string.Empty; }
    }

    /// <summary>The feature line style; null until one is set.</summary>
    public ObjectId StyleId
    {
        get => _styleId;
        set
        {
            AssertWriteEnabled();
            if (!value.IsNull && value.Resolve() is not FeatureLineStyle)
            {
                throw new ArgumentException("The id is not a feature line style.", nameof(value));
            }

            _styleId = value;
        }
    }

    /// <summary>The style's name; setting it needs a feature line style of that name in the drawing.</summary>
    public string StyleName
    {
        get => (_styleId.Resolve() as StyleBase)?.Name ?? string.Empty;
        set
        {
            AssertWriteEnabled();
            var db = DatabaseInternal ?? HostApplicationServices.WorkingDatabase;
            var id = db is null ? ObjectId.Null : FeatureLineStyleCollection.Find(db, value);
            if (id.IsNull)
            {
                throw new ArgumentException($"There is no feature line style named '{value}'.", nameof(value));
            }

            _styleId = id;
        }
    }

    /// <summary>The site that owns the line; null for a siteless line.</summary>
    internal ObjectId SiteId
    {
        get
        {
            // A line read from a drawing file names its site; the site is looked up (or added) on first use,
            // when the file's own site entries are in the drawing.
            if (_siteNameToResolve is { } siteName && DatabaseInternal is { } db)
            {
                _siteNameToResolve = null;
                _siteId = Site.FindOrCreate(db, siteName);
            }

            return _siteId;
        }
    }

    /// <summary>Creates a siteless feature line from a curve of the curve's drawing; returns its id.</summary>
    public static ObjectId Create(string name, ObjectId entityId) => Create(name, entityId, ObjectId.Null);

    /// <summary>Creates a feature line in the site from a curve of the curve's drawing; returns its id.</summary>
    public static ObjectId Create(string name, ObjectId entityId, ObjectId siteId)
    {
        if (entityId.Resolve() is not Curve curve || curve.IsErased)
        {
            throw new ArgumentException("The entity is not a curve a feature line can be made from.", nameof(entityId));
        }

        if (!siteId.IsNull && siteId.Resolve() is not Site)
        {
            throw new ArgumentException("The id is not a site.", nameof(siteId));
        }

        var (points, bulges) = PlanGeometryOf(curve);
        var featureLine = new FeatureLine(points, bulges)
        {
            _siteId = siteId,
        };
        featureLine.SetPropertiesFrom(curve);
        var db = entityId.Database;
        featureLine._name = string.IsNullOrEmpty(name) ? NextName(db) : name;
        return CivilDrawing.AppendToModelSpace(db, featureLine);
    }

    /// <summary>Moves the feature line to the site.</summary>
    public static void MoveToSite(ObjectId featureLineId, ObjectId siteId)
    {
        if (featureLineId.Resolve() is not FeatureLine featureLine || featureLine.IsErased)
        {
            throw new ArgumentException("The id is not a feature line.", nameof(featureLineId));
        }

        if (siteId.Resolve() is not Site site || site.IsErased || site.Database != featureLine.Database)
        {
            throw new ArgumentException("The id is not a site of the feature line's drawing.", nameof(siteId));
        }

        // Opened for write through the running transaction, if any, so an abort moves it back.
        featureLine.Database.TransactionManager.TopTransaction?.GetObject(featureLineId, OpenMode.ForWrite);
        featureLine._siteNameToResolve = null;
        featureLine._siteId = siteId;
    }

    public Point3dCollection GetPoints(FeatureLinePointType pointType)
    {
        var points = new Point3dCollection();
        foreach (var v in _vertices)
        {
            if (pointType == FeatureLinePointType.AllPoints || (pointType == FeatureLinePointType.PIPoint) == v.IsPI)
            {
                points.Add(v.Point);
            }
        }

        return points;
    }

    /// <summary>The bulge of the span that starts at the PI point of this index.</summary>
    public double GetBulge(int index)
    {
        if (index < 0 || index >= _bulges.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "There is no span at this index.");
        }

        return _bulges[index];
    }

    /// <summary>Adds a PI point at the point's XY and height, splitting the span nearest to it.</summary>
    public void InsertPIPoint(Point3d point)
    {
        AssertWriteEnabled();
        var (span, t, distance) = Locate(point.X, point.Y);
        ThrowIfTaken(point.X, point.Y);
        ThrowIfAtEnds(span, t, distance);
        var geometry = SpanOf(span);
        bool onArc = geometry.IsArc && distance <= PlanTolerance;
        var (first, last) = PiRange(span);
        var inSpan = _vertices.Skip(first + 1).Take(last - first - 1).ToList();

        _vertices.RemoveRange(first + 1, last - first - 1);
        var newPi = new FeatureLineVertex(point.X, point.Y, point.Z, true);
        _vertices.Insert(first + 1, newPi);
        _bulges[span] = onArc ? geometry.SubBulge(0, t) : 0.0;
        _bulges.Insert(span + 1, onArc ? geometry.SubBulge(t, 1) : 0.0);

        // Elevation points of the old span stay on whichever new span they were before or after the PI point.
        foreach (var v in inSpan)
        {
            var (vt, _) = geometry.Project(v.X, v.Y);
            int newSpan = vt < t ? span : span + 1;
            var (pt, _) = SpanOf(newSpan).Project(v.X, v.Y);
            var xy = SpanOf(newSpan).At(pt);
            InsertOnSpan(newSpan, new FeatureLineVertex(xy.X, xy.Y, v.Z, false));
        }

        Changed();
    }

    /// <summary>Adds an elevation point on the line where it passes nearest the point's XY, at the point's height.</summary>
    public void InsertElevationPoint(Point3d point)
    {
        AssertWriteEnabled();
        var (span, t, distance) = Locate(point.X, point.Y);
        var xy = SpanOf(span).At(t);
        ThrowIfTaken(xy.X, xy.Y);
        ThrowIfAtEnds(span, t, 0.0);
        InsertOnSpan(span, new FeatureLineVertex(xy.X, xy.Y, point.Z, false));
        Changed();
    }

    /// <summary>Removes the elevation point at the point's XY.</summary>
    public void DeleteElevationPoint(Point3d point)
    {
        AssertWriteEnabled();
        int index = _vertices.FindIndex(v => !v.IsPI && PlanDistance(v, point.X, point.Y) <= PlanTolerance);
        if (index < 0)
        {
            throw new ArgumentException("The point is not an elevation point of the feature line.", nameof(point));
        }

        _vertices.RemoveAt(index);
        Changed();
    }

    /// <summary>Sets the height of the point at this index of all points.</summary>
    public void SetPointElevation(int index, double elevation)
    {
        AssertWriteEnabled();
        if (index < 0 || index >= _vertices.Count)
        {
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex, "The point index is out of range.");
        }

        _vertices[index] = _vertices[index] with { Z = elevation };
        if (IsClosedCurve && (index == 0 || index == _vertices.Count - 1))
        {
            int other = index == 0 ? _vertices.Count - 1 : 0;
            _vertices[other] = _vertices[other] with { Z = elevation };
        }

        Changed();
    }

    /// <summary>
    /// Gives every point the surface's height under it (points off the surface keep theirs); with
    /// <paramref name="insertIntermediateGradeBreaks"/>, also adds elevation points where the line crosses triangle edges.
    /// </summary>
    public void AssignElevationsFromSurface(ObjectId surfaceId, bool insertIntermediateGradeBreaks)
    {
        AssertWriteEnabled();
        if (surfaceId.Resolve() is not TinSurface surface || surface.IsErased)
        {
            throw new ArgumentException("The id is not a TIN surface.", nameof(surfaceId));
        }

        if (insertIntermediateGradeBreaks)
        {
            for (int span = 0; span < _bulges.Count; span++)
            {
                var geometry = SpanOf(span);
                foreach (double t in surface.Triangulation.EdgeCrossings(geometry))
                {
                    var xy = geometry.At(t);
                    if (t > 1e-9 && t < 1 - 1e-9 && !_vertices.Any(v => PlanDistance(v, xy.X, xy.Y) <= PlanTolerance))
                    {
                        InsertOnSpan(span, new FeatureLineVertex(xy.X, xy.Y, 0.0, false));
                    }
                }
            }
        }

        for (int i = 0; i < _vertices.Count; i++)
        {
            var v = _vertices[i];
            if (surface.Triangulation.TryFindElevation(v.X, v.Y, out double z))
            {
                _vertices[i] = v with { Z = z };
            }
        }

        Changed();
    }

    /// <summary>Explodes into 3D lines (straight parts) and arcs (arc parts, at the height of their start).</summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        foreach (var s in GetSegments())
        {
            Autodesk.AutoCAD.DatabaseServices.Entity piece = s.IsArc
                ? new Arc(new Point3d(s.C.X, s.C.Y, s.P0.Z), Vector3d.ZAxis, s.R,
                    Math.Min(s.A0, s.A1), Math.Max(s.A0, s.A1))
                : new Line(s.P0, s.P1);
            piece.SetPropertiesFrom(this);
            entitySet.Add(piece);
        }
    }

    protected internal override bool IsClosedCurve =>
        _vertices.Count(v => v.IsPI) >= 3 && PlanDistance(_vertices[0], _vertices[^1].X, _vertices[^1].Y) <= PlanTolerance;

    internal override IReadOnlyList<CurveSegment> GetSegments()
    {
        if (_segments != null)
        {
            return _segments;
        }

        var segments = new List<CurveSegment>();
        for (int span = 0; span < _bulges.Count; span++)
        {
            var geometry = SpanOf(span);
            var (first, last) = PiRange(span);
            for (int j = first; j < last; j++)
            {
                var a = _vertices[j];
                var b = _vertices[j + 1];
                double bulge = geometry.SubBulge(geometry.Project(a.X, a.Y).T, j + 1 == last ? 1 : geometry.Project(b.X, b.Y).T);
                segments.Add(CurveSegment.Bulged(a.Point, b.Point, bulge, Vector3d.ZAxis, j, j + 1));
            }
        }

        _segments = segments.ToArray();
        return _segments;
    }

    internal override Curve CreateSubCurve(double from, double to)
    {
        var points = new List<Point3d> { GetPointAtParameter(from) };
        points.AddRange(_vertices.Select((v, i) => (v, i)).Where(x => x.i > from && x.i < to).Select(x => x.v.Point));
        points.Add(GetPointAtParameter(Math.Min(to, EndParam)));
        return new FeatureLine(points, null) { _name = _name, _styleId = _styleId };
    }

    protected internal override string? DrawingType => "FeatureLine";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        if (!string.IsNullOrEmpty(_name)) json["name"] = _name;
        if (!string.IsNullOrEmpty(_description)) json["description"] = _description;
        if (SiteId.Resolve() is Site site) json["site"] = site.Name;
        if (_styleId.Resolve() is StyleBase style) json["style"] = style.Name;
        json["points"] = new JsonArray(_vertices.Where(v => v.IsPI).Select(v => (JsonNode)CivilDrawing.ToJson(v.Point)).ToArray());
        if (_bulges.Any(b => b != 0)) json["bulges"] = new JsonArray(_bulges.Select(b => (JsonNode)JsonValue.Create(b)).ToArray());
        var elevationPoints = _vertices.Where(v => !v.IsPI).Select(v => (JsonNode)CivilDrawing.ToJson(v.Point)).ToArray();
        if (elevationPoints.Length > 0) json["elevationPoints"] = new JsonArray(elevationPoints);
    }

    /// <summary>Reads a drawing-file entry: name, description, site and style by name, PI points, bulges, elevation points.</summary>
    internal static FeatureLine FromDrawingJson(JsonObject json, Database db)
    {
        var featureLine = new FeatureLine(CivilDrawing.ReadPoints(json["points"]), CivilDrawing.ReadNumbers(json["bulges"]))
        {
            _name = (string?)json["name"] ?? string.Empty,
            _description = (string?)json["description"] ?? string.Empty,
            _siteNameToResolve = (string?)json["site"],
            _styleId = json["style"] is { } style ? FeatureLineStyleCollection.FindOrCreate(db, (string)style!) : ObjectId.Null,
        };
        foreach (var p in CivilDrawing.ReadPoints(json["elevationPoints"]))
        {
            var (span, t, _) = featureLine.Locate(p.X, p.Y);
            var xy = featureLine.SpanOf(span).At(t);
            featureLine.InsertOnSpan(span, new FeatureLineVertex(xy.X, xy.Y, p.Z, false));
        }

        return featureLine;
    }

    private void SetGeometry(IReadOnlyList<Point3d> piPoints, IReadOnlyList<double>? bulges)
    {
        _vertices = new List<FeatureLineVertex>();
        foreach (var p in piPoints)
        {
            if (_vertices.Count == 0 || PlanDistance(_vertices[^1], p.X, p.Y) > PlanTolerance)
            {
                _vertices.Add(new FeatureLineVertex(p.X, p.Y, p.Z, true));
            }
        }

        if (_vertices.Count < 2)
        {
            throw new ArgumentException("A feature line needs at least two distinct points.");
        }

        _bulges = Enumerable.Range(0, _vertices.Count - 1).Select(i => bulges != null && i < bulges.Count ? bulges[i] : 0.0).ToList();
        _segments = null;
    }

    private static (List<Point3d> Points, List<double> Bulges) PlanGeometryOf(Curve curve)
    {
        var points = new List<Point3d>();
        var bulges = new List<double>();
        foreach (var s in curve.GetSegments())
        {
            if (s.Length < 1e-12)
            {
                continue;
            }

            // An arc in a plan view plane keeps its bulge (sign by the side it is seen from); over a half
            // turn it is split so each bulge stays finite.
            bool planArc = s.IsArc && GeoUtil.IsZNormal(s.Normal);
            double sweep = planArc ? (s.A1 - s.A0) * Math.Sign(s.Normal.Z) : 0.0;
            int parts = Math.Abs(sweep) > Math.PI * 0.99 ? 2 : 1;
            for (int k = 0; k < parts; k++)
            {
                if (points.Count == 0) points.Add(s.At((double)k / parts));
                points.Add(s.At((double)(k + 1) / parts));
                bulges.Add(planArc ? Math.Tan(sweep / parts / 4) : 0.0);
            }
        }

        return (points, bulges);
    }

    private static string NextName(Database db)
    {
        var names = new HashSet<string>(CivilDrawing.ObjectsOf<FeatureLine>(db).Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        int n = 1;
        while (names.Contains($"Feature Line ({n})")) n++;
        return $"Feature Line ({n})";
    }

    private void Changed() => _segments = null;

    private PlanSpan SpanOf(int span)
    {
        var (first, last) = PiRange(span);
        var a = _vertices[first];
        var b = _vertices[last];
        return new PlanSpan(a.X, a.Y, b.X, b.Y, _bulges[span]);
    }

    /// <summary>Indexes in the point list of the PI points that start and end the span.</summary>
    private (int First, int Last) PiRange(int span)
    {
        int pi = -1, first = -1;
        for (int i = 0; i < _vertices.Count; i++)
        {
            if (!_vertices[i].IsPI) continue;
            pi++;
            if (pi == span) first = i;
            else if (pi == span + 1) return (first, i);
        }

        throw new ArgumentOutOfRangeException(nameof(span));
    }

    /// <summary>The span nearest (x, y) in plan, the fraction along it, and the distance.</summary>
    private (int Span, double T, double Distance) Locate(double x, double y)
    {
        (int, double, double) best = (0, 0, double.MaxValue);
        for (int span = 0; span < _bulges.Count; span++)
        {
            var (t, d) = SpanOf(span).Project(x, y);
            if (d < best.Item3 - 1e-12) best = (span, t, d);
        }

        return best;
    }

    private void InsertOnSpan(int span, FeatureLineVertex vertex)
    {
        var geometry = SpanOf(span);
        var (first, last) = PiRange(span);
        double t = geometry.Project(vertex.X, vertex.Y).T;
        int at = first + 1;
        while (at < last && geometry.Project(_vertices[at].X, _vertices[at].Y).T < t) at++;
        _vertices.Insert(at, vertex);
        Changed();
    }

    private void ThrowIfTaken(double x, double y)
    {
        if (_vertices.Any(v => PlanDistance(v, x, y) <= PlanTolerance))
        {
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, AlreadyThereMessage);
        }
    }

    private void ThrowIfAtEnds(int span, double t, double distance)
    {
        if (IsClosedCurve)
        {
            return;
        }

        if (span == 0 && t <= 1e-12)
        {
            throw new ArgumentException("The point is before or on the start point of the feature line.");
        }

        if (span == _bulges.Count - 1 && t >= 1 - 1e-12)
        {
            throw new ArgumentException("The point is after or on the end point of the feature line.");
        }
    }

    private static double PlanDistance(FeatureLineVertex v, double x, double y) =>
        Math.Sqrt((v.X - x) * (v.X - x) + (v.Y - y) * (v.Y - y));
}
