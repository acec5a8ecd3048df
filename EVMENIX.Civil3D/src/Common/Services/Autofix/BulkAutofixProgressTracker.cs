namespace EVMENIX.Civil3D.Common.Services.Autofix;

using System;

/// <summary>
/// Rate-limited running tallies for one bulk-autofix phase:
/// Total/Completed/Resolved/Failed/Skipped/Dismissed snapshots taken at a bounded cadence.
/// </summary>
public sealed class BulkAutofixProgressTracker
{
    private readonly TimeSpan _minInterval;
    private readonly Func<DateTimeOffset> _clock;
    private DateTimeOffset? _lastEmittedAt;

    public BulkAutofixProgressTracker(
        int total,
        TimeSpan minInterval,
        Func<DateTimeOffset>? clock = null)
    {
        // A negative total is clamped to 0, and a negative interval behaves like no rate limit.
        // The clock is injectable so the cadence can be tested without waiting.
        Total = Math.Max(0, total);
        _minInterval = minInterval < TimeSpan.Zero ? TimeSpan.Zero : minInterval;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public int Total { get; }
    public int Completed { get; private set; }
    public int Resolved { get; private set; }
    public int Failed { get; private set; }
    public int Skipped { get; private set; }
    public int Dismissed { get; private set; }

    /// <summary>Folds one item's outcome into the tallies.</summary>
    public void Record(BulkAutofixItemOutcome outcome)
    {
        // Completed counts every recorded outcome, including any value outside the four named
        // ones, which adds to no bucket.
        Completed++;
        switch (outcome)
        {
            case BulkAutofixItemOutcome.Resolved: Resolved++; break;
            case BulkAutofixItemOutcome.Failed: Failed++; break;
            case BulkAutofixItemOutcome.Skipped: Skipped++; break;
            case BulkAutofixItemOutcome.Dismissed: Dismissed++; break;
        }
    }

    /// <summary>Returns a snapshot when the rate limit allows one — <paramref name="force"/> bypasses the limit,
    /// which is how a phase's final snapshot always lands.</summary>
    public bool TryTakeSnapshot(string phase, bool force, out BulkAutofixProgressSnapshot? snapshot)
    {
        DateTimeOffset now = _clock();
        // The first call always emits because nothing has been emitted yet. After that, a
        // non-forced call inside the interval returns false and leaves the timer untouched.
        if (!force && _lastEmittedAt.HasValue && now - _lastEmittedAt.Value < _minInterval)
        {
            snapshot = null;
            return false;
        }

        // Forced snapshots also restart the interval.
        _lastEmittedAt = now;
        snapshot = Snapshot(phase);
        return true;
    }

    public BulkAutofixProgressSnapshot Snapshot(string phase) => new()
    {
        Total = Total,
        Completed = Completed,
        Resolved = Resolved,
        Failed = Failed,
        Skipped = Skipped,
        Dismissed = Dismissed,
        Phase = phase ?? string.Empty
    };
}

/// <summary>One sample of a phase's running tallies.</summary>
public sealed class BulkAutofixProgressSnapshot
{
    public int Total { get; set; }

    public int Completed { get; set; }

    public int Resolved { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public int Dismissed { get; set; }

    /// <summary>Which phase the snapshot describes.</summary>
    public string Phase { get; set; } = string.Empty;
}
