extern alias desktop;

using System.Collections.Concurrent;
using desktop::EVMENIX.Civil3D.DesktopHost;
using EVMENIX.Civil3D.Common.Configuration;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Desktop;

/// <summary>
/// The companion turns a host crash (a WER dump and a CER session of the same moment, while the
/// plug-in was active) into one bug-report prompt, offered once a run (a report window closed
/// without sending is not offered again by the polls), and remembers the incident once reported; a
/// bug report's attachments start with the support bundle.
/// </summary>
public class DesktopCrashListenerTests
{
    [Fact]
    public void ADumpAndACerSessionBecomeOneIncidentPromptedOnceARunAndRememberedOnceSent()
    {
        PluginActivityTracker.SetActiveSession("wizard", "wizard", "Lots.dwg", "project-1");

        var dumpDirectory = Path.Combine(TestMachine.LocalApplicationData, "CrashDumps");
        var sessionDirectory = Path.Combine(TestMachine.LocalApplicationData, "Autodesk", "CER", "temp1", "session1");
        Directory.CreateDirectory(dumpDirectory);
        Directory.CreateDirectory(sessionDirectory);
        File.WriteAllBytes(Path.Combine(dumpDirectory, $"acad.exe.{Environment.ProcessId}.dmp"), new byte[4096]);
        File.WriteAllText(Path.Combine(sessionDirectory, "dialog_1.analytics"), "crash");

        var prompts = new ConcurrentQueue<DesktopCrashRecord>();
        using (var listener = new DesktopCrashListener(prompts.Enqueue))
        {
            listener.Start();
            Assert.True(WaitFor(() => !prompts.IsEmpty, TimeSpan.FromSeconds(30)));
            // The window is closed without sending; the poll 15 s after the start finds the
            // incident still prompted.
            Thread.Sleep(TimeSpan.FromSeconds(13));

            Assert.Single(prompts);
            prompts.TryPeek(out var record);
            Assert.NotNull(record!.DumpPath);
            Assert.Equal(Path.GetFullPath(sessionDirectory), Path.GetFullPath(record.CerSessionPath!));

            listener.ConfirmCrashReportSubmitted(record);
        }

        var laterPrompts = new ConcurrentQueue<DesktopCrashRecord>();
        using (var restarted = new DesktopCrashListener(laterPrompts.Enqueue))
        {
            restarted.Start();
            Thread.Sleep(TimeSpan.FromSeconds(8));
            Assert.Empty(laterPrompts);
        }
    }

    [Fact]
    public void ABugReportCarriesTheSupportBundleFirstAndRequired()
    {
        var payload = new DesktopCrashBundleFactory().CreateManualPayload();

        var bundle = payload.Attachments[0];
        Assert.Equal(DesktopHostPaths.RequiredCrashArtifactFileName, bundle.FileName);
        Assert.True(bundle.Required);
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(Convert.FromBase64String(bundle.Base64)));
        Assert.Contains(zip.Entries, entry => entry.FullName == "report-context.json");
        Assert.Contains(zip.Entries, entry => entry.FullName == "evidence-manifest.json");
    }

    private static bool WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (condition())
            {
                return true;
            }

            Thread.Sleep(200);
        }

        return condition();
    }
}
