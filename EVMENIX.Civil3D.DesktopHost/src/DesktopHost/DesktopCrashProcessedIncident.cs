using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// A crash incident the companion has finished with (reported, or passed over without a prompt),
/// as kept in the crash listener's state file: its identity, fingerprint and anchor keys.
/// </summary>
internal sealed class DesktopCrashProcessedIncident
{
    public string IdentityHash { get; set; } = string.Empty;

    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>
    /// "wer:&lt;dump path&gt;" and "cer:&lt;session folder&gt;", lower case.
    /// </summary>
    public List<string> AnchorKeys { get; set; } = new();

    public DateTime OccurredUtc { get; set; }

    public DateTime ProcessedUtc { get; set; }

    /// <summary>
    /// True when a bug report was submitted for it, false when it was only marked processed.
    /// </summary>
    public bool Reported { get; set; }
}
