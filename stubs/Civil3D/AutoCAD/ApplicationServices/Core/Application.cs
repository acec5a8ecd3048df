// Stand-in for the Civil 3D / AutoCAD .NET API: the host application (documents, system variables, idle).
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

/// <summary>
/// The host program: its open documents, its system variables and its idle event.
/// </summary>
public class Application
{
    private static readonly Dictionary<string, object> SystemVariables = new(StringComparer.OrdinalIgnoreCase);

    protected Application()
    {
    }

    public static DocumentCollection DocumentManager { get; } = new();

    public static Window MainWindow { get; } = new();

    /// <summary>
    /// Raised when the host has nothing else to do; the stand-in raises it through <see cref="RaiseIdle"/>.
    /// </summary>
    public static event EventHandler? Idle;

    /// <summary>
    /// CMDNAMES is the stack of commands running in the active document; other variables keep what was set.
    /// </summary>
    public static object? GetSystemVariable(string name)
    {
        if (string.Equals(name, "CMDNAMES", StringComparison.OrdinalIgnoreCase))
        {
            return DocumentManager.MdiActiveDocument?.CommandInProgress ?? string.Empty;
        }

        return SystemVariables.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Raised after <see cref="SetSystemVariable"/> stores a value.
    /// </summary>
    public static event SystemVariableChangedEventHandler? SystemVariableChanged;

    public static void SetSystemVariable(string name, object value)
    {
        SystemVariables[name] = value;
        SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
    }

    public static void ShowAlertDialog(string message) => Console.WriteLine($"[alert] {message}");

    public static void UpdateScreen()
    {
    }

    /// <summary>
    /// Set once the plug-in asked the host to close (<see cref="Quit"/>); the stand-in keeps running.
    /// </summary>
    public static bool QuitRequested { get; private set; }

    /// <summary>
    /// Asks the host to close; the stand-in only records it.
    /// </summary>
    public static void Quit() => QuitRequested = true;

    /// <summary>
    /// Runs the idle handlers once, as the host does between commands.
    /// </summary>
    public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}
