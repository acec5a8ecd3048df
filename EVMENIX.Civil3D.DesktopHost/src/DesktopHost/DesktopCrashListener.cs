/*
 * Watches three folders of AutoCAD crash output: WER dumps, CER session folders and AutoCAD crash
 * logs. It groups the files that belong to one crash into a DesktopCrashRecord and calls the host
 * callback once per new incident, so the user can file a bug report. File watcher events, a
 * 30-second poll and a one-time backlog scan at startup all feed one debounced evaluation step.
 * That step is serialized by a semaphore. It waits until the artifacts stop changing, decides
 * whether to prompt, suppress or enrich a prompt already shown, and records the outcome in a JSON
 * state file. The state file keeps incidents from being shown twice across restarts. Start must be
 * called after construction, and Dispose stores the stop time that the next session's backlog
 * window begins from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// Owns the watchers, timers and incident state. Callers see it only through Start, the confirm and
/// revert calls after a prompt, the enrichment event and Dispose.
/// </summary>
internal sealed class DesktopCrashListener : IDisposable
{
    /// <summary>
    /// Serves two purposes: how far before host start the poll looks back, and how far around an
    /// anchor time related WER, CER and log artifacts are searched.
    /// </summary>
    private static readonly TimeSpan CorrelationWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Each new artifact event restarts this delay, so a burst of writes becomes one evaluation.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Backlog crashes older than this are never prompted. At startup they are marked as processed
    /// without a prompt.
    /// </summary>
    private static readonly TimeSpan BacklogPromptMaxAge = TimeSpan.FromHours(2);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Used only in the timeout log message. The live loop's own bound is 80 attempts × 250 ms,
    /// about 20 seconds.
    /// </summary>
    private static readonly TimeSpan LiveEvaluationMaxWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Passed to the settle tracker, which decides when a record's files have stopped changing.
    /// </summary>
    private static readonly TimeSpan FileSettleDelay = TimeSpan.FromMilliseconds(750);
    private readonly Action<DesktopCrashRecord> _onCrashDetected;
    private readonly string _crashDirectoryPath;
    private readonly string _cerRootDirectoryPath;
    private readonly string _stateFilePath;
    /// <summary>
    /// Holds processed fingerprints, anchor keys and incidents, and tracks prompts in flight. Every
    /// access goes through _stateLock.
    /// </summary>
    private readonly DesktopCrashIncidentState _incidentState;
    private readonly CrashArtifactSettleTracker _settleTracker;
    /// <summary>
    /// Guards _incidentState, _lastHostStopUtc and the writes to the state file.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly object _debounceLock = new();
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Allows only one evaluation or publish task at a time, so two paths cannot prompt for the
    /// same incident at once.
    /// </summary>
    private readonly SemaphoreSlim _evaluationGate = new(1, 1);
    private FileSystemWatcher _werWatcher;
    private FileSystemWatcher _cerWatcher;
    private FileSystemWatcher _autoCadLogWatcher;
    private Timer _debounceTimer;
    private Timer _pollTimer;
    /// <summary>
    /// Set in Start. The poll uses it as the reference point for its lookback window.
    /// </summary>
    private DateTime _hostStartedUtc;
    /// <summary>
    /// Loaded from the previous session's state file and rewritten in Dispose. MinValue means no
    /// earlier stop is known.
    /// </summary>
    private DateTime _lastHostStopUtc;
    /// <summary>
    /// Set to 1 only by ScheduleBacklogEvaluation. Watcher events and the poll reset it to 0, which
    /// turns the next evaluation into a live one.
    /// </summary>
    private int _isBacklogEvaluation;
    private int _disposed;

    /// <summary>
    /// Raised instead of a new prompt when a later evaluation finds more artifacts for an incident
    /// whose prompt is already showing.
    /// </summary>
    internal event Action<DesktopCrashRecord> CrashRecordEnriched;

    private bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    private bool IsBacklogEvaluation => Volatile.Read(ref _isBacklogEvaluation) != 0;

    internal DesktopCrashListener(Action<DesktopCrashRecord> onCrashDetected)
    {
        // The state file is read here, before Start, so the incident history and last stop time
        // are in place before any watcher fires.
        _onCrashDetected = onCrashDetected ?? throw new ArgumentNullException(nameof(onCrashDetected));
        _crashDirectoryPath = DesktopCrashDumpConfigurator.GetCrashDumpDirectory();
        _cerRootDirectoryPath = DesktopCrashDumpConfigurator.GetCerRootDirectory();
        _stateFilePath = DesktopHostPaths.GetCrashListenerStatePath();
        var state = LoadState();
        _incidentState = new DesktopCrashIncidentState(
            state.Fingerprints,
            state.ArtifactKeys,
            state.ProcessedIncidents
        );
        _settleTracker = new CrashArtifactSettleTracker(FileSettleDelay);
        // Later bounds the backlog window: only crashes after the previous shutdown count as
        // backlog candidates.
        _lastHostStopUtc = state.LastHostStopUtc;
    }

    internal void Start()
    {
        if (IsDisposed)
            return;

        // Set first, because the poll timer and the startup poll compute their lookback from it.
        _hostStartedUtc = DateTime.UtcNow;
        Directory.CreateDirectory(_crashDirectoryPath);
        Directory.CreateDirectory(_cerRootDirectoryPath);

        WebView2InitLogger.Instance.LogMessage(
            $"[DesktopHost][Crash] Listener starting wer={_crashDirectoryPath} cer={_cerRootDirectoryPath} acLogs={DesktopCrashDumpConfigurator.GetAutoCadCrashLogDirectory()} lastHostStopUtc={(_lastHostStopUtc == DateTime.MinValue ? "<none>" : _lastHostStopUtc.ToString("o"))}");

        // Old dumps and bundles are pruned before the watchers start, so the pruning deletions are
        // not seen as new crash events.
        DesktopCrashDumpConfigurator.PruneExcessWerDumps();
        DesktopHostPaths.PruneOldCrashBundleDirectories();
        SetupWatchers();
        StartPollTimer();
        // Runs synchronously under the state lock. Old incidents are therefore marked before the
        // debounced backlog evaluation starts 5 seconds later.
        SilentlyMarkHistoricalIncidents();
        ScheduleBacklogEvaluation();
        // A single extra poll 15 seconds after start, well before the first timer tick at 30
        // seconds. It runs without awaiting, and Dispose cancels its delay.
        _ = PollAfterStartupAsync();
    }

    private async Task PollAfterStartupAsync()
    {
        try
        {
            // Cancellation of this delay only happens in Dispose. It is caught below and ends the
            // task quietly.
            await Task.Delay(TimeSpan.FromSeconds(15), _lifetimeCancellation.Token).ConfigureAwait(false);
            if (!IsDisposed)
                PollForMissedCrashArtifacts();
        }
        catch (TaskCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// Marks old WER/CER incidents as processed without showing a prompt.
    /// </summary>
    private void SilentlyMarkHistoricalIncidents()
    {
        // Example: at 14:00 UTC the cutoff is 12:00. An artifact anchored at 11:30 is marked
        // silently, while one at 12:30 is left for the backlog evaluation.
        var cutoff = DateTime.UtcNow.Subtract(BacklogPromptMaxAge);
        var markedAny = false;

        lock (_stateLock)
        {
            // MinValue as the bound lists every dump and CER session still on disk, whatever its
            // age.
            foreach (var artifactPath in CollectRecentAnchorPaths(DateTime.MinValue))
            {
                var anchorUtc = ResolveAnchorUtc(artifactPath);
                if (anchorUtc >= cutoff)
                    continue;

                var record = BuildCrashRecord(artifactPath);
                if (record == null || IsIncidentAlreadyProcessed(record))
                    continue;

                MarkIncidentProcessed(record);
                markedAny = true;
            }

            // The state file is written only when something changed, and once for the whole batch.
            if (markedAny)
                SaveState();
        }
    }

    private void SetupWatchers()
    {
        // Only top-level files matching acad*.dmp raise events. Created and Changed both lead to
        // the same debounced evaluation.
        _werWatcher = new FileSystemWatcher(_crashDirectoryPath, "acad*.dmp")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _werWatcher.Created += OnLiveArtifactChanged;
        _werWatcher.Changed += OnLiveArtifactChanged;
        _werWatcher.Error += OnWatcherError;
        _werWatcher.EnableRaisingEvents = true;

        // Subdirectories are included because CER sessions sit two levels below the root. Paths
        // under that root that should be ignored are filtered out in OnLiveArtifactChanged.
        _cerWatcher = new FileSystemWatcher(_cerRootDirectoryPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName
                | NotifyFilters.DirectoryName
                | NotifyFilters.Size
                | NotifyFilters.LastWrite
        };
        _cerWatcher.Created += OnLiveArtifactChanged;
        _cerWatcher.Changed += OnLiveArtifactChanged;
        _cerWatcher.Error += OnWatcherError;
        _cerWatcher.EnableRaisingEvents = true;

        var autoCadLogDirectory = DesktopCrashDumpConfigurator.GetAutoCadCrashLogDirectory();
        // Matches the temporary crash log files that AutoCAD writes into its log folder.
        _autoCadLogWatcher = new FileSystemWatcher(autoCadLogDirectory, "ac$*.tmp")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _autoCadLogWatcher.Created += OnLiveArtifactChanged;
        _autoCadLogWatcher.Changed += OnLiveArtifactChanged;
        _autoCadLogWatcher.Error += OnWatcherError;
        _autoCadLogWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// A watcher error can mean lost events. A null-path evaluation anchors at the current time and
    /// searches near it, which covers artifacts that arrived during the gap.
    /// </summary>
    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        if (IsDisposed)
            return;

        WebView2InitLogger.Instance.LogMessage(
            "[DesktopHost][Crash] FileSystemWatcher error; scheduling poll recovery",
            e.GetException());
        ScheduleLiveEvaluation(null);
    }

    private void StartPollTimer()
    {
        // Both the first tick and every later tick come after PollInterval. The callback runs on a
        // thread-pool thread.
        _pollTimer = new Timer(
            _ =>
            {
                if (!IsDisposed)
                    PollForMissedCrashArtifacts();
            },
            null,
            PollInterval,
            PollInterval);
    }

    private void PollForMissedCrashArtifacts()
    {
        if (IsDisposed)
            return;

        try
        {
            // Example: if the host started at 10:00, artifacts written from 09:55 onward are
            // considered.
            var notBeforeUtc = _hostStartedUtc.Subtract(CorrelationWindow);
            // Newest first. The loop publishes at most one record per scan and then stops.
            var anchors = CollectRecentAnchorPaths(notBeforeUtc)
                .OrderByDescending(ResolveAnchorUtc);

            foreach (var anchor in anchors)
            {
                var record = BuildCrashRecord(anchor);
                if (record == null)
                    continue;

                // The record is built outside the lock because that involves file-system work.
                // Only the processed check needs the lock.
                lock (_stateLock)
                {
                    if (IsIncidentAlreadyProcessed(record))
                        continue;
                }

                // Records whose files are still changing are skipped. A later tick or watcher
                // event picks them up again.
                if (!IsCrashRecordReadyForPrompt(record))
                    continue;

                WebView2InitLogger.Instance.LogMessage(
                    $"[DesktopHost][Crash] Poll found unprocessed incident identity={record.IdentityHash} cer={record.CerSessionPath ?? "<none>"} wer={record.DumpPath ?? "<none>"}");
                // Clears the backlog flag, so ShouldPromptForIncident applies only the activity
                // check to this record and not the backlog window.
                Interlocked.Exchange(ref _isBacklogEvaluation, 0);
                QueuePublishCrashRecord(record);
                break;
            }
        }
        catch (Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Crash] Poll scan failed", ex);
        }
    }

    private void OnLiveArtifactChanged(object sender, FileSystemEventArgs e)
    {
        if (IsDisposed || e == null)
            return;

        // Events for ignored CER paths are dropped here, before the flag is reset or the debounce
        // timer restarted.
        if (DesktopCrashDumpConfigurator.IsIgnoredCerWatcherPath(e.FullPath))
            return;

        // Any real artifact event turns a pending backlog evaluation into a live one.
        Interlocked.Exchange(ref _isBacklogEvaluation, 0);
        WebView2InitLogger.Instance.LogMessage(
            $"[DesktopHost][Crash] Artifact event {e.ChangeType} {e.FullPath ?? "<unknown>"}");
        ScheduleLiveEvaluation(e.FullPath);
    }

    private void ScheduleBacklogEvaluation()
    {
        if (IsDisposed)
            return;

        // The flag must be set before the timer is armed, because the timer callback reads it when
        // it fires.
        Interlocked.Exchange(ref _isBacklogEvaluation, 1);
        ScheduleLiveEvaluation(null);
    }

    private void ScheduleLiveEvaluation(string artifactPath)
    {
        if (IsDisposed)
            return;

        // Disposal is checked again under the lock, because Dispose may have taken this lock and
        // cleared the timer in the meantime.
        lock (_debounceLock)
        {
            if (IsDisposed)
                return;

            // Replacing the timer cancels the previous pending evaluation. Only the last path seen
            // within the 5 seconds gets evaluated.
            _debounceTimer?.Dispose();
            _debounceTimer = new Timer(_ =>
            {
                EvaluateCrashArtifacts(artifactPath);
            }, null, DebounceDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void EvaluateCrashArtifacts(string artifactPath)
    {
        if (IsDisposed)
            return;

        // The work moves off the timer thread onto a task that waits for _evaluationGate.
        // Exceptions are logged and not rethrown, since nothing awaits this task.
        _ = Task.Run(async () =>
        {
            try
            {
                await _evaluationGate.WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
                try
                {
                    if (!IsDisposed)
                        await EvaluateCrashArtifactsAsync(artifactPath).ConfigureAwait(false);
                }
                finally
                {
                    _evaluationGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Host is shutting down.
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Failed to process crash artifacts", ex);
            }
        });
    }

    /// <summary>
    /// Same gated pattern as EvaluateCrashArtifacts, but it publishes a record that has already
    /// been built and checked by the poll.
    /// </summary>
    private void QueuePublishCrashRecord(DesktopCrashRecord record)
    {
        if (IsDisposed || record == null)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await _evaluationGate.WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
                try
                {
                    if (!IsDisposed)
                        await TryPublishCrashRecordAsync(record).ConfigureAwait(false);
                }
                finally
                {
                    _evaluationGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Host is shutting down.
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][Crash] Failed to publish polled crash record", ex);
            }
        });
    }

    private async Task EvaluateCrashArtifactsAsync(string artifactPath)
    {
        if (IsDisposed)
            return;

        if (IsBacklogEvaluation)
        {
            // Publishes the newest unprocessed crash since the last stop. If that record counts as
            // processed afterwards, for example because it was suppressed and marked, the loop
            // moves on to the next. Otherwise it stops, so at most one backlog prompt is started.
            while (IsBacklogEvaluation && !IsDisposed)
            {
                var backlogRecord = BuildBacklogRecord();
                if (backlogRecord == null)
                    return;

                await TryPublishCrashRecordAsync(backlogRecord).ConfigureAwait(false);

                lock (_stateLock)
                {
                    if (!IsIncidentAlreadyProcessed(backlogRecord))
                        break;
                }
            }

            return;
        }

        // Dumps often appear before CER or AutoCAD logs — wait briefly for a combined bundle.
        const int maxAttempts = 80;
        // Each attempt rebuilds the record from scratch, so files that appear later, such as a CER
        // session or logs arriving after the dump, join the same record.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // A null record means no dump or CER session could be resolved yet, or that the path
            // is one to ignore.
            var record = BuildCrashRecord(artifactPath);
            if (record != null)
            {
                if (!IsCrashRecordReadyForPrompt(record))
                {
                    await Task.Delay(250, _lifetimeCancellation.Token).ConfigureAwait(false);
                    continue;
                }

                await TryPublishCrashRecordAsync(record).ConfigureAwait(false);
                return;
            }

            await Task.Delay(250, _lifetimeCancellation.Token).ConfigureAwait(false);
        }

        // Reached after all 80 attempts without a publishable record. Nothing is marked, so the
        // poll can still find the incident later.
        WebView2InitLogger.Instance.LogMessage(
            $"[DesktopHost][Crash] Live evaluation timed out after {LiveEvaluationMaxWait.TotalSeconds}s artifact={artifactPath ?? "<none>"}");
    }

    private async Task TryPublishCrashRecordAsync(DesktopCrashRecord record)
    {
        if (IsDisposed || record == null)
            return;

        // This can happen when the poll or backlog path publishes directly. A new null-path
        // evaluation is scheduled in place of a prompt.
        if (!IsCrashRecordReadyForPrompt(record))
        {
            WebView2InitLogger.Instance.LogMessage(
                $"[DesktopHost][Crash] Deferring prompt until artifacts finish writing identity={record.IdentityHash}");
            ScheduleLiveEvaluation(null);
            return;
        }

        bool shouldPrompt;
        DesktopCrashRecord promptRecord = null;
        lock (_stateLock)
        {
            // Checked again under the lock. Another task may have handled the same incident after
            // this record was built.
            if (IsIncidentAlreadyProcessed(record))
                return;

            shouldPrompt = ShouldPromptForIncident(record);
            if (shouldPrompt)
            {
                // A non-null promptRecord sends the record to the enrichment path below. A false
                // result with no promptRecord means the record cannot start a prompt, so nothing
                // happens.
                if (!_incidentState.TryBeginPrompt(record, out promptRecord) && promptRecord == null)
                    return;
            }
            else
            {
                // Suppressed incidents are not shown later.
                MarkIncidentProcessed(record);
                // A suppressed incident is marked processed and saved immediately, so neither the
                // poll nor the backlog evaluation returns to it.
                SaveState();
            }
        }

        if (!shouldPrompt)
        {
            var activitySnapshot = record.ReadActivitySnapshot();
            WebView2InitLogger.Instance.LogMessage(
                $"[DesktopHost][Crash] Suppressed incident identity={record.IdentityHash} source={record.SourceKind} occurredUtc={record.OccurredUtc:O} reason={(activitySnapshot.WasActiveNearCrash ? "backlog-window" : "drtwrk-inactive")}");
            return;
        }

        if (promptRecord != null)
        {
            // The in-flight prompt is reverted if disposal happened while the lock was released.
            if (IsDisposed)
            {
                RevertCrashPrompt(record);
                return;
            }

            WebView2InitLogger.Instance.LogMessage(
                $"[DesktopHost][Crash] Enriched in-flight prompt identity={promptRecord.IdentityHash} cer={promptRecord.CerSessionPath ?? "<none>"} acLogs={promptRecord.AutoCadCrashLogPaths?.Count ?? 0}");

            try
            {
                // Exceptions from subscribers are logged so they do not fault the gated task.
                CrashRecordEnriched?.Invoke(promptRecord);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][Crash] Enrichment callback failed", ex);
            }

            return;
        }

        WebView2InitLogger.Instance.LogMessage(
            $"[DesktopHost][Crash] Prompting bug report identity={record.IdentityHash} source={record.SourceKind} wer={record.DumpPath ?? "<none>"} cer={record.CerSessionPath ?? "<none>"} acLogs={record.AutoCadCrashLogPaths?.Count ?? 0}");

        try
        {
            // Disposal is checked again after yielding. If the listener was disposed in the
            // meantime, the prompt state is reverted and the callback is not called.
            await Task.Yield();
            if (IsDisposed)
            {
                RevertCrashPrompt(record);
                return;
            }

            // The callback runs while the evaluation gate is held. A long-running callback delays
            // every other evaluation and publish.
            _onCrashDetected(record);
        }
        catch
        {
            // If the callback throws, the prompt state is reverted so the incident can be offered
            // again. The exception is then rethrown and logged by the caller's handler.
            RevertCrashPrompt(record);
            throw;
        }
    }

    /// <summary>
    /// Called by the host after the user submits a report. It confirms the prompt in the incident
    /// state and prunes old dumps and bundles, since the files are no longer needed.
    /// </summary>
    internal void ConfirmCrashReportSubmitted(DesktopCrashRecord record)
    {
        if (record == null)
            return;

        lock (_stateLock)
        {
            _incidentState.Confirm(record);
            SaveState();
        }

        DesktopCrashDumpConfigurator.PruneExcessWerDumps();
        DesktopHostPaths.PruneOldCrashBundleDirectories();
    }

    /// <summary>
    /// Called when a prompt is abandoned. It undoes TryBeginPrompt in the incident state, so later
    /// evaluations may prompt again.
    /// </summary>
    internal void RevertCrashPrompt(DesktopCrashRecord record)
    {
        if (record == null)
            return;

        lock (_stateLock)
        {
            _incidentState.Revert(record);
            SaveState();
        }
    }

    private bool IsCrashRecordReadyForPrompt(DesktopCrashRecord record)
    {
        if (!HasPromptableArtifacts(record))
            return false;

        // Both conditions must hold: the artifacts are present and complete, and the tracker has
        // seen the record unchanged for at least FileSettleDelay.
        return _settleTracker.IsStable(record, DateTime.UtcNow);
    }

    internal static bool HasPromptableArtifacts(DesktopCrashRecord record)
    {
        if (record == null)
            return false;

        if (!record.HasCrashAnchor())
            return false;

        // A CER session counts only once the configurator reports it ready. A dump counts only
        // while it exists and is not empty.
        if (!string.IsNullOrWhiteSpace(record.CerSessionPath)
            && !DesktopCrashDumpConfigurator.IsCerSessionReadyForPrompt(record.CerSessionPath))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(record.DumpPath))
        {
            var info = new FileInfo(record.DumpPath);
            if (!info.Exists || info.Length <= 0)
                return false;
        }

        return true;
    }

    private bool ShouldPromptForIncident(DesktopCrashRecord record)
    {
        var activitySnapshot = record.ReadActivitySnapshot();

        // Require plugin activity near the crash, for live events and backlog alike.
        if (!activitySnapshot.WasActiveNearCrash)
            return false;

        // Live events need only the activity check. Backlog records must also fall inside the
        // backlog time window.
        if (!IsBacklogEvaluation)
            return true;

        // Example: last stop 12:30, now 14:00. A crash at 12:10 fails the first test, one at 13:00
        // passes both. If the stop was 16:00 the day before, the two-hour limit decides instead.
        var windowStart = _lastHostStopUtc > DateTime.MinValue
            ? _lastHostStopUtc
            : DateTime.UtcNow.Subtract(BacklogPromptMaxAge);

        if (record.OccurredUtc < windowStart)
            return false;

        return record.OccurredUtc >= DateTime.UtcNow.Subtract(BacklogPromptMaxAge);
    }

    private bool IsIncidentAlreadyProcessed(DesktopCrashRecord record)
    {
        var migrated = _incidentState.IsProcessed(record, out var needsPersist);
        // IsProcessed can convert older state entries. The file is then saved right away, while
        // the caller still holds _stateLock.
        if (needsPersist)
            SaveState();

        return migrated;
    }

    private void MarkIncidentProcessed(DesktopCrashRecord record)
    {
        _incidentState.MarkProcessed(record);
    }

    private DesktopCrashRecord BuildBacklogRecord()
    {
        // Same window start as in ShouldPromptForIncident, so candidates are only taken from the
        // range that can actually be prompted.
        var notBeforeUtc = _lastHostStopUtc > DateTime.MinValue
            ? _lastHostStopUtc
            : DateTime.UtcNow.Subtract(BacklogPromptMaxAge);

        var anchors = CollectRecentAnchorPaths(notBeforeUtc)
            .OrderByDescending(ResolveAnchorUtc);

        foreach (var artifactPath in anchors)
        {
            var record = BuildCrashRecord(artifactPath);
            if (record == null)
                continue;

            lock (_stateLock)
            {
                if (IsIncidentAlreadyProcessed(record))
                    continue;
            }

            return record;
        }

        return null;
    }

    /// <summary>
    /// Returns the paths of dumps and CER session folders that evaluation can start from. The
    /// folders are read again on every call, not cached.
    /// </summary>
    private static IEnumerable<string> CollectRecentAnchorPaths(DateTime notBeforeUtc)
    {
        var paths = new List<string>();
        var werDirectory = DesktopCrashDumpConfigurator.GetCrashDumpDirectory();
        if (Directory.Exists(werDirectory))
        {
            // Empty dumps are left out, because a dump that is still being created cannot yet
            // serve as an anchor.
            paths.AddRange(
                Directory.GetFiles(werDirectory, "acad*.dmp", SearchOption.TopDirectoryOnly)
                    .Select(dumpPath => new FileInfo(dumpPath))
                    .Where(info => info.Exists && info.Length > 0 && info.LastWriteTimeUtc >= notBeforeUtc)
                    .Select(info => info.FullName));
        }

        var cerRootDirectory = DesktopCrashDumpConfigurator.GetCerRootDirectory();
        if (Directory.Exists(cerRootDirectory))
        {
            // CER sessions are searched exactly two levels below the root: root, then an
            // intermediate folder, then the session folder.
            foreach (var tempDirectory in Directory.GetDirectories(cerRootDirectory))
            {
                foreach (var sessionDirectory in Directory.GetDirectories(tempDirectory))
                {
                    if (!DesktopCrashDumpConfigurator.IsCerSessionDirectory(sessionDirectory))
                        continue;

                    var info = new DirectoryInfo(sessionDirectory);
                    if (info.LastWriteTimeUtc >= notBeforeUtc)
                        paths.Add(info.FullName);
                }
            }
        }

        return paths;
    }

    private static DesktopCrashRecord BuildCrashRecord(string artifactPath)
    {
        var anchorUtc = ResolveAnchorUtc(artifactPath);
        // MinValue from ResolveAnchorUtc means the path cannot anchor a crash, such as an ignored
        // CER file or an unknown file type.
        if (anchorUtc == DateTime.MinValue)
            return null;

        return BuildCrashRecordAtAnchor(anchorUtc, artifactPath);
    }

    private static DesktopCrashRecord BuildCrashRecordAtAnchor(DateTime anchorUtc, string artifactPath)
    {
        // Kept apart from resolvedCerPath. It shows whether this evaluation started from a CER
        // path, and that decides which artifact wins a conflict below.
        var cerSessionPath = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath);
        // The starting path is used directly if it is a WER dump. Otherwise the nearest dump
        // within five minutes of the anchor is used.
        var werDumpPath = ResolveWerDumpPath(artifactPath)
            ?? DesktopCrashDumpConfigurator.FindWerDumpNear(anchorUtc, CorrelationWindow);
        var resolvedCerPath = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath)
            ?? DesktopCrashDumpConfigurator.FindCerSessionNear(anchorUtc, CorrelationWindow);
        var autoCadCrashLogPaths = ResolveAutoCadCrashLogPaths(artifactPath, anchorUtc);

        var werSizeBytes = 0L;
        var werLastWriteUtc = DateTime.MinValue;
        // MinValue and MaxValue serve as markers for a missing artifact. MaxUtc and MinUtc skip
        // them when the times are combined.
        var werOccurredUtc = DateTime.MaxValue;

        if (!string.IsNullOrWhiteSpace(werDumpPath))
        {
            var werInfo = new FileInfo(werDumpPath);
            if (!werInfo.Exists || werInfo.Length <= 0)
                werDumpPath = null;
            else
            {
                werSizeBytes = werInfo.Length;
                werLastWriteUtc = werInfo.LastWriteTimeUtc;
                werOccurredUtc = DesktopCrashRecord.ResolveWerOccurredUtc(werDumpPath, werInfo.CreationTimeUtc);
            }
        }

        // Without a dump or a CER session there is nothing to report, even when AutoCAD logs
        // exist.
        if (string.IsNullOrWhiteSpace(werDumpPath) && string.IsNullOrWhiteSpace(resolvedCerPath))
            return null;

        var cerSizeBytes = 0L;
        var cerLastWriteUtc = DateTime.MinValue;
        var cerCreatedUtc = DateTime.MaxValue;
        if (!string.IsNullOrWhiteSpace(resolvedCerPath))
        {
            var cerDir = new DirectoryInfo(resolvedCerPath);
            if (!cerDir.Exists)
                return null;

            // Only top-level files count toward the CER size, and the session's creation time
            // becomes the earliest creation time among those files.
            cerSizeBytes = cerDir.GetFiles("*", SearchOption.TopDirectoryOnly)
                .Sum(file => file.Length);
            cerLastWriteUtc = cerDir.LastWriteTimeUtc;
            cerCreatedUtc = cerDir.CreationTimeUtc;
            foreach (var file in cerDir.GetFiles("*", SearchOption.TopDirectoryOnly))
            {
                if (file.CreationTimeUtc < cerCreatedUtc)
                    cerCreatedUtc = file.CreationTimeUtc;
            }
        }

        var processId = DesktopCrashRecord.ResolveProcessId(werDumpPath);
        // A dump and a CER session found by time alone may come from different crashes. Both
        // activity snapshots are compared, and if they disagree one side is dropped.
        if (!string.IsNullOrWhiteSpace(werDumpPath)
            && !string.IsNullOrWhiteSpace(resolvedCerPath)
            && !DesktopCrashRecord.CanCombineCrashArtifacts(
                processId,
                PluginActivityTracker.ReadSnapshot(werOccurredUtc, processId, false),
                PluginActivityTracker.ReadSnapshot(cerCreatedUtc, 0, true)))
        {
            // The artifacts cannot be combined — keep the one this evaluation started from.
            if (!string.IsNullOrWhiteSpace(cerSessionPath))
            {
                // The evaluation started from the CER session, so the dump is the side to discard.
                werDumpPath = null;
                werSizeBytes = 0L;
                werLastWriteUtc = DateTime.MinValue;
                werOccurredUtc = DateTime.MaxValue;
                processId = 0;
            }
            else
            {
                // The evaluation started from a dump or a log, so the CER session is the side to
                // discard.
                resolvedCerPath = null;
                cerSizeBytes = 0L;
                cerLastWriteUtc = DateTime.MinValue;
                cerCreatedUtc = DateTime.MaxValue;
            }
        }

        var autoCadLogSizeBytes = 0L;
        var autoCadLogLastWriteUtc = DateTime.MinValue;
        // Missing or empty log files add neither size nor write time, but they still count toward
        // SourceKind and the fingerprint.
        foreach (var logPath in autoCadCrashLogPaths.Select(logPath => new FileInfo(logPath)))
        {
            if (!logPath.Exists || logPath.Length <= 0)
                continue;

            autoCadLogSizeBytes += logPath.Length;
            if (logPath.LastWriteTimeUtc > autoCadLogLastWriteUtc)
                autoCadLogLastWriteUtc = logPath.LastWriteTimeUtc;
        }

        var lastWriteUtc = MaxUtc(werLastWriteUtc, cerLastWriteUtc, autoCadLogLastWriteUtc);
        // Example: dump time 10:02:05 and CER created 10:02:03 give 10:02:03. With neither
        // present, the anchor time is used.
        var occurredUtc = MinUtc(werOccurredUtc, cerCreatedUtc);
        if (occurredUtc == DateTime.MaxValue)
            occurredUtc = anchorUtc;

        var totalSizeBytes = werSizeBytes + cerSizeBytes + autoCadLogSizeBytes;
        // Flags combine. A dump plus logs gives WerDump | AutoCadCrashLog.
        var sourceKind = DesktopCrashSourceKind.None;
        if (!string.IsNullOrWhiteSpace(werDumpPath))
            sourceKind |= DesktopCrashSourceKind.WerDump;
        if (!string.IsNullOrWhiteSpace(resolvedCerPath))
            sourceKind |= DesktopCrashSourceKind.CerSession;
        if (autoCadCrashLogPaths.Count > 0)
            sourceKind |= DesktopCrashSourceKind.AutoCadCrashLog;

        // The fingerprint includes sizes and write times, so it changes while files are still
        // being written. The settle tracker has to see it unchanged before a prompt is allowed.
        var fingerprint = BuildFingerprint(
            werDumpPath,
            werSizeBytes,
            werLastWriteUtc,
            resolvedCerPath,
            cerLastWriteUtc,
            autoCadCrashLogPaths);

        // Only records with a dump can be uploaded, up to 21474836480 bytes (20 GiB).
        var isUploadable = !string.IsNullOrWhiteSpace(werDumpPath)
            && werSizeBytes <= 21474836480;

        return new DesktopCrashRecord
        {
            SourceKind = sourceKind,
            DumpPath = werDumpPath,
            CerSessionPath = resolvedCerPath,
            AutoCadCrashLogPaths = autoCadCrashLogPaths.ToArray(),
            SizeBytes = totalSizeBytes,
            DumpSizeBytes = werSizeBytes,
            DumpLastWriteUtc = werLastWriteUtc,
            OccurredUtc = occurredUtc,
            LastWriteUtc = lastWriteUtc,
            Fingerprint = fingerprint,
            IdentityHash = ComputeHash(fingerprint),
            IsUploadable = isUploadable,
            ProcessId = processId
        };
    }

    /// <summary>
    /// MinValue entries are skipped. If nothing is left, MaxValue is returned, which the caller
    /// replaces with the anchor time.
    /// </summary>
    private static DateTime MinUtc(params DateTime[] values)
    {
        return values
            .Where(value => value != DateTime.MinValue)
            .DefaultIfEmpty(DateTime.MaxValue)
            .Min();
    }

    private static DateTime ResolveAnchorUtc(string artifactPath)
    {
        // A null path comes from backlog and recovery evaluations. Anchoring at the current time
        // searches for artifacts near now.
        if (string.IsNullOrWhiteSpace(artifactPath))
            return DateTime.UtcNow;

        // Checks for an existing file run in this order: a file inside a CER session takes the
        // session folder's time, then logs, and ignored CER files are rejected.
        if (File.Exists(artifactPath))
        {
            var sessionDir = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath);
            if (!string.IsNullOrWhiteSpace(sessionDir))
                return new DirectoryInfo(sessionDir).LastWriteTimeUtc;

            if (DesktopCrashDumpConfigurator.IsAutoCadCrashLogFile(artifactPath))
                return new FileInfo(artifactPath).LastWriteTimeUtc;

            if (DesktopCrashDumpConfigurator.IsIgnoredCerWatcherPath(artifactPath))
                return DateTime.MinValue;
        }

        // Otherwise a dump path, a CER session folder path or a log path is accepted by name
        // alone. Any other path returns MinValue.
        if (ResolveWerDumpPath(artifactPath) != null)
            return new FileInfo(artifactPath).LastWriteTimeUtc;

        var resolvedSession = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath);
        if (!string.IsNullOrWhiteSpace(resolvedSession))
            return new DirectoryInfo(resolvedSession).LastWriteTimeUtc;

        if (DesktopCrashDumpConfigurator.IsAutoCadCrashLogFile(artifactPath))
            return new FileInfo(artifactPath).LastWriteTimeUtc;

        return DateTime.MinValue;
    }

    private static IReadOnlyList<string> ResolveAutoCadCrashLogPaths(string artifactPath, DateTime anchorUtc)
    {
        // A log that starts an evaluation is used alone. Any other starting point collects all
        // logs within five minutes of the anchor.
        if (DesktopCrashDumpConfigurator.IsAutoCadCrashLogFile(artifactPath))
            return new[] { artifactPath };

        return DesktopCrashDumpConfigurator.FindAutoCadCrashLogsNear(anchorUtc, CorrelationWindow);
    }

    private static string ResolveWerDumpPath(string artifactPath)
    {
        if (DesktopCrashDumpConfigurator.IsWerDumpFilePath(artifactPath))
            return artifactPath;

        return null;
    }

    private static string BuildFingerprint(
        string werDumpPath,
        long werSizeBytes,
        DateTime werLastWriteUtc,
        string cerSessionPath,
        DateTime cerLastWriteUtc,
        IReadOnlyList<string> autoCadCrashLogPaths)
    {
        // Logs are sorted case-insensitively so the fingerprint does not depend on the order files
        // are listed in. Each log adds path, length and write ticks.
        var autoCadPart = string.Join(
            ";",
            (autoCadCrashLogPaths ?? Array.Empty<string>())
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Select(path =>
                {
                    var info = new FileInfo(path);
                    return $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
                }));

        // Format: dump|size|ticks|cer|ticks|logs. Missing paths become empty strings. A record
        // with only a CER session therefore starts with "|0|0|".
        return $"{werDumpPath ?? string.Empty}|{werSizeBytes}|{werLastWriteUtc.Ticks}|{cerSessionPath ?? string.Empty}|{cerLastWriteUtc.Ticks}|{autoCadPart}";
    }

    private static DateTime MaxUtc(params DateTime[] values)
    {
        var max = DateTime.MinValue;
        foreach (var value in values)
        {
            if (value > max)
                max = value;
        }

        return max;
    }

    /// <summary>
    /// A missing file, an unreadable file or invalid JSON yields empty state with LastHostStopUtc
    /// at MinValue, so all history is lost.
    /// </summary>
    private CrashListenerState LoadState()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                var json = File.ReadAllText(_stateFilePath).Trim();

                // Migrate flat fingerprint list from pre-state-file versions.
                if (json.StartsWith("[", StringComparison.Ordinal))
                {
                    // An older file holding only a JSON array of fingerprint strings is turned
                    // into state, and artifact keys are rebuilt from it.
                    var legacyList = JsonConvert.DeserializeObject<List<string>>(json)
                        ?? new List<string>();
                    return new CrashListenerState
                    {
                        Fingerprints = legacyList,
                        ArtifactKeys = BuildArtifactKeysFromLegacyFingerprints(legacyList)
                    };
                }

                // Null lists are replaced with empty ones, because the incident state is built
                // from these lists.
                var state = JsonConvert.DeserializeObject<CrashListenerState>(json)
                    ?? new CrashListenerState();
                state.Fingerprints = state.Fingerprints ?? new List<string>();
                state.ArtifactKeys = state.ArtifactKeys ?? new List<string>();
                state.ProcessedIncidents = state.ProcessedIncidents ?? new List<DesktopCrashProcessedIncident>();
                return state;
            }
        }
        catch
        {
            // Ignore invalid state and start fresh.
        }

        return new CrashListenerState();
    }

    /// <summary>
    /// Builds anchor keys from legacy composite fingerprints: <c>dumpPath|size|ticks|cerPath|...</c>
    /// </summary>
    private static List<string> BuildArtifactKeysFromLegacyFingerprints(IEnumerable<string> fingerprints)
    {
        // The set ignores case, so paths differing only in case give one key. The keys are stored
        // lowercase with a wer: or cer: prefix.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fingerprint in fingerprints)
        {
            if (string.IsNullOrWhiteSpace(fingerprint))
                continue;

            var parts = fingerprint.Split('|');
            // Field 0 of a fingerprint is the dump path and field 3 is the CER path, following
            // BuildFingerprint's order.
            if (parts.Length >= 1 && parts[0].EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                keys.Add($"wer:{parts[0].ToLowerInvariant()}");

            if (parts.Length >= 4 && parts[3].IndexOf(@"Autodesk\CER\", StringComparison.OrdinalIgnoreCase) >= 0)
                keys.Add($"cer:{parts[3].ToLowerInvariant()}");
        }

        return keys.OrderBy(value => value).ToList();
    }

    /// <summary>
    /// Must be called with _stateLock held, since it reads _incidentState and _lastHostStopUtc.
    /// Failures are logged and never thrown.
    /// </summary>
    private void SaveState()
    {
        try
        {
            var directory = Path.GetDirectoryName(_stateFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var state = new CrashListenerState
            {
                Fingerprints = _incidentState.GetProcessedFingerprints(),
                ArtifactKeys = _incidentState.GetProcessedAnchorKeys(),
                ProcessedIncidents = _incidentState.GetProcessedIncidents(),
                LastHostStopUtc = _lastHostStopUtc
            };

            // The state is written to a uniquely named temp file and then swapped in, so a crash
            // during the write does not leave a partly written state file.
            var tempPath = _stateFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(state, Formatting.Indented));
                if (File.Exists(_stateFilePath))
                    File.Replace(tempPath, _stateFilePath, null);
                else
                    File.Move(tempPath, _stateFilePath);
            }
            finally
            {
                // Removes the temp file if the replace or move failed.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost][Crash] Failed to persist crash listener state", ex);
        }
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the UTF-8 fingerprint, 64 characters. Equal
    /// fingerprints give equal IdentityHash values.
    /// </summary>
    private static string ComputeHash(string value)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(value);
        var hash = sha256.ComputeHash(bytes);
        return BitConverter.ToString(hash).Replace("-", string.Empty);
    }

    public void Dispose()
    {
        // Only the first call does anything. Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first ends pending delays and gate waits, so queued tasks stop without
        // prompting.
        _lifetimeCancellation.Cancel();

        lock (_debounceLock)
        {
            _debounceTimer?.Dispose();
            _debounceTimer = null;
        }

        if (_pollTimer != null)
        {
            _pollTimer.Dispose();
            _pollTimer = null;
        }

        // The stop time is saved before the watchers are torn down. The next start uses it as the
        // backlog window start.
        lock (_stateLock)
        {
            _lastHostStopUtc = DateTime.UtcNow;
            SaveState();
        }

        if (_werWatcher != null)
        {
            _werWatcher.EnableRaisingEvents = false;
            _werWatcher.Dispose();
            _werWatcher = null;
        }

        if (_cerWatcher != null)
        {
            _cerWatcher.EnableRaisingEvents = false;
            _cerWatcher.Dispose();
            _cerWatcher = null;
        }

        if (_autoCadLogWatcher != null)
        {
            _autoCadLogWatcher.EnableRaisingEvents = false;
            _autoCadLogWatcher.Dispose();
            _autoCadLogWatcher = null;
        }
    }

    /// <summary>
    /// The shape of the JSON state file. The lists reflect the incident state's contents and
    /// LastHostStopUtc comes from the listener.
    /// </summary>
    private sealed class CrashListenerState
    {
        public List<string> Fingerprints { get; set; } = new();

        public List<string> ArtifactKeys { get; set; } = new();

        public List<DesktopCrashProcessedIncident> ProcessedIncidents { get; set; } = new();

        public DateTime LastHostStopUtc { get; set; }
    }
}
