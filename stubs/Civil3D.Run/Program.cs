// Stand-in for the Civil 3D / AutoCAD .NET API: the run example, doing the host's part for one typed command.
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

// Usage: Civil3D.Run <drawing.json> <COMMAND> [prompt answers...] [--save <out.json>]
var arguments = args.ToList();
string? savePath = null;
var saveAt = arguments.IndexOf("--save");
if (saveAt >= 0 && saveAt + 1 < arguments.Count)
{
    savePath = arguments[saveAt + 1];
    arguments.RemoveRange(saveAt, 2);
}

if (arguments.Count < 2)
{
    Console.Error.WriteLine("usage: Civil3D.Run <drawing.json> <COMMAND> [prompt answers...] [--save <out.json>]");
    return 2;
}

var document = Application.DocumentManager.Open(arguments[0]);
StandInHost.LoadPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "EVMENIX.Civil3D.dll")));

var command = arguments[1];
document.Editor.AnswerPromptsWith(arguments.Skip(2));
Console.WriteLine($"Command: {command}");
var found = StandInHost.RunCommand(document, command);
if (!found)
{
    var names = StandInHost.CommandNames.OrderBy(n => n).ToList();
    Console.WriteLine();
    Console.WriteLine($"{command} is not a command of the plug-in. Its commands: {(names.Count == 0 ? "none in this build yet" : string.Join(", ", names))}.");
}

StandInHost.RunPendingCommands(document);
// Runs the idle handlers once, by hand; in AutoCAD the host raises Idle on its own whenever it has
// nothing else to do.
Application.RaiseIdle();
Console.WriteLine();
if (savePath != null)
{
    document.Database.WriteDrawingFile(savePath);
    Console.WriteLine($"Saved {savePath}");
}

StandInHost.Shutdown();
return found ? 0 : 1;
