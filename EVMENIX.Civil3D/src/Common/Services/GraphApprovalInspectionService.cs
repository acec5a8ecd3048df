/*
 * Checks a graph-inspection payload against a document session that is still loaded, then either
 * queues a zoom onto a cube around the payload's point or passes the handle to the handle-focus
 * helper. Both paths run under the same priority, which is raised onto the grading queue when the
 * approval gate is active for that session. The point path reads the view before and after the
 * zoom, records in the event sink whether the view actually moved, and returns the zoom result.
 * The queue is given Failed as the owned outcome.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Focuses one grading defect for alignment-graph approval. A point inspection zooms the view to a defect-sized
    /// WCS cube as a session-bound queue item; otherwise the exact handle focus runs for the defect's handle.
    /// </summary>
    public static class GraphApprovalInspectionService
    {
        private static readonly GradingFeatureLinesLogger Logger = GradingFeatureLinesLogger.Instance;

        public static System.Threading.Tasks.Task<CadWorkOutcome> Inspect(GraphInspectPayload payload)
        {
            // A null payload, or a session id that no longer resolves, ends with DocumentChanged
            // before any work is queued.
            if (payload == null
                || !CadCommandGate.TryGetSession(payload.DocumentSessionId, out CadDocumentSession session))
            {
                Logger.LogMessage(
                    "Graph inspection dropped because its document session is no longer loaded.",
                    LogLevel.Info);
                return System.Threading.Tasks.Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            bool hasHandle = !string.IsNullOrWhiteSpace(payload.Handle);
            bool hasPoint = payload.X.HasValue && payload.Y.HasValue;
            // With no handle and no complete X/Y pair there is nothing to focus, so the result is
            // Cancelled. A Z value alone does not count as a point.
            if (!hasHandle && !hasPoint)
                return System.Threading.Tasks.Task.FromResult(CadWorkOutcome.Cancelled);

            Logger.LogOperation(
                "GraphApprovalInspectionService.Inspect",
                "Queued graph inspect for its originating session",
                new Dictionary<string, object?>
                {
                    ["DocumentSessionId"] = session.Id,
                    ["Handle"] = payload.Handle ?? string.Empty,
                    ["X"] = payload.X,
                    ["Y"] = payload.Y,
                    ["Z"] = payload.Z
                });

            // When the approval gate is active for this session, the work goes onto the grading
            // queue with priority; otherwise it uses the default policy.
            CadWorkPolicy priority = GraphApprovalGate.IsActiveForSession(session.Id)
                ? CadWorkPolicy.PriorityOnGradingQueue
                : CadWorkPolicy.Default;

            // The point path is taken when the payload prefers it or has no handle. A payload with
            // PreferPoint set, a handle, but no point still lands here.
            if (payload.PreferPoint || !hasHandle)
            {
                return CadCommandGate.Observe(
                    CadCommandGate.EnqueueAsync(
                        session,
                        $"graph-inspect:{session.Id}",
                        doc =>
                        {
                            // The work returns false without zooming when the point is incomplete,
                            // which is the PreferPoint-with-handle-only case above.
                            if (!hasPoint || !payload.X.HasValue || !payload.Y.HasValue)
                                return false;

                            double x = payload.X.Value;
                            double y = payload.Y.Value;
                            // This is half the cube's side: the payload's plan half-span, or 10
                            // when it gives none, and never less than 0.5. For example, a
                            // half-span of 0.2 gives a 1-unit cube and a half-span of 3 gives a
                            // 6-unit cube.
                            double half = Math.Max(payload.PlanHalfSpan() ?? 10.0, 0.5);

                            Point2d beforeCenter;
                            double beforeHeight;
                            using (ViewTableRecord current = doc.Editor.GetCurrentView())
                            {
                                beforeCenter = current.CenterPoint;
                                beforeHeight = current.Height;
                            }

                            // A missing Z places the cube's center at elevation 0.
                            double z = payload.Z ?? 0.0;
                            bool zoomed = ZoomHelpers.ZoomWorldToEye(
                                doc.Editor,
                                new Extents3d(
                                    new Point3d(x - half, y - half, z - half),
                                    new Point3d(x + half, y + half, z + half)),
                                padding: 0);

                            Point2d afterCenter;
                            double afterHeight;
                            using (ViewTableRecord current = doc.Editor.GetCurrentView())
                            {
                                afterCenter = current.CenterPoint;
                                afterHeight = current.Height;
                            }

                            // The view counts as changed only if the zoom reported success and
                            // either the center moved or the height changed by more than 1e-6. A
                            // zoom onto a view that already matches gives zoomed true but
                            // viewChanged false.
                            bool viewChanged = zoomed
                                && (beforeCenter.GetDistanceTo(afterCenter) > 1e-6
                                    || Math.Abs(beforeHeight - afterHeight) > 1e-6);

                            Civil3dE2EEventSink.Record(
                                "graph-approval-inspection-executed",
                                doc,
                                new Dictionary<string, object?>
                                {
                                    ["documentSessionId"] = session.Id,
                                    ["preferPoint"] = payload.PreferPoint,
                                    ["zoomed"] = zoomed,
                                    ["viewChanged"] = viewChanged,
                                    ["beforeCenterX"] = beforeCenter.X,
                                    ["beforeCenterY"] = beforeCenter.Y,
                                    ["beforeHeight"] = beforeHeight,
                                    ["afterCenterX"] = afterCenter.X,
                                    ["afterCenterY"] = afterCenter.Y,
                                    ["afterHeight"] = afterHeight,
                                    ["gateActive"] = GraphApprovalGate.IsActive
                                });
                            // The queued work returns the zoom result, not viewChanged.
                            return zoomed;
                        },
                        priority: priority,
                        ownedOutcome: CadWorkOutcome.Failed),
                    "graph inspection");
            }

            // For the handle path, focus is delegated with graph anchoring and a title, without
            // fragment or view focus, under the same priority.
            return ZoomHelpers.FocusHandle(
                session,
                payload.Handle,
                asFragment: false,
                focusView: false,
                graphAnchored: true,
                delayMilliseconds: null,
                postFocusForegroundDelayMilliseconds: null,
                ownedOutcome: null,
                title: true,
                priority: priority);
        }
    }
}
