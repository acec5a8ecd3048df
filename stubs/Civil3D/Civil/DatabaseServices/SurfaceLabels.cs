// Stand-in for the Civil 3D .NET API: surface spot elevation and slope labels (SurfaceElevationLabel, SurfaceSlopeLabel).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A label placed on a surface at a plan location, with its label and marker styles (not written to drawing files).</summary>
public abstract class SurfaceLabel : Entity
{
    private protected SurfaceLabel(ObjectId surfaceId, Point2d location, ObjectId styleId, ObjectId markerStyleId)
    {
        FeatureId = surfaceId;
        Location = location;
        StyleId = styleId;
        MarkerStyleId = markerStyleId;
    }

    /// <summary>The labelled surface.</summary>
    public ObjectId FeatureId { get; }

    public Point2d Location { get; }

    public ObjectId StyleId { get; }

    public ObjectId MarkerStyleId { get; }

    protected internal override IEnumerable<Point3d> ExtentsPoints() => new[] { new Point3d(Location.X, Location.Y, 0) };

    /// <summary>Checks the surface id names a live TIN surface that answers an elevation at the location.</summary>
    private protected static void CheckOnSurface(ObjectId surfaceId, Point2d location)
    {
        if (surfaceId.Resolve() is not TinSurface surface || surface.IsErased)
        {
            throw new ArgumentException("The id is not a surface.", nameof(surfaceId));
        }

        surface.FindElevationAtXY(location.X, location.Y);
    }
}

/// <summary>A spot elevation label of a surface.</summary>
public sealed class SurfaceElevationLabel : SurfaceLabel
{
    private SurfaceElevationLabel(ObjectId surfaceId, Point2d location, ObjectId styleId, ObjectId markerStyleId)
        : base(surfaceId, location, styleId, markerStyleId) { }

    /// <summary>Creates the label in the surface's drawing; throws when the location is outside the surface.</summary>
    public static ObjectId Create(ObjectId surfaceId, Point2d location, ObjectId labelStyleId, ObjectId markerStyleId)
    {
        CheckOnSurface(surfaceId, location);
        var label = new SurfaceElevationLabel(surfaceId, location, labelStyleId, markerStyleId);
        label.SetDatabaseDefaults(surfaceId.Database);
        return CivilDrawing.AppendToModelSpace(surfaceId.Database, label);
    }
}

/// <summary>A one-point slope label of a surface.</summary>
public sealed class SurfaceSlopeLabel : SurfaceLabel
{
    private SurfaceSlopeLabel(ObjectId surfaceId, Point2d location, ObjectId styleId, ObjectId markerStyleId)
        : base(surfaceId, location, styleId, markerStyleId) { }

    /// <summary>Creates the label in the surface's drawing; throws when the location is outside the surface.</summary>
    public static ObjectId Create(ObjectId surfaceId, Point2d location, ObjectId labelStyleId, ObjectId markerStyleId)
    {
        CheckOnSurface(surfaceId, location);
        var label = new SurfaceSlopeLabel(surfaceId, location, labelStyleId, markerStyleId);
        label.SetDatabaseDefaults(surfaceId.Database);
        return CivilDrawing.AppendToModelSpace(surfaceId.Database, label);
    }
}
