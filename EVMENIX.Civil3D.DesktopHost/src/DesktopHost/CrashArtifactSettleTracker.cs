using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// Tells when a crash's artifacts have stopped changing: a record is stable once its fingerprint
/// (paths, sizes, write times) has stayed the same for the settle delay, counted from the last
/// write when that is earlier than the first sighting.
/// </summary>
internal sealed class CrashArtifactSettleTracker
{
    /// <summary>
    /// Sightings not renewed for this long are forgotten.
    /// </summary>
    private static readonly TimeSpan ForgetAfter = TimeSpan.FromHours(1);

    private readonly TimeSpan _settleDelay;
    private readonly object _lock = new();
    private readonly Dictionary<string, Sighting> _sightings = new(StringComparer.OrdinalIgnoreCase);

    internal CrashArtifactSettleTracker(TimeSpan settleDelay)
    {
        _settleDelay = settleDelay < TimeSpan.Zero ? TimeSpan.Zero : settleDelay;
    }

    internal bool IsStable(DesktopCrashRecord record, DateTime nowUtc)
    {
        if (record == null || !record.HasCrashAnchor())
        {
            return false;
        }

        var key = record.GetAnchorKeys()[0];
        var fingerprint = record.Fingerprint ?? string.Empty;
        lock (_lock)
        {
            Forget(nowUtc);
            if (!_sightings.TryGetValue(key, out var sighting) || !string.Equals(sighting.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                var since = record.LastWriteUtc > DateTime.MinValue && record.LastWriteUtc < nowUtc
                    ? record.LastWriteUtc
                    : nowUtc;
                sighting = new Sighting(fingerprint, since, nowUtc);
            }
            else
            {
                sighting = new Sighting(fingerprint, sighting.UnchangedSinceUtc, nowUtc);
            }

            _sightings[key] = sighting;
            return nowUtc - sighting.UnchangedSinceUtc >= _settleDelay;
        }
    }

    private void Forget(DateTime nowUtc)
    {
        foreach (var stale in _sightings.Where(entry => nowUtc - entry.Value.LastSeenUtc > ForgetAfter).Select(entry => entry.Key).ToList())
        {
            _sightings.Remove(stale);
        }
    }

    private readonly record struct Sighting(string Fingerprint, DateTime UnchangedSinceUtc, DateTime LastSeenUtc);
}
