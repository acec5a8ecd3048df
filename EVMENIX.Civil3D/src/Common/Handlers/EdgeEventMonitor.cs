using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers;

/// <summary>
/// Watches the drawing objects behind registered edges (the edge's curve and its associated
/// Civil 3D feature line) and turns their database events into edge events: a modified object
/// lets the edge raise <see cref="EdgeModified"/>, an erased one <see cref="EdgeDeleted"/>, and an
/// erase undone <see cref="EdgeRestored"/>. The review subscribes to these events. While
/// processing is suspended (the plug-in's own bulk edits and teardown) database events are ignored
/// and no edge event is raised.
/// </summary>
public class EdgeEventMonitor
{
    #region Events

    /// <summary>Raised when the curve or feature line of a registered edge was modified.</summary>
    public static event EventHandler<EdgeModifiedEventArgs> EdgeModified;

    /// <summary>Raised when the curve of a registered edge was erased.</summary>
    public static event EventHandler<EdgeEventArgs> EdgeDeleted;

    /// <summary>Raised when the erase of an edge's curve was undone.</summary>
    public static event EventHandler<EdgeEventArgs> EdgeRestored;

    #endregion

    #region Private Properties

    private static readonly object _lock = new();

    /// <summary>Registered edges by the ObjectId of their curve.</summary>
    private static readonly Dictionary<ObjectId, EdgeWrapperBase> _edgesById = [];

    /// <summary>Associated feature lines: feature line ObjectId → curve ObjectId of the edge.</summary>
    private static readonly Dictionary<ObjectId, ObjectId> _featureLineToEdge = [];

    /// <summary>Edges whose curve was erased, kept so an undo can restore them.</summary>
    private static readonly Dictionary<ObjectId, EdgeWrapperBase> _deletedEdges = [];

    /// <summary>Databases whose object events are hooked.</summary>
    private static readonly HashSet<Database> _hookedDatabases = [];

    private static int _suspendCount;

    #endregion

    #region Public Methods

    /// <summary>
    /// Registers the edge so changes to its curve reach it. Registering again replaces the earlier
    /// wrapper of the same curve.
    /// </summary>
    public static void RegisterEdge(EdgeWrapperBase edge)
    {
        if (edge == null || edge.ObjectId.IsNull || !edge.ObjectId.IsValid)
        {
            return;
        }

        lock (_lock)
        {
            _edgesById[edge.ObjectId] = edge;
            _deletedEdges.Remove(edge.ObjectId);
            HookDatabase(edge.ObjectId.Database);
        }
    }

    /// <summary>
    /// Registers the edge's associated feature line (if it has one), so changes to it reach the edge
    /// too. The edge must be registered for its events to be raised.
    /// </summary>
    public static void RegisterAssociatedFeatureLine(EdgeWrapperBase edge)
    {
        var featureLineId = edge?.FeatureLineObjectId;
        if (edge == null || featureLineId == null || featureLineId.Value.IsNull || !featureLineId.Value.IsValid)
        {
            return;
        }

        lock (_lock)
        {
            _featureLineToEdge[featureLineId.Value] = edge.ObjectId;
            HookDatabase(featureLineId.Value.Database);
        }
    }

    /// <summary>
    /// Stops watching the edge and its associated feature line. Only the wrapper that is registered
    /// is removed: a newer wrapper of the same curve stays registered.
    /// </summary>
    public static void UnregisterEdge(EdgeWrapperBase edge)
    {
        if (edge == null)
        {
            return;
        }

        lock (_lock)
        {
            if (_edgesById.TryGetValue(edge.ObjectId, out var registered) && !ReferenceEquals(registered, edge))
            {
                return;
            }

            _edgesById.Remove(edge.ObjectId);
            _deletedEdges.Remove(edge.ObjectId);

            var featureLines = new List<ObjectId>();
            foreach (var entry in _featureLineToEdge)
            {
                if (entry.Value == edge.ObjectId)
                {
                    featureLines.Add(entry.Key);
                }
            }

            foreach (var featureLineId in featureLines)
            {
                _featureLineToEdge.Remove(featureLineId);
            }
        }
    }

    /// <summary>
    /// Ignores database events and edge events until the returned scope is disposed. Scopes nest;
    /// processing resumes when the last one is disposed.
    /// </summary>
    public static IDisposable SuspendProcessing(string reason)
    {
        Interlocked.Increment(ref _suspendCount);
        GradingFeatureLinesLogger.Instance.LogOperation(
            "EdgeEventMonitor.SuspendProcessing",
            "Edge event processing suspended",
            new Dictionary<string, object> { ["Reason"] = reason ?? string.Empty, ["Depth"] = Volatile.Read(ref _suspendCount) });
        return new SuspensionScope(reason);
    }

