using Autodesk.AutoCAD.ApplicationServices;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>Small stand-in drawings for the typed command tests, and the editor's output.</summary>
internal static class Drawings
{
    /// <summary>Opens a drawing (stand-in JSON: layers, entities and block definitions) as the active document.</summary>
    internal static Document Open(string layers, string entities, string blocks = "")
    {
        string path = Path.Combine(TestMachine.LocalApplicationData, "typed-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, $$"""{ "layers": [ {{layers}} ], "blocks": [ {{blocks}} ], "entities": [ {{entities}} ] }""");
        return Application.DocumentManager.Open(path);
    }

    /// <summary>Runs the action and returns what the editor wrote to standard output meanwhile.</summary>
    internal static string EditorOutput(Action action)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }

        return output.ToString();
    }
}
