// Stand-in for the Civil 3D .NET API: a drawing's Civil styles (CivilDocument.Styles).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles;

/// <summary>
/// Only these four collections, unlike Civil 3D's StylesRoot, which has many more.
/// </summary>
public sealed class StylesRoot
{
    internal StylesRoot(Database database)
    {
        FeatureLineStyles = new FeatureLineStyleCollection(database);
        SurfaceStyles = new NamedStyleCollection(database, "surface");
        MarkerStyles = new NamedStyleCollection(database, "marker");
        LabelStyles = new LabelStylesRoot(database);
    }

    public FeatureLineStyleCollection FeatureLineStyles { get; }

    public NamedStyleCollection SurfaceStyles { get; }

    public NamedStyleCollection MarkerStyles { get; }

    public LabelStylesRoot LabelStyles { get; }
}
