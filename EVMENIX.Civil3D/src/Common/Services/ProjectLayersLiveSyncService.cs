/*
 * Keeps connected UI clients in step with the active drawing by rescanning its layers after edits
 * and pushing a ProjectLayersRefresh message over the WebSocket server. Start subscribes to the
 * drawing's append, erase and modify events and to document teardown, and every such event feeds
 * MarkDirty, which records a change and hooks the application Idle event. OnIdle waits until the
 * edits have been quiet for the debounce window and the document passes a readiness probe, then
 * unhooks Idle and runs PushRefresh. Callers can hold a suppression handle to stop their own edits
 * from triggering a push, and Stop or document destruction removes every subscription.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Proactively pushes a ProjectLayersRefresh to all connected
    /// UI clients whenever the active drawing is edited, so the frontend
    /// picks up new curve/surface/site layers without the user
    /// re-opening anything.
    /// </summary>
    public sealed class ProjectLayersLiveSyncService
    {
        /// <summary>
        /// The single shared instance; the private constructor means no other instance can be
        /// created.
        /// </summary>
        public static ProjectLayersLiveSyncService Instance { get; } = new ProjectLayersLiveSyncService();

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Quiet period in milliseconds that must pass after the last recorded change before a
        /// refresh runs.
        /// </summary>
        private const int DebounceMs = 400;

        private readonly object _lock = new object();
        private Document _doc;
        private bool _running;
        private bool _idleHooked;
        /// <summary>
        /// Written by the database event handlers and read by OnIdle without taking the lock, hence
        /// volatile.
        /// </summary>
        private volatile bool _pending;
        private volatile int _lastChangeTick;
        /// <summary>
        /// True while PushRefresh runs; MarkDirty ignores changes during that time, so the scan
        /// cannot schedule a refresh of its own.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Count of live suppression handles; any value above zero makes MarkDirty skip scheduling.
        /// </summary>
        private int _suppressNotifications;

        /// <summary>Signature of the last pushed options set.</summary>
        private string _lastSignature;

        private ProjectLayersLiveSyncService()
        {
        }

        public void Start(Document doc)
        {
            if (doc?.Database == null) return;

            lock (_lock)
            {
                // Starting twice on the same document does nothing, so the same handlers are not
                // subscribed a second time.
                if (_running && ReferenceEquals(_doc, doc)) return;

                // Switching to another document first detaches everything from the previous one.
                if (_running) StopInternal();

                try
                {
                    _doc = doc;

                    _doc.Database.ObjectAppended += OnObjectAppended;
                    _doc.Database.ObjectErased += OnObjectErased;
                    _doc.Database.ObjectModified += OnObjectModified;

                    Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;

                    _running = true;
                    // Clearing the signature makes the first push after a start log
                    // optionsChanged=true, because no signature equals null.
                    _lastSignature = null;

                    DrawingRevisionTracker.Start(doc.Name);

                    _logger.LogMessage(
                        "ProjectLayersLiveSyncService: started",
                        LogLevel.Info);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage(
                        $"ProjectLayersLiveSyncService: failed to start: {ex.Message}",
                        LogLevel.Info);
                    // Undoes any subscriptions made before the failure so the service is left
                    // fully stopped.
                    StopInternal();
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
                StopInternal();
        }

        /// <summary>
        /// Suppress the live push while the host performs its own reload or
        /// mutation; disposing the returned handle lifts the suppression.
        /// </summary>
        public IDisposable SuppressNotifications()
        {
            // Nested handles add up, and notifications resume only when every handle has been
            // disposed.
            Interlocked.Increment(ref _suppressNotifications);
            return new NotificationSuppression(this);
        }

        private void StopInternal()
        {
            try
            {
                if (_doc?.Database != null)
                {
                    _doc.Database.ObjectAppended -= OnObjectAppended;
                    _doc.Database.ObjectErased -= OnObjectErased;
                    _doc.Database.ObjectModified -= OnObjectModified;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(
                    $"ProjectLayersLiveSyncService: detach DB events failed: {ex.Message}",
                    LogLevel.Info);
            }

            try
            {
                Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(
                    $"ProjectLayersLiveSyncService: detach DocumentToBeDestroyed failed: {ex.Message}",
                    LogLevel.Info);
            }

            // Idle is unhooked as well, so a refresh that is still pending will not run after
            // stopping.
            UnhookIdle();
            DrawingRevisionTracker.Stop();

            // Clearing the pending and refreshing flags lets the next Start begin from a clean
            // state.
            _doc = null;
            _running = false;
            _pending = false;
            _refreshing = false;
            _lastSignature = null;
        }

        private void OnObjectAppended(object sender, ObjectEventArgs e)
        {
            MarkDirty();
        }

        private void OnObjectModified(object sender, ObjectEventArgs e)
        {
            MarkDirty();
        }

        private void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            MarkDirty();
        }

        private void MarkDirty()
        {
            DrawingRevisionTracker.NoteChange();

            // The revision tracker still sees every change; only the scheduling of a push is
            // skipped.
            if (_refreshing || Volatile.Read(ref _suppressNotifications) > 0) return;

            // Each new event moves the debounce start forward, so a steady stream of edits keeps
            // postponing the push.
            _lastChangeTick = Environment.TickCount;
            _pending = true;
            HookIdle();
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            if (ReferenceEquals(e?.Document, _doc))
                Stop();
        }

        private void HookIdle()
        {
            // The flag keeps repeated events from adding OnIdle to Idle more than once.
            if (_idleHooked) return;
            try
            {
                Application.Idle += OnIdle;
                _idleHooked = true;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(
                    "ProjectLayersLiveSyncService: hook Idle failed: " + ex.Message,
                    LogLevel.Info);
            }
        }

        private void UnhookIdle()
        {
            if (!_idleHooked) return;
            try
            {
                Application.Idle -= OnIdle;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(
                    "ProjectLayersLiveSyncService: unhook Idle failed: " + ex.Message,
                    LogLevel.Info);
            }

            _idleHooked = false;
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // Debounce example: a change recorded at tick 1000 and an idle at tick 1300 gives 300,
            // below 400, so it returns; an idle at tick 1450 gives 450 and continues. Subtracting
            // tick counts stays correct when TickCount wraps, because the arithmetic is unchecked.
            if (!_pending || _refreshing) return;

            // Coalesce bursts of modify events (typing, drags) into one push.
            if (Environment.TickCount - _lastChangeTick < DebounceMs) return;

            Document doc;
            lock (_lock)
            {
                if (!_running)
                {
                    UnhookIdle();
                    return;
                }

                doc = _doc;
            }

            // When the probe fails, _pending stays set and Idle stays hooked, so the check is
            // retried on a later idle.
            if (!IsSafeToScan(doc)) return;

            // The state is checked again under the lock because Stop may have run while the probe
            // was outside it.
            lock (_lock)
            {
                if (!_running)
                {
                    UnhookIdle();
                    return;
                }

                doc = _doc;
                _pending = false;
                // Idle is unhooked before the push; the next MarkDirty hooks it again.
                UnhookIdle();
                _refreshing = true;
            }

            try
            {
                PushRefresh(doc);
            }
            catch (Exception ex)
            {
                _logger.LogMessage(
                    $"ProjectLayersLiveSyncService: refresh failed: {ex.Message}",
                    LogLevel.Info);
            }
            finally
            {
                // Cleared in finally so that a failed refresh does not block future changes.
                _refreshing = false;
            }
        }

        private static bool IsSafeToScan(Document doc)
        {
            try
            {
                if (doc == null || doc.IsDisposed || doc.Database == null || doc.Database.IsDisposed)
                    return false;
                // Returns false unless the code is running in the application context.
                if (!Application.DocumentManager.IsApplicationContext)
                    return false;

                if (!CadCommandGate.TryGetCurrentSession(doc.Database, out CadDocumentSession session))
                    return false;

                // The final check asks the command gate whether the document's session is
                // quiescent enough for CAD work.
                return CadCommandGate.IsDocumentReadyForCadWork(session, CadWorkPolicy.RequireQuiescence);
            }
            catch (Exception ex)
            {
                _logger.LogMessage(
                    $"ProjectLayersLiveSyncService: readiness probe failed: {ex.Message}",
                    LogLevel.Info);
                return false;
            }
        }

        /// <summary>
        /// Rescan the drawing and push the current layer options to connected
        /// clients. Only the active document is pushed.
        /// </summary>
        private void PushRefresh(Document doc)
        {
            if (doc?.Database == null) return;

            // A document that is not the active one is skipped, and its pending change is dropped.
            if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc))
                return;

            var server = WebSocketServerManager.Server;
            // With no server, the method returns before the signature is computed, so
            // _lastSignature keeps its old value.
            if (server == null) return;

            var layers = ProjectLayersSnapshotService.Build(doc);

            var signature = ComputeSignature(layers);
            // The signature only feeds the log flag; the message is sent whether or not the
            // options changed.
            var changed = !string.Equals(signature, _lastSignature, StringComparison.Ordinal);
            _lastSignature = signature;

            var data = new Dictionary<string, object>
            {
                { "Curves", layers.Curves },
                { "Surfaces", layers.Surfaces },
                { "Sites", layers.Sites },
                { "Corridors", layers.Corridors },
                { "Boundaries", layers.Boundaries },
                { "DwgFileName", layers.DwgFileName }
            };

            _logger.LogMessage(
                $"[LimitOfGrade] ProjectLayersRefresh pushed (optionsChanged={changed}, curves={layers.Curves?.Count ?? 0})",
                LogLevel.Info);

            // Sent as a progress message at 100 with the six option lists and the file name as its
            // payload.
            server.SendProgress("ProjectLayersRefresh", 100, data);
        }

        /// <summary>
        /// Signature of the options set, used to report whether the options
        /// changed since the last push.
        /// </summary>
        private static string ComputeSignature(ProjectLayers layers)
        {
            // Lists are joined with one delimiter and items with another, so ["A","B"],[] and
            // ["A"],["B"] give different signatures.
            return string.Join("\x0002", new[]
            {
                JoinList(layers?.Curves),
                JoinList(layers?.Surfaces),
                JoinList(layers?.Sites),
                JoinList(layers?.Corridors),
                JoinList(layers?.Boundaries)
            });
        }

        /// <summary>
        /// A null list becomes an empty string, so a null list and an empty list produce the same
        /// signature.
        /// </summary>
        internal static string JoinList(List<string> list) =>
            list != null ? string.Join("\x0001", list) : string.Empty;

        private sealed class NotificationSuppression : IDisposable
        {
            private ProjectLayersLiveSyncService _owner;

            public NotificationSuppression(ProjectLayersLiveSyncService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // The exchange makes Dispose idempotent: only the first call decrements the
                // counter, even if calls race.
                var owner = Interlocked.Exchange(ref _owner, null);
                if (owner != null)
                    Interlocked.Decrement(ref owner._suppressNotifications);
            }
        }
    }
}
