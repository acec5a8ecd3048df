using System.Runtime.CompilerServices;
using Xunit;

// The stand-in host's active drawing, command table and idle event belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVMENIX.Civil3D.Tests;

/// <summary>
/// Points the user's application-data folder at a folder of this test run, so the logs, crash
/// folders, activity records and project data the code writes stay out of the real home.
/// </summary>
internal static class TestMachine
{
    internal static string LocalApplicationData { get; } =
        Path.Combine(Path.GetTempPath(), "evmenix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(LocalApplicationData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalApplicationData);
    }
}
