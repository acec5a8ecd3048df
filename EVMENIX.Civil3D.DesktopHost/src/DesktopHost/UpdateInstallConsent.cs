using System.Threading;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// The user's go-ahead for an install shown in a progress window. It holds until revoked, which
/// closing the window does; the install must check it before it starts the installer.
/// </summary>
internal sealed class UpdateInstallConsent
{
    private int _revoked;

    internal bool IsRevoked => Volatile.Read(ref _revoked) != 0;

    internal void Revoke()
    {
        Interlocked.Exchange(ref _revoked, 1);
    }
}
