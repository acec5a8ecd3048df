// Stand-in for the Civil 3D / AutoCAD .NET API: a layer (colour, line weight, on/off, frozen, locked).
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Stores a layer's colour, line weight and off, frozen and locked flags; changing any of them
/// needs write access.
/// </summary>
public sealed class LayerTableRecord : SymbolTableRecord
{
    private Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
    private LineWeight _lineWeight = LineWeight.ByLineWeightDefault;
    private bool _isOff, _isFrozen, _isLocked;

    public Color Color { get => _color; set { AssertWriteEnabled(); _color = value; } }
    public LineWeight LineWeight { get => _lineWeight; set { AssertWriteEnabled(); _lineWeight = value; } }
    public bool IsOff { get => _isOff; set { AssertWriteEnabled(); _isOff = value; } }
    public bool IsFrozen { get => _isFrozen; set { AssertWriteEnabled(); _isFrozen = value; } }
    public bool IsLocked { get => _isLocked; set { AssertWriteEnabled(); _isLocked = value; } }
}
