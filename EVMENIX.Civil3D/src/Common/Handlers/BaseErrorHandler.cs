using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Base of the error handlers that flag one kind of grading error on the lot line geometry
    /// (feature lines, site, elevations, extensions, splits, nodes, overlaps, attributes).
    /// Derived handlers supply Execute, CanRun and their process type; the base holds the shared
    /// editor, layer and label managers, the geometry and the progress events the
    /// HighlightErrorHandler forwards to its meter.
    /// </summary>
    public abstract class BaseErrorHandler : LongProcessingHandlerBase, IGeometryErrorHandler
    {
        protected readonly Editor _editor;
        protected readonly LayerManager _layerManager;
        protected readonly LabelManager _labelManager;
        protected List<GeometryWrapperBase> _geometryBase;
        /// <summary>
        /// Whether flags are drawn for the errors found, or only recorded on the attributes.
        /// </summary>
        protected readonly bool _displayFlags;
        /// <summary>
        /// Caption template of the step; {0} takes the process type. Derived handlers may replace it.
        /// </summary>
        protected string _addingMessage = "Adding {0} error flags";
        public abstract ProcessType ProcessType { get; }

        /// <summary>
        /// The geometry checked for errors; the list is shared with the coordinating handler.
        /// </summary>
        public List<GeometryWrapperBase> GeometryBase { get => _geometryBase; set => _geometryBase = value; }

        protected BaseErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
        {
            _editor = editor;
            _layerManager = layerManager;
            _labelManager = labelManager;
            _geometryBase = geometryBase ?? new List<GeometryWrapperBase>();
            _displayFlags = displayFlags;
        }

        /// <summary>
        /// Flags a whole edge: its curve gets a label on the error layer, and the label's handle
        /// is returned (empty when no label could be drawn). Uses the open top transaction, or
        /// starts one when none is open.
        /// </summary>
        protected void HandleHighlightEdgeError(ObjectId edgeId, string layerName, Color color, string message, out string handleId, ProcessType processType)
        {
            handleId = string.Empty;
            if (!edgeId.IsValid || edgeId.IsErased)
            {
                return;
            }

            try
            {
                var document = DocumentManager.ActiveDocument;
                var transaction = document?.Database?.TransactionManager?.TopTransaction;
                if (transaction != null)
                {
                    handleId = DrawEdgeLabel(transaction, edgeId, layerName, color, processType);
                }
                else
                {
                    using var context = TransactionContext.StartTransaction(document, nameof(HandleHighlightEdgeError));
                    transaction = document.Database.TransactionManager.TopTransaction;
                    handleId = DrawEdgeLabel(transaction, edgeId, layerName, color, processType);
                    context.Complete();
                }

                GradingFeatureLinesLogger.Debug($"{message} (flag {handleId})\n");
            }
            catch (Exception ex)
            {
                _logger.LogError($"{GetType().Name}.HandleHighlightEdgeError", $"Failed to flag edge {edgeId.Handle}: {message}", ex);
            }
        }

        private string DrawEdgeLabel(Transaction transaction, ObjectId edgeId, string layerName, Color color, ProcessType processType)
        {
            if (transaction.GetObject(edgeId, OpenMode.ForRead) is not Curve curve)
            {
                return string.Empty;
            }

            _labelManager.DrawCurveLabelWithLayer(curve, layerName, color, out ObjectId labelId, out bool _, edgeId, processType);
            return labelId.IsNull ? string.Empty : labelId.Handle.ToString();
        }

        /// <summary>
        /// The point to flag for an edge whose failed end has no recorded position: a naked node's
        /// position first, then either node's; null when the edge has none.
        /// </summary>
        protected Point3dWrapper GetFailedNodePoint(EdgeWrapperBase edge)
        {
            if (edge == null)
            {
                return null;
            }

            if (edge.StartNode?.AdjacentEdges != null && edge.StartNode.IsNaked && edge.StartNode.OriginalPosition != null)
            {
                return edge.StartNode.OriginalPosition;
            }

            if (edge.EndNode?.AdjacentEdges != null && edge.EndNode.IsNaked && edge.EndNode.OriginalPosition != null)
            {
                return edge.EndNode.OriginalPosition;
            }

            return edge.StartNode?.OriginalPosition ?? edge.EndNode?.OriginalPosition;
        }

        public override void OnProcessingStarted(string description, int loopCount, bool showCancel = true)
            => RaiseProcessingStarted(description, loopCount, showCancel);
    }
}
