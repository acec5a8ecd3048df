using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Resolvers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// One review flag in the drawing: the leader entity that marks an issue, its text, where it
    /// points and the edge it belongs to. <see cref="FlagManager"/> owns the containers; a container
    /// creates, moves, relabels and erases its own entity in the active drawing. A flag that is the
    /// edge itself (its <see cref="FlagId"/> is <see cref="EdgeWrapperHandleId"/>) has no entity of
    /// its own: the container never moves, relabels or erases it.
    /// </summary>
    public class FlagContainer
    {
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private bool _deleted;

        /// <summary>
        /// The result of a change to the flag's entity.
        /// </summary>
        public class FlagOperationResult
        {
            public bool Success { get; set; }

            /// <summary>Error about the flag geometry, if any.</summary>
            public string FlagError { get; set; }

            /// <summary>Error about the flag text, if any.</summary>
            public string TextError { get; set; }

            internal static FlagOperationResult Ok() => new FlagOperationResult { Success = true };

            internal static FlagOperationResult Fail(string error) => new FlagOperationResult
            {
                Success = false,
                FlagError = error,
                TextError = error
            };
        }

        public FlagContainer(string text, Point3d position, string edgeWrapperHandleId = null, Point3d? edgeEndpoint = null)
        {
            Text = text ?? string.Empty;
            Position = position;
            EdgeWrapperHandleId = edgeWrapperHandleId;
            EdgeEndpoint = edgeEndpoint ?? position;
        }

        /// <summary>Handle string of the flag entity; null until created or registered.</summary>
        public string FlagId { get; private set; }

        /// <summary>Handle string of a separate text entity, when the flag has one.</summary>
        public string TextId { get; private set; }

        public string Text { get; private set; }

        /// <summary>Where the flag points (on the grading feature).</summary>
        public Point3d Position { get; private set; }

        public string EdgeWrapperHandleId { get; }

        /// <summary>The edge end the flag is tied to.</summary>
        public Point3d? EdgeEndpoint { get; private set; }

        /// <summary>True when the flag is the edge itself rather than a separate marker.</summary>
        private bool IsEdgeItself => !string.IsNullOrWhiteSpace(FlagId)
            && string.Equals(FlagId, EdgeWrapperHandleId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Draws the flag as a leader at <see cref="Position"/> with the text 0.3 units up and to the
        /// right, the way the check handlers place their flags.
        /// </summary>
        public FlagCreationResult CreateFlag()
        {
            var document = DocumentManager.ActiveDocument;
            if (document?.Database == null)
            {
                return new FlagCreationResult { Success = false, ErrorMessage = "No active drawing." };
            }

            try
            {
                ObjectId labelId;
                using (var context = TransactionContext.StartTransaction(document, "FlagContainer.CreateFlag"))
                {
                    var labelManager = new LabelManager(document.Database, document.Editor);
                    var target = Point3dWrapper.ToPoint3dWrapper(Position);
                    ObjectId? edgeId = null;
                    if (!string.IsNullOrWhiteSpace(EdgeWrapperHandleId)
                        && ObjectHelpers.TryGetObjectIdFromHandle(document.Database, EdgeWrapperHandleId, out var resolvedEdgeId))
                    {
                        edgeId = resolvedEdgeId;
                    }

                    labelManager.CreateLeaderLabel(
                        Text,
                        target,
                        new Point3dWrapper(target.X + 0.3, target.Y + 0.3, target.Z),
                        LayerManager.InvalidFeatureLineLayerName,
                        LayerManager.InvalidFeatureLineLayerColor,
                        out labelId,
                        edgeId,
                        ProcessType.None,
                        Text,
                        string.Empty);
                    context.Complete();
                }

                if (labelId.IsNull || !labelId.IsValid)
                {
                    return new FlagCreationResult { Success = false, ErrorMessage = "The flag entity could not be created." };
                }

                FlagId = labelId.Handle.ToString();
                TextId = null;
                _deleted = false;
                return new FlagCreationResult { Success = true, FlagId = FlagId };
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError("FlagContainer.CreateFlag", "Error creating flag", ex);
                return new FlagCreationResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Takes over flag entities that already exist (registration or undo restore).
        /// </summary>
        public void SetRestoredIds(string flagId, string textId)
        {
            FlagId = flagId;
            TextId = textId;
            _deleted = false;
        }

        /// <summary>
        /// The handles of the entities that make up this flag; the edge itself is not one of them.
        /// </summary>
        public IEnumerable<string> GetComponentIds()
        {
            var ids = new List<string>();
            if (!string.IsNullOrWhiteSpace(FlagId) && !IsEdgeItself)
                ids.Add(FlagId);
            if (!string.IsNullOrWhiteSpace(TextId))
                ids.Add(TextId);
            return ids;
        }

        /// <summary>
        /// True while the flag has not been deleted and its entity still exists in the active drawing.
        /// </summary>
        public bool IsValid()
        {
            if (_deleted || string.IsNullOrWhiteSpace(FlagId))
                return false;

            return ObjectHelpers.TryGetObjectIdFromHandle(FlagId, out var id)
                && id.IsValid
                && !id.IsErased;
        }

        /// <summary>
        /// Records that the entities were erased by someone else (a bulk erase).
        /// </summary>
        public void MarkDeletedAfterExternalErase()
        {
            _deleted = true;
        }

        /// <summary>
        /// Erases the flag's entities. A flag whose entities are already gone, or that has none of its
        /// own, counts as deleted.
        /// </summary>
        public async Task<FlagOperationResult> DeleteFlag(
            Action beforeEraseCallback = null,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool executeInlineOnCurrentThread = false)
        {
            if (_deleted)
                return FlagOperationResult.Ok();

            var componentIds = new List<string>(GetComponentIds());
            if (componentIds.Count == 0)
            {
                _deleted = true;
                return FlagOperationResult.Ok();
            }

            ObjectEraser.EraseResult result;
            if (componentIds.Count == 1)
            {
                result = await ObjectEraser.EraseFlagAsync(
                    componentIds[0],
                    beforeEraseAction: beforeEraseCallback,
                    traceObserver: traceObserver,
                    traceMetadata: traceMetadata,
                    executeInlineOnCurrentThread: executeInlineOnCurrentThread);
            }
            else
            {
                result = ObjectEraser.EraseObjectsInline(componentIds, beforeEraseCallback);
            }

            return ToDeleteResult(result);
        }

        /// <summary>
        /// Erases the flag's entities on the current thread.
        /// </summary>
        public FlagOperationResult DeleteFlagInline(
            Action beforeEraseCallback = null,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null)
        {
            if (_deleted)
                return FlagOperationResult.Ok();

            var componentIds = new List<string>(GetComponentIds());
            if (componentIds.Count == 0)
            {
                _deleted = true;
                return FlagOperationResult.Ok();
            }

            var result = componentIds.Count == 1
                ? ObjectEraser.EraseFlagInline(componentIds[0], beforeEraseCallback, traceObserver, traceMetadata)
                : ObjectEraser.EraseObjectsInline(componentIds, beforeEraseCallback);
            return ToDeleteResult(result);
        }

        /// <summary>
        /// Moves the flag so that it points at <paramref name="newPosition"/>.
        /// </summary>
        public FlagOperationResult UpdatePosition(Point3d newPosition, Point3d? newEdgeEndpoint = null)
        {
            var moved = WithFlagEntity(entity =>
            {
                var displacement = newPosition - Position;
                if (displacement.Length > 0.0)
                {
                    entity.TransformBy(Matrix3d.Displacement(displacement));
                }
            });

            if (moved.Success)
            {
                Position = newPosition;
                EdgeEndpoint = newEdgeEndpoint ?? newPosition;
            }

            return moved;
        }

        /// <summary>
        /// Replaces the flag's text.
        /// </summary>
        public FlagOperationResult UpdateText(string newText)
        {
            var updated = WithFlagEntity(entity =>
            {
                switch (entity)
                {
                    case MLeader leader:
                        using (var mtext = leader.MText)
                        {
                            if (mtext != null)
                            {
                                mtext.Contents = newText ?? string.Empty;
                                leader.MText = mtext;
                            }
                        }
                        break;
                    case MText mtextEntity:
                        mtextEntity.Contents = newText ?? string.Empty;
                        break;
                    case DBText text:
                        text.TextString = newText ?? string.Empty;
                        break;
                }
            });

            if (updated.Success)
            {
                Text = newText ?? string.Empty;
            }
            else
            {
                updated.FlagError = null;
            }

            return updated;
        }

        /// <summary>
        /// Follows the edge end the flag is tied to after the edge moved.
        /// </summary>
        public FlagOperationResult UpdateFromEdgeChange(Point3d newEndpoint)
        {
            return UpdatePosition(newEndpoint, newEndpoint);
        }

        private FlagOperationResult ToDeleteResult(ObjectEraser.EraseResult result)
        {
            var gone = result != null
                && (result.Success || result.Status == ObjectEraser.EraseStatus.NotFound);
            if (gone)
            {
                _deleted = true;
                return FlagOperationResult.Ok();
            }

            return FlagOperationResult.Fail(result?.ErrorMessage ?? "The flag could not be erased.");
        }

        private FlagOperationResult WithFlagEntity(Action<Entity> change)
        {
            if (_deleted || string.IsNullOrWhiteSpace(FlagId) || IsEdgeItself)
                return FlagOperationResult.Fail("The flag has no entity.");

            var document = DocumentManager.ActiveDocument;
            if (document?.Database == null)
                return FlagOperationResult.Fail("No active drawing.");

            try
            {
                if (!ObjectHelpers.TryGetObjectIdFromHandle(document.Database, FlagId, out var id) || id.IsErased)
                    return FlagOperationResult.Fail("The flag entity no longer exists.");

                var topTransaction = document.Database.TransactionManager.TopTransaction;
                if (topTransaction != null)
                {
                    if (topTransaction.GetObject(id, OpenMode.ForWrite, false, true) is Entity entity)
                        change(entity);
                }
                else
                {
                    using (var context = TransactionContext.StartTransaction(document, "FlagContainer.Update"))
                    {
                        if (context.Transaction.GetObject(id, OpenMode.ForWrite, false, true) is Entity entity)
                            change(entity);
                        context.Complete();
                    }
                }

                return FlagOperationResult.Ok();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError("FlagContainer.Update", "Error updating flag", ex, new Dictionary<string, object>
                {
                    { "FlagId", FlagId }
                });
                return FlagOperationResult.Fail(ex.Message);
            }
        }
    }
}
