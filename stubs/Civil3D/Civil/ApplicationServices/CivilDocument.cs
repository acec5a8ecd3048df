// Stand-in for the Civil 3D .NET API: the Civil view of one drawing (its sites, surfaces, alignments, corridors, points, styles, settings).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;

namespace Autodesk.Civil.ApplicationServices;

/// <summary>The Civil objects of a drawing, read from its database each time they are asked for.</summary>
public sealed class CivilDocument
{
    internal CivilDocument(Database database)
    {
        Database = database;
        Styles = new StylesRoot(database);
        CorridorCollection = new CorridorCollection(database);
        AssemblyCollection = new AssemblyCollection(database);
        CogoPoints = new CogoPointCollection(database);
    }

    internal Database Database { get; }

    public StylesRoot Styles { get; }

    public SettingsRoot Settings { get; } = new();

    public CorridorCollection CorridorCollection { get; }

    public AssemblyCollection AssemblyCollection { get; }

    public CogoPointCollection CogoPoints { get; }

    public ObjectIdCollection GetSiteIds() => CivilDrawing.IdsOf<Site>(Database);

    public ObjectIdCollection GetSurfaceIds() => CivilDrawing.IdsOf<Surface>(Database);

    public ObjectIdCollection GetAlignmentIds() => CivilDrawing.IdsOf<Alignment>(Database);

    /// <summary>The feature lines that belong to no site.</summary>
    public ObjectIdCollection GetSitelessFeatureLineIds() => CivilDrawing.IdsOf<FeatureLine>(Database, f => f.SiteId.IsNull);
}
