// Stand-in for the Civil 3D / AutoCAD .NET API: the host's own part, loading a plug-in and running its typed commands.
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// What the host does with a plug-in assembly: starts its <see cref="IExtensionApplication"/>, registers its
/// <see cref="CommandMethodAttribute"/> methods by global name, and runs them when their name is typed.
/// </summary>
public static class StandInHost
{
    private static readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(Document, Type), object> CommandObjects = new();
    private static readonly List<IExtensionApplication> Applications = new();

    public static IReadOnlyCollection<string> CommandNames => Commands.Keys;

    public static void LoadPlugin(Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(type => type != null).ToArray()!;
        }

        foreach (var method in types.SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
        {
            if (method.GetCustomAttribute<CommandMethodAttribute>() is { } command)
            {
                Commands[command.GlobalName.Trim()] = method;
            }
        }

        foreach (var type in types.Where(type => typeof(IExtensionApplication).IsAssignableFrom(type) && type is { IsAbstract: false, IsInterface: false }))
        {
            var application = (IExtensionApplication)Activator.CreateInstance(type, nonPublic: true)!;
            Applications.Add(application);
            application.Initialize();
        }
    }

    /// <summary>
    /// Terminates the loaded applications, as the host does when it closes.
    /// </summary>
    public static void Shutdown()
    {
        foreach (var application in Applications)
        {
            application.Terminate();
        }

        Applications.Clear();
        Commands.Clear();
        CommandObjects.Clear();
    }

    /// <summary>
    /// Runs the command registered under the name in the document; false when no loaded plug-in has it.
    /// </summary>
    public static bool RunCommand(Document document, string name)
    {
        name = name.Trim().TrimStart('_', '.');
        if (!Commands.TryGetValue(name, out var method))
        {
            document.Editor.WriteMessage($"\nUnknown command \"{name.ToUpperInvariant()}\".");
            return false;
        }

        Application.DocumentManager.MdiActiveDocument = document;
        object? target = null;
        if (!method.IsStatic)
        {
            var key = (document, method.DeclaringType!);
            if (!CommandObjects.TryGetValue(key, out target))
            {
                target = Activator.CreateInstance(method.DeclaringType!, nonPublic: true)!;
                CommandObjects[key] = target;
            }
        }

        var globalName = name.ToUpperInvariant();
        document.OnCommandWillStart(globalName);
        var failed = false;
        try
        {
            method.Invoke(target, null);
        }
        catch (TargetInvocationException ex)
        {
            failed = true;
            document.Editor.WriteMessage($"\n{globalName} failed: {ex.InnerException?.Message}");
        }
        finally
        {
            document.OnCommandFinished(globalName, cancelled: false, failed);
        }

        return true;
    }

    /// <summary>
    /// Runs what was sent to the document's command line: each string's first word is a command, the rest
    /// answers its prompts; an escape cancels. The idle handlers run after each command.
    /// </summary>
    public static void RunPendingCommands(Document document)
    {
        while (document.TryTakeInput(out var input))
        {
            var words = input.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || input.StartsWith('\x1B'))
            {
                continue;
            }

            document.Editor.AnswerPromptsWith(words.Skip(1));
            RunCommand(document, words[0]);
            Application.RaiseIdle();
        }
    }
}
