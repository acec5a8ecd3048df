/*
 * Selects a boundary entity by handle and zooms the view to it, starting from an event payload.
 * Inspect moves the work onto the application thread, looks up the document session named in the
 * payload, and queues a job through CadCommandGate under RequireQuiescence. The queued job
 * resolves the handle and sets the implied selection under a document lock. It then zooms to the
 * payload's two endpoints through TryFocusEndpoints, or, when that returns false, to the entity
 * through ZoomHelpers.FocusHandle. A single details dictionary is updated as each stage succeeds
 * and is recorded to the E2E event sink on completion, on a missing session and on an exception.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Selects and zooms to a boundary entity by handle. The work runs on the
    /// application thread and is queued through the document command gate,
    /// which waits for the document to be quiescent.
    /// </summary>
    public static class BoundaryEntityInspectionService
    {
        private static readonly GradingFeatureLinesLogger Logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Returns at once when the payload or its handle is null, empty or whitespace. Otherwise
        /// the work is handed to ApplicationThreadExecutor.ExecuteAsync, and this method returns no
        /// result of it.
        /// </summary>
        public static void Inspect(EventPayload payload)
        {
            var handle = payload?.Handle;
            if (string.IsNullOrWhiteSpace(handle))
                return;
            ApplicationThreadExecutor.ExecuteAsync(() =>
            {
                // Every stage flag starts false, so a recorded event shows how far the inspection
                // got. Later steps set resolved, selected and focusRequested to true in that order
                // and add focusedEndpoints.
                var details = new Dictionary<string, object>
                {
                    ["handle"] = handle,
                    ["resolved"] = false,
                    ["selected"] = false,
                    ["focusRequested"] = false,
                };
                try
                {
                    // The session is found from the payload's DocumentSessionId, so the job
                    // targets the document the event names rather than whichever one is active.
                    // With no session, a warning is logged, an event with a null document is
                    // recorded, and the work stops.
                    if (!CadCommandGate.TryGetSession(
                            payload.DocumentSessionId,
                            out var session))
                    {
                        Logger.LogWarning(
                            $"{nameof(BoundaryEntityInspectionService)}.{nameof(Inspect)}",
                            "Boundary inspection skipped because the handle could not be resolved",
                            details);
                        Civil3dE2EEventSink.Record(
                            "boundary-entity-inspection",
                            null,
                            details);
                        return;
                    }

                    // The lambda is queued with a key that includes the session id and runs only
                    // once the gate judges the document quiescent. Observe receives the returned
                    // task along with a label.
                    CadCommandGate.Observe(
                        CadCommandGate.EnqueueAsync(
                            session,
                            $"boundary-inspect:{session.Id}",
                            readyDocument =>
                            {
                                // Resolution uses the session's database. A handle that does not
                                // resolve ends the job with resolved still false and no event
                                // recorded.
                                if (!ObjectHelpers.TryGetObjectIdFromHandle(
                                        session.Database,
                                        handle,
                                        out var entityId))
                                {
                                    return;
                                }

                                details["resolved"] = true;
                                // The selection is changed inside LockDocument, and the lock is
                                // released before any zooming begins.
                                using (readyDocument.LockDocument())
                                {
                                    readyDocument.Editor.SetImpliedSelection(
                                        new[] { entityId });
                                }
                            details["selected"] = true;

                            // Prefer zooming to the endpoints carried in the
                            // payload; fall back to focusing the entity handle
                            // through the shared ZoomHelpers path.
                            var focusedEndpoints = TryFocusEndpoints(readyDocument, payload);
                            details["focusedEndpoints"] = focusedEndpoints;
                                // FocusHandle is given the session and handle string rather than
                                // the resolved ObjectId, and it uses the same RequireQuiescence
                                // policy as the enclosing job.
                                if (!focusedEndpoints)
                                    ZoomHelpers.FocusHandle(
                                        session,
                                        handle,
                                        false,
                                        false,
                                        true,
                                        null,
                                        null,
                                        null,
                                        true,
                                        CadWorkPolicy.RequireQuiescence);
                            details["focusRequested"] = true;
                            Civil3dE2EEventSink.Record(
                                "boundary-entity-inspection",
                                readyDocument,
                                details);
                            },
                            workPolicy: CadWorkPolicy.RequireQuiescence),
                        $"boundary entity inspection");
                }
                catch (Exception ex)
                {
                    // The exception message is added to details, so the warning and the recorded
                    // event both carry it alongside the stage flags reached so far.
                    details["error"] = ex.Message;
                    Logger.LogWarning(
                        $"{nameof(BoundaryEntityInspectionService)}.{nameof(Inspect)}",
                        "Boundary inspection failed",
                        details);
                    Civil3dE2EEventSink.Record(
                        "boundary-entity-inspection",
                        null,
                        details);
                }
            });
        }

        /// <summary>
        /// Returns false without zooming when the document or either payload point is missing, or
        /// when any coordinate is NaN or infinite. Otherwise it zooms to the box the two points
        /// span and returns whatever ZoomWorldToEye reports.
        /// </summary>
        private static bool TryFocusEndpoints(
            Document doc,
            EventPayload payload)
        {
            if (doc == null || payload?.StartPoint == null || payload.EndPoint == null)
                return false;
            var p1 = new Point3d(payload.StartPoint.X, payload.StartPoint.Y, payload.StartPoint.Z);
            var p2 = new Point3d(payload.EndPoint.X, payload.EndPoint.Y, payload.EndPoint.Z);
            if (!IsFinite(p1) || !IsFinite(p2))
                return false;
            // Corners are sorted per axis, so the extents are valid whichever order the endpoints
            // arrive in. For example, start (10, 5, 0) and end (2, 8, 3) give min (2, 5, 0) and
            // max (10, 8, 3), and equal points give a zero-size box.
            var bounds = new Extents3d(
                new Point3d(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Min(p1.Z, p2.Z)),
                new Point3d(Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y), Math.Max(p1.Z, p2.Z)));
            return ZoomHelpers.ZoomWorldToEye(doc.Editor, bounds);
        }

        /// <summary>
        /// True only when none of the three coordinates is NaN or positive or negative infinity.
        /// </summary>
        private static bool IsFinite(Point3d point)
        {
            return !double.IsNaN(point.X)
                && !double.IsInfinity(point.X)
                && !double.IsNaN(point.Y)
                && !double.IsInfinity(point.Y)
                && !double.IsNaN(point.Z)
                && !double.IsInfinity(point.Z);
        }
    }
}
