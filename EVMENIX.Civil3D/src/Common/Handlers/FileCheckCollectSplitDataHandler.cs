/*
 * Runs the shared collect-and-split pass over every edge FileCheckCollectedEdges returns. It
 * splits in plan, splits at touching endpoints, uses no undo, and applies FileCheckSplitPolicy.
 */
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Core.FileCheck;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;
using Utils.CurveUtils;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// FileCheck's collect handler (DRTWRK-FILECHECK-001). FileCheck collects
    /// every line-like layer type in the drawing, uses the separate
    /// <see cref="FileCheckSplitPolicy"/>, and enables splitting at touching
    /// endpoints (T-junctions).
    /// </summary>
    public sealed class FileCheckCollectSplitDataHandler : CollectSplitDataHandler
    {
        public FileCheckCollectSplitDataHandler(BlockLotElements blockLotElements)
            : base(
                blockLotElements,
                useIntersectionPoint: false,
                intersectInPlan: true,
                splitAtTouchingEndpoints: true,
                enableUndo: false)
        {
        }

        /// <summary>
        /// Stops when either the base class asks to cancel or the progress helper reports a
        /// cancellation request.
        /// </summary>
        protected override bool ShouldCancel
            => base.ShouldCancel || ProgressCancellationHelper.IsCancellationRequested();

        /// <summary>
        /// Returns false when no FileCheck edges were collected, so the pass is skipped on a
        /// drawing with none of these layers.
        /// </summary>
        public override bool CanRun()
        {
            var edges = FileCheckCollectedEdges.All(_blockLotElements);
            return edges.Count > 0;
        }

        /// <summary>
        /// The same list is returned here and as the split-with set, so each collected edge is
        /// tested against every other, across layer types.
        /// </summary>
        protected override List<GeometryWrapperBase> GetEdgesToSplit()
            => FileCheckCollectedEdges.All(_blockLotElements);

        protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
            => FileCheckCollectedEdges.All(_blockLotElements);

        /// <summary>
        /// The shared policy never suppresses endpoint splits.
        /// </summary>
        protected override ISplitPolicy GetSplitPolicy()
            => FileCheckSplitPolicy.Instance;
    }
}
