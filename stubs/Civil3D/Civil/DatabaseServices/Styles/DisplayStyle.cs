// Stand-in for the Civil 3D .NET API: how one component of a style is drawn (layer, colour, visibility).
using Autodesk.AutoCAD.Colors;

namespace Autodesk.Civil.DatabaseServices.Styles;

public sealed class DisplayStyle
{
    public string Layer { get; set; } = "0";
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public bool Visible { get; set; } = true;
}
