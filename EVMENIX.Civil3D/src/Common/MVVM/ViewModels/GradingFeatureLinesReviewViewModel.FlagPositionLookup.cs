/*
 * Works out whether a grading review flag still sits where an edge edit left it, by comparing an
 * edge's endpoints before and after a modification and then finding which flag object in the
 * drawing lies at the changed point. It also contains the state publishing pipeline: requests to
 * persist JSON and refresh the UI are queued in _statePublisher and worked off one at a time by a
 * drain loop. A nesting depth counter, guarded by a lock, tells the publisher when an autofix
 * batch is open. A separate helper waits briefly after a manual edge edit and then asks for a
 * viewer refresh. Failures in lookups and publishing are logged and turned into empty or false
 * results rather than thrown.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// SIMPLIFIED: ViewModel for grading feature lines review that uses JSON as the canonical source.
    /// Provides JSON → UI normalized data flow and UI → JSON write layer operations.
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Fire-and-forget refresh after a manual edge edit: waits 250 ms, re-checks the view model
        /// state, records a trace event and then requests the post-fix viewer refresh.
        /// </summary>
        private async Task ScheduleDelayedManualEdgeModifiedViewerRefreshAsync(
            string edgeId,
            string edgeHandleId,
            string modificationType)
        {
            // ConfigureAwait(false) means everything after the delay runs on a thread-pool thread
            // rather than the caller's context, so the calls below must not depend on the UI
            // thread.
            await Task.Delay(250).ConfigureAwait(false);

            // Both flags are read after the delay, not before it. A view model disposed during the
            // wait, or a trim/extend autofix started during the wait, cancels the refresh silently
            // with no trace event.
            if (_disposed == true || _trimExtendAutofixInProgress == true)
            {
                return;
            }

            const string reason = "manual_edge_modified_delayed";
            const string viewerRefreshStage = "manual_edge_viewer_refresh_requested";
            const string viewerRefreshOperation = "manual_edge_monitor";

            // Null arguments are stored as empty strings so the trace metadata never holds null
            // values. The delay_ms entry repeats the literal passed to Task.Delay above, so the
            // two must be changed together.
            var delayedViewerRefreshMetadata = new Dictionary<string, object>
            {
                ["reason"] = reason,
                ["edge_id"] = edgeId ?? string.Empty,
                ["edge_handle_id"] = edgeHandleId ?? string.Empty,
                ["modification_type"] = modificationType ?? string.Empty,
                ["delay_ms"] = 250
            };
            RecordAutofixUiTraceEvent(
                traceSessionId: null,
                stage: viewerRefreshStage,
                phase: viewerRefreshOperation,
                durationMs: null,
                result: "requested_delayed",
                ex: null,
                metadata: delayedViewerRefreshMetadata,
                echoToTemp: true);
            // Passes null as the first argument, with the same reason string that the trace event
            // recorded, so the two can be matched in the trace output.
            SchedulePostFixViewerRefresh(null, reason);
        }

        /// <summary>
        /// Treats two points as equal when they lie inside an axis-aligned box of half-width
        /// tolerance around each other. For example, with tolerance 0.01, (1.000, 2.000, 0) and
        /// (1.008, 1.995, 0) match because dx = 0.008, dy = 0.005 and dz = 0 are each at most 0.01.
        /// </summary>
        private static bool IsPointEqual(Point3d p1, Point3d p2, double tolerance)
        {
            // Each axis difference is taken as an absolute value, so the argument order does not
            // matter.
            double dx = System.Math.Abs(p1.X - p2.X);
            double dy = System.Math.Abs(p1.Y - p2.Y);
            double dz = System.Math.Abs(p1.Z - p2.Z);

            bool result = dx <= tolerance && dy <= tolerance && dz <= tolerance;

            // For tolerances below 0.01, the true 3D distance is also computed and compared
            // against the same tolerance.
            if (!result && tolerance < 1e-2)
            {
                double distance = System.Math.Sqrt(
                    System.Math.Pow(p1.X - p2.X, 2) +
                    System.Math.Pow(p1.Y - p2.Y, 2) +
                    System.Math.Pow(p1.Z - p2.Z, 2));
                result = distance <= tolerance;
            }

            return result;
        }

        /// <summary>
        /// Checks if a flag is at an invalid position based on the edge's modification event args.
        /// Handles Elevation issues using FeatureLine anchors and other issues using edge points.
        /// </summary>
        private bool IsFlagAtInvalidPosition(GradingElementPreparationStatus issue, EdgeWrapperBase edge)
        {
            // No flag id, or no recorded modification on the edge, means there is nothing to
            // compare, so the flag is treated as still valid.
            if (string.IsNullOrEmpty(issue.FlagId) || edge?.ModifiedEventArgs == null)
            {
                return false;
            }

            try
            {
                // ModifiedEventArgs holds both before and after coordinates for the edge and, when
                // available, for its FeatureLine. Which pair is used is decided next.
                var args = edge.ModifiedEventArgs;
               
                // For Elevation issues, check if the projection actually changed
                bool usedFeatureLineAnchorsForElevation = issue.LotLineIssueType == "Elevation" &&
                                                                args.FeatureLineOriginalStartPoint != null &&
                                                                args.FeatureLineOriginalEndPoint != null &&
                                                                args.FeatureLineNewStartPoint != null &&
                                                                args.FeatureLineNewEndPoint != null;

                // Elevation issues: original = FeatureLine after previous autofix, current target = latest FeatureLine
                // Other issues: project the current owning edge before/after the latest manual edit.
                var originalStart = usedFeatureLineAnchorsForElevation ? args.FeatureLineOriginalStartPoint : args.OriginalStartPoint;
                // All four points come from one source only. Elevation issues use the FeatureLine
                // anchors only when all four anchors are present; if any one is missing, the edge
                // points are used instead.
                var originalEnd = usedFeatureLineAnchorsForElevation ? args.FeatureLineOriginalEndPoint : args.OriginalEndPoint;
                var newStart = usedFeatureLineAnchorsForElevation ? args.FeatureLineNewStartPoint : args.NewStartPoint;
                var newEnd = usedFeatureLineAnchorsForElevation ? args.FeatureLineNewEndPoint : args.NewEndPoint;

                // A pair whose original or new point is null is left as unchanged, so an edge with
                // missing coordinates can never produce a resolution.
                bool startPointChanged = false;
                bool endPointChanged = false;

                // Proven approach from DataBuildingService: Compare 3D points using proper tolerance
                if (originalStart != null && newStart != null)
                {
                    // Change detection uses EndpointMatchTolerance. The flag search below uses
                    // GlobalEqualPointTolerance, so the two tolerances can be tuned independently.
                    // For example, with a tolerance of 0.01, a start that moved from (100, 50,
                    // 10.0) to (100, 50, 10.5) counts as changed because dz = 0.5.
                    var start3d = new Point3d(originalStart.X, originalStart.Y, originalStart.Z);
                    var newStart3d = new Point3d(newStart.X, newStart.Y, newStart.Z);
                    startPointChanged = !IsPointEqual(start3d, newStart3d, DocumentManager.EndpointMatchTolerance);
                }

                // Proven approach: Compare end points with proper tolerance
                if (originalEnd != null && newEnd != null)
                {
                    var end3d = new Point3d(originalEnd.X, originalEnd.Y, originalEnd.Z);
                    var newEnd3d = new Point3d(newEnd.X, newEnd.Y, newEnd.Z);
                    endPointChanged = !IsPointEqual(end3d, newEnd3d, DocumentManager.EndpointMatchTolerance);
                }

                // Only one end needs to move for the edge to count as changed.
                bool pointsChanged = startPointChanged || endPointChanged;

                // An edit that leaves both ends in place within tolerance cannot have displaced a
                // flag, so no geometry lookup is done.
                if (!pointsChanged)
                {
                    // No point changes = no flag position change needed
                    return false;
                }

                // Overhang issues are Node issues whose Description or Content contains
                // "Overhang". The match is ordinal and case-sensitive, and a null text counts as
                // no match.
                var isOverhangIssue = issue.LotLineIssueType == "Node" &&
                    (issue.Description?.Contains("Overhang") == true ||
                     issue.Content?.Contains("Overhang") == true);

                // The start point wins when both ends moved. A changed start implies both start
                // points are non-null, and otherwise the changed end implies both end points are
                // non-null, so the point chosen below is never read from a null source.
                Point3d changedPoint;
                // Overhang flags are looked up at the edge's new point, and all other flags at the
                // original point. The flag matching that point must then have exactly the same id
                // as issue.FlagId before the method returns true.
                if (isOverhangIssue)
                {
                    // For overhang issues, use the NEW point (where it should be moved TO)
                    changedPoint = startPointChanged ? newStart.GetAutocadPoint3d() : newEnd.GetAutocadPoint3d();
                }
                else
                {
                    // For other issues, use the ORIGINAL point (where the flag currently is)
                    changedPoint = startPointChanged ? originalStart.GetAutocadPoint3d() : originalEnd.GetAutocadPoint3d();
                }

                // Find which flag ID corresponds to the changed point position
                var flagIdForChangedPoint = FindFlagIdForChangedPoint(edge, changedPoint);
                
                // Check if this specific flag matches the changed point
                bool shouldResolve = !string.IsNullOrEmpty(flagIdForChangedPoint) && 
                                   flagIdForChangedPoint == issue.FlagId;
                // The log records both change flags and the anchor choice, so a flag that did or
                // did not resolve can be traced back to the points that drove the decision.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.IsFlagAtInvalidPosition",
                    "Checked flag position validity using proven endpoint change detection",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = issue.FlagId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["Description"] = issue.Description ?? "null",
                        ["StartPointChanged"] = startPointChanged,
                        ["EndPointChanged"] = endPointChanged,
                        ["PointsChanged"] = pointsChanged,
                        ["IsOverhangIssue"] = isOverhangIssue,
                        ["UsedNewPointForOverhang"] = isOverhangIssue,
                        ["UsedFeatureLineAnchorsForElevation"] = usedFeatureLineAnchorsForElevation,
                        ["FlagIdForChangedPoint"] = flagIdForChangedPoint ?? "null",
                        ["ShouldResolve"] = shouldResolve
                    });

                // True means the issue's own flag sits at the point the edit moved, which the
                // caller treats as an invalid flag position.
                return shouldResolve;
            }
            catch (Exception ex)
            {
                // Any exception during the check is logged and reported as "not invalid", so a
                // failed check never resolves a flag.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.IsFlagAtInvalidPosition",
                    "Error checking flag position validity",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Comprehensively search for a flag ID that corresponds to the position where a point was moved
        /// Checks multiple sources: ProcessAttributes and individual operation results
        /// </summary>
        private string FindFlagIdForChangedPoint(EdgeWrapperBase edge, Point3d originalPoint)
        {
            try
            {
                // A null edge returns an empty string, not null. Callers test the result with
                // string.IsNullOrEmpty.
                if (edge == null)
                {
                    return string.Empty;
                }

                // This tolerance is used for every geometry comparison in the search, including
                // those in the nested helper methods.
                double matchingTolerance = DocumentManager.GlobalEqualPointTolerance;

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                    "Starting comprehensive flag search for original point position",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.Handle.ToString(),
                        ["OriginalPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})",
                        ["Tolerance"] = matchingTolerance
                    });

                // Method 1: Check all ProcessAttributes operations that found flags
                var flagId = CheckProcessAttributesForFlag(edge, originalPoint, matchingTolerance);
                // ProcessAttributes are searched first. A match there ends the search, so a flag
                // at the same point in the individual results is never reached.
                if (!string.IsNullOrEmpty(flagId))
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                        "Found flag in ProcessAttributes",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId,
                            ["Method"] = "ProcessAttributes"
                        });
                    return flagId;
                }

                // Method 2: Check individual operation results (NodesResult, SplitResult, etc.)
                flagId = CheckIndividualResultsForFlag(edge, originalPoint, matchingTolerance);
                // The individual results are searched only when no ProcessAttributes entry has a
                // flag at the point.
                if (!string.IsNullOrEmpty(flagId))
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                        "Found flag in individual results",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId,
                            ["Method"] = "IndividualResults"
                        });
                    return flagId;
                }

                // Reaching here means neither source had a flag object within tolerance of the
                // point, or no operation carried a flag handle.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                    "No flag found for original point position after comprehensive search",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.Handle.ToString(),
                        ["OriginalPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"
                    });

                return string.Empty;
            }
            catch (Exception ex)
            {
                // Exceptions from either helper, including missing attribute objects, end up here
                // and give the same empty result as "not found".
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                    "Error finding flag ID for original point",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge?.ObjectId.Handle.ToString() ?? "null",
                        ["OriginalPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"
                    });

                return string.Empty;
            }
        }

        /// <summary>
        /// Walks the edge's ProcessAttributes in list order and returns the first flag handle whose
        /// geometry matches the point. A null or empty list gives an empty string.
        /// </summary>
        private string CheckProcessAttributesForFlag(EdgeWrapperBase edge, Point3d originalPoint, double tolerance)
        {
            var processAttributes = edge.Attributes.ProcessAttributes;

            if (processAttributes == null || !processAttributes.Any())
            {
                return string.Empty;
            }

            foreach (var processResult in processAttributes)
            {
                // The context label carries the ProcessType, so the match log shows which process
                // produced the flag.
                var flagId = CheckOperationResultForFlag(processResult, originalPoint, tolerance, $"ProcessAttributes.{processResult.ProcessType}");
                if (!string.IsNullOrEmpty(flagId))
                {
                    return flagId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks the eight per-operation results in a fixed order and returns the first flag
        /// handle found. If two results have flags at the same point, this order decides which one
        /// is returned.
        /// </summary>
        private string CheckIndividualResultsForFlag(EdgeWrapperBase edge, Point3d changedPoint, double tolerance)
        {
            // Each tuple pairs a log label with the result it names. The label is only used in the
            // context string.
            var resultChecks = new[]
            {
                ("NodesResult", edge.Attributes.NodesResult),
                ("SplitResult", edge.Attributes.SplitResult),
                ("ExtendResult", edge.Attributes.ExtendResult),
                ("FeatureLineResult", edge.Attributes.FeatureLineResult),
                ("ElevationResult", edge.Attributes.ElevationResult),
                ("OverlapResult", edge.Attributes.OverlapResult),
                ("PiPointsResult", edge.Attributes.PiPointsResult),
                ("SiteResult", edge.Attributes.SiteResult)
            };

            foreach (var (resultName, operationResult) in resultChecks)
            {
                // Results that were never produced are null and are skipped.
                if (operationResult != null)
                {
                    var flagId = CheckOperationResultForFlag(operationResult, changedPoint, tolerance, $"IndividualResults.{resultName}");
                    if (!string.IsNullOrEmpty(flagId))
                    {
                        return flagId;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check a single OperationResult and its nested lists for flags that match the changed point
        /// </summary>
        private string CheckOperationResultForFlag(OperationResult operationResult, Point3d originalPoint, double tolerance, string context)
        {
            if (operationResult == null)
                return string.Empty;

            // Check direct flag on this operation
            var directFlagId = CheckSingleOperationForFlag(operationResult, originalPoint, tolerance, context);
            // The operation's own flag is checked before any nested operation.
            if (!string.IsNullOrEmpty(directFlagId))
                return directFlagId;

            // Check nested operations in the Value list
            if (operationResult.Value is List<OperationResult> nestedOperations)
            {
                // Only one level of nesting is searched: nested operations are checked by
                // CheckSingleOperationForFlag, so their own nested Value lists are not examined. A
                // Value of any other type is ignored.
                foreach (var nestedOperation in nestedOperations)
                {
                    var nestedFlagId = CheckSingleOperationForFlag(nestedOperation, originalPoint, tolerance, $"{context}.Nested");
                    if (!string.IsNullOrEmpty(nestedFlagId))
                        return nestedFlagId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check a single OperationResult for a flag at the specified point position
        /// </summary>
        private string CheckSingleOperationForFlag(OperationResult operation, Point3d originalPoint, double tolerance, string context)
        {
            // The method returns the operation's FlagHandleId string as the flag id on a match,
            // and an empty string in every other case.
            if (operation == null)
                return string.Empty;

            // Operations without a flag handle have no drawing object to compare, so they are
            // skipped before any database access.
            if (string.IsNullOrEmpty(operation.FlagHandleId))
                return string.Empty;

            try
            {
                // These locals are written inside the callback and read after it returns. They
                // default to "no match" for object types that none of the cases handle.
                bool pointMatches = false;
                string flagGeometryInfo = "Unknown";

                // The flag object is opened read-only by its handle string, and the lambda
                // inspects its geometry. A false result is treated below as the object not being
                // available.
                var queryResult = ObjectHelpers.WithObjectByHandle<DBObject>(
                    operation.FlagHandleId,
                    OpenMode.ForRead,
                    flagObj =>
                    {
                        // Check if flag is at the original point location
                        switch (flagObj)
                        {
                            // Curve is tested before BlockReference and DBPoint. The inner switch
                            // then picks the anchor point or points that count as the flag's
                            // position for each curve kind.
                            case Curve curve:
                                switch (curve)
                                {
                                    // A circle flag is located by its center only; a point on its
                                    // circumference does not match.
                                    case Circle circle:
                                        {
                                            var center = circle.Center;
                                            pointMatches = IsPointEqual(originalPoint, center, tolerance);
                                            flagGeometryInfo = $"Circle(Center: {center.X:F3}, {center.Y:F3}, {center.Z:F3})";
                                            break;
                                        }
                                    // A line matches at either endpoint.
                                    case Line line:
                                        {
                                            var startPt = line.StartPoint;
                                            var endPt = line.EndPoint;
                                            pointMatches = IsPointEqual(originalPoint, startPt, tolerance) ||
                                                         IsPointEqual(originalPoint, endPt, tolerance);
                                            flagGeometryInfo = $"Line(Start: {startPt.X:F3}, {startPt.Y:F3}, End: {endPt.X:F3}, {endPt.Y:F3})";
                                            break;
                                        }
                                    // An arc matches at its start, its end or its center. The
                                    // description string records only X and Y, while the
                                    // comparison uses all three coordinates.
                                    case Arc arc:
                                        {
                                            var startPt = arc.StartPoint;
                                            var endPt = arc.EndPoint;
                                            var center = arc.Center;
                                            pointMatches = IsPointEqual(originalPoint, startPt, tolerance) ||
                                                         IsPointEqual(originalPoint, endPt, tolerance) ||
                                                         IsPointEqual(originalPoint, center, tolerance);
                                            flagGeometryInfo = $"Arc(Start: {startPt.X:F3}, {startPt.Y:F3}, End: {endPt.X:F3}, {endPt.Y:F3}, Center: {center.X:F3}, {center.Y:F3})";
                                            break;
                                        }
                                    // For a polyline, the midpoint of its bounding box is used as
                                    // its position. For example, extents from (10, 20, 0) to (12,
                                    // 22, 0) give a center of (11, 21, 0), which must match the
                                    // point within tolerance.
                                    case Polyline polyline:
                                        // GeometricExtents can throw, for example for degenerate
                                        // geometry. In that case the catch falls back to the same
                                        // start/end test used for lines.
                                        try
                                        {
                                            // For flag polylines (squares), check the center point
                                            var extents = polyline.GeometricExtents;
                                            var centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
                                            var centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
                                            var centerZ = (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0;
                                            var centerPoint = new Point3d(centerX, centerY, centerZ);
                                            pointMatches = IsPointEqual(originalPoint, centerPoint, tolerance);
                                            flagGeometryInfo = $"Polyline(SquareCenter: {centerX:F3}, {centerY:F3}, {centerZ:F3})";
                                        }
                                        catch
                                        {
                                            // Fallback to start/end check
                                            var startPt = polyline.StartPoint;
                                            var endPt = polyline.EndPoint;
                                            pointMatches = IsPointEqual(originalPoint, startPt, tolerance) ||
                                                         IsPointEqual(originalPoint, endPt, tolerance);
                                            flagGeometryInfo = $"Polyline(fallback Start/End: {startPt.X:F3}, {startPt.Y:F3})";
                                        }
                                        break;
                                    // Any other curve type, such as a spline or an ellipse, is
                                    // matched at its start and end points.
                                    default:
                                        {
                                            var startPt = curve.StartPoint;
                                            var endPt = curve.EndPoint;
                                            pointMatches = IsPointEqual(originalPoint, startPt, tolerance) ||
                                                         IsPointEqual(originalPoint, endPt, tolerance);
                                            flagGeometryInfo = $"{curve.GetType().Name}(Start: {startPt.X:F3}, {startPt.Y:F3}, End: {endPt.X:F3}, {endPt.Y:F3})";
                                            break;
                                        }
                                }
                                break;
                            // A block flag is located by its insertion position.
                            case BlockReference blockRef:
                                {
                                    var blockPos = blockRef.Position;
                                    pointMatches = IsPointEqual(originalPoint, blockPos, tolerance);
                                    flagGeometryInfo = $"Block(Position: {blockPos.X:F3}, {blockPos.Y:F3})";
                                    break;
                                }
                            // A point entity is located at its position.
                            case DBPoint dbPoint:
                                {
                                    var dbPos = dbPoint.Position;
                                    pointMatches = IsPointEqual(originalPoint, dbPos, tolerance);
                                    flagGeometryInfo = $"Point(Position: {dbPos.X:F3}, {dbPos.Y:F3})";
                                    break;
                                }
                        }
                    });

                // No geometry check happened, so the result is empty regardless of the default
                // values set above.
                if (queryResult == false)
                {
                    return string.Empty; // Flag not found or inaccessible
                }

                // On a match, the handle id is logged with the flag geometry and the search
                // context before it is returned.
                if (pointMatches)
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag",
                        "Found matching flag for changed point",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = operation.FlagHandleId,
                            ["ProcessType"] = operation.ProcessType.ToString(),
                            ["Context"] = context,
                            ["FlagGeometry"] = flagGeometryInfo,
                            ["ChangedPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})",
                            ["Tolerance"] = tolerance
                        });

                    return operation.FlagHandleId;
                }

                // A checked but non-matching flag is logged too, so a failed lookup can show where
                // each candidate flag actually was.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag",
                    "Flag geometry checked but no match",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = operation.FlagHandleId,
                        ["ProcessType"] = operation.ProcessType.ToString(),
                        ["Context"] = context,
                        ["FlagGeometry"] = flagGeometryInfo,
                        ["ChangedPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})",
                        ["PointMatches"] = pointMatches
                    });
            }
            catch (Exception ex)
            {
                // Any exception opening or reading the flag is logged and the method falls through
                // to the empty result, so one unreadable flag does not stop the search of the
                // others.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag",
                    "Error checking flag geometry",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = operation.FlagHandleId,
                        ["ProcessType"] = operation.ProcessType.ToString(),
                        ["Context"] = context
                    });
            }

            return string.Empty;
        }

        /// <summary>
        /// Attaches a continuation that only logs. It runs only when the task faults, because
        /// NotOnRanToCompletion and NotOnCanceled suppress it for success and for cancellation. A
        /// null task is ignored.
        /// </summary>
        private void QueueBackgroundTask(Task task, string operationName)
        {
            if (task == null)
            {
                return;
            }

            // TaskScheduler.Default runs the logging on the thread pool rather than the UI
            // context. ExecuteSynchronously lets it run on the thread that completed the task. The
            // continuation task itself is discarded.
            _ = task.ContinueWith(t =>
            {
                // GetBaseException unwraps the AggregateException, so the log shows the innermost
                // error rather than the wrapper.
                var error = t.Exception?.GetBaseException();
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.BackgroundTask",
                    "Background operation failed",
                    error,
                    new Dictionary<string, object>
                    {
                        ["Operation"] = operationName ?? "unknown"
                    });
            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Queues a publish request and returns a task that callers can await. Whether the request
        /// triggers a new drain loop is decided by _statePublisher.
        /// </summary>
        private Task PublishStateAsync(
            string reason,
            bool persistJson,
            bool refreshUi,
            string uiOperation = null,
            string traceSessionId = null)
        {
            var request = new ReviewStatePublishRequest
            {
                PersistJson = persistJson,
                RefreshUi = refreshUi,
                Reason = reason,
                UiOperation = uiOperation,
                TraceSessionId = traceSessionId
            };

            // The batch flag is passed with the request, so the publisher can treat requests made
            // during an open autofix batch differently.
            if (_statePublisher.Enqueue(request, IsAutofixPublishBatchActive()))
            {
                // When Enqueue returns true, a new drain loop is started and its task replaces
                // _statePublishTask. That task is returned, so awaiting it waits for the whole
                // queue, not just this request.
                _statePublishTask = DrainPendingStatePublishesAsync();
                return _statePublishTask;
            }

            // Otherwise the caller gets the task of the loop already recorded, or a completed task
            // if no loop has been started yet.
            return _statePublishTask ?? Task.CompletedTask;
        }

        /// <summary>
        /// Drains queued publish requests one after another until TryTakeNext returns false. For
        /// each request, the JSON is persisted before the UI refresh, so the refresh runs after the
        /// persisted data has been written.
        /// </summary>
        private async Task DrainPendingStatePublishesAsync()
        {
            while (_statePublisher.TryTakeNext(out var request))
            {
                // Requests that are null or have no work are skipped without any trace events.
                if (request == null || !request.HasWork)
                {
                    continue;
                }

                // The worker stopwatch times the whole request, covering both the JSON and UI
                // spans. Each span also gets its own stopwatch.
                var workerStopwatch = System.Diagnostics.Stopwatch.StartNew();
                RecordAutofixUiTraceEvent(
                    request.TraceSessionId,
                    stage: "state_publish_worker_start",
                    phase: "state_publish",
                    durationMs: null,
                    result: "started",
                    ex: null,
                    metadata: _statePublisher.BuildTraceMetadata(request),
                    echoToTemp: true);

                // Keeps the first failure seen for this request, so a JSON fault takes precedence
                // over a later UI fault in the final worker event.
                Exception workerFault = null;

                if (request.PersistJson)
                {
                    var spanStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        stage: "state_publish_json_start",
                        phase: "state_publish",
                        durationMs: null,
                        result: "started",
                        ex: null,
                        metadata: _statePublisher.BuildTraceMetadata(request),
                        echoToTemp: true);
                    try
                    {
                        // The JSON is written through the core method directly, not through
                        // PublishStateAsync, so persisting does not enqueue another request.
                        await UpdateJsonDataCoreAsync(
                            request.Reason,
                            request.TraceSessionId,
                            false);
                        spanStopwatch.Stop();
                        RecordAutofixUiTraceEvent(
                            request.TraceSessionId,
                            stage: "state_publish_json_complete",
                            phase: "state_publish",
                            durationMs: spanStopwatch.ElapsedMilliseconds,
                            result: "completed",
                            ex: null,
                            metadata: _statePublisher.BuildTraceMetadata(request),
                            echoToTemp: true);
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        // Non-critical failures are recorded and logged but do not stop the loop.
                        // The UI refresh below still runs for this request, and later requests are
                        // still drained. Critical exceptions escape the filter and end the drain
                        // task.
                        workerFault = ex;
                        spanStopwatch.Stop();
                        RecordAutofixUiTraceEvent(
                            request.TraceSessionId,
                            stage: "state_publish_json_fault",
                            phase: "state_publish",
                            durationMs: spanStopwatch.ElapsedMilliseconds,
                            result: "faulted",
                            ex: ex,
                            metadata: _statePublisher.BuildTraceMetadata(request),
                            echoToTemp: true);
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.StatePublish",
                            "Background JSON publish failed",
                            ex,
                            new Dictionary<string, object>
                            {
                                ["Reason"] = request.Reason ?? string.Empty,
                                ["TraceSessionId"] = request.TraceSessionId ?? string.Empty
                            });
                    }
                }

                // The UI span runs even when the JSON span failed, so the view still refreshes
                // from whatever state is current.
                if (request.RefreshUi)
                {
                    var spanStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        stage: "state_publish_ui_start",
                        phase: "state_publish",
                        durationMs: null,
                        result: "started",
                        ex: null,
                        metadata: _statePublisher.BuildTraceMetadata(request),
                        echoToTemp: true);
                    try
                    {
                        // The refresh is awaited before the next request is taken, so UI refreshes
                        // never overlap within one drain loop.
                        await RefreshUiCoreAsync(request.UiOperation, request.TraceSessionId);
                        spanStopwatch.Stop();
                        RecordAutofixUiTraceEvent(
                            request.TraceSessionId,
                            stage: "state_publish_ui_complete",
                            phase: "state_publish",
                            durationMs: spanStopwatch.ElapsedMilliseconds,
                            result: "completed",
                            ex: null,
                            metadata: _statePublisher.BuildTraceMetadata(request),
                            echoToTemp: true);
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        // A UI fault is only kept as the worker fault when the JSON span
                        // succeeded.
                        if (workerFault == null)
                        {
                            workerFault = ex;
                        }

                        spanStopwatch.Stop();
                        RecordAutofixUiTraceEvent(
                            request.TraceSessionId,
                            stage: "state_publish_ui_fault",
                            phase: "state_publish",
                            durationMs: spanStopwatch.ElapsedMilliseconds,
                            result: "faulted",
                            ex: ex,
                            metadata: _statePublisher.BuildTraceMetadata(request),
                            echoToTemp: true);
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.StatePublish",
                            "Background UI publish failed",
                            ex,
                            new Dictionary<string, object>
                            {
                                ["Operation"] = request.UiOperation ?? string.Empty,
                                ["TraceSessionId"] = request.TraceSessionId ?? string.Empty
                            });
                    }
                }

                // Exactly one closing event, either worker_fault or worker_complete, is recorded
                // per request. Its duration covers both spans.
                workerStopwatch.Stop();
                if (workerFault != null)
                {
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        stage: "state_publish_worker_fault",
                        phase: "state_publish",
                        durationMs: workerStopwatch.ElapsedMilliseconds,
                        result: "faulted",
                        ex: workerFault,
                        metadata: _statePublisher.BuildTraceMetadata(request),
                        echoToTemp: true);
                }
                else
                {
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        stage: "state_publish_worker_complete",
                        phase: "state_publish",
                        durationMs: workerStopwatch.ElapsedMilliseconds,
                        result: "completed",
                        ex: null,
                        metadata: _statePublisher.BuildTraceMetadata(request),
                        echoToTemp: true);
                }
            }
        }

        /// <summary>
        /// Volatile.Read gives a lock-free read of the depth counter, so this check can be made
        /// from any thread without taking _autofixPublishBatchLock.
        /// </summary>
        private bool IsAutofixPublishBatchActive()
        {
            // Any depth above zero means at least one BeginAutofixPublishBatch call is still open;
            // nested batches stack.
            return Volatile.Read(ref _autofixPublishBatchDepth) > 0;
        }

        /// <summary>
        /// Opens a publish batch, or nests inside an open one, by raising the depth counter under
        /// the lock. The batch reason and trace session are replaced only by non-blank values.
        /// </summary>
        private void BeginAutofixPublishBatch(string reason, string traceSessionId = null)
        {
            int depth;
            lock (_autofixPublishBatchLock)
            {
                // The new depth is captured inside the lock, so the trace event reports the depth
                // this call produced, even when other threads change the counter afterwards.
                depth = ++_autofixPublishBatchDepth;
                // A blank reason leaves the previous batch reason in place, so a nested batch
                // opened without a reason keeps the outer batch's reason.
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    _autofixPublishBatchReason = reason;
                }

                // A blank trace session id likewise keeps the previously stored batch trace
                // session id.
                if (!string.IsNullOrWhiteSpace(traceSessionId))
                {
                    _autofixPublishBatchTraceSessionId = traceSessionId;
                }
            }

            // The trace event runs outside the lock. When no trace session id is given, it falls
            // back to the active autofix session id for correlation.
            RecordAutofixUiTraceEvent(
                traceSessionId ?? _activeAutofixTraceSessionId,
                stage: "state_publish_batch_enter",
                phase: "post_fix_ui",
                durationMs: null,
                result: "batched",
                ex: null,
                metadata: new Dictionary<string, object>
                {
                    ["reason"] = reason ?? string.Empty,
                    ["batch_depth"] = depth
                },
                echoToTemp: true);
        }
    }
}
