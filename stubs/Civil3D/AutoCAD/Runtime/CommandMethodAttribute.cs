// Stand-in for the Civil 3D / AutoCAD .NET API: the attribute that registers a command method, and its flags.
namespace Autodesk.AutoCAD.Runtime;

[Flags]
public enum CommandFlags
{
    Modal = 0,
}

/// <summary>Marks a method as the command <see cref="GlobalName"/>.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
    public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }

    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}
