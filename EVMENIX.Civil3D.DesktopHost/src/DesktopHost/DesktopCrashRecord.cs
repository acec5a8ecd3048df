using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EVMENIX.Civil3D.Common.Configuration;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// One Civil 3D crash as found on disk: the WER dump and/or the CER session it left, the AutoCAD
/// temp logs written near it, their sizes and times, and the fingerprint of that state. The
/// dump path and the CER session folder are the incident's anchors; AutoCAD logs only join.
/// </summary>
internal sealed class DesktopCrashRecord
{
    internal DesktopCrashSourceKind SourceKind { get; set; }

    internal string? DumpPath { get; set; }

    internal string? CerSessionPath { get; set; }

    internal IReadOnlyList<string> AutoCadCrashLogPaths { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Dump, CER files and AutoCAD logs together.
    /// </summary>
    internal long SizeBytes { get; set; }

    internal long DumpSizeBytes { get; set; }

    internal DateTime DumpLastWriteUtc { get; set; }

    internal DateTime OccurredUtc { get; set; }

    internal DateTime LastWriteUtc { get; set; }

    /// <summary>
    /// Paths, sizes and write times of every artifact; changes while any of them is written.
    /// </summary>
    internal string Fingerprint { get; set; } = string.Empty;

    internal string IdentityHash { get; set; } = string.Empty;

    internal bool IsUploadable { get; set; }

    /// <summary>
    /// The crashed acad.exe process, read from the dump's name; 0 when unknown.
    /// </summary>
    internal int ProcessId { get; set; }

    /// <summary>
    /// A record needs a dump or a CER session; AutoCAD logs alone are no crash.
    /// </summary>
    internal bool HasCrashAnchor()
    {
        return !string.IsNullOrWhiteSpace(DumpPath) || !string.IsNullOrWhiteSpace(CerSessionPath);
    }

    /// <summary>
    /// The anchor keys of the incident, "wer:&lt;dump path&gt;" and "cer:&lt;session folder&gt;",
    /// lower case (the form the crash listener's state file keeps).
    /// </summary>
    internal IReadOnlyList<string> GetAnchorKeys()
    {
        var keys = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(DumpPath))
        {
            keys.Add("wer:" + DumpPath.ToLowerInvariant());
        }

        if (!string.IsNullOrWhiteSpace(CerSessionPath))
        {
            keys.Add("cer:" + CerSessionPath.ToLowerInvariant());
        }

        return keys;
    }

    /// <summary>
    /// What the plug-in was doing when this crash occurred, judged for the crashed process when
    /// it is known.
    /// </summary>
    internal PluginSessionSnapshot ReadActivitySnapshot()
    {
        return PluginActivityTracker.ReadSnapshot(OccurredUtc, ProcessId, false);
    }

    /// <summary>
    /// A dump and a CER session are one crash only when the plug-in activity read at the dump's
    /// time (for the dump's process) and at the session's time (for any process) agree: same
    /// plug-in process session, both active or both inactive, and an active session that belongs
    /// to the dump's process when that is known.
    /// </summary>
    internal static bool CanCombineCrashArtifacts(
        int processId,
        PluginSessionSnapshot dumpActivity,
        PluginSessionSnapshot cerActivity)
    {
        if (dumpActivity == null || cerActivity == null)
        {
            return false;
        }

        if (dumpActivity.WasActiveNearCrash != cerActivity.WasActiveNearCrash)
        {
            return false;
        }

        if (!string.Equals(dumpActivity.ProcessSessionId, cerActivity.ProcessSessionId, StringComparison.Ordinal))
        {
            return false;
        }

        return processId == 0
            || !cerActivity.WasActiveNearCrash
            || cerActivity.ProcessId == 0
            || cerActivity.ProcessId == processId;
    }

    /// <summary>
    /// WER names its dumps "&lt;image&gt;.&lt;pid&gt;.dmp", e.g. "acad.exe.4711.dmp"; 0 when the
    /// name holds no process id.
    /// </summary>
    internal static int ResolveProcessId(string? werDumpPath)
    {
        if (string.IsNullOrWhiteSpace(werDumpPath))
        {
            return 0;
        }

        var parts = Path.GetFileNameWithoutExtension(werDumpPath).Split('.');
        for (var i = parts.Length - 1; i >= 1; i--)
        {
            if (int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var processId) && processId > 0)
            {
                return processId;
            }
        }

        return 0;
    }

    /// <summary>
    /// WER creates the dump file when the process fails and writes it for a while after, so the
    /// creation time is the crash time; when the file system gives none, or one after the last
    /// write (a copied file), the last write time is used.
    /// </summary>
    internal static DateTime ResolveWerOccurredUtc(string werDumpPath, DateTime creationTimeUtc)
    {
        var lastWriteUtc = File.Exists(werDumpPath) ? File.GetLastWriteTimeUtc(werDumpPath) : DateTime.MinValue;
        if (creationTimeUtc <= DateTime.MinValue || creationTimeUtc.Year < 1980)
        {
            return lastWriteUtc;
        }

        if (lastWriteUtc > DateTime.MinValue && creationTimeUtc > lastWriteUtc)
        {
            return lastWriteUtc;
        }

        return creationTimeUtc;
    }
}
