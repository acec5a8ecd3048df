// Stand-in for the Civil 3D .NET API: the base of Civil surfaces (a named entity).
namespace Autodesk.Civil.DatabaseServices;

/// <summary>A surface; <see cref="TinSurface"/> is the kind the plug-in uses.</summary>
public abstract class Surface : Entity
{
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set { AssertWriteEnabled(); _name = value ?? string.Empty; }
    }

    /// <summary>Sets the name without a write check (a new surface, not yet in a database).</summary>
    internal void InitName(string name) => _name = name ?? string.Empty;
}
