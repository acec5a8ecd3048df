// Stand-in for the Civil 3D .NET API: one value of a settings object.
namespace Autodesk.Civil.Settings;

/// <summary>A settings value the caller reads and replaces through <see cref="Value"/>.</summary>
public sealed class SettingsProperty<T>
{
    public T Value { get; set; } = default!;
}
