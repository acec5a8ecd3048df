/*
 * Keeps one registry of flag containers keyed by issue ID and coordinates their creation, updates,
 * removal and undo recovery in an AutoCAD drawing. Creating or registering a flag stores its
 * container in _flags and subscribes to the flag entity's Modified and Erased events. An erase
 * records a FlagRestoreInfo snapshot in _deletedFlagMap under the entity's ObjectId, and a later
 * Modified notification on that unerased entity rebuilds the container and raises
 * FlagRestoredAfterUndo. Removal goes through FlagContainer deletion per issue, or through one
 * ObjectEraser pass over collected handles, and references are dropped only when the erase result
 * accounts for every requested object. Public operations throw ObjectDisposedException once the
 * manager is disposed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Resolvers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Manages flag containers centrally. This is the single source of truth for all flag containers.
    /// All other services should use this instance rather than storing their own dictionaries.
    /// </summary>
    public class FlagManager : IDisposable
    {
        /// <summary>
        /// Registry keyed by issue ID, so each issue holds at most one container and writing the
        /// same key replaces the previous one. Entries are added by creation, registration and undo
        /// restore, and removed by the remove, cleanup and clear paths.
        /// </summary>
        private readonly ConcurrentDictionary<string, FlagContainer> _flags
            = new ConcurrentDictionary<string, FlagContainer>();

        /// <summary>
        /// Snapshots of erased flag entities keyed by their ObjectId. HandleFlagErased writes them
        /// and HandleFlagModified consumes them through RestoreFlagContainer. An entry stays until
        /// a restore succeeds or a full inline clear, a document-close clear or Dispose empties the
        /// map.
        /// </summary>
        private readonly ConcurrentDictionary<ObjectId, FlagRestoreInfo> _deletedFlagMap
            = new ConcurrentDictionary<ObjectId, FlagRestoreInfo>();

        /// <summary>
        /// Shared logger instance taken from the singleton; operations here write their outcomes
        /// and errors through it.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Set once, in the finally block of Dispose, so it becomes true even if cleanup throws;
        /// the guarded methods then throw ObjectDisposedException.
        /// </summary>
        private bool _disposed = false;

        // Event raised when flag is restored after undo
        public event EventHandler<FlagUndoRestoredEventArgs> FlagRestoredAfterUndo;

        /// <summary>
        /// Represents information needed to restore a flag container after undo
        /// </summary>
        private class FlagRestoreInfo
        {
            /// <summary>
            /// Key under which the rebuilt container is stored back in _flags.
            /// </summary>
            public string IssueId { get; set; }
            /// <summary>
            /// Handle string of the erased entity, taken from its ObjectId and resolved again at
            /// restore time.
            /// </summary>
            public string FlagId { get; set; }
            /// <summary>
            /// HandleFlagErased always sets this to null.
            /// </summary>
            public string TextId { get; set; }
            /// <summary>
            /// Text, position, edge handle and endpoint are copied from the container at the moment
            /// of the erase, so a restore rebuilds the flag with the values it had then rather than
            /// at creation.
            /// </summary>
            public string Text { get; set; }
            public Point3d Position { get; set; }
            public string EdgeWrapperHandleId { get; set; }
            public Point3d? EdgeEndpoint { get; set; }
        }

        /// <summary>
        /// Registers an existing flag container with FlagManager
        /// This is used when a container is recreated by an orchestrator
        /// </summary>
        public bool RegisterExistingFlag(string issueId, string flagId, Point3d position, string edgeWrapperHandleId = null, Point3d? edgeEndpoint = null)
        {
            // Wraps an already existing flag entity without drawing new geometry: the container
            // receives the given handle through SetRestoredIds and replaces any container already
            // stored for issueId. The method returns true even when event subscription is skipped,
            // because SetupFlagEventHandlers returns quietly on an unresolvable or erased handle
            // and logs its own errors.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                // Create container with provided IDs
                var flagContainer = new FlagContainer(issueId, position, edgeWrapperHandleId, edgeEndpoint);

                // Set the fields directly (since we already have the IDs)
                flagContainer.SetRestoredIds(flagId, null);

                // Store in dictionary
                _flags[issueId] = flagContainer;

                // Setup event handlers for restoration detection
                SetupFlagEventHandlers(flagId, null, issueId, flagContainer);

                // The log entry records the edge handle as the text "null" when the flag is not
                // linked to an edge.
                _logger.LogOperation("FlagManager.RegisterExistingFlag",
                    $"Registered existing flag with FlagManager",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueId },
                        { "FlagId", flagId },
                        { "EdgeId", edgeWrapperHandleId ?? "null" },
                        { "Position", position.ToString() }
                    });

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.RegisterExistingFlag", "Error registering existing flag", ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueId },
                        { "FlagId", flagId }
                    });

                // Any exception from construction, SetRestoredIds or logging lands here; if it
                // comes after the dictionary write, the container stays registered even though
                // false is returned.
                return false;
            }
        }

        /// <summary>
        /// Creates and registers a flag container with this manager
        /// </summary>
        /// <param name="issueId">Unique identifier for the issue</param>
        /// <param name="text">Text to display on the flag</param>
        /// <param name="position">Position where the flag should be placed (on grading feature)</param>
        /// <param name="edgeWrapperHandleId">Handle ID of the edge wrapper this flag is linked to</param>
        /// <param name="edgeEndpoint">Endpoint on the edge this flag is linked to (optional, defaults to position)</param>
        /// <returns>Result of flag creation</returns>
        public FlagCreationResult CreateFlag(string issueId, string text, Point3d position, string edgeWrapperHandleId = null, Point3d? edgeEndpoint = null)
        {
            // Unlike RegisterExistingFlag, this path has the container draw its own entity through
            // FlagContainer.CreateFlag, and registers it only when that reports success.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                // The container is built from the display text and placement; the entity itself is
                // created by the next call.
                var flagContainer = new FlagContainer(text, position, edgeWrapperHandleId, edgeEndpoint);
                var creationResult = flagContainer.CreateFlag();

                // On failure nothing is stored, and the container's own result, with its error
                // details, goes back to the caller unchanged.
                if (creationResult.Success)
                {
                    // An existing container for the same issue is replaced here, and nothing in
                    // this method deletes the old container's entity.
                    _flags[issueId] = flagContainer;

                    // Setup event handlers for the created components
                    SetupFlagEventHandlers(creationResult.FlagId, null, issueId, flagContainer);

                    _logger.LogOperation("FlagManager.CreateFlag",
                        "Flag container created and registered",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueId },
                            { "FlagId", creationResult.FlagId }
                        });
                }

                return creationResult;
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.CreateFlag", "Error creating managed flag", ex);

                // Exceptions become a failed result that carries only the message, so callers
                // check Success instead of catching.
                return new FlagCreationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Sets up event handlers to detect when flag components are restored by undo
        /// </summary>
        private void SetupFlagEventHandlers(string flagId, string textId, string issueId, FlagContainer flagContainer)
        {
            // Without a handle there is nothing to watch. The check after this one also returns
            // silently when the handle does not resolve to a valid, unerased ObjectId, so callers
            // get no signal that subscription was skipped.
            if (string.IsNullOrEmpty(flagId))
                return;

            // Get ObjectIds to verify they exist
            if (!ObjectHelpers.TryGetObjectIdFromHandle(flagId, out ObjectId flagObjectId, null, null, null) || !flagObjectId.IsValid || flagObjectId.IsErased)
                return;

            try
            {
                // Subscription works through the active document; with no document or no database
                // the method returns without subscribing.
                var doc = DocumentManager.ActiveDocument;
                if (doc?.Database == null) return;

                // Opens the entity read-only inside the given transaction, refusing erased objects
                // and forcing open on locked layers, then attaches the two handlers. Each lambda
                // captures issueId and this container, so later notifications carry the values
                // from the time of subscription.
                bool TrySubscribeEvents(Transaction tr, ObjectId id)
                {
                    var flagObject = tr.GetObject(id, OpenMode.ForRead, false, true);
                    // A null or erased object gets no handlers, and the false return suppresses
                    // the success log below.
                    if (flagObject == null || flagObject.IsErased)
                        return false;

                    // Every change notification goes to HandleFlagModified, which acts only when
                    // the object is recorded in _deletedFlagMap.
                    flagObject.Modified += (sender, e) => HandleFlagModified(sender, issueId, flagContainer, true);
                    flagObject.Erased += (sender, e) =>
                    {
                        // The Erased event also fires with Erased set to false when an object is
                        // unerased; only real erases are recorded here, and restoration is picked
                        // up by the Modified handler instead.
                        if (e.Erased)
                            HandleFlagErased(sender, issueId, flagContainer, true);
                    };
                    return true;
                }

                // If FlagManager already operates inside an active transaction, subscribe against that transaction.
                bool useActiveTransaction = doc.TransactionManager.TopTransaction != null;
                bool subscribed = false;

                // When the caller already has a transaction open, the object is opened within it
                // rather than in a nested one, and that transaction's lifetime stays with the
                // caller.
                if (useActiveTransaction)
                {
                    subscribed = TrySubscribeEvents(doc.TransactionManager.TopTransaction, flagObjectId);
                }
                else
                {
                    // Otherwise a transaction is started through TransactionContext and the object
                    // is opened in whatever the database reports as its top transaction. If none
                    // appears, the scope is completed and the method returns without subscribing.
                    using (var tx = TransactionContext.StartTransaction(doc, "SetupFlagEventHandlers"))
                    {
                        var activeTransaction = doc.Database.TransactionManager.TopTransaction;
                        if (activeTransaction == null)
                        {
                            tx.Complete();
                            return;
                        }
                        subscribed = TrySubscribeEvents(activeTransaction, flagObjectId);
                        tx.Complete();
                    }
                }

                // Logged only when handlers were attached; the silent return paths above leave no
                // trace.
                if (subscribed)
                {
                    _logger.LogOperation("FlagManager.SetupFlagEventHandlers",
                        "Event handlers registered for flag restoration detection",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueId },
                            { "FlagId", flagId }
                        });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so CreateFlag, RegisterExistingFlag and
                // RestoreFlagContainer carry on as if subscription had succeeded.
                _logger.LogError("FlagManager.SetupFlagEventHandlers", "Error setting up flag event handlers", ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueId },
                        { "FlagId", flagId }
                    });
            }
        }

        /// <summary>
        /// Handle flag object modification - detect when it's restored by undo.
        /// The Modified event already carries the DBObject, so this handler reads from it directly.
        /// </summary>
        private void HandleFlagModified(object sender, string issueId, FlagContainer flagContainer, bool isFlagGeometry)
        {
            // Runs for every modification of a watched flag entity, so ordinary edits fall through
            // after one dictionary lookup. Only an object whose ObjectId is in _deletedFlagMap and
            // which is no longer erased counts as restored. Example: the entity is erased and
            // HandleFlagErased stores its snapshot; an undo brings it back, and the next Modified
            // notification finds the snapshot and calls RestoreFlagContainer.
            try
            {
                // Notifications whose sender is not a DBObject are ignored.
                if (!(sender is DBObject changedObject))
                    return;

                // Check if this object was previously marked as deleted
                if (_deletedFlagMap.TryGetValue(changedObject.ObjectId, out var restoreInfo)
                    && !changedObject.IsErased)
                {
                    _logger.LogOperation("FlagManager.HandleFlagModifiedAsync",
                        "Flag component restored via undo detected",
                        new Dictionary<string, object>
                        {
                            { "ObjectId", changedObject.ObjectId.Handle.Value },
                            { "IssueId", issueId },
                            { "IsGeometry", isFlagGeometry },
                            { "EventType", "Restored" }
                        });

                    // Restore the container
                    RestoreFlagContainer(restoreInfo);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so no exception propagates back into the event
                // that delivered the notification.
                _logger.LogError("FlagManager.HandleFlagModifiedAsync", "Error handling flag modified event", ex);
            }
        }

        /// <summary>
        /// Handle flag object erased - track deletion for potential restoration
        /// </summary>
        private void HandleFlagErased(object sender, string issueId, FlagContainer flagContainer, bool isFlagGeometry)
        {
            // Records a restore snapshot but leaves the container in _flags under its issue ID, so
            // GetFlag still returns it after the erase. A second erase of the same ObjectId
            // overwrites the earlier snapshot.
            try
            {
                if (!(sender is DBObject erasedObject))
                    return;

                // Store the deleted flag info for potential restoration
                var restoreInfo = new FlagRestoreInfo
                {
                    IssueId = issueId,
                    FlagId = erasedObject.ObjectId.Handle.ToString(),
                    TextId = null,
                    Text = flagContainer.Text,
                    Position = flagContainer.Position,
                    EdgeWrapperHandleId = flagContainer.EdgeWrapperHandleId,
                    EdgeEndpoint = flagContainer.EdgeEndpoint
                };

                // Keyed by ObjectId to match the lookup in HandleFlagModified.
                _deletedFlagMap[erasedObject.ObjectId] = restoreInfo;

                _logger.LogOperation("FlagManager.HandleFlagErasedAsync",
                    "Flag component deletion tracked for restoration",
                    new Dictionary<string, object>
                    {
                        { "ObjectId", erasedObject.ObjectId.Handle.Value },
                        { "IssueId", issueId },
                        { "IsGeometry", isFlagGeometry }
                    });
            }
            catch (Exception ex)
            {
                // Errors are only logged; when the snapshot is not stored, an undo of this erase
                // will not rebuild the container.
                _logger.LogError("FlagManager.HandleFlagErasedAsync", "Error handling flag erased event", ex);
            }
        }

        /// <summary>
        /// Restores a flag container after undo operation
        /// </summary>
        private void RestoreFlagContainer(FlagRestoreInfo restoreInfo)
        {
            // The stored handle is resolved again and must map to an unerased ObjectId. If it does
            // not, nothing happens and the snapshot stays in _deletedFlagMap for a later Modified
            // notification.
            try
            {
                // Check if the flag object is valid (restored)
                ObjectId flagId = ObjectId.Null;

                // On success the steps below run in order. A fresh container built from the
                // snapshot replaces whatever _flags holds for the issue, and handlers are attached
                // to the restored entity again. The snapshot is then removed under the resolved
                // ObjectId, and only after that does the event fire, so subscribers see the
                // manager already updated.
                if (!string.IsNullOrEmpty(restoreInfo.FlagId)
                    && ObjectHelpers.TryGetObjectIdFromHandle(restoreInfo.FlagId, out flagId, null, null, null)
                    && !flagId.IsErased)
                {
                    // Create new flag container
                    var restoredContainer = new FlagContainer(
                        restoreInfo.Text,
                        restoreInfo.Position,
                        restoreInfo.EdgeWrapperHandleId,
                        restoreInfo.EdgeEndpoint
                    );

                    // Set the restored IDs
                    restoredContainer.SetRestoredIds(restoreInfo.FlagId, null);

                    // Add back to dictionary
                    _flags[restoreInfo.IssueId] = restoredContainer;

                    // Setup event handlers again
                    SetupFlagEventHandlers(restoreInfo.FlagId, null, restoreInfo.IssueId, restoredContainer);

                    // Remove from deleted map
                    _deletedFlagMap.TryRemove(flagId, out _);

                    _logger.LogOperation("FlagManager.RestoreFlagContainer",
                        "Flag container successfully restored after undo",
                        new Dictionary<string, object>
                        {
                            { "IssueId", restoreInfo.IssueId },
                            { "FlagId", restoreInfo.FlagId }
                        });

                    // Raise event to notify that flag was restored
                    FlagRestoredAfterUndo?.Invoke(this, new FlagUndoRestoredEventArgs
                    {
                        IssueId = restoreInfo.IssueId,
                        FlagId = restoreInfo.FlagId,
                        EdgeWrapperHandleId = restoreInfo.EdgeWrapperHandleId
                    });
                }
            }
            catch (Exception ex)
            {
                // This catch also covers exceptions thrown by FlagRestoredAfterUndo subscribers;
                // they are logged and not rethrown.
                _logger.LogError("FlagManager.RestoreFlagContainer", "Error restoring flag container", ex);
            }
        }

        /// <summary>
        /// Removes and erases a flag container
        /// </summary>
        /// <param name="issueId">The issue ID whose flag container should be removed</param>
        /// <param name="beforeEraseCallback">Optional callback executed while source objects are still resolvable before erasing them</param>
        /// <returns>A task that resolves to true if the flag container existed and was removed, false if it didn't exist</returns>
        public async Task<bool> RemoveFlag(
            string issueId,
            Action beforeEraseCallback = null,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool executeInlineOnCurrentThread = false)
        {
            // The inline flag hands off to RemoveFlagInline, which runs synchronously and returns
            // a completed task; the disposal check for that path happens there.
            if (executeInlineOnCurrentThread)
            {
                return RemoveFlagInline(issueId, beforeEraseCallback, traceObserver, traceMetadata);
            }
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                // A missing issue ID counts as success and returns true after a not_found trace;
                // only a failed deletion or an exception yields false.
                if (_flags.TryGetValue(issueId, out var flagContainer))
                {
                    // Trace stages follow a fixed order: lookup_complete, remove_complete,
                    // reference_remove_complete on success only, then success_log_complete, which
                    // fires even when deletion failed.
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_lookup_complete",
                        null,
                        "found",
                        null,
                        MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "issue_id", issueId ?? string.Empty },
                                { "has_flag_container", true }
                            }));

                    // Each stopwatch times one stage, and its elapsed milliseconds go to the
                    // observer for that stage; the lookup stage passes null instead.
                    var removeStopwatch = Stopwatch.StartNew();
                    // Deletion is handed to the container together with the callback, observer and
                    // metadata; the manager reads only Success from the result.
                    var deleteResult = await flagContainer.DeleteFlag(
                        beforeEraseCallback,
                        traceObserver,
                        traceMetadata,
                        executeInlineOnCurrentThread);
                    removeStopwatch.Stop();

                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_remove_complete",
                        removeStopwatch.ElapsedMilliseconds,
                        deleteResult.Success ? "completed" : "failed",
                        null,
                        MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "issue_id", issueId ?? string.Empty },
                                { "success", deleteResult.Success }
                            }));

                    // References are dropped only after a successful delete, so a failed removal
                    // leaves the container registered and RemoveFlag can be called again for the
                    // same issue.
                    if (deleteResult.Success)
                    {
                        var referenceStopwatch = Stopwatch.StartNew();
                        // Uses a reference check, so a different container stored for this issue
                        // while deletion was awaited is kept.
                        RemoveFlagContainerReference(issueId, flagContainer);
                        referenceStopwatch.Stop();

                        traceObserver?.Invoke(
                            "flag_cleanup_flag_manager_reference_remove_complete",
                            referenceStopwatch.ElapsedMilliseconds,
                            "completed",
                            null,
                            MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "issue_id", issueId ?? string.Empty }
                                }));
                    }

                    // The log call itself is timed and traced as its own stage.
                    var logStopwatch = Stopwatch.StartNew();
                    _logger.LogOperation("FlagManager.RemoveFlag",
                        "Flag container removed and erased atomically",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueId },
                            { "Success", deleteResult.Success }
                        });
                    logStopwatch.Stop();

                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_success_log_complete",
                        logStopwatch.ElapsedMilliseconds,
                        "completed",
                        null,
                        MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "issue_id", issueId ?? string.Empty },
                                { "success", deleteResult.Success }
                            }));

                    return deleteResult.Success;
                }

                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_lookup_complete",
                    null,
                    "not_found",
                    null,
                    MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "issue_id", issueId ?? string.Empty },
                            { "has_flag_container", false }
                        }));

                return true; // Nothing to remove, consider it success
            }
            catch (Exception ex)
            {
                // The fault trace receives the caller's metadata unmerged, without the issue_id
                // entry.
                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_fault",
                    null,
                    "faulted",
                    ex,
                    traceMetadata);

                _logger.LogError("FlagManager.RemoveFlag", "Error removing managed flag", ex);
                return false;
            }
        }

        /// <summary>
        /// Removes and erases a flag container by completing the erase work immediately on the
        /// current application thread before any asynchronous continuation can hop away.
        /// </summary>
        public bool RemoveFlagInline(string issueId, Action beforeEraseCallback = null, ObjectEraser.EraseTraceObserver traceObserver = null, Dictionary<string, object> traceMetadata = null)
        {
            // Follows the same sequence, traces and return rules as RemoveFlag, but calls
            // DeleteFlagInline and awaits nothing, so the whole removal finishes before this
            // method returns. The lookup and remove traces add execution_mode set to inline_sync.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                if (_flags.TryGetValue(issueId, out var flagContainer))
                {
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_lookup_complete",
                        null,
                        "found",
                        null,
                        MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "issue_id", issueId ?? string.Empty },
                                { "has_flag_container", true },
                                { "execution_mode", "inline_sync" }
                            }));

                    var removeStopwatch = Stopwatch.StartNew();
                    var deleteResult = flagContainer.DeleteFlagInline(
                        beforeEraseCallback,
                        traceObserver,
                        traceMetadata);
                    removeStopwatch.Stop();

                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_remove_complete",
                        removeStopwatch.ElapsedMilliseconds,
                        deleteResult.Success ? "completed" : "failed",
                        null,
                        MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "issue_id", issueId ?? string.Empty },
                                { "success", deleteResult.Success },
                                { "execution_mode", "inline_sync" }
                            }));

                    if (deleteResult.Success)
                    {
                        var referenceStopwatch = Stopwatch.StartNew();
                        // Same reference check as the async path, with no await between the lookup
                        // and this call.
                        RemoveFlagContainerReference(issueId, flagContainer);
                        referenceStopwatch.Stop();

                        traceObserver?.Invoke(
                            "flag_cleanup_flag_manager_reference_remove_complete",
                            referenceStopwatch.ElapsedMilliseconds,
                            "completed",
                            null,
                            MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "issue_id", issueId ?? string.Empty }
                                }));
                    }

                    var logStopwatch = Stopwatch.StartNew();
                    _logger.LogOperation("FlagManager.RemoveFlagInline",
                        "Flag container removed and erased atomically on the current application thread",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueId },
                            { "Success", deleteResult.Success }
                        });
                    logStopwatch.Stop();

                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_success_log_complete",
                        logStopwatch.ElapsedMilliseconds,
                        "completed",
                        null,
                        MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "issue_id", issueId ?? string.Empty },
                                { "success", deleteResult.Success }
                            }));

                    return deleteResult.Success;
                }

                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_lookup_complete",
                    null,
                    "not_found",
                    null,
                    MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "issue_id", issueId ?? string.Empty },
                            { "has_flag_container", false },
                            { "execution_mode", "inline_sync" }
                        }));

                return true;
            }
            catch (Exception ex)
            {
                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_fault",
                    null,
                    "faulted",
                    ex,
                    traceMetadata);

                _logger.LogError("FlagManager.RemoveFlagInline", "Error removing managed flag", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a new case-insensitive dictionary, so caller metadata is never modified. It
        /// returns null when both inputs are null or empty, and extras override base values.
        /// Example: base {issue_id=A, run=1} and extras {ISSUE_ID=B} give {issue_id=B, run=1},
        /// because an overwritten key keeps its first spelling.
        /// </summary>
        private static Dictionary<string, object> MergeTraceMetadata(
            Dictionary<string, object> baseMetadata,
            Dictionary<string, object> extras)
        {
            if ((baseMetadata == null || baseMetadata.Count == 0)
                && (extras == null || extras.Count == 0))
            {
                return null;
            }

            var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (baseMetadata != null)
            {
                foreach (var kvp in baseMetadata)
                {
                    merged[kvp.Key] = kvp.Value;
                }
            }

            if (extras != null)
            {
                foreach (var kvp in extras)
                {
                    merged[kvp.Key] = kvp.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Gets a flag container by issue ID
        /// </summary>
        public FlagContainer GetFlag(string issueId)
        {
            // Returns null when no container is registered. A null issueId makes the dictionary
            // throw ArgumentNullException. A returned container may refer to an erased entity,
            // because erasing does not remove it from _flags.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            _flags.TryGetValue(issueId, out var flagContainer);
            return flagContainer;
        }

        /// <summary>
        /// Updates the position of a flag container
        /// </summary>
        /// <param name="issueId">The issue ID whose flag container should be updated</param>
        /// <param name="newPosition">New position for the flag (on feature)</param>
        /// <param name="newEdgeEndpoint">New edge endpoint (optional, defaults to newPosition)</param>
        /// <returns>True if the position update succeeded, false otherwise</returns>
        public bool UpdateFlagPosition(string issueId, Point3d newPosition, Point3d? newEdgeEndpoint = null)
        {
            // Hands the update to the container and reports only its Success; an unknown issue
            // gives false without changing anything. Unlike most methods here, exceptions from the
            // container are not caught.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            if (_flags.TryGetValue(issueId, out var flagContainer))
            {
                var result = flagContainer.UpdatePosition(newPosition, newEdgeEndpoint);
                return result.Success;
            }

            return false;
        }

        /// <summary>
        /// Updates the text of a flag container
        /// </summary>
        /// <param name="issueId">The issue ID whose flag container should be updated</param>
        /// <param name="newText">New text for the flag label</param>
        /// <returns>True if the text update succeeded, false otherwise</returns>
        public bool UpdateFlagText(string issueId, string newText)
        {
            // Same lookup and hand-off as the position update: false for an unknown issue, and
            // container exceptions propagate.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            if (_flags.TryGetValue(issueId, out var flagContainer))
            {
                var result = flagContainer.UpdateText(newText);
                return result.Success;
            }

            return false;
        }

        /// <summary>
        /// Updates a flag from edge endpoint change (called by EdgeModificationHandler)
        /// </summary>
        /// <param name="issueId">The issue ID whose flag container should be updated</param>
        /// <param name="newEndpoint">New endpoint where edge moved to</param>
        /// <returns>True if the edge endpoint update succeeded, false otherwise</returns>
        public bool UpdateFlagFromEdgeChange(string issueId, Point3d newEndpoint)
        {
            // Only the new edge endpoint is passed, and how the flag follows it is left to the
            // container. False when the issue is not registered; exceptions propagate.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            if (_flags.TryGetValue(issueId, out var flagContainer))
            {
                var result = flagContainer.UpdateFromEdgeChange(newEndpoint);
                return result.Success;
            }

            return false;
        }

        /// <summary>
        /// Removes flag containers for all flags associated with an edge (bulk cleanup for edge deletion)
        /// </summary>
        /// <param name="edgeId">The edge ID to clean up flags for</param>
        /// <returns>Number of flags that were removed</returns>
        public async Task<int> CleanupFlagsForEdge(string edgeId)
        {
            // Works in two passes: it first collects matching issue keys, then deletes them, so no
            // removal happens while _flags is being scanned.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                var flagsToRemove = new List<string>();
                int removedCount = 0;

                // Find all flags associated with this edge
                foreach (var flagPair in _flags)
                {
                    var flagContainer = flagPair.Value;
                    // Ordinal, case-sensitive comparison; a null edgeId matches containers that
                    // have no edge handle.
                    if (flagContainer.EdgeWrapperHandleId == edgeId)
                    {
                        flagsToRemove.Add(flagPair.Key);
                    }
                }

                // Logged before any deletion, listing the matched issue IDs.
                _logger.LogOperation("FlagManager.CleanupFlagsForEdge",
                    "Found flags to clean up for edge",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edgeId },
                        { "FlagsToRemove", flagsToRemove.Count },
                        { "FlagIds", string.Join(", ", flagsToRemove) }
                    });

                // Remove each flag
                foreach (string issueId in flagsToRemove)
                {
                    // Checked again because the entry may have been removed or replaced between
                    // the scan and this point, including during earlier awaits.
                    if (_flags.TryGetValue(issueId, out var flagContainer))
                    {
                        // Flags are deleted one at a time; each await finishes before the next
                        // deletion starts.
                        var deleteResult = await flagContainer.DeleteFlag();
                        if (deleteResult.Success)
                        {
                            // Only successful deletions are counted and unregistered, and failures
                            // stay in _flags. Example: three flags found and one fails gives a
                            // return of 2.
                            removedCount++;
                            RemoveFlagContainerReference(issueId, flagContainer);
                        }

                        _logger.LogOperation("FlagManager.CleanupFlagsForEdge",
                            "Flag cleanup result",
                            new Dictionary<string, object>
                            {
                                { "EdgeId", edgeId },
                                { "IssueId", issueId },
                                { "Success", deleteResult.Success },
                                { "ErrorMessage", deleteResult.TextError ?? "none" }
                            });
                    }
                }

                _logger.LogOperation("FlagManager.CleanupFlagsForEdge",
                    "Completed cleanup of flags for edge",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edgeId },
                        { "RemovedCount", removedCount },
                        { "TotalFound", flagsToRemove.Count }
                    });

                return removedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.CleanupFlagsForEdge", "Error cleaning up flags for edge", ex,
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edgeId }
                    });
                // An exception anywhere returns 0, even if some flags were already removed before
                // it.
                return 0;
            }
        }

        /// <summary>
        /// Removes the entry only if it still holds the same instance that was deleted. Example:
        /// RemoveFlag awaits deletion of container X for issue A while RestoreFlagContainer stores
        /// Y under A; the reference check fails and Y stays registered. Null or empty issue IDs and
        /// null containers are ignored.
        /// </summary>
        private void RemoveFlagContainerReference(string issueId, FlagContainer flagContainer)
        {
            if (string.IsNullOrEmpty(issueId) || flagContainer == null)
                return;

            if (_flags.TryGetValue(issueId, out var existingContainer) &&
                ReferenceEquals(existingContainer, flagContainer))
            {
                _flags.TryRemove(issueId, out _);
            }
        }

        /// <summary>
        /// Removes invalid flags (those whose objects have been deleted)
        /// </summary>
        /// <returns>The number of flags that were cleaned up</returns>
        public int CleanupInvalidFlags()
        {
            // Only forgets containers whose IsValid reports false. It erases nothing and leaves
            // _deletedFlagMap alone, so a snapshot for an erased flag can still rebuild its
            // container on undo.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            int cleanedUp = 0;
            var invalidKeys = new List<string>();

            // Find all invalid flags
            foreach (var kvp in _flags)
            {
                if (!kvp.Value.IsValid())
                {
                    invalidKeys.Add(kvp.Key);
                }
            }

            // Remove invalid flags from tracking (don't try to delete since they're already gone)
            foreach (string compositeKey in invalidKeys)
            {
                // TryRemove counts only keys still present, so an entry removed concurrently in
                // the meantime is not counted.
                if (_flags.TryRemove(compositeKey, out _))
                {
                    cleanedUp++;
                }
            }

            // Nothing is logged when no entry was invalid.
            if (cleanedUp > 0)
            {
                _logger.LogOperation("FlagManager.CleanupInvalidFlags", "Cleaned up invalid flag containers",
                    new Dictionary<string, object> { { "CleanedUp", cleanedUp } });
            }

            return cleanedUp;
        }

        /// <summary>
        /// Removes all flag containers
        /// </summary>
        public async Task ClearAllFlags()
        {
            // Deletes from a snapshot list, so changes to _flags do not disturb the loop; each
            // deletion is awaited in turn and its result ignored.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            var flagsCopy = _flags.ToList();
            foreach (var kvp in flagsCopy)
            {
                await kvp.Value.DeleteFlag();
            }

            // Everything is cleared regardless of deletion results, including containers added
            // during the awaits; _deletedFlagMap is left as it is.
            _flags.Clear();
            _logger.LogOperation("FlagManager.ClearAllFlags", "All flags cleared",
                new Dictionary<string, object> { { "ClearedCount", flagsCopy.Count } });
        }

        /// <summary>
        /// Removes all flag containers by collecting their source objects and erasing source
        /// entities with one ObjectEraser pass owned by the current application work item.
        /// </summary>
        public int ClearAllFlagsInline(Action beforeEraseCallback = null)
        {
            // All-or-nothing. It returns the number of flags cleared on success, 0 when there were
            // none, and 0 after a failed erase, in which case every reference is kept so the call
            // can be retried. The return value alone does not separate an empty manager from a
            // failed erase; TryClearAllFlagsInline does.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            var flagsCopy = _flags.ToList();
            // An empty manager returns at once, without touching _deletedFlagMap.
            if (flagsCopy.Count == 0)
                return 0;
            // Component handles from every container are merged, blanks are dropped and duplicates
            // removed ignoring case, so one erase pass covers all flags. Example: containers with
            // {1A, 2B} and {2b, 3C} give three handles.
            var objectIds = flagsCopy
                .SelectMany(kvp => kvp.Value?.GetComponentIds() ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no handles to erase, the containers are only marked deleted and forgotten, and
            // the snapshot count is returned.
            if (objectIds.Count == 0)
            {
                foreach (var kvp in flagsCopy)
                {
                    kvp.Value?.MarkDeletedAfterExternalErase();
                }

                _flags.Clear();
                _deletedFlagMap.Clear();
                return flagsCopy.Count;
            }

            ObjectEraser.EraseResult eraseResult;
            // The suppression scope covers exactly these handles and ends as soon as the erase
            // call returns.
            using (LabelObjectEventMonitor.SuppressLabelEventsForHandles(objectIds, "review_flag_manager_clear_all"))
            {
                eraseResult = ObjectEraser.EraseObjectsInline(
                    objectIds,
                    beforeEraseCallback);
            }

            // IsInlineEraseComplete must hold for every count; any shortfall leaves _flags and
            // _deletedFlagMap untouched.
            if (!IsInlineEraseComplete(eraseResult))
            {
                _logger.LogOperation("FlagManager.ClearAllFlagsInline", "Bulk inline flag cleanup failed; retaining manager references for retry", new Dictionary<string, object>
                {
                    { "FlagCount", flagsCopy.Count },
                    { "ObjectCount", objectIds.Count },
                    { "RequestedObjectCount", eraseResult.RequestedObjectCount },
                    { "ResolvedObjectCount", eraseResult.ResolvedObjectCount },
                    { "AlreadyErasedObjectCount", eraseResult.AlreadyErasedObjectCount },
                    { "UnresolvedObjectCount", eraseResult.UnresolvedObjectCount },
                    { "ErasedObjectCount", eraseResult.ErasedObjectCount },
                    { "FailedObjectCount", eraseResult.FailedObjectCount },
                    { "ErrorMessage", eraseResult.ErrorMessage ?? "none" }
                });
                return 0;
            }

            // Each container is told its entities were erased elsewhere before the references are
            // dropped.
            foreach (var kvp in flagsCopy)
            {
                kvp.Value?.MarkDeletedAfterExternalErase();
            }

            _flags.Clear();
            // The snapshots are dropped too, so undoing this bulk erase will not rebuild
            // containers through HandleFlagModified.
            _deletedFlagMap.Clear();
            _logger.LogOperation("FlagManager.ClearAllFlagsInline", "All managed flags cleared with one inline erase", new Dictionary<string, object>
            {
                { "FlagCount", flagsCopy.Count },
                { "ObjectCount", objectIds.Count }
            });
            return flagsCopy.Count;
        }

        /// <summary>
        /// Returns true when there was nothing to clear or at least one flag was cleared, and false
        /// only when flags existed but the bulk erase failed. The disposal check runs inside
        /// ClearAllFlagsInline, after the emptiness read.
        /// </summary>
        public bool TryClearAllFlagsInline(out int clearedCount, Action beforeEraseCallback = null)
        {
            bool hadFlags = !_flags.IsEmpty;
            clearedCount = ClearAllFlagsInline(beforeEraseCallback);
            return !hadFlags || clearedCount > 0;
        }

        /// <summary>
        /// Clears a chosen subset with one erase pass. A target whose issue ID has a registered
        /// container contributes all of that container's component handles. Any other target
        /// contributes its FlagId alone, so unregistered flags can still be erased by handle.
        /// </summary>
        public bool TryClearFlagsInline(
            IEnumerable<(string IssueId, string FlagId)> targets,
            out int clearedCount,
            Action beforeEraseCallback = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            clearedCount = 0;
            // A null target sequence is treated as empty, and an empty one succeeds with zero
            // cleared.
            var normalizedTargets = (targets ?? Enumerable.Empty<(string IssueId, string FlagId)>()).ToList();
            if (normalizedTargets.Count == 0)
                return true;

            var containers = new List<KeyValuePair<string, FlagContainer>>();
            var objectIds = new List<string>();

            foreach (var target in normalizedTargets)
            {
                if (!string.IsNullOrWhiteSpace(target.IssueId)
                    && _flags.TryGetValue(target.IssueId, out var container)
                    && container != null)
                {
                    containers.Add(new KeyValuePair<string, FlagContainer>(target.IssueId, container));
                    objectIds.AddRange(container.GetComponentIds() ?? Enumerable.Empty<string>());
                    // A registered container takes precedence, and its target's FlagId is not
                    // added separately.
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(target.FlagId))
                {
                    objectIds.Add(target.FlagId);
                }
            }

            // Blank and duplicate handles are removed, ignoring case, before erasing.
            objectIds = objectIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no handles at all, the erase is skipped, and the registered containers are
            // still marked deleted and unregistered.
            if (objectIds.Count > 0)
            {
                ObjectEraser.EraseResult eraseResult;
                using (LabelObjectEventMonitor.SuppressLabelEventsForHandles(objectIds, "review_flag_manager_clear_subset"))
                {
                    eraseResult = ObjectEraser.EraseObjectsInline(
                        objectIds,
                        beforeEraseCallback);
                }

                // On any shortfall nothing is unregistered and clearedCount stays 0.
                if (!IsInlineEraseComplete(eraseResult))
                {
                    _logger.LogOperation("FlagManager.TryClearFlagsInline", "Bulk inline subset flag cleanup failed; retaining manager references for retry", new Dictionary<string, object>
                    {
                        { "TargetCount", normalizedTargets.Count },
                        { "ManagedCount", containers.Count },
                        { "ObjectCount", objectIds.Count },
                        { "RequestedObjectCount", eraseResult.RequestedObjectCount },
                        { "ResolvedObjectCount", eraseResult.ResolvedObjectCount },
                        { "AlreadyErasedObjectCount", eraseResult.AlreadyErasedObjectCount },
                        { "UnresolvedObjectCount", eraseResult.UnresolvedObjectCount },
                        { "ErasedObjectCount", eraseResult.ErasedObjectCount },
                        { "FailedObjectCount", eraseResult.FailedObjectCount },
                        { "ErrorMessage", eraseResult.ErrorMessage ?? "none" }
                    });
                    return false;
                }
            }

            // Unlike ClearAllFlagsInline, this leaves _deletedFlagMap as it is.
            foreach (var kvp in containers)
            {
                kvp.Value.MarkDeletedAfterExternalErase();
                // The reference check applies here as well, so a container replaced in the
                // meantime is kept.
                RemoveFlagContainerReference(kvp.Key, kvp.Value);
            }

            // Counts targets, not unregistered containers. Example: target (A, h1) registered and
            // target (B, h2) unregistered give clearedCount 2, while only A leaves _flags.
            clearedCount = normalizedTargets.Count;
            _logger.LogOperation("FlagManager.TryClearFlagsInline", "Flag subset cleared with one inline erase", new Dictionary<string, object>
            {
                { "TargetCount", normalizedTargets.Count },
                { "ManagedCount", containers.Count },
                { "ObjectCount", objectIds.Count }
            });
            return true;
        }

        /// <summary>
        /// Accepts a result only when every requested handle resolved or was already erased, and
        /// every resolved object was erased. Example: requested 5, resolved 4, already erased 1,
        /// unresolved 0 and erased 4 passes; erased 3, or unresolved 1, fails.
        /// </summary>
        private static bool IsInlineEraseComplete(ObjectEraser.EraseResult result)
        {
            return result != null
                && result.Success
                && result.UnresolvedObjectCount == 0
                && result.RequestedObjectCount == result.ResolvedObjectCount + result.AlreadyErasedObjectCount
                && result.ErasedObjectCount == result.ResolvedObjectCount;
        }

        /// <summary>
        /// Gets statistics about the managed flags
        /// </summary>
        public (int total, int valid) GetStats()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            int total = _flags.Count;

            // While a document is closing or the application is shutting down, IsValid is not
            // called and valid is reported as 0.
            if (DocumentManager.IsDocumentCloseOrShutdownInProgress)
            {
                return (total, 0);
            }

            // Validity is checked per container at call time, not cached.
            int valid = _flags.Values.Count(f => f.IsValid());
            return (total, valid);
        }

        /// <summary>
        /// Forgets every container and snapshot without erasing anything, and returns how many
        /// containers were dropped; Dispose calls this during close or shutdown.
        /// </summary>
        internal int ClearReferencesAfterDocumentClose()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            int total = _flags.Count;
            _flags.Clear();
            _deletedFlagMap.Clear();
            return total;
        }

        /// <summary>
        /// Disposes the flag manager and all managed flags
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    // During close or shutdown, references are only dropped. Otherwise remaining
                    // flags are erased through ClearAllFlagsInline, which still runs because
                    // _disposed is set only afterwards.
                    if (DocumentManager.IsDocumentCloseOrShutdownInProgress)
                    {
                        ClearReferencesAfterDocumentClose();
                    }
                    else if (!_flags.IsEmpty)
                    {
                        ClearAllFlagsInline();
                    }

                    // If the inline erase failed, _flags still holds entries; the snapshots are
                    // then kept as well and the remainder is logged.
                    if (_flags.IsEmpty)
                    {
                        _deletedFlagMap.Clear();
                    }
                    else
                    {
                        _logger.LogOperation("FlagManager.Dispose", "Managed flags remain after dispose cleanup attempt; retaining references", new Dictionary<string, object>
                        {
                            { "RemainingFlags", _flags.Count }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, and the finally block still marks the manager disposed.
                    _logger.LogError("FlagManager.Dispose", "Error during flag manager disposal", ex);
                }
                finally
                {
                    // Set even after a failure, so a second Dispose call does nothing.
                    _disposed = true;
                }
            }
        }
    }
}
