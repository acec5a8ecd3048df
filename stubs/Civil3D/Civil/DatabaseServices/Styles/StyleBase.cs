// Stand-in for the Civil 3D .NET API: the base of Civil styles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles;

/// <summary>A named style object of a drawing.</summary>
public abstract class StyleBase : DBObject
{
    private string _name = string.Empty;
    private string _description = string.Empty;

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

    internal void InitName(string name) => _name = name;
}
