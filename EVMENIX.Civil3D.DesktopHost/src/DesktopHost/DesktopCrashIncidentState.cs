using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// Which crash incidents are finished and which one is being prompted for. Two records are the
/// same incident when they share an anchor (the dump or the CER session), so a dump found first
/// and the CER session found later are prompted once. Callers hold the crash listener's state
/// lock around every call.
/// </summary>
internal sealed class DesktopCrashIncidentState
{
    private readonly HashSet<string> _fingerprints;
    private readonly HashSet<string> _anchorKeys;
    private readonly List<DesktopCrashProcessedIncident> _processedIncidents;
    private readonly List<DesktopCrashRecord> _promptsInFlight = new();

    /// <summary>
    /// Starts from the persisted lists; older state files carry only fingerprints and anchor
    /// keys.
    /// </summary>
    internal DesktopCrashIncidentState(
        IEnumerable<string> fingerprints,
        IEnumerable<string> anchorKeys,
        IEnumerable<DesktopCrashProcessedIncident> processedIncidents)
    {
        _fingerprints = new HashSet<string>(
            (fingerprints ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)),
            StringComparer.OrdinalIgnoreCase);
        _anchorKeys = new HashSet<string>(
            (anchorKeys ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)),
            StringComparer.OrdinalIgnoreCase);
        _processedIncidents = (processedIncidents ?? Enumerable.Empty<DesktopCrashProcessedIncident>())
            .Where(incident => incident != null)
            .ToList();

        foreach (var incident in _processedIncidents)
        {
            incident.AnchorKeys ??= new List<string>();
            foreach (var key in incident.AnchorKeys.Where(key => !string.IsNullOrWhiteSpace(key)))
            {
                _anchorKeys.Add(key);
            }

            if (!string.IsNullOrWhiteSpace(incident.Fingerprint))
            {
                _fingerprints.Add(incident.Fingerprint);
            }
        }
    }

    /// <summary>
    /// True when the record's fingerprint or one of its anchors belongs to a finished incident. A
    /// match found only in the older flat lists is added as an incident entry, and
    /// <paramref name="needsPersist"/> asks for the state file to be written again.
    /// </summary>
    internal bool IsProcessed(DesktopCrashRecord record, out bool needsPersist)
    {
        needsPersist = false;
        if (record == null)
        {
            return false;
        }

        var anchorKeys = record.GetAnchorKeys();
        var processed = (!string.IsNullOrWhiteSpace(record.Fingerprint) && _fingerprints.Contains(record.Fingerprint))
            || anchorKeys.Any(_anchorKeys.Contains);
        if (!processed)
        {
            return false;
        }

        if (FindIncident(record) == null)
        {
            _processedIncidents.Add(CreateIncident(record, reported: false));
            needsPersist = true;
        }

        return true;
    }

    /// <summary>
    /// Starts a prompt for the record (true) unless one is already showing for its incident. Then
    /// false: with <paramref name="promptRecord"/> set to the record when it brings artifacts the
    /// showing prompt lacks (the prompt is now about this record), or null when it adds nothing.
    /// </summary>
    internal bool TryBeginPrompt(DesktopCrashRecord record, out DesktopCrashRecord promptRecord)
    {
        promptRecord = null;
        if (record == null)
        {
            return false;
        }

        var index = _promptsInFlight.FindIndex(inFlight => SharesAnchor(inFlight, record));
        if (index < 0)
        {
            _promptsInFlight.Add(record);
            return true;
        }

        var current = _promptsInFlight[index];
        if (!BringsNewArtifacts(current, record))
        {
            return false;
        }

        _promptsInFlight[index] = record;
        promptRecord = record;
        return false;
    }

    /// <summary>
    /// A report was submitted: the incident, with every anchor its prompt saw, is finished.
    /// </summary>
    internal void Confirm(DesktopCrashRecord record)
    {
        Finish(record, reported: true);
    }

    /// <summary>
    /// The prompt was not shown: the incident may be offered again.
    /// </summary>
    internal void Revert(DesktopCrashRecord record)
    {
        if (record == null)
        {
            return;
        }

        _promptsInFlight.RemoveAll(inFlight => ReferenceEquals(inFlight, record) || SharesAnchor(inFlight, record));
    }

    /// <summary>
    /// Finishes the incident without a report (old or suppressed crashes).
    /// </summary>
    internal void MarkProcessed(DesktopCrashRecord record)
    {
        Finish(record, reported: false);
    }

    internal List<string> GetProcessedFingerprints()
    {
        return _fingerprints.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal List<string> GetProcessedAnchorKeys()
    {
        return _anchorKeys.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal List<DesktopCrashProcessedIncident> GetProcessedIncidents()
    {
        return _processedIncidents.ToList();
    }

    private void Finish(DesktopCrashRecord record, bool reported)
    {
        if (record == null)
        {
            return;
        }

        var records = new List<DesktopCrashRecord> { record };
        records.AddRange(_promptsInFlight.Where(inFlight => !ReferenceEquals(inFlight, record) && SharesAnchor(inFlight, record)));
        _promptsInFlight.RemoveAll(records.Contains);

        foreach (var finished in records)
        {
            if (!string.IsNullOrWhiteSpace(finished.Fingerprint))
            {
                _fingerprints.Add(finished.Fingerprint);
            }

            foreach (var key in finished.GetAnchorKeys())
            {
                _anchorKeys.Add(key);
            }
        }

        var incident = FindIncident(record);
        if (incident == null)
        {
            _processedIncidents.Add(CreateIncident(record, reported));
            incident = _processedIncidents[_processedIncidents.Count - 1];
        }

        foreach (var key in records.SelectMany(finished => finished.GetAnchorKeys()))
        {
            if (!incident.AnchorKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                incident.AnchorKeys.Add(key);
            }
        }

        incident.Fingerprint = record.Fingerprint ?? incident.Fingerprint;
        incident.IdentityHash = string.IsNullOrWhiteSpace(record.IdentityHash) ? incident.IdentityHash : record.IdentityHash;
        incident.Reported |= reported;
        incident.ProcessedUtc = DateTime.UtcNow;
    }

    private DesktopCrashProcessedIncident? FindIncident(DesktopCrashRecord record)
    {
        var anchorKeys = record.GetAnchorKeys();
        return _processedIncidents.FirstOrDefault(incident =>
            (!string.IsNullOrWhiteSpace(record.IdentityHash)
                && string.Equals(incident.IdentityHash, record.IdentityHash, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(record.Fingerprint)
                && string.Equals(incident.Fingerprint, record.Fingerprint, StringComparison.OrdinalIgnoreCase))
            || (incident.AnchorKeys ?? new List<string>()).Intersect(anchorKeys, StringComparer.OrdinalIgnoreCase).Any());
    }

    private static DesktopCrashProcessedIncident CreateIncident(DesktopCrashRecord record, bool reported)
    {
        return new DesktopCrashProcessedIncident
        {
            IdentityHash = record.IdentityHash ?? string.Empty,
            Fingerprint = record.Fingerprint ?? string.Empty,
            AnchorKeys = record.GetAnchorKeys().ToList(),
            OccurredUtc = record.OccurredUtc,
            ProcessedUtc = DateTime.UtcNow,
            Reported = reported
        };
    }

    private static bool SharesAnchor(DesktopCrashRecord first, DesktopCrashRecord second)
    {
        return first.GetAnchorKeys().Intersect(second.GetAnchorKeys(), StringComparer.OrdinalIgnoreCase).Any();
    }

    /// <summary>
    /// A CER session, a dump or AutoCAD logs the showing prompt does not have.
    /// </summary>
    private static bool BringsNewArtifacts(DesktopCrashRecord current, DesktopCrashRecord candidate)
    {
        if (candidate.GetAnchorKeys().Except(current.GetAnchorKeys(), StringComparer.OrdinalIgnoreCase).Any())
        {
            return true;
        }

        var currentLogs = current.AutoCadCrashLogPaths ?? Array.Empty<string>();
        return (candidate.AutoCadCrashLogPaths ?? Array.Empty<string>())
            .Except(currentLogs, StringComparer.OrdinalIgnoreCase)
            .Any();
    }
}
