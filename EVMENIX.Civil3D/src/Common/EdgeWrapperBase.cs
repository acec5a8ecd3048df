using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Contracts;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using CurveUtils = Utils.CurveUtils;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;
using CorridorFeatureLine = Autodesk.Civil.DatabaseServices.CorridorFeatureLine;
using FeatureLinePointType = Autodesk.Civil.FeatureLinePointType;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Base class for all edge wrappers that provides common functionality for edge management and manipulation.
    /// This abstract class defines the core interface and shared behavior for all types of road edges,
    /// including validation, overlap detection, extension logic, and administrative status processing.
    /// </summary>
    public abstract class EdgeWrapperBase : GeometryWrapperBase, IEdgeServices, IDisposable, IEdgeEvents
    {
        /// <summary>
        /// Gets or sets the edge attributes containing road classification and administrative information.
        /// </summary>
        protected EdgeAttributes _attributes;

        private Polyline _cachedPolyline;
        private bool _polylineCacheValid;
        private bool _lengthCached;
        private Point3dWrapper _startPoint;
        private Point3dWrapper _endPoint;
        protected FeatureLine _featureLineReference;
        internal CorridorFeatureLine CorridorFeatureLine;
        private Curve _curve;
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Comparer for Point3dWrapper instances with configurable tolerance.
        /// Uses global tolerance setting for spatial comparison operations.
        /// </summary>
        public CustomPoint3dComparer Comparer = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance);

        /// <summary>
        /// Code name identifier for the edge type.
        /// Used for classification and filtering operations.
        /// </summary>
        public readonly string CodeName = string.Empty;

        /// <summary>
        /// Cached feature line ID once resolved (non-DBObject path).
        /// </summary>
        protected ObjectId? _featureLineObjectId;

        /// <summary>
        /// Cached edge length value to improve performance on repeated calculations.
        /// Uses NaN as sentinel value to indicate cache invalid.
        /// </summary>
        private double _cachedLength = double.NaN;

        /// <summary>
        /// ObjectId of the top-level block insert when this edge was copied from inside a block.
        /// Used to bake block + insert transforms via curve clone + transform so splitting and
        /// topology operate in world space (see BaseEdgesManager block-definition nested paths).
        /// </summary>
        public ObjectId BlockTopInsertObjectId { get; set; } = ObjectId.Null;

        /// <summary>
        /// World transform of the outermost block definition chain (with attribute scaling where applied).
        /// Combined with each insert level for nested blocks.
        /// </summary>
        public Matrix3d BlockDefinitionToWorld { get; set; } = Matrix3d.Identity;

        /// <summary>
        /// Collection of overlapping segments detected in spatial analysis.
        /// Contains details about overlapping portions with other edges for error reporting and resolution.
        /// </summary>
        public List<OverlapSegmentDto> OverlappingSegments { get; set; } = new List<OverlapSegmentDto>();
        /// <summary>
        /// Class containing the edge modified event dto
        /// </summary>
        public EdgeModifiedEventArgs ModifiedEventArgs { get; set; }
        /// <summary>
        /// Class containing the edge deleted event dto
        /// </summary>
        public EdgeEventArgs DeletedEdgeEventArgs { get; set; }
        /// <summary>
        /// Class containing the edge before deleted event dto
        /// </summary>
        public EdgeEventArgs BeforeDeletedEdgeEventArgs { get; set; }
        /// <summary>
        /// Updates the modification type for Edge Modified events to properly detect undo/redo operations.
        /// Called when undo/redo operations are detected via _DocumentManager_PreTransactionEvent.
        /// </summary>
        public void UpdateModificationTypeForUndoRedo()
        {
            // Without event args there is nothing to relabel, so the call is a no-op.
            if (ModifiedEventArgs == null) return;

            try
            {
                bool isUndoOperation = false;
                bool isRedoOperation = false;

                // Check CommandInProgress first - this is more reliable than curve.IsUndoing during Edge Modified events
                // During undo: CommandInProgress is typically "UNDO" even if curve.IsUndoing is false
                // During redo: CommandInProgress is typically "REDO"
                var commandInProgress = DocumentManager.ActiveDocument?.CommandInProgress;

                // The comparison is exact and case-sensitive against the command name.
                if (commandInProgress == "UNDO")
                {
                    // CommandInProgress is "UNDO" - this is definitely an undo operation
                    isUndoOperation = true;
                }
                else if (commandInProgress == "REDO")
                {
                    // CommandInProgress is "REDO" - this is definitely a redo operation
                    isRedoOperation = true;
                }

                // Also check curve.IsUndoing as a fallback (for cases where it's reliable)
                // But only if CommandInProgress didn't already determine it
                if (Curve != null && Curve.IsUndoing && commandInProgress != "REDO")
                {
                    isUndoOperation = true;
                }

                // Update modification type based on detection
                ModifiedEventArgs.ModificationType = "Modified";
                if (isRedoOperation)
                {
                    // Change "Modified" to "Redo"
                    ModifiedEventArgs.ModificationType = "Redo";
                    _logger.LogOperation($"EdgeWrapperBase.UpdateModificationTypeForUndoRedo",
                        $"Updated modification type to Redo",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = ObjectId.Handle.Value,
                            ["EdgeType"] = GetType().Name,
                            ["LayerName"] = LayerName
                        });
                }
                else if (isUndoOperation)
                {
                    // Change "Modified" to "Undo"
                    ModifiedEventArgs.ModificationType = "Undo";
                    _logger.LogOperation($"EdgeWrapperBase.UpdateModificationTypeForUndoRedo",
                        $"Updated modification type to Undo",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = ObjectId.Handle.Value,
                            ["EdgeType"] = GetType().Name,
                            ["LayerName"] = LayerName
                        });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"EdgeWrapperBase.UpdateModificationTypeForUndoRedo",
                    $"Error checking CommandInProgress and curve.IsUndoing for undo/redo detection",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.Value,
                        ["EdgeType"] = GetType().Name
                    });
            }
        }

        /// <summary>
        /// Raiser method of the EdgeModified event.
        /// Each edge is responsible for raising an event that is subscribed to by the subscribe manager
        /// </summary>
        public virtual void OnEdgeModified()
        {
            // Edges constructed without event args raise nothing and keep their caches.
            if (ModifiedEventArgs == null) return;

            // Check for undo/redo operations and update modification type accordingly
            // This ensures we catch undo/redo operations that might not be detected elsewhere
            UpdateModificationTypeForUndoRedo();

            // Invalidate cached polyline to ensure fresh polyline creation on next access
            // This fixes AutoCAD intersection detection issues after node repositioning
            InvalidatePolylineCache();

            _logger.LogOperation($"EdgeWrapperBase.OnEdgeModified",
                $"Edge modified event triggered",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = ObjectId.Handle.Value,
                    ["EdgeType"] = GetType().Name,
                    ["LayerName"] = LayerName,
                    ["ModificationType"] = ModifiedEventArgs.ModificationType
                });
            // The same args instance is raised every time; subscribers see whatever state it was
            // last given.
            EdgeEventMonitor.RaiseEdgeModifiedEvent(ModifiedEventArgs);
        }
        /// <summary>
        /// Raiser method of the EdgeBeforeDeleted event.
        /// Each edge is responsible for raising an event that is subscribed to by the subscribe manager
        /// </summary>
        public virtual void OnEdgeBeforeDeleted()
        {
            // The args prepared at construction are raised, carrying the end points as they were
            // then.
            var eventArgs = BeforeDeletedEdgeEventArgs;
            _logger.LogOperation($"EdgeWrapperBase.OnEdgeBeforeDeleted",
                $"Edge before deleted event triggered",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = ObjectId.Handle.Value,
                    ["EdgeType"] = GetType().Name,
                    ["LayerName"] = LayerName
                });
            EdgeEventMonitor.RaiseEdgeBeforeDeletedEvent(eventArgs);
        }
        /// <summary>
        /// Raiser method of the EdgeDeleted event.
        /// Each edge is responsible for raising an event that is subscribed to by the subscribe manager
        /// </summary>
        public virtual void OnEdgeDeleted()
        {
            var eventArgs = DeletedEdgeEventArgs;
            _logger.LogOperation($"EdgeWrapperBase.OnEdgeDeleted",
                $"Edge deleted event triggered",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = ObjectId.Handle.Value,
                    ["EdgeType"] = GetType().Name,
                    ["LayerName"] = LayerName
                });
            EdgeEventMonitor.RaiseEdgeDeletedEvent(eventArgs);
        }
        /// <summary>
        /// Gets or sets the edge attributes containing classification and administrative information.
        /// Provides lazy initialization if attributes are null, ensuring every edge has valid attribute data.
        /// </summary>
        public EdgeAttributes Attributes
        {
            get
            {
                if (_attributes == null)
                {
                    _attributes = new EdgeAttributes(this);
                }
                return _attributes;
            }
            set
            {
                _attributes = value;
            }
        }

        /// <summary>
        /// Gets the calculated length of this edge.
        /// Provides cached access to edge length for performance in repeated calculations.
        /// </summary>
        public double Length => GetLength();

        /// <summary>
        /// Gets information about curves this edge crosses with, including intersection points.
        /// Used for advanced spatial analysis and topology management.
        /// </summary>
        public SplitInfo SplitInfo { get; internal set; }

        /// <summary>
        /// Gets extension information for the starting edge of this edge.
        /// Contains geometry and bounds information for dead-end extension operations.
        /// </summary>
        public ExtensionInfo StartExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets extension information for the ending edge of this edge.
        /// Contains geometry and bounds information for dead-end extension operations.
        /// </summary>
        public ExtensionInfo EndExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets the JSON layer name associated with this edge for configuration lookup.
        /// Used to map edges to their corresponding JSON configuration layers.
        /// </summary>
        public string JsonLayerName { get; }


        /// <summary>
        /// Gets the current layer color as a fixed value for this edge instance.
        /// Provides access to layer color information for management operations.
        /// </summary>
        public string LayerColor { get; }


        /// <summary>
        /// Zero-based index when this edge was produced by splitting the same source curve/feature line multiple times.
        /// Null for unmodified geometry.
        /// </summary>
        public int? SubEdgeOrdinal { get; set; }

        /// <summary>
        /// Gets or sets the starting point of this edge as a simplified 3D point wrapper.
        /// Represents a derived point from the underlying geometry for calculation optimization.
        /// </summary>
        public Point3dWrapper StartPoint
        {
            get
            {
                return _startPoint;

            }
            set { _startPoint = value; }
        }

        /// <summary>
        /// Gets or sets the ending point of this edge as a simplified 3D point wrapper.
        /// Represents a derived point from the underlying geometry for calculation optimization.
        /// </summary>
        public Point3dWrapper EndPoint
        {
            get
            {
                return _endPoint;
            }
            set { _endPoint = value; }
        }

        /// <summary>
        /// Gets or sets the starting node of this edge for graph topology operations.
        /// Virtual property that subclasses can override for lazy loading scenarios.
        /// </summary>
        public virtual NodeWrapper StartNode { get; set; }

        /// <summary>
        /// Gets or sets the ending node of this edge for graph topology operations.
        /// Virtual property that subclasses can override for lazy loading scenarios.
        /// </summary>
        public virtual NodeWrapper EndNode { get; set; }

        /// <summary>
        /// Internal FeatureLine reference for property access but not public database operation calls.
        /// This property is for internal use only when explicit database operations are required.
        /// </summary>
        internal FeatureLine FeatureLineReference
        {
            // The reference is cleared and reopened on every read, so no DBObject from an earlier
            // transaction is handed out. Callers get a fresh object bound to the current top
            // transaction, or null.
            get
            {
                // Invalidate any cached reference
                _featureLineReference = null;

                if (!_featureLineObjectId.HasValue)
                {
                    return null;
                }

                var objectId = _featureLineObjectId.Value;
                // An id that is invalid, null, erased or erased through an owner yields null
                // without touching the database.
                if (!objectId.IsValid || objectId.IsNull || objectId.IsErased || objectId.IsEffectivelyErased)
                {
                    return null;
                }

                var currentTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                // No top-level transaction (e.g. APPLOAD / deferred init on document thread) — do not Open.for-read.
                if (currentTransaction == null)
                {
                    return null;
                }

                try
                {
                    _featureLineReference = currentTransaction
                        .GetObject(objectId, OpenMode.ForRead) as FeatureLine;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    _featureLineReference = null;
                }

                return _featureLineReference;
            }
            set
            {
                // A null, invalid or erased feature line clears the stored reference instead of
                // keeping a stale one.
                if (value == null || !value.ObjectId.IsValid || value.ObjectId.IsErased)
                {
                    _featureLineReference = null;
                    return;
                }
                _featureLineReference = value;
            }
        }

        /// <summary>
        /// Gets the <see cref="ObjectId"/> of the associated FeatureLine, if one has been registered.
        /// <para>
        /// Unlike <see cref="FeatureLineReference"/>, reading this property NEVER opens the DBObject,
        /// so it is safe to call inside <c>@catch</c> handlers, désctructors, and anywhere else
        /// the DB transaction chain may be in recovery (for example during global undo after COM
        /// threw an exception).
        /// </para>
        ///
        /// <para>
        /// If you only need to know which FeatureLine this edge is tracking, prefer this property.
        /// If you need to access DBObject members (e.g. the concrete <see cref="FeatureLine"/>
        /// instance), use <see cref="FeatureLineReference"/> instead — only call it on the active
        /// transaction path.
        /// </para>
        /// </summary>
        public ObjectId? FeatureLineObjectId
        {
            get
            {
                // Validity is checked again on read, because an id stored while live can be erased
                // later; an erased id reads back as null.
                return (_featureLineObjectId.HasValue
                        && _featureLineObjectId.Value.IsValid
                        && !_featureLineObjectId.Value.IsErased)
                    ? _featureLineObjectId
                    : null;
            }
            set
            {
                // Invalid or erased ids are dropped on write, so this property never holds an
                // unusable id.
                _featureLineObjectId = (value.HasValue
                                        && value.Value.IsValid
                                        && !value.Value.IsErased)
                    ? value
                    : null;
            }
        }

        /// <summary>
        /// Tries to retrieve the registered FeatureLine ObjectId without sampling the DBObject.
        /// Returns false when no FeatureLineId is registered on this edge.
        /// </summary>
        internal bool TryGetRegisteredFeatureLineObjectId(out ObjectId featureLineId)
        {
            featureLineId = ObjectId.Null;
            // Unlike FeatureLineObjectId, this returns the stored id even when it has since been
            // erased or become invalid.
            if (!_featureLineObjectId.HasValue)
            {
                return false;
            }
            featureLineId = _featureLineObjectId.Value;
            return true;
        }

        /// <summary>
        /// Gets the handle identifier for this edge in HEX format.
        /// Useful for unique identification across database operations.
        /// Uses fully qualified format for block-insert geometry to prevent cross-insert collisions.
        /// </summary>
        public string HandleId
        {
            get
            {
                // The block form joins the decimal Handle.Value of the insert and of the entity
                // with an underscore, for example "1234_5678". The plain form is the hexadecimal
                // handle string. Entities shared by several inserts therefore get distinct ids per
                // insert.
                if (IsGeometryFromBlockInsert && BlockTopInsertObjectId.IsValid && !BlockTopInsertObjectId.IsNull &&
                    ObjectId.IsValid && !ObjectId.IsNull)
                {
                    return $"{BlockTopInsertObjectId.Handle.Value}_{ObjectId.Handle.Value}";
                }

                return ObjectId.Handle.ToString();
            }
        }

        /// <summary>
        /// Handle shown in diagnostic messages and JSON error records. Unlike
        /// <see cref="HandleId"/>, this intentionally uses the selected FeatureLine's
        /// native AutoCAD handle instead of the block-insert fully qualified handle.
        /// </summary>
        public string DiagnosticsHandleString
            => FeatureLineObjectId?.Handle.ToString() ?? HandleId;


        /// <summary>
        /// Indicates whether this edge's geometry was materialized from inside a registered 2D block insert.
        /// </summary>
        public bool IsGeometryFromBlockInsert { get; set; }

        /// <summary>
        /// When true, <see cref="BaseEdgesManager.SetupEdgeEvents"/> skips <see cref="SetupEvents"/>
        /// (used for block-definition nested clones whose ObjectId is the definition entity, not a per-insert host).
        /// </summary>
        public bool SkipDatabaseCurveEventSubscription { get; set; }

        /// <summary>
        /// Trimmed geometry chain from overlap resolution.
        /// When set, this becomes the authoritative geometry for export and analysis
        /// instead of the original curve endpoints.
        /// </summary>
        public IReadOnlyList<Point3dWrapper> TrimmedGeometry { get; private set; }

        /// <summary>
        /// Whether this edge has been trimmed to a non-overlapping sub-segment.
        /// </summary>
        public bool HasTrimmedGeometry => TrimmedGeometry != null && TrimmedGeometry.Count >= 2;

        /// <summary>
        /// Applies trimmed geometry to this edge, replacing the authoritative
        /// chain used by export and downstream analysis.
        /// </summary>
        public void ApplyTrimmedGeometry(IReadOnlyList<Point3dWrapper> chain)
        {
            // A chain of fewer than two points is ignored and leaves any earlier trimmed geometry
            // in place.
            if (chain == null || chain.Count < 2) return;

            // The list is stored by reference, so later changes by the caller alter this edge's
            // geometry without invalidating the caches.
            TrimmedGeometry = chain;

            // Invalidate length cache so GetLength() uses trimmed geometry
            _lengthCached = false;
            InvalidatePolylineCache();
        }

        /// <summary>
        /// Returns a trimmed polyline for visualization/debug when this edge has been trimmed,
        /// or null if not trimmed (caller should use original geometry).
        /// </summary>
        public Polyline CreateTrimmedGeometryPolyline(Curve sourceCurve)
        {
            // The trimmed points are copied into a new list before conversion, so the stored chain
            // is not passed on.
            if (!HasTrimmedGeometry || sourceCurve == null) return null;
            return PolyEdgeWrapperUtils.CreatePolylineFromPoints(
                new List<Point3dWrapper>(TrimmedGeometry), sourceCurve, false);
        }

        /// <summary>
        /// Applies the Y-device elevation policy for geometry captured from <see cref="Curve.StartPoint"/>
        /// and <see cref="Curve.EndPoint"/>. Only zeroes Z when flattening and conversion succeeded.
        /// </summary>
        private readonly bool _projectCopiedPoints;
        protected FlattenMode AppliedFlattenMode { get; }

        protected Point3d ProjectCopiedPoint(Point3d point)
        {
            if (!_projectCopiedPoints)
            {
                return point;
            }

            // With projection on, (12.5, 8, 104.2) becomes (12.5, 8, 0); X and Y are never
            // changed.
            return new Point3d(point.X, point.Y, 0);
        }

        /// <summary>
        /// Initializes a new instance of the EdgeWrapperBase class from a Curve object.
        /// Extracts geometry, determines edge type based on layer naming, and sets up appropriate classification for corridor modeling.
        /// </summary>
        /// <param name="curve">The Curve object to wrap with this edge functionality</param>
        /// <param name="flatten">Controls the source-entity Y-device mutation. <c>true</c> zeroes Z on
        /// the source curve and <c>false</c> preserves elevation.</param>
        /// <param name="jsonLayerName">The JSON configuration layer name for this edge</param>
        public EdgeWrapperBase(Curve curve, bool flatten, string jsonLayerName) : base(curve.ObjectId, curve.Layer)
        {
            // Flattening of the entity happens before the end points are read, so the captured
            // points reflect the mutated curve.
            AppliedFlattenMode = DrawingMutationScope.ResolveFlatten(flatten);
            // Copied points are projected only when the mode zeroes elevation and the flattener
            // accepts this curve. Otherwise Z is kept exactly as drawn.
            _projectCopiedPoints = DrawingMutationScope.ZeroesCopiedElevation(AppliedFlattenMode)
                                   && CurveUtils.Flattener.CanFlatten(curve);
            if (DrawingMutationScope.WritesToEntity(AppliedFlattenMode))
            {
                FlattenEdge(curve);
            }
            var startPoint = ProjectCopiedPoint(curve.StartPoint);
            var endPoint = ProjectCopiedPoint(curve.EndPoint);
            _startPoint = new Point3dWrapper(startPoint.X, startPoint.Y, startPoint.Z);
            _endPoint = new Point3dWrapper(endPoint.X, endPoint.Y, endPoint.Z);
            JsonLayerName = jsonLayerName;
            LayerName = curve.Layer;
            try
            {
                // Reading the color can throw for some entities; the layer name, or an empty
                // string, is stored in its place.
                LayerColor = curve.Color.ColorValue.Name;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                LayerColor = curve.Layer ?? string.Empty;
                // Silently continue - layer color is not critical for edge functionality
            }

            // Each edge gets its own end nodes here; linking them to nodes of other edges is left
            // to the caller.
            StartNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(startPoint));
            EndNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(endPoint));
            // Each half-edge starts at one end node and the two are twins of each other, so
            // walking Twin from either side returns the other.
            HalfEdge1 = new HalfEdgeWrapper(StartNode, this);
            HalfEdge2 = new HalfEdgeWrapper(EndNode, this);
            HalfEdge1.Twin = HalfEdge2;
            HalfEdge2.Twin = HalfEdge1;
            _curve = curve;

            // The event args must exist before any registration, because they capture the end
            // points set above.
            InitializeEventArgs();
            // A freshly built wrapper starts unregistered; SetupEvents must be called to receive
            // database events.
            RemoveEvents();
        }

        /// <summary>
        /// Initializes a new instance of the EdgeWrapperBase class with specified parameters.
        /// Creates an edge with the given layer, code, and classification information.
        /// </summary>
        /// <param name="nodeA">The first node's position</param>
        /// <param name="nodeB">The second node's position</param>
        /// <param name="objectId">The AutoCAD ObjectId for database access</param>
        /// <param name="layerName">The current AutoCAD layer name</param>
        /// <param name="jsonLayerName">The JSON configuration layer name</param>
        /// <param name="codeName">The code name identifier for classification</param>
        public EdgeWrapperBase(NodeWrapper nodeA, NodeWrapper nodeB, ObjectId objectId, string layerName, string jsonLayerName, string codeName) : base(objectId, layerName)
        {
            // End points come from the nodes' original positions, not from any moved position.
            _startPoint = nodeA.OriginalPosition;
            _endPoint = nodeB.OriginalPosition;
            JsonLayerName = jsonLayerName;
            LayerName = layerName;
            StartNode = nodeA;
            EndNode = nodeB;
            CodeName = codeName;
            HalfEdge1 = new HalfEdgeWrapper(StartNode, this);
            HalfEdge2 = new HalfEdgeWrapper(EndNode, this);
            HalfEdge1.Twin = HalfEdge2;
            HalfEdge2.Twin = HalfEdge1;
            InitializeEventArgs();
            RemoveEvents();
        }

        private void InitializeEventArgs()
        {
            // Check if this is an undo/redo operation
            string modificationType = "Modified";
            try
            {
                // Check CommandInProgress first - more reliable during Edge Modified events
                // During undo: CommandInProgress is "UNDO"
                // During redo: CommandInProgress is "REDO"
                bool isUndoOperation = false;
                bool isRedoOperation = false;

                // The same detection as UpdateModificationTypeForUndoRedo, applied when the args
                // are created; any failure leaves "Modified".
                var commandInProgress = DocumentManager.ActiveDocument?.CommandInProgress;

                if (commandInProgress == "UNDO")
                {
                    isUndoOperation = true;
                }
                else if (commandInProgress == "REDO")
                {
                    isRedoOperation = true;
                }

                // Also check curve.IsUndoing as fallback, but only if CommandInProgress didn't already determine it
                if (Curve != null && Curve.IsUndoing && commandInProgress != "REDO")
                {
                    isUndoOperation = true;
                }

                if (isRedoOperation)
                {
                    modificationType = "Redo";
                }
                else if (isUndoOperation)
                {
                    modificationType = "Undo";
                }
            }
            catch (Exception ex)
            {
                // Log error but continue with default modification type
                _logger.LogError($"EdgeWrapperBase.InitializeEventArgs",
                    $"Error checking CommandInProgress and curve.IsUndoing for undo/redo detection during initialization",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.Value,
                        ["EdgeType"] = GetType().Name
                    });
            }
            // All three args snapshot the current end points. The new points equal the originals
            // until something updates them.
            DeletedEdgeEventArgs = new EdgeEventArgs
            {
                Edge = this,
                OriginalStartPoint = StartPoint,
                OriginalEndPoint = EndPoint
            };
            BeforeDeletedEdgeEventArgs = new EdgeEventArgs
            {
                Edge = this,
                OriginalStartPoint = StartPoint,
                OriginalEndPoint = EndPoint
            };
            ModifiedEventArgs = new EdgeModifiedEventArgs
            {
                Edge = this,
                ModificationType = modificationType,
                OriginalStartPoint = StartPoint,
                OriginalEndPoint = EndPoint,
                NewStartPoint = StartPoint,
                NewEndPoint = EndPoint
            };
        }

        /// <summary>
        /// Property used to get or set the actual Autodesk Curve object.
        /// This holds the actual Autodesk Curve inside the edge in the handler used to access the geometry of the edge.
        /// Returns null once the held curve has been disposed.
        /// </summary>
        public Curve Curve
        {
            get
            {
                // A disposed curve is dropped here, so callers get null instead of a disposed
                // object.
                if (_curve != null && _curve.IsDisposed)
                {
                    _curve = null;
                }
                return _curve;
            }
            set => _curve = value;
        }

        /// <summary>
        /// Gets or sets the list of nodes that belong to this edge.
        /// Virtual property that subclasses can override for lazy loading scenarios.
        /// </summary>
        public virtual List<NodeWrapper> Nodes
        {
            get
            {
                // Without a stored list, a new two-element list is built on every read. Items
                // added to it are lost unless the list is assigned back.
                if (_nodes == null)
                {
                    return new List<NodeWrapper> { StartNode, EndNode };
                }
                return _nodes;
            }
            set { _nodes = value; }
        }
        protected List<NodeWrapper> _nodes;

        /// <summary>
        /// Optional cache hook so owners that materialize <see cref="Nodes"/> via
        /// <see cref="NodeObjectIdResolver"/> can clear it before the replay pipeline runs.
        /// </summary>
        public virtual void InvalidateNodeCache() { }

        /// <summary>
        /// Gets or sets the list of extension information for pavement edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal pavement extension calculations.
        /// </summary>
        public List<ExtensionInfo> EdgeOfPavementExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for right-of-way edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal right-of-way extension calculations.
        /// </summary>
        public List<ExtensionInfo> RightOfWaysExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for sidewalk edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal sidewalk extension calculations.
        /// </summary>
        public List<ExtensionInfo> SidewalkExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for curb edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal curb extension calculations.
        /// </summary>
        public List<ExtensionInfo> CurbExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for property line edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal property line extension calculations.
        /// </summary>
        public List<ExtensionInfo> PropertyLineExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for pond top-of-bank edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal pond edge extension calculations.
        /// </summary>
        public List<ExtensionInfo> PondTopOfBankExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for limit of grade edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal grading limit extension calculations.
        /// </summary>
        public List<ExtensionInfo> LimitOfGradeExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for limit of exclusion edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal exclusion zone extension calculations.
        /// </summary>
        public List<ExtensionInfo> LimitOfExclusionExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for basin edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal basin extension calculations.
        /// </summary>
        public List<ExtensionInfo> BasinExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the list of extension information for single-line edge extensions.
        /// Each ExtensionInfo represents discovered geometry and bounds for optimal single-line extension calculations.
        /// </summary>
        public List<ExtensionInfo> CLExtensionInfo { get; internal set; }

        /// <summary>
        /// Gets or sets the parent edge wrapper for composite structures.
        /// Allows navigation from child edges to their parent composite edges.
        /// </summary>
        public EdgeWrapperBase Parent { get; internal set; }

        /// <summary>
        /// Gets or sets the first half-edge for doubly-connected edge list operations.
        /// Provides graph topology functionality for advanced administrative operations.
        /// </summary>
        public HalfEdgeWrapper HalfEdge1 { get; set; }

        /// <summary>
        /// Gets or sets the second half-edge for doubly-connected edge list operations.
        /// Provides graph topology functionality for advanced administrative operations.
        /// </summary>
        public HalfEdgeWrapper HalfEdge2 { get; set; }

        #region Overlap Detection Methods

        /// <summary>
        /// Determines if this edge has an overlap with another edge.
        /// Checks the OverlappingSegments collection for a segment linking both edges.
        /// </summary>
        /// <param name="otherEdge">The other edge to check for overlap</param>
        /// <returns>True if both edges have overlap information linking them together</returns>
        public bool HasOverlapWith(EdgeWrapperBase otherEdge)
        {
            // Only this edge's own overlap list is consulted; an overlap recorded only on the
            // other edge is not found here.
            if (otherEdge == null || OverlappingSegments == null || OverlappingSegments.Count == 0)
            {
                return false;
            }

            // Check if there's an overlap segment that matches between this edge and the other edge.
            // Legacy DTOs retain handle strings; match against both the fully qualified blockInsert handle and bare ObjectId handle.
            return OverlappingSegments.Any(overlap =>
                (DtoHandleMatchesEdge(overlap.CurrentCurveHandleId, otherEdge) && DtoHandleMatchesEdge(overlap.TestingCurveHandleId, this)) ||
                (DtoHandleMatchesEdge(overlap.CurrentCurveHandleId, this) && DtoHandleMatchesEdge(overlap.TestingCurveHandleId, otherEdge)));
        }
        /// <summary>
        /// Adds overlap information for this edge by storing the overlap segment data.
        /// This method adds to the list, preserving multiple overlapping segments.
        /// </summary>
        /// <param name="overlapSegment">The overlap segment information to store</param>
        public void AddOverlapSegment(OverlapSegmentDto overlapSegment)
        {
            if (overlapSegment != null && OverlappingSegments != null)
            {
                // Check if this exact overlap segment already exists to avoid duplicates
                if (!OverlappingSegments.Any(existing =>
                        existing.CurrentCurveHandleId == overlapSegment.CurrentCurveHandleId &&
                        existing.TestingCurveHandleId == overlapSegment.TestingCurveHandleId))
                {
                    OverlappingSegments.Add(overlapSegment);
                }
            }
        }
        /// <summary>
        /// Flags the start and end nodes of this edge as overlapping with the specified overlap type.
        /// Sets both IsOverlapping = true and IsMissed = true as required for corridor modeling logic.
        /// </summary>
        /// <param name="overlapType">The type of overlap for logging purposes</param>
        /// <returns>The number of nodes that were flagged</returns>
        public int FlagNodesForOverlap(OverlapErrorType overlapType)
        {
            int flaggedCount = 0;

            try
            {
                // Nodes already flagged are skipped and not counted, so the return value is the
                // number of newly flagged nodes, between 0 and 2.
                if (StartNode != null && !StartNode.IsOverlapping)
                {
                    StartNode.IsOverlapping = true;
                    StartNode.IsMissed = true;
                    flaggedCount++;

                    _logger.LogOperation($"EdgeWrapperBase.FlagNodesForOverlap",
                        $"Flagged start node for overlap",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = ObjectId.Handle.Value,
                            ["EdgeType"] = GetType().Name,
                            ["LayerName"] = LayerName,
                            ["NodePosition"] = $"({StartNode.OriginalPosition.X}, {StartNode.OriginalPosition.Y}, {StartNode.OriginalPosition.Z})",
                            ["OverlapType"] = overlapType.ToString()
                        });
                }

                if (EndNode != null && !EndNode.IsOverlapping)
                {
                    EndNode.IsOverlapping = true;
                    EndNode.IsMissed = true;
                    flaggedCount++;

                    _logger.LogOperation($"EdgeWrapperBase.FlagNodesForOverlap",
                        $"Flagged end node for overlap",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = ObjectId.Handle.Value,
                            ["EdgeType"] = GetType().Name,
                            ["LayerName"] = LayerName,
                            ["NodePosition"] = $"({EndNode.OriginalPosition.X}, {EndNode.OriginalPosition.Y}, {EndNode.OriginalPosition.Z})",
                            ["OverlapType"] = overlapType.ToString()
                        });
                }

                if (flaggedCount > 0)
                {
                    _logger.LogOperation($"EdgeWrapperBase.FlagNodesForOverlap",
                        $"Successfully flagged {flaggedCount} nodes for {overlapType} overlap",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = ObjectId.Handle.Value,
                            ["EdgeType"] = GetType().Name,
                            ["LayerName"] = LayerName,
                            ["NodesFlagged"] = flaggedCount,
                            ["OverlapType"] = overlapType.ToString()
                        });
                }

                return flaggedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError($"EdgeWrapperBase.FlagNodesForOverlap",
                    $"Error flagging nodes for overlap",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.Value,
                        ["EdgeType"] = GetType().Name,
                        ["LayerName"] = LayerName,
                        ["OverlapType"] = overlapType.ToString()
                    });
                // On failure the count of nodes flagged before the exception is returned; those
                // flags stay set.
                return flaggedCount;
            }
        }

        // ========== PROPERTY IMPLEMENTATIONS ==========

        /// <summary>
        /// Gets a value indicating whether the ObjectId is valid.
        /// </summary>
        public bool IsValid => ObjectId.IsValid;

        /// <summary>
        /// Gets a value indicating whether this edge has a "Fully Enclosed" overlap.
        /// Checks if either this edge (Testing Curve) or any crossing edge (Current Curve) has the smallest length in a fully enclosed overlap.
        /// This indicates that this edge or a crossing edge is fully enclosed within another edge and should be disabled from consideration.
        /// </summary>
        public bool FullyEnclosed => HasFullyEnclosedOverlap();

        /// <summary>
        /// Checks if this edge has a fully enclosed overlap where it or a crossing edge is the smallest length.
        /// Compares this edge's length with the crossing edge's length to determine which is fully enclosed.
        /// </summary>
        /// <returns>True if this edge or any crossing edge is fully enclosed (has smallest length), false otherwise.</returns>
        private bool HasFullyEnclosedOverlap()
        {
            // FullyEnclosed is recomputed on every read and may open a transaction and database
            // objects for each enclosed overlap.
            try
            {
                // Check attribute's overlap result (primary source - most up-to-date)
                var overlapResults = Attributes?.OverlapResult?.Value as List<OperationResult>;
                // Results that are not a List of OperationResult, and entries that are not overlap
                // DTOs, are ignored.
                if (overlapResults != null)
                {
                    foreach (var result in overlapResults)
                    {
                        if (result.Value is OverlapSegmentDto overlapSegmentDto &&
                            overlapSegmentDto.OverlapType == OverlapErrorType.FullyEnclosed)
                        {
                            // Check if this edge is the Testing Curve (the one that's smaller)
                            if (IsSmallerCurveInOverlap(overlapSegmentDto))
                            {
                                return true;
                            }
                        }
                    }
                }

                // Check overlap segments list (secondary source)
                if (OverlappingSegments != null && OverlappingSegments.Count > 0)
                {
                    foreach (var overlapSegmentDto in OverlappingSegments)
                    {
                        if (overlapSegmentDto.OverlapType == OverlapErrorType.FullyEnclosed)
                        {
                            // Check if this edge is the Testing Curve (the one that's smaller)
                            if (IsSmallerCurveInOverlap(overlapSegmentDto))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError($"EdgeWrapperBase.HasFullyEnclosedOverlap",
                    $"Error checking for fully enclosed overlaps",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.Value,
                        ["EdgeType"] = GetType().Name,
                        ["LayerName"] = LayerName
                    });
                return false;
            }
        }

        /// <summary>
        /// True when a DTO overlap endpoint ID refers to this edge (authoritative <see cref="HandleId"/> or bare ObjectId handle).
        /// Legacy DTOs may be keyed by either shape. Mirrors <see cref="EdgesIntersect"/> in
        /// <c>ClosedPerimetersOverlapsAndIntersectionRemover.cs</c>
        /// </summary>
        internal static bool DtoHandleMatchesEdge(string dtoHandle, EdgeWrapperBase edge)
        {
            if (edge == null || string.IsNullOrEmpty(dtoHandle))
            {
                return false;
            }
            // The comparison ignores case, so hexadecimal handles match whatever case the DTO was
            // written in.
            if (string.Equals(dtoHandle, edge.HandleId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The bare entity handle is accepted only for block-insert edges. For other edges
            // HandleId already is the bare handle.
            if (edge.IsGeometryFromBlockInsert && edge.ObjectId.IsValid && !edge.ObjectId.IsNull)
            {
                string bareHandle = edge.ObjectId.Handle.ToString();
                if (string.Equals(dtoHandle, bareHandle, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if this edge is the smaller curve (Testing Curve) in the overlap segment.
        /// Compares this edge's length with the other curve's length.
        /// </summary>
        /// <param name="overlapSegmentDto">The overlap segment to check.</param>
        /// <returns>True if this edge is the smaller curve (Testing Curve) in the overlap, false otherwise.</returns>
        private bool IsSmallerCurveInOverlap(OverlapSegmentDto overlapSegmentDto)
        {
            try
            {
                // Determine which curve is the "other" curve in the overlap
                string otherHandleId = null;
                // Which role this edge had in the DTO does not matter; only the length comparison
                // with the other curve decides.
                if (DtoHandleMatchesEdge(overlapSegmentDto.CurrentCurveHandleId, this))
                {
                    // This edge is the Current Curve, so other is Testing Curve
                    otherHandleId = overlapSegmentDto.TestingCurveHandleId;
                }
                else if (DtoHandleMatchesEdge(overlapSegmentDto.TestingCurveHandleId, this))
                {
                    // This edge is the Testing Curve, so other is Current Curve
                    otherHandleId = overlapSegmentDto.CurrentCurveHandleId;
                }
                else
                {
                    // This edge is not part of this overlap segment
                    return false;
                }

                // Get the length of this edge
                var thisLength = GetLength();

                // Get the other curve to compare lengths
                var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                // When no transaction is open, a short one is started for the lookup. The
                // comparison runs inside the using block, so the opened curve is read while that
                // transaction is still live.
                if (transaction == null)
                {
                    using (var txnCtx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "IsSmallerCurveInOverlap"))
                    {
                        transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                        txnCtx.Complete();
                        return CompareWithOtherCurve(otherHandleId, thisLength, transaction);
                    }
                }

                return CompareWithOtherCurve(otherHandleId, thisLength, transaction);
            }
            catch (Exception ex)
            {
                _logger.LogError($"EdgeWrapperBase.IsSmallerCurveInOverlap",
                    $"Error comparing curve lengths in overlap",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.Value,
                        ["EdgeType"] = GetType().Name,
                        ["OverlapCurrentCurve"] = overlapSegmentDto.CurrentCurveHandleId,
                        ["OverlapTestingCurve"] = overlapSegmentDto.TestingCurveHandleId
                    });
                return false;
            }
        }

        /// <summary>
        /// Helper method to compare this edge's length with another curve identified by handle.
        /// </summary>
        /// <param name="otherHandleId">The handle ID of the other curve.</param>
        /// <param name="thisLength">The length of this edge.</param>
        /// <param name="transaction">The database transaction.</param>
        /// <returns>True if this edge is smaller (or equal) than the other curve.</returns>
        private bool CompareWithOtherCurve(string otherHandleId, double thisLength, Transaction transaction)
        {
            try
            {
                var database = DocumentManager.ActiveDocument.Database;

                // Convert handle to ObjectId using Database.GetObjectId
                var handleLong = otherHandleId.Contains("_")
                    ? Convert.ToInt64(otherHandleId.Substring(otherHandleId.IndexOf('_') + 1))
                    : Convert.ToInt64(otherHandleId, 16);
                var otherHandle = new Handle(handleLong);
                // GetObjectId with createIfNotFound false does not create an entry for an unknown
                // handle.
                var otherId = database.GetObjectId(false, otherHandle, 0);

                if (otherId.IsValid && !otherId.IsNull)
                {
                    var otherCurve = transaction.GetObject(otherId, OpenMode.ForRead) as Curve;
                    if (otherCurve != null)
                    {
                        // Calculate length directly from the curve
                        var otherLength = otherCurve.GetDistanceAtParameter(otherCurve.EndParam) - otherCurve.GetDistanceAtParameter(otherCurve.StartParam);
                        // Return true if this edge is smaller or equal
                        return thisLength <= otherLength;
                    }
                }
                // An unresolved handle, or an object that is not a Curve, counts as not smaller.
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError($"EdgeWrapperBase.CompareWithOtherCurve",
                    $"Error getting other curve for length comparison",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.Value,
                        ["OtherCurveHandleId"] = otherHandleId
                    });
                return false;
            }
        }

        #endregion

        #region Edge Class Specific Methods

        /// <summary>
        /// Extends this edge to overlap with the shortest crossing edge.
        /// Applies no cap on the average extension length.
        /// </summary>
        /// <param name="edgesExtendLimit">Limiting edges to consider for extension</param>
        /// <param name="bounds">Optional bounds for extension constraint</param>
        /// <returns>List of extension information for applied extensions</returns>
        public virtual List<ExtensionInfo> ExtendToShortest(List<GeometryWrapperBase> edgesExtendLimit, List<ExtensionInfo> bounds)
        {
            // double.MaxValue disables the average-extension cap.
            return ExtendToShortest(edgesExtendLimit, bounds, double.MaxValue);
        }

        /// <summary>
        /// Extends this edge to overlap with the shortest crossing edge, honoring an average-extension admin cap.
        /// </summary>
        /// <param name="edgesExtendLimit">Limiting edges to consider for extension</param>
        /// <param name="bounds">Optional bounds for extension constraint</param>
        /// <param name="extensionAverageLimit">Admin cap on the average of the two extension lengths.</param>
        public virtual List<ExtensionInfo> ExtendToShortest(List<GeometryWrapperBase> edgesExtendLimit, List<ExtensionInfo> bounds, double extensionAverageLimit)
        {
            try
            {
                // Any failure yields an empty list, so callers cannot tell "no extension found"
                // apart from an error.
                return Extender.ExtendToShortest(this, edgesExtendLimit, bounds, extensionAverageLimit);
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"{ex.Message} (edge {ObjectId.Handle})");
                _logger.LogError("EdgeWrapperBase.ExtendToShortest.Error", "Error extending edge to shortest: " + ex.Message, ex, new Dictionary<string, object>
                {
                    ["ObjectId"] = ObjectId.Handle,
                    ["EdgeType"] = GetType().Name
                });
                return new List<ExtensionInfo>();
            }
        }

        /// <summary>
        /// Splits this edge at intersection points with other edges.
        /// Can be overridden by concrete edge types for specific splitting behavior.
        /// </summary>
        /// <param name="edgesToSplitWith">List of edges to potentially split this edge with</param>
        /// <returns>Simplified SplitInfo containing only point-to-point pairings for other edges</returns>
        public virtual SplitInfo SplitAtCrossingObjects(List<GeometryWrapperBase> edgesToSplitWith)
        {
            // Log the same split operation that occurs in Civil3D plugin
            _logger.LogOperation("EdgeWrapperBase.SplitAtCrossingObjects",
                $"Starting split at crossing objects for preparation check",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = ObjectId.Handle.Value,
                    ["EdgeType"] = GetType().Name,
                    ["LayerName"] = LayerName,
                    ["EdgesToSplitWithCount"] = edgesToSplitWith?.Count ?? 0,
                    ["ProcessContext"] = "PreparationCheck",
                    ["StartNodeIsNaked"] = StartNode?.IsNaked ?? false,
                    ["EndNodeIsNaked"] = EndNode?.IsNaked ?? false,
                    ["EdgeHasFeatureLine"] = FeatureLineObjectId.HasValue
                });

            GradingFeatureLinesLogger.Debug($"\nStarting split at crossing objects for {GetType().Name} on layer {LayerName} (ID: {ObjectId.Handle})\n");
            try
            {
                // Log detailed edge information before splitting
                var startTime = DateTime.Now;

                // Call the same splitting method used by the Civil3D plugin to ensure identical behavior
                SplitInfo splitInfo = CurveUtils.Splitter.SplitWithOtherCurves(this, edgesToSplitWith, null,null, null, 10);

                var duration = DateTime.Now - startTime;

                // Log detailed information about the split for debugging parity issues
                _logger.LogOperation("EdgeWrapperBase.SplitAtCrossingObjects.Complete",
                    $"Split at crossing objects completed for preparation check",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.Value,
                        ["EdgeType"] = GetType().Name,
                        ["ProcessContext"] = "PreparationCheck",
                        ["SplitPointCount"] = splitInfo.ParameterPointPairs?.Count ?? 0,
                        ["IsValid"] = splitInfo.IsValid,
                        ["Duration"] = duration.TotalSeconds
                    });

                GradingFeatureLinesLogger.Debug($"\nCompleted split at crossing objects for {GetType().Name} on layer {LayerName} with {splitInfo.ParameterPointPairs?.Count ?? 0} points in {duration.TotalSeconds:F2} seconds\n");
                return splitInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError("EdgeWrapperBase.SplitAtCrossingObjects.Error",
                    $"Error splitting edge during preparation check: {ObjectId.Handle}",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = ObjectId.Handle,
                        ["EdgeType"] = GetType().Name,
                        ["LayerName"] = LayerName,
                        ["ErrorType"] = ex.GetType().Name,
                        ["ErrorMessage"] = ex.Message,
                        ["ProcessContext"] = "PreparationCheck",
                        ["SplitInfo"] = null
                    });
                GradingFeatureLinesLogger.Debug($"\nError splitting edge: {ex.Message} for {ObjectId.Handle}\n");

                // Log error for debugging  
                _logger.LogError("EdgeWrapperBase.SplitAtCrossingObjects.Error",
                    $"Error splitting edge: {ex.Message}",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = ObjectId.Handle
                        ,
                        ["EdgeType"] = GetType().Name
                    });
                // On failure an empty SplitInfo is returned rather than null, so callers can read
                // it without a null check.
                return new SplitInfo();
            }
        }
        /// <summary>
        /// Flattens the edge by converting its geometry to fit within a 2D plane or straight line if it has a 3D spline.
        /// </summary>
        public void FlattenEdge(Curve curve)
        {
            CurveUtils.Flattener.Flatten(ref curve);
        }

        #endregion

        #region Disposal

        /// <summary>
        /// Releases all resources used by this edge wrapper.
        /// Cleans up half-edge references, node wrappers, and info objects.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected virtual disposal method that can be overridden by derived classes.
        /// </summary>
        /// <param name="disposing">True if disposing managed resources, false if finalizing</param>
        protected virtual void Dispose(bool disposing)
        {
            // The cached polyline is disposed first, because it is owned solely by this wrapper.
            if (disposing)
            {
                // Clear cached polyline first
                InvalidatePolylineCache();

                // Clean up overlap segment CircleWrapper resources before clearing references
                if (OverlappingSegments != null)
                {
                    foreach (var overlapSegment in OverlappingSegments.Where(s => s?.OverlapCurve != null))
                    {
                        // Overlap curves are disposed here, so a segment DTO shared with another
                        // edge loses its curve for both.
                        overlapSegment.OverlapCurve.Dispose();
                        overlapSegment.OverlapCurve = null;
                    }
                    OverlappingSegments.Clear();
                    OverlappingSegments = null;
                }

                // Clean up FeatureLine reference if it's a DBObject
                if (_featureLineReference != null)
                {
                    // Only a reference still held from the last FeatureLineReference read is
                    // disposed; the database object itself is not erased.
                    _featureLineReference.Dispose();
                    _featureLineReference = null;
                }

                // Clean up CorridorLoaderFeatureLine reference
                if (CorridorFeatureLine != null)
                {
                    CorridorFeatureLine.Dispose();
                    CorridorFeatureLine = null;
                }

                // Clean up nodes - these might hold references to other edges
                if (StartNode != null)
                {
                    StartNode.Dispose();
                    StartNode = null;
                }

                if (EndNode != null)
                {
                    EndNode.Dispose();
                    EndNode = null;
                }

                // Clean up half-edges - these are part of graph topology
                if (HalfEdge1 != null)
                {
                    HalfEdge1.Dispose();
                    HalfEdge1 = null;
                }

                if (HalfEdge2 != null)
                {
                    HalfEdge2.Dispose();
                    HalfEdge2 = null;
                }

                // Clean up nodes collection if it exists
                if (_nodes != null)
                {
                    foreach (var node in _nodes)
                    {
                        // Only dispose if it's not the same as StartNode or EndNode (already disposed)
                        if (node != StartNode && node != EndNode)
                        {
                            node.Dispose();
                        }
                    }
                    _nodes.Clear();
                    _nodes = null;
                }

                // Clear all the info objects that might hold references - be careful here
                // These might contain circular references to other edges
                _attributes = null;
                SplitInfo = null;
                StartExtensionInfo = null;
                EndExtensionInfo = null;
                EdgeOfPavementExtensionInfo = null;
                RightOfWaysExtensionInfo = null;
                SidewalkExtensionInfo = null;
                CurbExtensionInfo = null;
                PropertyLineExtensionInfo = null;
                PondTopOfBankExtensionInfo = null;
                LimitOfGradeExtensionInfo = null;
                LimitOfExclusionExtensionInfo = null;
                BasinExtensionInfo = null;
                CLExtensionInfo = null;

                // Clear parent reference - can be circular
                Parent = null;

                // Clear trimmed geometry reference
                TrimmedGeometry = null;
            }
        }


        /// <summary>
        /// Checks if the node has an opposite node (edge) in the edge class.
        /// </summary>
        /// <param name="node">The node to check</param>
        /// <returns>True if the node is part of this edge, false otherwise</returns>
        public bool HasHasOppositeNode(NodeWrapper node)
        {
            // A node not belonging to this edge is logged as an error and false is returned.
            if (StartNode != null && node == StartNode) return true;
            if (EndNode != null && node == EndNode) return true;

            _logger.LogError(
                $"EdgeWrapperBase.HasHasOppositeNode",
                "Node is not part of this edge.",
                null,
                new Dictionary<string, object>
                {
                    ["EdgeId"] = ObjectId.Handle.Value,
                    ["EdgeType"] = GetType().Name,
                    ["NodeA"] = StartNode?.OriginalPosition,
                    ["NodeB"] = EndNode?.OriginalPosition
                });
            return false;
        }



        /// <summary>
        /// Gets the opposite node of the specified node in the edge class.
        /// </summary>
        /// <param name="node">The node to get the opposite of</param>
        /// <returns>The opposite node, or null if the provided node is not part of this edge</returns>
        public NodeWrapper GetOppositeNode(NodeWrapper node)
        {
            // Start maps to end and end to start. An unknown node gives null plus an error log.
            if (StartNode != null && node == StartNode) return EndNode;
            if (EndNode != null && node == EndNode) return StartNode;

            _logger.LogError($"EdgeWrapperBase.GetOppositeNode", "Node is not part of this edge.", null,
                new Dictionary<string, object>
                {
                    ["EdgeId"] = ObjectId.Handle.Value,
                    ["EdgeType"] = GetType().Name,
                    ["NodeA"] = StartNode?.OriginalPosition,
                    ["NodeB"] = EndNode?.OriginalPosition
                });
            return null;
        }


        /// <summary>
        /// Sets the properties of this edge wrapper class from the passed base edge wrapper and curve.
        /// Transfers database properties, attributes, and geometry information to enable property mutation.
        /// </summary>
        /// <param name="baseEdgeWrapper">The source EdgeWrapperBase containing properties to transfer</param>
        /// <param name="curve">The Curve object containing current geometry and database properties</param>
        public void SetEdgeWrapperProperties(EdgeWrapperBase baseEdgeWrapper, Curve curve)
        {
            // The layer name comes from the given curve, while the identity, feature line and
            // block data come from the source wrapper. Lengths are recomputed on next use.
            _layerName = curve.Layer;
            ObjectId = baseEdgeWrapper.ObjectId;
            _lengthCached = false;
            _featureLineObjectId = baseEdgeWrapper.FeatureLineObjectId;
            // Reading FeatureLineReference on the source opens the feature line, and is null when
            // no transaction is active.
            _featureLineReference = baseEdgeWrapper.FeatureLineReference;
            _attributes = baseEdgeWrapper.Attributes;
            IsGeometryFromBlockInsert = baseEdgeWrapper.IsGeometryFromBlockInsert;
            BlockTopInsertObjectId = baseEdgeWrapper.BlockTopInsertObjectId;
            BlockDefinitionToWorld = baseEdgeWrapper.BlockDefinitionToWorld;
            SkipDatabaseCurveEventSubscription = baseEdgeWrapper.SkipDatabaseCurveEventSubscription;
        }

        /// <summary>
        /// Gets the length of the edge with cached calculation for performance.
        /// Uses transaction-safe access and caches result to avoid repeated database operations.
        /// </summary>
        /// <returns>The length of the edge in units, 0 on error or invalid reference</returns>
        public double GetLength()
        {
            // Return cached value if available and valid
            if (_lengthCached)
            {
                // The cache is cleared by InvalidatePolylineCache, ApplyTrimmedGeometry and
                // SetEdgeWrapperProperties.
                return _cachedLength;
            }

            // Trimmed geometry wins — length must match split/export path.
            if (HasTrimmedGeometry)
            {
                // Trimmed length is planar: Z is ignored. For the points (0,0,0) and (3,4,9) the
                // result is 5.
                double trimmedLength = 0;
                for (int i = 0; i + 1 < TrimmedGeometry.Count; i++)
                {
                    var p0 = TrimmedGeometry[i];
                    var p1 = TrimmedGeometry[i + 1];
                    double dx = p1.X - p0.X;
                    double dy = p1.Y - p0.Y;
                    trimmedLength += Math.Sqrt(dx * dx + dy * dy);
                }
                _cachedLength = trimmedLength;
                _lengthCached = true;
                return trimmedLength;
            }

            // Wrap the entire transaction operation to ensure disposal even on exceptions

            using (var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetLength"))
            {
                // The database curve is opened by ObjectId, not taken from the held Curve, so a
                // disposed or detached Curve does not matter here.
                Curve curve = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction
                    .GetObject(ObjectId, OpenMode.ForRead) as Curve;

                if (curve == null)
                {
                    transactionContext.Complete();
                    // Zero for a missing curve is not cached, so the next call tries again.
                    return 0.0;
                }
                try
                {
                    double deltaLength;
                    // Apply block transform when geometry came from a 2D block insert
                    if (IsGeometryFromBlockInsert)
                    {
                        // The clone is transformed, not the database entity, so the drawing is
                        // never modified. The length is measured in world space, so a scaled block
                        // changes it: a 10-unit line at scale 2 gives 20.
                        using (var clone = (Curve)curve.Clone())
                        {
                            clone.TransformBy(BlockDefinitionToWorld);
                            deltaLength = clone.GetDistanceAtParameter(clone.EndParam) - clone.GetDistanceAtParameter(clone.StartParam);
                        }
                    }
                    else
                    {
                        // Calculate the length of the curve
                        deltaLength = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                    }

                    // Cache the result for future calls
                    _cachedLength = deltaLength;
                    _lengthCached = true;

                    transactionContext.Complete();
                    return deltaLength;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Not logged: this runs for every edge length computation
                    transactionContext.Complete();
                    // Zero on failure is not cached either, so a later call can still succeed.
                    return 0.0;
                }
            }

        }

        /// <summary>
        /// Gets a cached polyline representation of the curve for reuse across operations.
        /// Creates polyline on first call and reuses for subsequent calls until invalidated.
        /// Significantly improves performance by avoiding repeated GeometryConverter conversions.
        /// </summary>
        /// <returns>Cached polyline representation, or null if conversion fails</returns>
        public Polyline GetCachedPolyline()
        {
            // Return cached polyline if valid
            if (_polylineCacheValid && _cachedPolyline != null && !_cachedPolyline.IsDisposed)
            {
                return _cachedPolyline;
            }

            // Clear invalid cache
            InvalidatePolylineCache();

            // Create polyline on demand and cache it
            try
            {
                using (var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetCachedPolyline"))
                {
                    Curve curve = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction
                        .GetObject(ObjectId, OpenMode.ForRead) as Curve;

                    if (curve != null)
                    {
                        // Trimmed geometry takes precedence over the block transform, so the
                        // trimmed points are used as stored.
                        if (HasTrimmedGeometry)
                        {
                            _cachedPolyline = CreateTrimmedGeometryPolyline(curve);
                        }
                        else if (IsGeometryFromBlockInsert)
                        {
                            // Clone + transform so intersection / coincidence logic sees world space, not raw
                            // block-definition coordinates (DocumentCurveResolver / BaseEdgesManager invariant).
                            using (var clone = (Curve)curve.Clone())
                            {
                                clone.TransformBy(BlockDefinitionToWorld);
                                _cachedPolyline = CurveUtils.Converter.ConvertToPolyline(clone);
                            }
                        }
                        else
                        {
                            _cachedPolyline = CurveUtils.Converter.ConvertToPolyline(curve);
                        }

                        // A failed conversion leaves the cache invalid, so the next call retries
                        // instead of caching null.
                        _polylineCacheValid = _cachedPolyline != null;
                    }

                    transactionContext.Complete();
                }
            }
            catch (Exception ex)
            {
                // On failure null is returned and the cache stays invalid.
                GradingFeatureLinesLogger.Debug($"\nError creating cached polyline for edge {ObjectId.Handle}: {ex.Message}\n");
                _cachedPolyline = null;
                _polylineCacheValid = false;
            }

            return _cachedPolyline;
        }

        /// <summary>
        /// Invalidates the cached polyline when the curve geometry changes.
        /// Call this whenever the curve is modified or repositioned.
        /// </summary>
        public void InvalidatePolylineCache()
        {
            // Dispose existing cached polyline
            if (_cachedPolyline != null && !_cachedPolyline.IsDisposed)
            {
                try
                {
                    // Only the cache's own polyline is disposed; callers must not keep the
                    // returned polyline past an invalidation.
                    _cachedPolyline.Dispose();
                }
                catch { /* Ignore disposal errors */ }
            }

            _cachedPolyline = null;
            _polylineCacheValid = false;

            // Also invalidate cached length since geometry changed
            _lengthCached = false;
            _cachedLength = double.NaN;
        }

        /// <summary>
        /// Adds nodes to edge from existing feature line by extracting FeatureLine elevation points.
        /// Used for granular node creation when processing existing feature lines.
        /// </summary>
        /// <param name="existingFeatureLine">Existing FeatureLine to extract points from</param>
        internal void AddNodesToEdgeFromExistingFeatureLine(FeatureLine existingFeatureLine)
        {
            // Only elevation points are read; the call throws if the feature line is null,
            // disposed or erased.
            var points = GetFeatureLinePoints(existingFeatureLine, FeatureLinePointType.ElevationPoint, nameof(AddNodesToEdgeFromExistingFeatureLine));

            AddNodesToEdgeFromFeatureLinePoints(points.Cast<Point3d>().ToArray());
        }

        /// <summary>
        /// Adds nodes to this edge from a collection of FeatureLine geometry points.
        /// Creates NodeWrapper objects for each point and adds them to the edge's node collection.
        /// </summary>
        /// <param name="allPoints">Collection of geometry points from FeatureLine</param>
        internal virtual void AddNodesToEdgeFromFeatureLinePoints(IReadOnlyList<Point3d> allPoints)
        {
            var mapped = new List<NodeWrapper>(allPoints.Count);
            foreach (Point3d point in allPoints)
            {
                var wrapperPoint = Point3dWrapper.ToPoint3dWrapper(point);
                // An existing node at the same position is reused, with the point's Z supplied, so
                // node identity is kept across reloads.
                mapped.Add(NodeChainMerge.ReuseOrCreateAt(Nodes, wrapperPoint, point.Z));
            }

            // Nodes that no feature-line point maps to are kept rather than discarded.
            Nodes = NodeChainMerge.PreserveUnrepresentedNodes(Nodes, mapped);
        }

        /// <summary>
        /// Safely retrieves feature line points with exception handling.
        /// Extracted method to improve error handling and maintainability.
        /// </summary>
        /// <param name="featureLine">FeatureLine to extract points from.</param>
        /// <param name="pointType">Which set of points should be retrieved.</param>
        /// <returns>Collection of Point3d representing the feature line geometry</returns>
        protected Point3dCollection GetFeatureLinePoints(
            FeatureLine featureLine,
            FeatureLinePointType pointType,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            string attemptId = Guid.NewGuid().ToString("N");
            string featureLineHandle = null;
            string sourceEdgeHandle = null;
            int transactionDepth = -1;

            var context = new Dictionary<string, object>
            {
                ["attemptId"] = attemptId,
                ["featureLineHandle"] = featureLineHandle,
                ["sourceEdgeHandle"] = sourceEdgeHandle,
                ["pointType"] = pointType.ToString(),
                ["wrapperType"] = GetType().Name,
                ["caller"] = caller,
                ["transactionDepth"] = transactionDepth
            };
            // The start breadcrumb is recorded before any check, so a native crash during the read
            // still leaves a trail.
            Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "feature-line-get-points-start",
                context);

            if (featureLine == null)
            {
                context["failureReason"] = "feature-line-null";
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-start",
                    context);
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-failed",
                    new Dictionary<string, object>
                    {
                        ["attemptId"] = attemptId,
                        ["featureLineHandle"] = null,
                        ["sourceEdgeHandle"] = null,
                        ["pointType"] = pointType.ToString(),
                        ["wrapperType"] = GetType().Name,
                        ["caller"] = caller,
                        ["transactionDepth"] = -1,
                        ["exceptionType"] = typeof(ArgumentNullException).FullName,
                        ["hresult"] = System.Runtime.InteropServices.Marshal.GetHRForException(
                            new ArgumentNullException(nameof(featureLine))),
                        ["failureReason"] = "feature-line-null",
                        ["message"] = "featureLine is null."
                    });
                // Null input is recorded as a failed attempt and then thrown as
                // ArgumentNullException, and is never passed to the read.
                throw new ArgumentNullException(nameof(featureLine));
            }

            try
            {
                if (featureLine.IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(featureLine));
                }

                if (featureLine.IsErased)
                {
                    throw new InvalidOperationException("Cannot read points from an erased feature line.");
                }

                // The handle is captured for diagnostics only; a failure here must not replace the
                // error from the read itself.
                try
                {
                    featureLineHandle = featureLine.ObjectId.Handle.ToString();
                }
                catch
                {
                    // Diagnostic capture must never replace the original native AccessViolation.
                }

                try
                {
                    sourceEdgeHandle = ObjectId.Handle.ToString();
                }
                catch
                {
                    // Ignore diagnostic failures; wrapper handles may not always be dereferenceable.
                }

                // Transaction depth stays -1 when no diagnostic state is available.
                DocumentManager.TryCaptureActiveUndoDiagnosticState(out var diagnosticState);

                if (diagnosticState != null)
                {
                    transactionDepth = diagnosticState.ActiveTransactionCount;
                }

                context["featureLineHandle"] = featureLineHandle;
                context["sourceEdgeHandle"] = sourceEdgeHandle;
                context["transactionDepth"] = transactionDepth;

                var points = featureLine.GetPoints(pointType);

                // A null result is recorded as zero points and still returned as null.
                context["pointCount"] = points?.Count ?? 0;

                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-complete",
                    context);

                return points;
            }
            catch (Exception exception)
            {
                context["exceptionType"] = exception.GetType().FullName;
                context["hresult"] = exception.HResult;
                context["message"] = exception.Message;
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-failed",
                    context);
                // The exception is rethrown unchanged after logging, so callers see the original
                // type and stack.
                throw;
            }
        }

        #endregion

        #region Event Subscription Management

        /// <summary>
        /// Sets up Civil3D event subscriptions for this edge wrapper instance.
        /// Subscribes to ObjectModified and ObjectErased events for the edge and its associated FeatureLine.
        /// </summary>
        public void SetupEvents()
        {
            _logger.LogOperation(
                $"EdgeWrapperBase.SetupEvents",
                $"Starting event setup for edge",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = ObjectId.Handle.ToString(),
                    ["EdgeType"] = GetType().Name,
                    ["LayerName"] = LayerName,
                    ["ObjectIdValid"] = ObjectId.IsValid,
                    ["ObjectIdErased"] = ObjectId.IsErased,
                    ["CurveNotNull"] = _curve != null
                });

            // Skipped wrappers are never registered, because their ObjectId is the
            // block-definition entity shared by all inserts.
            if (SkipDatabaseCurveEventSubscription)
            {
                _logger.LogOperation(
                    "EdgeWrapperBase.SetupEvents",
                    "Skipping curve DB event subscription (block-definition geometry; ObjectId is not a per-insert host curve)",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.ToString(),
                        ["EdgeType"] = GetType().Name
                    });
                return;
            }

            // An invalid or erased id is logged and not registered, so this edge receives no
            // events.
            if (!ObjectId.IsValid || ObjectId.IsErased)
            {
                _logger.LogError(
                    $"EdgeWrapperBase.SetupEvents",
                    $"Cannot setup events - ObjectId is invalid or erased",
                    null,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.ToString(),
                        ["ObjectIdValid"] = ObjectId.IsValid,
                        ["ObjectIdErased"] = ObjectId.IsErased
                    });
                return;
            }

            try
            {
                // Ensure event args are properly initialized
                if (ModifiedEventArgs == null || DeletedEdgeEventArgs == null || BeforeDeletedEdgeEventArgs == null)
                {
                    InitializeEventArgs();
                }

                EdgeEventMonitor.RegisterEdge(this);
                // The feature line is registered after the edge, and is looked up from this
                // wrapper's state.
                EdgeEventMonitor.RegisterAssociatedFeatureLine(this);

                _logger.LogOperation(
                    $"EdgeWrapperBase.SetupEvents",
                    $"Successfully set up events for edge",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.ToString(),
                        ["EdgeType"] = GetType().Name,
                        ["LayerName"] = LayerName
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    $"EdgeWrapperBase.SetupEvents",
                    $"Error setting up events for edge",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = ObjectId.Handle.ToString(),
                        ["EdgeType"] = GetType().Name,
                        ["LayerName"] = LayerName
                    });
            }
        }

        /// <summary>
        /// Removes Civil3D event subscriptions for this edge wrapper instance.
        /// Unsubscribes from ObjectModified and ObjectErased events for the edge and its associated FeatureLine.
        /// </summary>
        public void RemoveEvents()
        {
            // Unregistering only happens for a valid ObjectId; invalid ids are skipped.
            if (ObjectId.IsValid)
            {
                EdgeEventMonitor.UnregisterEdge(this);
                // Associated FeatureLine cleanup is handled by the EdgeEventMonitor
                // when the edge is unregistered, since it tracks the mapping
            }
        }

        #endregion
    }
}
