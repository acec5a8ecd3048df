/*
 * Checks how DesktopCompanionController and DesktopCommandLine read argument arrays made by
 * splitting launcher-style strings on spaces. Flags are found by their presence, and the valued
 * flags --owner-pid and --civil-year give a number only when a usable value follows them. The
 * shutdown checks decide from the set of owner process ids.
 */
extern alias desktop;

using desktop::EVMENIX.Civil3D.DesktopHost;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Desktop;

/// <summary>
/// The companion reads the arguments the plug-in's DesktopCompanionLauncher writes.
/// </summary>
public class DesktopCommandLineTests
{
    [Fact]
    public void OwnedStartAndRouteArgumentsReadAsTheLauncherWritesThem()
    {
        var owned = "--dev-startup --owner-pid 4242".Split(' ');
        Assert.True(DesktopCompanionController.IsDevStartup(owned));
        Assert.Equal(4242, DesktopCompanionController.ReadOwnerProcessId(owned));
        Assert.False(DesktopCompanionController.IsShutdownRequest(owned));

        var route = "--open-testing-files --civil-year 2025".Split(' ');
        Assert.True(DesktopCompanionController.IsOpenTestingFilesRequest(route));
        Assert.Equal(2025, DesktopCompanionController.ReadCivilYear(route));
        // The route arguments have no --owner-pid, so the reader returns null, not a default id.
        Assert.Null(DesktopCompanionController.ReadOwnerProcessId(route));

        Assert.True(DesktopCompanionController.IsShutdownRequest("--shutdown --owner-pid 4242".Split(' ')));
        Assert.True(DesktopCommandLine.HasFlag(new[] { "--enable-wer" }, "--enable-wer"));
    }

    [Fact]
    public void ValuedFlagsWithoutAUsableValueReadAsAbsent()
    {
        Assert.Null(DesktopCompanionController.ReadOwnerProcessId("--owner-pid".Split(' ')));
        // "abc" is not an integer, so it reads as null, the same as the bare flag above.
        Assert.Null(DesktopCompanionController.ReadOwnerProcessId("--owner-pid abc".Split(' ')));
        // A two-digit year such as 25 reads as null, unlike 2025 in the route test.
        Assert.Null(DesktopCompanionController.ReadCivilYear("--open-testing-files --civil-year 25".Split(' ')));
    }

    [Fact]
    public void AnOwnedCompanionStopsWhenItsLastOwnerGoes()
    {
        var owners = new HashSet<int> { 10, 20 };
        // With owners 10 and 20, the exit of 10 gives false and the exit of 20 gives true.
        Assert.False(DesktopCompanionController.ShouldShutDownAfterOwnerExit(owners, 10, startedWithoutOwner: false));
        Assert.True(DesktopCompanionController.ShouldShutDownAfterOwnerExit(owners, 20, startedWithoutOwner: false));
        // A companion started without an owner shuts down on request, even with owner 10 recorded
        // and a null pid passed.
        Assert.True(DesktopCompanionController.ShouldShutDownOnRequest(new HashSet<int> { 10 }, null, startedWithoutOwner: true));
    }
}
