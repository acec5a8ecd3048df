/*
 * Keeps a static registry of labels tied to grading feature line edges and turns the labels'
 * database lifecycle events into LabelDeleted and LabelRestored notifications. RegisterLabel
 * records a label in _labelToEdgeMap and subscribes to five DBObject events. Each handler only
 * snapshots the object's state into a LabelEventWorkItem and enqueues it under the label's id.
 * Queued items run on the application thread through CadCommandGate: Erased and Reappended move a
 * label into _deletedLabelMap, while Modified and Unappended move it back. Handles under a
 * suppression scope have their events dropped and their tracking removed before anything is
 * queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Helpers.Core;
using JetBrains.Annotations;

namespace EVMENIX.Civil3D.Common.Handlers;

/// <summary>
/// Services label object event monitoring for Grading Feature Lines tracking
/// </summary>
public partial class LabelObjectEventMonitor
{
    #region Events

    /// <summary>
    /// Event raised when a label is deleted by the user
    /// </summary>
    [PublicAPI]
    public static event EventHandler<LabelDeletedEventArgs> LabelDeleted;

    /// <summary>
    /// Event raised when a label is restored after being deleted (UNDO operation)
    /// </summary>
    [PublicAPI]
    public static event EventHandler<LabelRestoredEventArgs> LabelRestored;

    #endregion

    #region Private Properties

    /// <summary>
    /// Instance field; the static members below call GradingFeatureLinesLogger.Instance directly
    /// instead.
    /// </summary>
    private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    /// <summary>
    /// Tracks label-to-edge mappings for grading feature lines
    /// Key: Label ObjectId, Value: Edge ObjectId and AttributeType
    /// </summary>
    private static readonly Dictionary<ObjectId, LabelInfo> _labelToEdgeMap = [];

    /// <summary>
    /// Tracks deleted labels for restoration when UNDO operations reverse deletions
    /// Key: Label ObjectId, Value: Original LabelInfo before deletion
    /// </summary>
    private static readonly Dictionary<ObjectId, LabelInfo> _deletedLabelMap = [];
    /// <summary>
    /// Guards _suppressedLabelEventHandles only; the two label maps are locked on the dictionaries
    /// themselves.
    /// </summary>
    private static readonly object _suppressedLabelEventLock = new();
    /// <summary>
    /// Keyed by trimmed handle strings compared case-insensitively, so " 1A2" and "1a2" share one
    /// counter. An entry lives while at least one suppression scope still holds it.
    /// </summary>
    private static readonly Dictionary<string, LabelEventSuppression> _suppressedLabelEventHandles =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One queue serves all documents. Items are keyed by label ObjectId, and each one is handed to
    /// ProcessQueuedLabelEventAsync for processing.
    /// </summary>
    private static readonly PerObjectSerializedWorkQueue<ObjectId, LabelEventWorkItem> _labelEventQueue =
        new(ProcessQueuedLabelEventAsync);

    #endregion

    #region Constructors

    /// <summary>
    /// All state is static, so an instance carries nothing beyond the logger field.
    /// </summary>
    public LabelObjectEventMonitor()
    {
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Clears all label tracking dictionaries to prevent memory leaks during shutdown
    /// </summary>
    public static void ClearAllTracking()
    {
        // Each map is cleared under its own lock. Suppression entries and work items already in
        // the queue are left as they are.
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Clear();
        }

        lock (_deletedLabelMap)
        {
            _deletedLabelMap.Clear();
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.ClearAllTracking",
            "Cleared all label tracking dictionaries during shutdown"
        );
    }

    /// <summary>
    /// Registers a label for monitoring when grading feature lines are created
    /// </summary>
    /// <param name="labelId">ObjectId of the label (DBText)</param>
    /// <param name="edgeId">ObjectId of the grading feature line</param>
    /// <param name="attributeType">Type of attribute the label represents</param>
    [PublicAPI]
    public static void RegisterLabel(ObjectId labelId, ObjectId edgeId, ProcessType attributeType)
    {
        // Null or invalid ids are ignored without logging, so nothing is recorded or attached.
        if (!labelId.IsValid || !edgeId.IsValid)
        {
            return;
        }

        var labelInfo = new LabelInfo
        {
            EdgeId = edgeId,
            AttributeType = attributeType,
        };

        lock (_labelToEdgeMap)
        {
            // Indexer assignment overwrites an earlier registration of the same label, so
            // registering again replaces its edge and attribute type rather than throwing.
            _labelToEdgeMap[labelId] = labelInfo;
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.RegisterLabel",
            "Registering label with event monitor",
            new Dictionary<string, object>
            {
                { "LabelId", labelId.Handle.ToString() },
                { "EdgeId", edgeId.Handle.ToString() },
                { "AttributeType", attributeType.ToString() },
                { "TotalLabelsRegistered", _labelToEdgeMap.Count },
            }
        );

        // The map entry is written before the handlers are attached. If opening the label fails,
        // the entry stays and the error is only logged, so no events arrive for that label until
        // it is registered again.
        try
        {
            // Subscribing needs the object open for write. Calling this twice for the same label
            // attaches each handler twice, which is why the refresh path unregisters first.
            labelId.WithObject<DBObject>(
                OpenMode.ForWrite,
                dbObj => { AttachLabelEventHandlers(dbObj); }
            );
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.RegisterLabel",
                "Error setting up label event handlers",
                ex,
                new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "EdgeId", edgeId.Handle.Value },
                    { "AttributeType", attributeType.ToString() },
                }
            );
        }
    }

    /// <summary>
    /// Attaches label event handlers to a DBObject
    /// </summary>
    /// <param name="dbObj">DBObject to attach handlers to</param>
    private static void AttachLabelEventHandlers(DBObject dbObj)
    {
        // A null object leaves the label tracked in the map but with no subscriptions.
        if (dbObj == null)
        {
            return;
        }

        // All five events feed EnqueueLabelEvent with their own LabelEventKind;
        // UnsubscribeLabelEvents has to remove exactly this same set.
        dbObj.Erased += HandleLabelErasedAsync;           // When label is deleted
        dbObj.Unappended += HandleLabelUnappendedAsync;   // When label is removed from database
        dbObj.Reappended += HandleLabelReappendedAsync;   // When label is re-added to database
        dbObj.Modified += HandleLabelModifiedAsync;       // When label is modified (also by UNDO restoration)
        dbObj.Goodbye += HandleLabelGoodbyeAsync;         // When label is deleted or moved
    }

    /// <summary>
    /// Refreshes label event handler registrations after command execution
    /// This ensures event monitoring persists after DRAWORDER and other commands that may interrupt event handling
    /// </summary>
    [PublicAPI]
    public static void RefreshLabelEventHandlersAfterCommand()
    {
        try
        {
            // Get snapshot of all tracked labels to avoid collection modification issues
            var trackedLabels = new List<(ObjectId LabelId, ObjectId EdgeId, ProcessType AttributeType)>();
            // The entries are copied first because UnregisterLabel and RegisterLabel both write
            // _labelToEdgeMap, and changing a Dictionary while enumerating it throws.
            lock (_labelToEdgeMap)
            {
                foreach (var kvp in _labelToEdgeMap)
                {
                    trackedLabels.Add((kvp.Key, kvp.Value.EdgeId, kvp.Value.AttributeType));
                }
            }

            // Re-attach event handlers for all tracked labels
            foreach (var (labelId, edgeId, attributeType) in trackedLabels)
            {
                // Unregistering also drops the label from _deletedLabelMap and detaches its
                // handlers. RegisterLabel then adds the same entry back and attaches each handler
                // once. A failure on one label is logged and the loop goes on to the next.
                try
                {
                    // Unregister first to prevent duplicate handlers
                    UnregisterLabel(labelId);
                    // Then register (which attaches handlers once)
                    RegisterLabel(labelId, edgeId, attributeType);
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Instance.LogError(
                        "LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand",
                        "Error refreshing label event handlers",
                        ex,
                        new Dictionary<string, object>
                        {
                            { "LabelId", labelId.Handle.ToString() },
                            { "EdgeId", edgeId.Handle.ToString() }
                        }
                    );
                }
            }
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand",
                "Error during label event handler refresh",
                ex
            );
        }
    }

    /// <summary>
    /// Validates that all tracked labels still have active event handlers
    /// This can detect handlers that became unattached due to command interruption
    /// </summary>
    /// <returns>True if all tracked labels have valid event handlers</returns>
    [PublicAPI]
    public static bool ValidateLabelEventHandlers()
    {
        try
        {
            // A label counts as invalid if it cannot be opened or is erased; its actual event
            // subscriptions are not inspected. An empty registry yields true.
            var invalidLabels = new List<ObjectId>();
            
            // Check all tracked labels for valid event handler attachment
            lock (_labelToEdgeMap)
            {
                foreach (var kvp in _labelToEdgeMap)
                {
                    var labelId = kvp.Key;
                    
                    // Validate that the label object can receive events
                    if (!IsLabelEventHandlersValid(labelId))
                    {
                        invalidLabels.Add(labelId);
                    }
                }
            }

            // TotalLabelCount is read after the lock has been released, so it can differ from the
            // number of entries that were checked.
            if (invalidLabels.Count > 0)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "LabelObjectEventMonitor.ValidateLabelEventHandlers",
                    "Found labels with invalid event handlers",
                    new Dictionary<string, object>
                    {
                        { "InvalidLabelCount", invalidLabels.Count },
                        { "TotalLabelCount", _labelToEdgeMap.Count }
                    }
                );
            }

            return invalidLabels.Count == 0;
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.ValidateLabelEventHandlers",
                "Error during label event handler validation",
                ex
            );
            // Any exception makes the whole check report false, even if some labels passed.
            return false;
        }
    }

    /// <summary>
    /// Checks if a label has valid event handlers attached
    /// </summary>
    /// <param name="labelId">Label to check</param>
    /// <returns>True if label has valid event handlers</returns>
    private static bool IsLabelEventHandlersValid(ObjectId labelId)
    {
        // Opens the label read-only in its own database. The result reflects only whether the
        // object opens and is not erased.
        try
        {
            // Attempt to get the object and verify it can receive events
            using var tr = labelId.Database.TransactionManager.StartOpenCloseTransaction();
            var dbObj = tr.GetObject(labelId, OpenMode.ForRead);
            
            if (dbObj == null)
            {
                return false;
            }

            // Basic validation - object exists and is not erased
            return dbObj.ObjectId.IsValid && !dbObj.IsErased;
        }
        catch
        {
            // Any exception indicates the handler may be invalid
            return false;
        }
    }

    /// <summary>
    /// Gets diagnostic information about label event handling state
    /// </summary>
    /// <returns>Dictionary containing diagnostic information</returns>
    [PublicAPI]
    public static Dictionary<string, object> GetLabelEventDiagnostics()
    {
        // ValidateLabelEventHandlers takes the _labelToEdgeMap lock again on this same thread,
        // which works because the C# lock is reentrant. Each label is opened while the lock is
        // held.
        try
        {
            lock (_labelToEdgeMap)
            {
                return new Dictionary<string, object>
                {
                    { "TotalLabelsRegistered", _labelToEdgeMap.Count },
                    { "TotalLabelsDeleted", _deletedLabelMap.Count },
                    { "EventHandlersValid", ValidateLabelEventHandlers() }
                };
            }
        }
        catch (Exception ex)
        {
            // On failure the caller gets the exception message and stack trace in place of the
            // counts.
            return new Dictionary<string, object>
            {
                { "Error", ex.Message },
                { "StackTrace", ex.StackTrace }
            };
        }
    }

    /// <summary>
    /// Temporarily suppresses label lifecycle events for labels that are about to be removed
    /// and recreated intentionally during grading feature line cleanup.
    /// </summary>
    public static IDisposable SuppressLabelEventsForHandles(IEnumerable<string> labelHandles, string reason)
    {
        // Handles are trimmed, blank ones are dropped and duplicates are removed ignoring case.
        // For example, [" 1A2", "1a2", ""] becomes ["1A2"], so that counter rises by one rather
        // than two.
        var normalizedHandles = labelHandles?
            .Select(NormalizeHandle)
            .Where(handle => !string.IsNullOrEmpty(handle))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A null or all-blank input returns the shared no-op disposable and changes no state.
        if (normalizedHandles == null || normalizedHandles.Count == 0)
        {
            return NoopDisposable.Instance;
        }

        lock (_suppressedLabelEventLock)
        {
            foreach (var handle in normalizedHandles)
            {
                // Counters let scopes overlap: two scopes over handle 1A2 raise its count to 2.
                // Events for that handle stay suppressed until both scopes are disposed and the
                // count returns to 0.
                if (!_suppressedLabelEventHandles.TryGetValue(handle, out var suppression))
                {
                    suppression = new LabelEventSuppression
                    {
                        Count = 0,
                        Reason = reason ?? string.Empty
                    };
                    _suppressedLabelEventHandles[handle] = suppression;
                }

                suppression.Count++;
                // A non-null reason replaces the stored one, so suppression logs show the most
                // recent scope's reason.
                suppression.Reason = reason ?? suppression.Reason ?? string.Empty;
            }
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.SuppressLabelEventsForHandles",
            "Suppressing label lifecycle events for intentional review flag cleanup",
            new Dictionary<string, object>
            {
                { "LabelCount", normalizedHandles.Count },
                { "Reason", reason ?? string.Empty }
            });

        // The scope receives the same normalized list, so disposing it decrements exactly the
        // counters incremented here.
        return new LabelEventSuppressionScope(normalizedHandles);
    }

    /// <summary>
    /// Removes a label from our monitoring list and unsubscribes from events
    /// </summary>
    /// <param name="labelId">ObjectId of the label (DBText)</param>
    [PublicAPI]
    public static void UnregisterLabel(ObjectId labelId)
    {
        // Invalid ids return without touching the maps or the subscriptions.
        if (!labelId.IsValid)
        {
            return;
        }

        // Removing the label from both maps means a later Erased, Goodbye, Modified or Reappended
        // event for it finds nothing to act on.
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Remove(labelId);
        }

        lock (_deletedLabelMap)
        {
            _deletedLabelMap.Remove(labelId);
        }

        // Unsubscribe from label events
        try
        {
            // When the active document already has a top transaction, unsubscribing runs inside
            // it. Otherwise a TransactionContext on the active document is started and completed
            // around the call.
            if (DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction != null)
            {
                UnsubscribeLabelEvents(labelId);
                return;
            }

            using var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "UnregisterLabel");
            UnsubscribeLabelEvents(labelId);
            context.Complete();
        }
        catch (Exception ex)
        {
            // The maps were already updated before this point, so after a failure the label's
            // later events still reach the queue but find no tracking entry.
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.UnregisterLabel",
                "Error removing label event handlers",
                ex,
                new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value }
                }
            );
        }
    }

    /// <summary>
    /// Removes event handlers from multiple labels in a single transaction.
    /// </summary>
    [PublicAPI]
    public static void UnregisterLabelsBatch(IEnumerable<ObjectId> labelIds)
    {
        // Invalid ids are filtered out first; an empty result returns before any lock or
        // transaction is taken.
        var idList = labelIds.Where(id => id.IsValid).ToList();
        if (idList.Count == 0) return;

        lock (_labelToEdgeMap)
        {
            foreach (var id in idList)
                _labelToEdgeMap.Remove(id);
        }

        lock (_deletedLabelMap)
        {
            foreach (var id in idList)
                _deletedLabelMap.Remove(id);
        }

        try
        {
            // Makes the same transaction choice as UnregisterLabel, but one transaction covers the
            // whole batch.
            if (DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction != null)
            {
                foreach (var labelId in idList)
                    UnsubscribeLabelEvents(labelId);
                return;
            }

            using var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "UnregisterLabelsBatch");
            foreach (var labelId in idList)
                UnsubscribeLabelEvents(labelId);
            context.Complete();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not System.Threading.ThreadAbortException)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.UnregisterLabelsBatch",
                "Error removing label event handlers in batch",
                ex,
                new Dictionary<string, object> { { "LabelCount", idList.Count } }
            );
        }
    }

    /// <summary>
    /// Mirrors AttachLabelEventHandlers and opens the object for write to change its subscriptions.
    /// There is no catch here, so failures reach the caller's handler.
    /// </summary>
    private static void UnsubscribeLabelEvents(ObjectId labelId)
    {
        labelId.WithObject<DBObject>(OpenMode.ForWrite, dbObj =>
        {
            dbObj.Modified -= HandleLabelModifiedAsync;
            dbObj.Erased -= HandleLabelErasedAsync;
            dbObj.Goodbye -= HandleLabelGoodbyeAsync;
            dbObj.Unappended -= HandleLabelUnappendedAsync;
            dbObj.Reappended -= HandleLabelReappendedAsync;
        });
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles the erased event when a label is deleted
    /// </summary>
    /// <param name="sender">Event sender (DBObject)</param>
    /// <param name="e">Event arguments</param>
    private static void HandleLabelErasedAsync(object sender, ObjectErasedEventArgs e)
    {
        // The event arguments are not consulted; the handler only captures state and queues it,
        // and all decisions are made later on the application thread.
        EnqueueLabelEvent(sender, LabelEventKind.Erased, replacePending: false);
    }

    /// <summary>
    /// Handles the Goodbye event when a label is deleted or moved
    /// </summary>
    /// <param name="sender">Event sender (DBObject)</param>
    /// <param name="e">Event arguments</param>
    private static void HandleLabelGoodbyeAsync(object sender, EventArgs e)
    {
        // Goodbye items are later skipped if the label was already erased when the event was
        // captured.
        EnqueueLabelEvent(sender, LabelEventKind.Goodbye, replacePending: false);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Updates the corresponding edge attribute when a label is deleted
    /// </summary>
    /// <param name="edge">Edge object containing the attribute to update</param>
    /// <param name="labelId">ObjectId of the deleted label</param>
    /// <param name="attributeType">Type of attribute that was deleted</param>
    private static void UpdateEdgeAttribute(EdgeWrapperBase edge, ObjectId labelId, ProcessType attributeType)
    {
        // Finds the result whose FlagHandleId equals the label's handle string and resets that
        // result to Valid with an empty error. A null edge returns at once.
        if (edge == null) return;

        var logger = GradingFeatureLinesLogger.Instance;

        try
        {
            switch (attributeType)
            {
                case ProcessType.Nodes:
                    if (edge.Attributes.NodesResult.Value is List<OperationResult> nodeResults)
                    {
                        // Example: three node results, one of them flagged with this label. The
                        // flagged result becomes Valid, and NodesResult as a whole turns Valid
                        // only if the other two already were. Otherwise it keeps its current type.
                        var nodeResult = nodeResults.FirstOrDefault(n =>
                            n.FlagHandleId == labelId.Handle.ToString());

                        if (nodeResult != null)
                        {
                            // Reset the individual result to Valid
                            nodeResult.ActionResultType = ActionResultType.Valid;
                            nodeResult.Error = string.Empty;

                            // The edge becomes Valid once every node result is Valid.
                            var allNodesValid = nodeResults.All(n => n.ActionResultType == ActionResultType.Valid);
                            if (allNodesValid)
                            {
                                edge.Attributes.NodesResult.ActionResultType = ActionResultType.Valid;
                            }
                        }
                    }
                    break;

                case ProcessType.Splits:
                    // Split and feature-line results are single values; when their FlagHandleId is
                    // some other label, nothing changes.
                    if (edge.Attributes.SplitResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        // Split results are single values, so reset the whole result
                        edge.Attributes.SplitResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.SplitResult.Error = string.Empty;
                    }
                    break;

                case ProcessType.Extensions:
                    if (edge.Attributes.ExtendResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        // Extension results are single values
                        edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.ExtendResult.Error = string.Empty;
                    }
                    else
                    {
                        // Check if it's in a list of extensions
                        if (edge.Attributes.ExtendResult.Value is List<EdgeExtension> extensions)
                        {
                            foreach (var extension in extensions)
                            {
                                // An EdgeExtension records the handle of the edge it extends to, not a
                                // flag; an extension's flag is recorded only on the parent's
                                // FlagHandleId, which is compared above.
                                if (edge.Attributes.ExtendResult.FlagHandleId == labelId.Handle.ToString())
                                {
                                    extension.ActionResultType = ActionResultType.Valid;
                                    extension.Error = string.Empty;

                                    var allExtensionsValid = extensions.All(ext => ext.ActionResultType == ActionResultType.Valid);
                                    if (allExtensionsValid)
                                    {
                                        edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    break;

                case ProcessType.FeatureLines:
                    if (edge.Attributes.FeatureLineResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.FeatureLineResult.Error = string.Empty;
                    }
                    break;

                case ProcessType.Elevations:
                    if (edge.Attributes.ElevationResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        // Elevation results are single values
                        edge.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.ElevationResult.Error = string.Empty;
                    }
                    else
                    {
                        // Check if it's in a list of elevations
                        if (edge.Attributes.ElevationResult.Value is List<EdgeElevation> elevations)
                        {
                            foreach (var elevation in elevations)
                            {
                                if (elevation.FlagHandleId == labelId.Handle.ToString())
                                {
                                    elevation.ActionResultType = ActionResultType.Valid;
                                    elevation.Error = string.Empty;

                                    var allElevationsValid =
                                        elevations.All(elev => elev.ActionResultType == ActionResultType.Valid);
                                    if (allElevationsValid)
                                    {
                                        edge.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    break;
            }

            // The success entry is logged even when no result matched the handle.
            logger.LogOperation(
                "LabelObjectEventMonitor.UpdateEdgeAttribute",
                "Edge attribute updated after label deletion",
                new Dictionary<string, object>
                {
                    { "EdgeId", edge.ObjectId.Handle.Value },
                    { "AttributeType", attributeType.ToString() },
                    { "LabelId", labelId.Handle.Value }
                }
            );
        }
        catch (Exception ex)
        {
            logger.LogError(
                "LabelObjectEventMonitor.UpdateEdgeAttribute",
                "Error updating edge attribute",
                ex,
                new Dictionary<string, object>
                {
                    { "EdgeId", edge?.ObjectId.Handle.Value },
                    { "AttributeType", attributeType.ToString() },
                    { "LabelId", labelId.Handle.Value }
                }
            );
        }
    }

    /// <summary>
    /// Raises the LabelDeleted event
    /// </summary>
    /// <param name="e">Event arguments</param>
    private static void RaiseLabelDeletedEvent(LabelDeletedEventArgs e)
    {
        // Listeners receive a null sender; the label, edge and attribute type travel in the event
        // arguments.
        LabelDeleted?.Invoke(sender: null, e);
    }

    /// <summary>
    /// Raises the LabelRestored event
    /// </summary>
    /// <param name="e">Event arguments</param>
    private static void RaiseLabelRestoredEvent(LabelRestoredEventArgs e)
    {
        // Raised synchronously, so an exception from a listener surfaces in RestoreLabel's catch.
        LabelRestored?.Invoke(sender: null, e);
    }

    /// <summary>
    /// Runs inside the AutoCAD notification, so it only captures the object's state and hands it to
    /// the queue. Senders that are not DBObjects are ignored.
    /// </summary>
    private static void EnqueueLabelEvent(object sender, LabelEventKind eventKind, bool replacePending)
    {
        if (sender is not DBObject dbObj)
        {
            return;
        }

        var database = dbObj.Database;
        // Events from a database that has no current session in CadCommandGate are logged and
        // dropped. The session found here is the one later used to run the work.
        if (database == null ||
            !CadCommandGate.TryGetCurrentSession(database, out var session))
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.EnqueueLabelEvent",
                "Dropping label event outside its owning active document session",
                new Dictionary<string, object>
                {
                    { "EventType", eventKind.ToString() }
                });
            return;
        }

        var labelId = dbObj.ObjectId;
        // The id has to belong to the same Database instance that raised the event; otherwise the
        // event is ignored without logging.
        if (!ReferenceEquals(labelId.Database, database))
        {
            return;
        }

        // Suppression is checked before queueing, so a suppressed erase never reaches
        // _deletedLabelMap and cannot be restored by a later undo.
        if (TrySuppressIntentionalDeleteEvent(dbObj, eventKind))
        {
            return;
        }

        // IsErased and IsValid are read now rather than at processing time, because the object may
        // have changed by the time the queued item runs.
        var workItem = new LabelEventWorkItem
        {
            DocumentSession = session,
            EventKind = eventKind,
            IsErased = TryGetLabelErasedState(dbObj),
            IsValid = labelId.IsValid,
            LabelId = labelId
        };

        // Only Modified passes replacePending true; every other kind passes false. The returned
        // task is observed so that a fault is logged.
        ObserveQueuedLabelEvent(
            _labelEventQueue.EnqueueAsync(workItem.LabelId, workItem, replacePending),
            workItem);
    }

    /// <summary>
    /// Returns true when the label's handle currently has a suppression entry. In that case it also
    /// removes the label from both maps, so once the scope ends the label is untracked and must be
    /// registered again to be monitored.
    /// </summary>
    private static bool TrySuppressIntentionalDeleteEvent(DBObject dbObj, LabelEventKind eventKind)
    {
        if (dbObj == null || !dbObj.ObjectId.IsValid)
        {
            return false;
        }

        // Normalized the same way as in SuppressLabelEventsForHandles so the lookup key matches.
        var handle = NormalizeHandle(dbObj.ObjectId.Handle.ToString());
        if (string.IsNullOrEmpty(handle))
        {
            return false;
        }

        LabelEventSuppression? suppression = null;
        lock (_suppressedLabelEventLock)
        {
            // Only the lookup is locked; the entry's Reason and Count are read afterwards just for
            // logging.
            _suppressedLabelEventHandles.TryGetValue(handle, out suppression);
        }

        if (suppression == null)
        {
            return false;
        }

        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Remove(dbObj.ObjectId);
        }

        lock (_deletedLabelMap)
        {
            _deletedLabelMap.Remove(dbObj.ObjectId);
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.TrySuppressIntentionalDeleteEvent",
            "Dropping label lifecycle event generated by intentional review flag cleanup",
            new Dictionary<string, object>
            {
                { "LabelId", handle },
                { "EventType", eventKind.ToString() },
                { "Reason", suppression.Reason ?? string.Empty },
                { "SuppressionCount", suppression.Count }
            });

        return true;
    }

    /// <summary>
    /// Trims surrounding whitespace. Null, empty or whitespace-only input becomes an empty string,
    /// which callers treat as having no handle.
    /// </summary>
    private static string NormalizeHandle(string handle)
    {
        return string.IsNullOrWhiteSpace(handle)
            ? string.Empty
            : handle.Trim();
    }

    private static void ObserveQueuedLabelEvent(Task<bool> queuedTask, LabelEventWorkItem workItem)
    {
        // The continuation runs only when the task faults and logs the inner exception if there is
        // one. Successful or cancelled tasks produce no entry.
        _ = queuedTask.ContinueWith(continuation =>
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.ObserveQueuedLabelEvent",
                "Queued label event processing failed",
                continuation.Exception?.InnerException ?? continuation.Exception,
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "EventType", workItem.EventKind.ToString() }
                });
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private static async Task ProcessQueuedLabelEventAsync(LabelEventWorkItem workItem)
    {
        // Posts the work to the session captured when the event arrived, with RequireQuiescence
        // and no cancellation. The actual handling happens in
        // ProcessQueuedLabelEventOnApplicationThread.
        await CadCommandGate.EnqueueAsync(
            workItem.DocumentSession,
            null,
            _ => ProcessQueuedLabelEventOnApplicationThread(workItem),
            System.Threading.CancellationToken.None,
            CadWorkPolicy.RequireQuiescence).ConfigureAwait(false);
    }

    private static void ProcessQueuedLabelEventOnApplicationThread(LabelEventWorkItem workItem)
    {
        // Dispatches by event kind; a kind with no case does nothing.
        switch (workItem.EventKind)
        {
            case LabelEventKind.Erased:
                ProcessQueuedLabelErased(workItem);
                break;
            case LabelEventKind.Goodbye:
                ProcessQueuedLabelGoodbye(workItem);
                break;
            case LabelEventKind.Modified:
                ProcessQueuedLabelModified(workItem);
                break;
            case LabelEventKind.Unappended:
                ProcessQueuedLabelUnappended(workItem);
                break;
            case LabelEventKind.Reappended:
                ProcessQueuedLabelReappended(workItem);
                break;
        }
    }

    /// <summary>
    /// An actively tracked label is moved to deleted tracking and LabelDeleted is raised. A label
    /// that is already deleted or was never registered is only logged.
    /// </summary>
    private static void ProcessQueuedLabelErased(LabelEventWorkItem workItem)
    {
        if (!ShouldProcessQueuedLabelEvent(workItem, "HandleLabelErasedAsync"))
        {
            return;
        }

        LabelInfo? labelInfo;
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.TryGetValue(workItem.LabelId, out labelInfo);
        }

        if (labelInfo == null)
        {
            lock (_deletedLabelMap)
            {
                // The lock is held here only so the log can say whether the label is in deleted
                // tracking.
                var wasAlreadyDeleted = _deletedLabelMap.ContainsKey(workItem.LabelId);
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "LabelObjectEventMonitor.HandleLabelErasedAsync",
                    "Dropping erased label event because label is no longer actively tracked",
                    new Dictionary<string, object>
                    {
                        { "LabelId", workItem.LabelId.Handle.Value },
                        { "EventType", LabelEventKind.Erased.ToString() },
                        { "DeletedTracked", wasAlreadyDeleted }
                    });
                return;
            }
        }

        DeleteLabel(workItem.LabelId, labelInfo, "Erase operation");
    }

    private static void ProcessQueuedLabelGoodbye(LabelEventWorkItem workItem)
    {
        // ShouldProcessQueuedLabelEvent drops this when the label was already erased at capture
        // time, which leaves erased labels to the Erased path.
        if (!ShouldProcessQueuedLabelEvent(workItem, "HandleLabelGoodbyeAsync"))
        {
            return;
        }

        LabelInfo? labelInfo;
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.TryGetValue(workItem.LabelId, out labelInfo);
        }

        if (labelInfo == null)
        {
            lock (_deletedLabelMap)
            {
                var wasAlreadyDeleted = _deletedLabelMap.ContainsKey(workItem.LabelId);
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "LabelObjectEventMonitor.HandleLabelGoodbyeAsync",
                    "Dropping goodbye label event because label is no longer actively tracked",
                    new Dictionary<string, object>
                    {
                        { "LabelId", workItem.LabelId.Handle.Value },
                        { "EventType", LabelEventKind.Goodbye.ToString() },
                        { "DeletedTracked", wasAlreadyDeleted }
                    });
                return;
            }
        }

        // Unlike DeleteLabel, this removes the label from active tracking without recording it in
        // _deletedLabelMap. A later Modified or Unappended event therefore has nothing to restore,
        // yet LabelDeleted is still raised with the tracked edge.
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Remove(workItem.LabelId);
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.HandleLabelGoodbyeAsync",
            "Label goodbye event detected",
            new Dictionary<string, object>
            {
                { "LabelId", workItem.LabelId.Handle.Value },
                { "EdgeId", labelInfo.EdgeId.Handle.Value },
                { "AttributeType", labelInfo.AttributeType.ToString() },
                { "EventType", LabelEventKind.Goodbye.ToString() }
            });

        RaiseLabelDeletedEvent(new LabelDeletedEventArgs
        {
            LabelId = workItem.LabelId,
            EdgeId = labelInfo.EdgeId,
            AttributeType = labelInfo.AttributeType
        });
    }

    /// <summary>
    /// Restores only labels found in deleted tracking that were not erased when the event was
    /// captured. Example: erasing label 2F moves it to deleted tracking. An undo then raises
    /// Modified with IsErased false, and RestoreLabel puts 2F back and raises LabelRestored.
    /// </summary>
    private static void ProcessQueuedLabelModified(LabelEventWorkItem workItem)
    {
        if (!ShouldProcessQueuedLabelEvent(workItem, "HandleLabelModifiedAsync"))
        {
            return;
        }

        LabelInfo? labelInfo = null;
        var shouldRestore = false;
        lock (_deletedLabelMap)
        {
            if (_deletedLabelMap.TryGetValue(workItem.LabelId, out labelInfo))
            {
                shouldRestore = !workItem.IsErased;
            }
        }

        // A deleted label that is still erased matches neither branch and is passed over without a
        // log entry; an untracked label is just logged.
        if (shouldRestore && labelInfo != null)
        {
            RestoreLabel(workItem.LabelId, labelInfo, "Modified event restoration");
        }
        else if (labelInfo == null)
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelModifiedAsync",
                "Label modified but not found in deleted tracking - normal modification",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased }
                });
        }
    }

    /// <summary>
    /// Does not call ShouldProcessQueuedLabelEvent, so it runs even when the captured IsValid was
    /// false. Apart from that it applies the same restore rule as Modified.
    /// </summary>
    private static void ProcessQueuedLabelUnappended(LabelEventWorkItem workItem)
    {
        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.HandleLabelUnappendedAsync",
            "Label unappended event detected (UNDO operation)",
            new Dictionary<string, object>
            {
                { "LabelId", workItem.LabelId.Handle.Value },
                { "IsErased", workItem.IsErased },
                { "IsValid", workItem.IsValid },
                { "EventType", LabelEventKind.Unappended.ToString() }
            });

        LabelInfo? labelInfo = null;
        var shouldRestore = false;
        lock (_deletedLabelMap)
        {
            if (_deletedLabelMap.TryGetValue(workItem.LabelId, out labelInfo))
            {
                shouldRestore = !workItem.IsErased;
            }
        }

        if (shouldRestore && labelInfo != null)
        {
            RestoreLabel(workItem.LabelId, labelInfo, "UNDO operation");
        }
        else if (labelInfo == null)
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelUnappendedAsync",
                "Label unappended but not found in deleted tracking - may be new object",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased }
                });
        }
    }

    /// <summary>
    /// The mirror rule of Unappended: an actively tracked label captured as erased is moved to
    /// deleted tracking and LabelDeleted is raised. A tracked label that is not erased is left as
    /// it is, also without a log entry.
    /// </summary>
    private static void ProcessQueuedLabelReappended(LabelEventWorkItem workItem)
    {
        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.HandleLabelReappendedAsync",
            "Label reappended event detected (REDO operation)",
            new Dictionary<string, object>
            {
                { "LabelId", workItem.LabelId.Handle.Value },
                { "IsErased", workItem.IsErased },
                { "IsValid", workItem.IsValid },
                { "EventType", LabelEventKind.Reappended.ToString() }
            });

        LabelInfo? labelInfo = null;
        var shouldDelete = false;
        lock (_labelToEdgeMap)
        {
            if (_labelToEdgeMap.TryGetValue(workItem.LabelId, out labelInfo))
            {
                shouldDelete = workItem.IsErased;
            }
        }

        if (shouldDelete && labelInfo != null)
        {
            DeleteLabel(workItem.LabelId, labelInfo, "REDO operation");
        }
        else if (labelInfo == null)
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelReappendedAsync",
                "Label reappended but not found in active tracking - may be new object",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased }
                });
        }
    }

    /// <summary>
    /// The captured IsValid and a fresh LabelId.IsValid check must both be true. The context string
    /// both names the log source and selects the Goodbye-only erased check, so it has to match
    /// exactly, including case.
    /// </summary>
    private static bool ShouldProcessQueuedLabelEvent(LabelEventWorkItem workItem, string context)
    {
        if (!workItem.IsValid || !workItem.LabelId.IsValid)
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                $"LabelObjectEventMonitor.{context}",
                "Label event filtered out based on captured object state",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.IsValid ? workItem.LabelId.Handle.Value : 0 },
                    { "IsErased", workItem.IsErased },
                    { "IsValid", workItem.IsValid }
                });
            return false;
        }

        if (string.Equals(context, "HandleLabelGoodbyeAsync", StringComparison.Ordinal) && workItem.IsErased)
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                $"LabelObjectEventMonitor.{context}",
                "Skipping queued goodbye event because label was already erased",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased },
                    { "IsValid", workItem.IsValid }
                });
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true if reading IsErased throws, so an inaccessible object is treated as erased.
    /// Goodbye then skips it, Modified and Unappended do not restore it, and Reappended deletes it
    /// if it is tracked.
    /// </summary>
    private static bool TryGetLabelErasedState(DBObject dbObj)
    {
        try
        {
            return dbObj.IsErased;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Handles the modified event when a label is edited
    /// Now accepts modifications during UNDO operations for proper restoration tracking (ASYNC VERSION)
    /// </summary>
    /// <param name="sender">Event sender (DBObject)</param>
    /// <param name="e">Event arguments</param>
    private static void HandleLabelModifiedAsync(object sender, EventArgs e)
    {
        // The only handler that passes replacePending true.
        EnqueueLabelEvent(sender, LabelEventKind.Modified, replacePending: true);
    }

    /// <summary>
    /// Handles the unappended event when a label is removed from the database (ASYNC VERSION)
    /// This typically occurs during UNDO operations that reverse label deletion
    /// </summary>
    /// <param name="sender">Event sender (DBObject)</param>
    /// <param name="e">Event arguments</param>
    private static void HandleLabelUnappendedAsync(object sender, EventArgs e)
    {
        // Processing this kind skips the validity filter the other restore path uses.
        EnqueueLabelEvent(sender, LabelEventKind.Unappended, replacePending: false);
    }

    /// <summary>
    /// Restores label information after undo operations (privatized)
    /// </summary>
    /// <param name="labelId">ObjectId of the restored label</param>
    /// <param name="labelInfo">Label information to restore</param>
    /// <param name="operationType">Type of restoration operation (for logging)</param>
    private static void RestoreLabel(ObjectId labelId, LabelInfo labelInfo, string operationType)
    {
        // Removal from deleted tracking comes before the entry returns to active tracking, each
        // under its own lock, so the label is never in both maps at once. An exception from a
        // LabelRestored listener is caught and logged after both maps have already changed.
        try
        {
            var logger = GradingFeatureLinesLogger.Instance;

            // Remove from deleted tracking
            lock (_deletedLabelMap)
            {
                _deletedLabelMap.Remove(labelId);
            }

            // Restore to our tracking
            lock (_labelToEdgeMap)
            {
                _labelToEdgeMap[labelId] = labelInfo;
            }

            logger.LogOperation(
                "LabelObjectEventMonitor.RestoreLabelAsync",
                $"Label restored via {operationType}",
                new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "EdgeId", labelInfo.EdgeId.Handle.Value },
                    { "AttributeType", labelInfo.AttributeType.ToString() },
                    { "OperationType", operationType }
                }
            );

            // Raise restoration event
            RaiseLabelRestoredEvent(new LabelRestoredEventArgs
            {
                LabelId = labelId,
                EdgeId = labelInfo.EdgeId,
                AttributeType = labelInfo.AttributeType
            });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.RestoreLabelAsync",
                $"Error restoring label via {operationType}",
                ex,
                new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "OperationType", operationType }
                }
            );
        }
    }

    /// <summary>
    /// Helper method to delete a label with consistent tracking and event handling (privatized)
    /// </summary>
    /// <param name="labelId">ObjectId of the label to delete</param>
    /// <param name="labelInfo">Label information for tracking</param>
    /// <param name="operationType">Type of deletion operation (for logging)</param>
    private static void DeleteLabel(ObjectId labelId, LabelInfo labelInfo, string operationType)
    {
        // The reverse of RestoreLabel: active entry removed, deleted entry written with the same
        // LabelInfo, then LabelDeleted raised. A listener exception is logged, and the move
        // between the maps stays in place.
        try
        {
            var logger = GradingFeatureLinesLogger.Instance;

            // Remove from active tracking
            lock (_labelToEdgeMap)
            {
                _labelToEdgeMap.Remove(labelId);
            }

            // Add to deleted tracking
            lock (_deletedLabelMap)
            {
                // Indexer assignment means a label deleted twice keeps only its latest LabelInfo.
                _deletedLabelMap[labelId] = labelInfo;
            }

            logger.LogOperation(
                "LabelObjectEventMonitor.DeleteLabelAsync",
                $"Label deleted via {operationType}",
                new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "EdgeId", labelInfo.EdgeId.Handle.Value },
                    { "AttributeType", labelInfo.AttributeType.ToString() },
                    { "OperationType", operationType }
                }
            );

            // Raise deletion event
            RaiseLabelDeletedEvent(new LabelDeletedEventArgs
            {
                LabelId = labelId,
                EdgeId = labelInfo.EdgeId,
                AttributeType = labelInfo.AttributeType
            });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.DeleteLabelAsync",
                $"Error deleting label via {operationType}",
                ex,
                new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "OperationType", operationType }
                }
            );
        }
    }

    /// <summary>
    /// Handles the reappended event when a label is re-added to the database (ASYNC VERSION)
    /// This can happen during REDO operations where a label that was unappended gets added back
    /// </summary>
    /// <param name="sender">Event sender (DBObject)</param>
    /// <param name="e">Event arguments</param>
    private static void HandleLabelReappendedAsync(object sender, EventArgs e)
    {
        EnqueueLabelEvent(sender, LabelEventKind.Reappended, replacePending: false);
    }

    /// <summary>
    /// Helper method to determine if a label event should be processed
    /// </summary>
    /// <param name="dbObj">Database object to check</param>
    /// <param name="eventType">Type of event (for specific logic)</param>
    /// <returns>True if event should be processed</returns>
    private static bool ShouldProcessLabelEvent(DBObject dbObj, string eventType)
    {
        // Filters on the live object, keyed by event-name strings rather than LabelEventKind.
        // Returns false for a null object, an invalid id or when reading IsErased throws.
        try
        {
            // Basic null checks
            if (dbObj == null || !dbObj.ObjectId.IsValid)
                return false;

            // Check if object is safe to access
            var isSafeToAccess = true;
            try
            {
                _ = dbObj.IsErased; // Test access
                _ = dbObj.ObjectId.IsValid; // Test access
            }
            catch (Exception)
            {
                isSafeToAccess = false;
            }

            if (!isSafeToAccess)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "LabelObjectEventMonitor.ShouldProcessLabelEvent",
                    "Label object not safe to access - skipping event",
                    new Dictionary<string, object>
                    {
                        { "LabelId", dbObj?.ObjectId.Handle.ToString() ?? "null" },
                        { "EventType", eventType }
                    }
                );
                return false;
            }

            var activeDoc = DocumentManager.ActiveDocument;
            var commandInProgress = activeDoc?.CommandInProgress;

            switch (eventType)
            {
                // Modified is rejected for erased objects; an event name with no case falls
                // through to true.
                case "Modified":
                    // For modified events, skip labels that are erased
                    if (dbObj.IsErased)
                    {
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            "LabelObjectEventMonitor.ShouldProcessLabelEvent",
                            "Skipping modified event - label is erased",
                            new Dictionary<string, object>
                            {
                                { "LabelId", dbObj.ObjectId.Handle.Value },
                                { "EventType", eventType }
                            }
                        );
                        return false;
                    }
                    break;
                case "Unappended":
                    // Always process unappend events as they indicate removal from database
                    return dbObj.ObjectId.IsValid; // Basic validation still required
                case "Reappended":
                    // Always process reappend events as they indicate addition back to database
                    return dbObj.ObjectId.IsValid; // Basic validation still required
                case "Erased":
                    // For erased events, process if the object is still valid
                    // This handles both normal deletion and undo-related erasure
                    return dbObj.ObjectId.IsValid;
                // Goodbye passes only when the object is not erased, whereas Erased, Unappended
                // and Reappended pass whenever the id is valid.
                case "Goodbye":
                    // For goodbye events, process only if not erased
                    return !dbObj.IsErased;
            }

            return true;
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.ShouldProcessLabelEvent",
                "Error checking object state for label event filtering",
                ex,
                new Dictionary<string, object>
                {
                    { "LabelId", dbObj?.ObjectId.Handle.ToString() ?? "null" },
                    { "EventType", eventType }
                }
            );
            // Any exception while checking counts as a reason to skip the event.
            return false;
        }
    }

    #endregion
}
