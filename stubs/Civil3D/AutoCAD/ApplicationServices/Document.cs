// Stand-in for the Civil 3D / AutoCAD .NET API: an open drawing, its editor and its command line.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

public delegate void CommandEventHandler(object sender, CommandEventArgs e);

/// <summary>
/// An open drawing: its database, its editor and the strings sent to its command line.
/// </summary>
public class Document
{
    private readonly Queue<string> _pendingInput = new();

    internal Document(Database database)
    {
        Database = database;
        Editor = new Editor(this);
    }

    public event CommandEventHandler? CommandWillStart;
    public event CommandEventHandler? CommandEnded;
    public event CommandEventHandler? CommandCancelled;
    public event CommandEventHandler? CommandFailed;

    public Database Database { get; }

    public Editor Editor { get; }

    public string Name => string.IsNullOrEmpty(Database.Filename) ? "Drawing1.dwg" : Database.Filename;

    public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

    /// <summary>
    /// The global names of the commands running, space separated; empty when none runs.
    /// </summary>
    public string CommandInProgress { get; private set; } = string.Empty;

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// The strings sent to the command line and not yet run (<see cref="StandInHost.RunPendingCommands"/> runs them).
    /// </summary>
    public IReadOnlyCollection<string> PendingInput => _pendingInput;

    public DocumentLock LockDocument() => new();

    /// <summary>
    /// Queues the text on the document's command line, as if typed.
    /// </summary>
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
    {
        if (echoCommand)
        {
            Console.WriteLine($"Command: {command.TrimEnd()}");
        }

        _pendingInput.Enqueue(command);
    }

    internal bool TryTakeInput(out string input) => _pendingInput.TryDequeue(out input!);

    internal void MarkDisposed() => IsDisposed = true;

    internal void OnCommandWillStart(string name)
    {
        CommandInProgress = string.IsNullOrEmpty(CommandInProgress) ? name : $"{CommandInProgress} {name}";
        CommandWillStart?.Invoke(this, new CommandEventArgs(name));
    }

    internal void OnCommandFinished(string name, bool cancelled, bool failed)
    {
        var names = CommandInProgress.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        names.Remove(name);
        CommandInProgress = string.Join(" ", names);
        var args = new CommandEventArgs(name);
        (failed ? CommandFailed : cancelled ? CommandCancelled : CommandEnded)?.Invoke(this, args);
    }
}

public class CommandEventArgs : EventArgs
{
    public CommandEventArgs(string globalCommandName) => GlobalCommandName = globalCommandName;

    public string GlobalCommandName { get; }
}

/// <summary>
/// A document lock; the stand-in runs one command at a time, so it guards nothing.
/// </summary>
public sealed class DocumentLock : IDisposable
{
    public void Dispose()
    {
    }
}
