/*
 * Runs the shared construct-sub-edges pass over every edge FileCheckCollectedEdges returns. It
 * uses the same plan-intersection, touching-endpoint and no-undo settings as the FileCheck collect
 * handler.
 */
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Core.FileCheck;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// FileCheck's construct handler (DRTWRK-FILECHECK-001) — same construct pass
    /// as ground-truth grading but scoped to the whole-file collection
    /// (all collected line-like edges), with splitting at touching endpoints.
    /// </summary>
    public sealed class FileCheckConstructSubEdgesHandler : ConstructSubEdgesHandler
    {
        public FileCheckConstructSubEdgesHandler(BlockLotElements blockLotElements)
            : base(
                blockLotElements,
                useIntersectionPoint: false,
                intersectInPlan: true,
                splitAtTouchingEndpoints: true,
                enableUndo: false)
        {
        }

        /// <summary>
        /// Cancels on the base condition or on a cancellation request from the progress helper.
        /// </summary>
        protected override bool ShouldCancel
            => base.ShouldCancel || ProgressCancellationHelper.IsCancellationRequested();

        /// <summary>
        /// Returns false when nothing was collected, so no sub-edges are built.
        /// </summary>
        public override bool CanRun()
        {
            var edges = FileCheckCollectedEdges.All(_blockLotElements);
            return edges.Count > 0;
        }

        /// <summary>
        /// Both edge sets are the full collection, so every edge can be split by any other
        /// collected edge.
        /// </summary>
        protected override List<GeometryWrapperBase> GetEdgesToSplit()
            => FileCheckCollectedEdges.All(_blockLotElements);

        protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
            => FileCheckCollectedEdges.All(_blockLotElements);
    }
}