    /// <summary>Raises <see cref="EdgeModified"/> for the edge in the arguments.</summary>
    public static void RaiseEdgeModifiedEvent(EdgeModifiedEventArgs e)
    {
        if (e == null || IsSuspended)
        {
            return;
        }

        EdgeModified?.Invoke(e.Edge, e);
    }

    /// <summary>
    /// Notes that the edge in the arguments is about to be deleted, so an undo of the erase can
    /// restore it.
    /// </summary>
    public static void RaiseEdgeBeforeDeletedEvent(EdgeEventArgs e)
    {
        if (e?.Edge == null || IsSuspended)
        {
            return;
        }

        lock (_lock)
        {
            _deletedEdges[e.Edge.ObjectId] = e.Edge;
        }
    }

    /// <summary>Raises <see cref="EdgeDeleted"/> for the edge in the arguments.</summary>
    public static void RaiseEdgeDeletedEvent(EdgeEventArgs e)
    {
        if (e == null || IsSuspended)
        {
            return;
        }

        EdgeDeleted?.Invoke(e.Edge, e);
    }

    #endregion

    #region Private Methods

    private static bool IsSuspended => Volatile.Read(ref _suspendCount) > 0;

    private static void HookDatabase(Database database)
    {
        if (database == null || !_hookedDatabases.Add(database))
        {
            return;
        }

        database.ObjectModified += OnObjectModified;
        database.ObjectErased += OnObjectErased;
    }

    private static void OnObjectModified(object sender, ObjectEventArgs e)
    {
        if (IsSuspended || e?.DBObject == null)
        {
            return;
        }

        try
        {
            var id = e.DBObject.ObjectId;
            EdgeWrapperBase edge;
            bool isFeatureLine = false;
            lock (_lock)
            {
                if (!_edgesById.TryGetValue(id, out edge))
                {
                    if (!_featureLineToEdge.TryGetValue(id, out var edgeId) || !_edgesById.TryGetValue(edgeId, out edge))
                    {
                        return;
                    }

                    isFeatureLine = true;
                }
            }

            var args = edge.ModifiedEventArgs;
            if (args != null && e.DBObject is Curve curve)
            {
                // The edge reads its event arguments when it raises, so the new end points are
                // stored on them first.
                if (isFeatureLine)
                {
                    args.FeatureLineOriginalStartPoint ??= args.OriginalStartPoint;
                    args.FeatureLineOriginalEndPoint ??= args.OriginalEndPoint;
                    args.FeatureLineNewStartPoint = Point3dWrapper.ToPoint3dWrapper(curve.StartPoint);
                    args.FeatureLineNewEndPoint = Point3dWrapper.ToPoint3dWrapper(curve.EndPoint);
                }
                else
                {
                    args.NewStartPoint = Point3dWrapper.ToPoint3dWrapper(curve.StartPoint);
                    args.NewEndPoint = Point3dWrapper.ToPoint3dWrapper(curve.EndPoint);
                }
            }

            edge.OnEdgeModified();
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.OnObjectModified", "Error handling a modified edge object", ex);
        }
    }

    private static void OnObjectErased(object sender, ObjectErasedEventArgs e)
    {
        if (IsSuspended || e?.DBObject == null)
        {
            return;
        }

        try
        {
            var id = e.DBObject.ObjectId;
            EdgeWrapperBase edge;
            lock (_lock)
            {
                if (e.Erased)
                {
                    if (!_edgesById.TryGetValue(id, out edge))
                    {
                        return;
                    }
                }
                else if (!_deletedEdges.TryGetValue(id, out edge))
                {
                    return;
                }
            }

            if (e.Erased)
            {
                edge.OnEdgeBeforeDeleted();
                edge.OnEdgeDeleted();
                return;
            }

            lock (_lock)
            {
                _deletedEdges.Remove(id);
            }

            EdgeRestored?.Invoke(edge, edge.DeletedEdgeEventArgs ?? new EdgeEventArgs { Edge = edge });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.OnObjectErased", "Error handling an erased edge object", ex);
        }
    }

    private sealed class SuspensionScope(string reason) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose never resumes processing twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Interlocked.Decrement(ref _suspendCount);
            GradingFeatureLinesLogger.Instance.LogOperation(
                "EdgeEventMonitor.SuspendProcessing",
                "Edge event processing resumed",
                new Dictionary<string, object> { ["Reason"] = reason ?? string.Empty });
        }
    }

    #endregion
}
