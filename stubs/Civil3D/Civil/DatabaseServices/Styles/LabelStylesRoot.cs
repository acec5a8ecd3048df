// Stand-in for the Civil 3D .NET API: the label styles of a drawing (CivilDocument.Styles.LabelStyles).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles;

public sealed class LabelStylesRoot
{
    internal LabelStylesRoot(Database database) => SurfaceLabelStyles = new SurfaceLabelStylesRoot(database);

    public SurfaceLabelStylesRoot SurfaceLabelStyles { get; }
}

/// <summary>The surface label styles: spot elevation and slope label styles.</summary>
public sealed class SurfaceLabelStylesRoot
{
    internal SurfaceLabelStylesRoot(Database database)
    {
        SpotElevationLabelStyles = new NamedStyleCollection(database, "spot-elevation-label");
        SlopeLabelStyles = new NamedStyleCollection(database, "slope-label");
    }

    public NamedStyleCollection SpotElevationLabelStyles { get; }

    public NamedStyleCollection SlopeLabelStyles { get; }
}
