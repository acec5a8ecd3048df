using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Focus, zoom and highlight of review issues in the drawing. All drawing work goes through
    /// <see cref="CadCommandGate"/> for the document session; focus work queued before
    /// <see cref="InvalidatePendingFocusOperations"/> is dropped when it comes to run. The
    /// entities highlighted by the review are remembered so they can be cleared again.
    /// </summary>
    public static class ZoomHelpers
    {
        private const double DefaultPadding = 0.1;
        private const double GraphAnchoredPadding = 0.5;

        private static readonly object _sync = new object();
        private static readonly Dictionary<string, HashSet<ObjectId>> _highlightedBySession =
            new Dictionary<string, HashSet<ObjectId>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, long> _programmaticFocusCommands =
            new Dictionary<string, long>(StringComparer.Ordinal);
        private static long _focusGeneration;
        private static long _programmaticFocusSequence;
        private static int _reviewTeardownDepth;

        /// <summary>
        /// True between <see cref="EnterReviewTeardown"/> and <see cref="ExitReviewTeardown"/>.
        /// </summary>
        public static bool IsReviewTeardownInProgress => Volatile.Read(ref _reviewTeardownDepth) > 0;

        public static void EnterReviewTeardown()
        {
            Interlocked.Increment(ref _reviewTeardownDepth);
        }

        public static void ExitReviewTeardown()
        {
            if (Interlocked.Decrement(ref _reviewTeardownDepth) < 0)
            {
                Interlocked.Exchange(ref _reviewTeardownDepth, 0);
            }
        }

        /// <summary>
        /// Focus work queued before this call does nothing when it comes to run.
        /// </summary>
        public static void InvalidatePendingFocusOperations()
        {
            Interlocked.Increment(ref _focusGeneration);
        }

        /// <summary>
        /// Sets the editor's view on <paramref name="extents"/>, enlarged on each side by
        /// <paramref name="padding"/> times its size, keeping the view's proportions. False when
        /// the view could not be set.
        /// </summary>
        public static bool ZoomWorldToEye(Editor editor, Extents3d extents, double padding = DefaultPadding)
        {
            if (editor == null)
            {
                return false;
            }

            try
            {
                using (ViewTableRecord view = editor.GetCurrentView())
                {
                    double width = extents.MaxPoint.X - extents.MinPoint.X;
                    double height = extents.MaxPoint.Y - extents.MinPoint.Y;
                    if (double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width) || double.IsInfinity(height))
                    {
                        return false;
                    }

                    double margin = Math.Max(padding, 0);
                    width = Math.Max(width * (1 + 2 * margin), 1e-6);
                    height = Math.Max(height * (1 + 2 * margin), 1e-6);
                    double ratio = view.Height > 0 && view.Width > 0 ? view.Width / view.Height : 1.0;
                    if (width / height > ratio)
                    {
                        height = width / ratio;
                    }
                    else
                    {
                        width = height * ratio;
                    }

                    view.CenterPoint = new Point2d(
                        (extents.MinPoint.X + extents.MaxPoint.X) / 2 - view.Target.X,
                        (extents.MinPoint.Y + extents.MaxPoint.Y) / 2 - view.Target.Y);
                    view.Height = height;
                    view.Width = width;
                    editor.SetCurrentView(view);
                }

                return true;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("ZoomHelpers.ZoomWorldToEye", "Setting the view failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Focuses the entity with the handle: optional highlight, then a view zoom or a typed
        /// ZOOM command, each with an optional fallback to the other.
        /// </summary>
        public static Task<CadWorkOutcome> FocusHandle(
            CadDocumentSession session,
            string handle,
            bool highlight,
            bool preferCommandZoomOnly,
            bool allowSetCurrentViewFallback,
            string? documentTraceKey,
            string? processType,
            IDictionary<string, object>? metadata,
            bool allowCommandZoomFallback,
            CadWorkPolicy policy)
        {
            return QueueFocus(session, handle, "review-focus", policy, CadWorkPolicy.Default, CadWorkOutcome.Failed, document =>
            {
                if (!TryGetExtents(session, handle, highlight, out var extents))
                {
                    return false;
                }

                bool zoomed;
                if (preferCommandZoomOnly)
                {
                    zoomed = SendCommandZoom(session, extents)
                        || (allowSetCurrentViewFallback && ZoomWorldToEye(document.Editor, extents));
                }
                else
                {
                    zoomed = ZoomWorldToEye(document.Editor, extents)
                        || (allowCommandZoomFallback && SendCommandZoom(session, extents));
                }

                Trace("FocusHandle", handle, documentTraceKey, processType, metadata, zoomed);
                return zoomed;
            });
        }

        /// <summary>
        /// Focuses the entity with the handle for the graph approval and inspection screens.
        /// </summary>
        /// <param name="asFragment">Highlight the entity as the focused fragment.</param>
        /// <param name="focusView">Bring the host window to the front afterwards.</param>
        /// <param name="graphAnchored">Keep more of the surrounding graph in view.</param>
        /// <param name="delayMilliseconds">Wait this long before queuing the focus.</param>
        /// <param name="postFocusForegroundDelayMilliseconds">Wait this long before bringing the window to the front.</param>
        /// <param name="ownedOutcome">Outcome when the entity cannot be focused; Failed when null.</param>
        /// <param name="title">Record the focus in the crash breadcrumbs.</param>
        /// <param name="priority">Queue priority of the focus.</param>
        public static async Task<CadWorkOutcome> FocusHandle(
            CadDocumentSession session,
            string handle,
            CadWorkPolicy priority,
            bool asFragment = false,
            bool focusView = false,
            bool graphAnchored = false,
            int? delayMilliseconds = null,
            int? postFocusForegroundDelayMilliseconds = null,
            CadWorkOutcome? ownedOutcome = null,
            bool title = false)
        {
            if (delayMilliseconds.GetValueOrDefault() > 0)
            {
                await Task.Delay(delayMilliseconds!.Value).ConfigureAwait(false);
            }

            var outcome = await QueueFocus(session, handle, "graph-focus", CadWorkPolicy.RequireQuiescence, priority,
                ownedOutcome ?? CadWorkOutcome.Failed, document =>
                {
                    if (!TryGetExtents(session, handle, asFragment, out var extents))
                    {
                        return false;
                    }

                    return ZoomWorldToEye(document.Editor, extents, graphAnchored ? GraphAnchoredPadding : DefaultPadding);
                }).ConfigureAwait(false);

            if (title)
            {
                CadCommandGate.RecordCrashBreadcrumb("graph-focus", session, "graph-focus", outcome.ToString(),
                    new Dictionary<string, object> { ["handle"] = handle ?? string.Empty });
            }

            if (focusView && outcome == CadWorkOutcome.Executed)
            {
                if (postFocusForegroundDelayMilliseconds.GetValueOrDefault() > 0)
                {
                    await Task.Delay(postFocusForegroundDelayMilliseconds!.Value).ConfigureAwait(false);
                }

                WindowFocusHelper.FocusAnyC3DWindow();
            }

            return outcome;
        }

        /// <summary>
        /// Highlights the entity with the handle without changing the view.
        /// </summary>
        public static Task<CadWorkOutcome> HighlightHandle(
            CadDocumentSession session,
            string handle,
            string? documentTraceKey,
            string? processType,
            IDictionary<string, object>? metadata)
        {
            return QueueFocus(session, handle, "review-highlight", CadWorkPolicy.RequireQuiescence, CadWorkPolicy.Default,
                CadWorkOutcome.Failed, document =>
                {
                    bool highlighted = TryGetExtents(session, handle, true, out _);
                    Trace("HighlightHandle", handle, documentTraceKey, processType, metadata, highlighted);
                    return highlighted;
                });
        }

        /// <summary>
        /// Zooms to the entity with a typed ZOOM command. True once the command was sent.
        /// </summary>
        public static async Task<bool> TryCommandZoomToHandleAsync(
            CadDocumentSession session,
            string handle,
            string? documentTraceKey,
            string? processType,
            IDictionary<string, object>? metadata)
        {
            var outcome = await QueueFocus(session, handle, "review-command-zoom", CadWorkPolicy.RequireQuiescence,
                CadWorkPolicy.Default, CadWorkOutcome.Failed, document =>
                {
                    bool zoomed = TryGetExtents(session, handle, false, out var extents) && SendCommandZoom(session, extents);
                    Trace("TryCommandZoomToHandle", handle, documentTraceKey, processType, metadata, zoomed);
                    return zoomed;
                }).ConfigureAwait(false);
            return outcome == CadWorkOutcome.Executed;
        }

        /// <summary>
        /// Queues the removal of the highlight of the entity with the handle.
        /// </summary>
        public static Task<CadWorkOutcome> ScheduleClearHighlight(CadDocumentSession session, string handle)
        {
            return CadCommandGate.EnqueueAsync(
                session,
                "review-clear-highlight:" + (session?.Id ?? string.Empty) + ":" + handle,
                document =>
                {
                    if (!ObjectHelpers.TryGetObjectIdFromHandle(document.Database, handle, out var id))
                    {
                        return false;
                    }

                    Unhighlight(document.Database, new[] { id });
                    lock (_sync)
                    {
                        if (_highlightedBySession.TryGetValue(session!.Id, out var ids))
                        {
                            ids.Remove(id);
                        }
                    }

                    return true;
                },
                CancellationToken.None,
                CadWorkPolicy.RequireQuiescence);
        }

        /// <summary>
        /// Queues the removal of every review highlight of the active drawing except
        /// <paramref name="keep"/>. Executed also when nothing was highlighted.
        /// </summary>
        public static Task<CadWorkOutcome> ClearReviewHighlightsAsync(ObjectId keep)
        {
            var session = CadCommandGate.GetActiveSession();
            if (session == null)
            {
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            return CadCommandGate.EnqueueAsync(
                session,
                "review-clear-highlights:" + session.Id,
                document => ClearHighlights(session, document.Database, keep),
                CancellationToken.None,
                CadWorkPolicy.RequireQuiescence);
        }

        /// <summary>
        /// Removes the review highlights of the active drawing now, on the calling (main) thread,
        /// except <paramref name="keep"/>.
        /// </summary>
        public static void ClearReviewHighlightsSync(ObjectId keep = default)
        {
            var session = CadCommandGate.GetActiveSession();
            if (session == null)
            {
                return;
            }

            try
            {
                using (session.Document.LockDocument())
                {
                    ClearHighlights(session, session.Database, keep);
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("ZoomHelpers.ClearReviewHighlightsSync", "Clearing highlights failed", ex);
            }
        }

        /// <summary>
        /// The instance id of the ZOOM command the review sent for this session and that has not
        /// ended yet, so the review can tell its own ZOOM from the user's.
        /// </summary>
        public static bool TryGetProgrammaticFocusViewCommandInstanceId(string? sessionId, out long instanceId)
        {
            instanceId = 0;
            if (string.IsNullOrEmpty(sessionId))
            {
                return false;
            }

            lock (_sync)
            {
                return _programmaticFocusCommands.TryGetValue(sessionId!, out instanceId);
            }
        }

        /// <summary>
        /// Marks the review's ZOOM command with this instance id as ended.
        /// </summary>
        public static void CompleteProgrammaticFocusViewCommand(long instanceId)
        {
            lock (_sync)
            {
                foreach (var key in _programmaticFocusCommands.Where(entry => entry.Value == instanceId).Select(entry => entry.Key).ToList())
                {
                    _programmaticFocusCommands.Remove(key);
                }
            }
        }

        private static Task<CadWorkOutcome> QueueFocus(
            CadDocumentSession session,
            string handle,
            string kind,
            CadWorkPolicy policy,
            CadWorkPolicy priority,
            CadWorkOutcome failedOutcome,
            Func<Document, bool> focus)
        {
            if (session == null || string.IsNullOrWhiteSpace(handle))
            {
                return Task.FromResult(session == null ? CadWorkOutcome.DocumentChanged : failedOutcome);
            }

            long generation = Interlocked.Read(ref _focusGeneration);
            bool stale = false;
            var queued = CadCommandGate.EnqueueAsync(
                session,
                kind + ":" + session.Id,
                document =>
                {
                    if (generation != Interlocked.Read(ref _focusGeneration) || IsReviewTeardownInProgress)
                    {
                        stale = true;
                        return false;
                    }

                    return focus(document);
                },
                CancellationToken.None,
                policy,
                failedOutcome,
                priority);
            return queued.ContinueWith(
                completed => !completed.IsFaulted && !completed.IsCanceled && stale && completed.Result != CadWorkOutcome.Executed
                    ? CadWorkOutcome.Superseded
                    : completed.GetAwaiter().GetResult(),
                TaskScheduler.Default);
        }

        /// <summary>
        /// Reads the entity's extents, highlighting it first when asked. False when the handle
        /// does not resolve to an entity of the session's drawing.
        /// </summary>
        private static bool TryGetExtents(CadDocumentSession session, string handle, bool highlight, out Extents3d extents)
        {
            extents = default;
            if (!ObjectHelpers.TryGetObjectIdFromHandle(session.Database, handle, out var id) || id.IsErased)
            {
                return false;
            }

            using (session.Document.LockDocument())
            using (var transaction = session.Database.TransactionManager.StartOpenCloseTransaction())
            {
                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                {
                    return false;
                }

                extents = entity.GeometricExtents;
                if (highlight)
                {
                    entity.Highlight();
                    lock (_sync)
                    {
                        if (!_highlightedBySession.TryGetValue(session.Id, out var ids))
                        {
                            ids = new HashSet<ObjectId>();
                            _highlightedBySession[session.Id] = ids;
                        }

                        ids.Add(id);
                    }
                }

                transaction.Commit();
            }

            return true;
        }

        private static bool ClearHighlights(CadDocumentSession session, Database database, ObjectId keep)
        {
            List<ObjectId> toClear;
            lock (_sync)
            {
                if (!_highlightedBySession.TryGetValue(session.Id, out var ids))
                {
                    return true;
                }

                toClear = ids.Where(id => id != keep).ToList();
                ids.RemoveWhere(id => id != keep);
            }

            Unhighlight(database, toClear);
            return true;
        }

        private static void Unhighlight(Database database, IEnumerable<ObjectId> ids)
        {
            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in ids)
                {
                    if (id.IsNull || id.IsErased || !id.IsValid)
                    {
                        continue;
                    }

                    if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity entity)
                    {
                        entity.Unhighlight();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Sends "ZOOM Window" over the extents and records it as the review's own ZOOM.
        /// </summary>
        private static bool SendCommandZoom(CadDocumentSession session, Extents3d extents)
        {
            try
            {
                long instanceId = Interlocked.Increment(ref _programmaticFocusSequence);
                lock (_sync)
                {
                    _programmaticFocusCommands[session.Id] = instanceId;
                }

                string command = string.Format(
                    CultureInfo.InvariantCulture,
                    "_.ZOOM _W {0},{1} {2},{3} ",
                    extents.MinPoint.X,
                    extents.MinPoint.Y,
                    extents.MaxPoint.X,
                    extents.MaxPoint.Y);
                session.Document.SendStringToExecute(command, true, false, false);
                return true;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("ZoomHelpers.SendCommandZoom", "Sending ZOOM failed", ex);
                return false;
            }
        }

        private static void Trace(
            string operation,
            string handle,
            string? documentTraceKey,
            string? processType,
            IDictionary<string, object>? metadata,
            bool succeeded)
        {
            var data = metadata != null ? new Dictionary<string, object>(metadata) : new Dictionary<string, object>();
            data["handle"] = handle ?? string.Empty;
            data["document"] = documentTraceKey ?? string.Empty;
            data["processType"] = processType ?? string.Empty;
            data["succeeded"] = succeeded;
            GradingFeatureLinesLogger.Instance.LogOperation("ZoomHelpers." + operation, null, data);
        }
    }
}
