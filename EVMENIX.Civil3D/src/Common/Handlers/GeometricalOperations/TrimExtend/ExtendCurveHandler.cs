/*
 * Extends one curve so that its end closest to an apparent crossing reaches a boundary curve,
 * closing the gap where it falls short. ExtendCurveToIntersection checks the database and sends
 * xref definition-space curves to the xref path. Other curves go to the host-space path, in the
 * caller's open transaction or in a new one that is committed only on success. The host-space path
 * finds apparent intersections, picks the nearest one that lies on the boundary, chooses which end
 * to move, edits Line, Arc, Polyline or Polyline3d geometry and reports end coincidence. The xref
 * path either extends a temporary host clone and writes the result back into the xref database
 * under a file lock, or edits the curve inside the xref database using chord intersections.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Resolvers;
using System;
using System.Collections.Generic;
using System.Linq;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using TrimExtendResult = EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult;

namespace EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Handler for extending curves to resolve hanging issues where one curve falls short of another
    /// </summary>
    public class ExtendCurveHandler : BaseTrimExtendHandler
    {
        /// <summary>
        /// Extends the current curve to meet the testing curve, resolving underhang issues
        /// </summary>
        /// <param name="currentCurveId">The curve to be extended</param>
        /// <param name="testingCurveId">The curve to extend to</param>
        /// <param name="edgeWrapper">The edge wrapper containing the block definition and segment indices, if applicable</param>
        /// <returns>Result of the extend operation</returns>
        /// <param name="hangNodeReferenceWcs">
        /// DRT node (WCS) that picked this curve as hang line; required when the extended end is within
        /// <see cref="DocumentManager.HangResolvedTolerance"/> of that node (already fixed) so
        /// <see cref="HangSideResolver"/> does not prefer testing-curve spatial inference over the picked layout.
        /// </param>
        /// <param name="forceHostSpaceTrim">
        /// When true and <paramref name="currentCurveId"/> is an Xref definition-space curve, run extend as an editable host clone
        /// (same idea as topology split) instead of <see cref="ExtendXrefDefinitionCurveToIntersection"/>.
        /// </param>
        public TrimExtendResult ExtendCurveToIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper = null,
            Point3d? hangNodeReferenceWcs = null,
            bool forceHostSpaceTrim = false)
        {
            var logger = _logger;
            // The handles of both ids and whether an edge wrapper was supplied are logged before
            // any check, so even calls rejected below leave a trace of their inputs.
            logger.LogOperation("ExtendCurveHandler.ExtendCurveToIntersection", "=== STARTING EXTEND CURVE TO INTERSECTION ===", new Dictionary<string, object>
            {
                { "CurrentCurveId", currentCurveId.Handle.ToString() },
                { "TestingCurveId", testingCurveId.Handle.ToString() },
                { "EdgeWrapperNull", edgeWrapper == null },
                { "EdgeWrapperHandleId", edgeWrapper?.HandleId ?? "null" }
            });

            // Guard checks return a failed result with PromptStatus.Error instead of throwing. No
            // transaction has been started yet, so nothing needs to be rolled back.
            if (Database == null)
            {
                logger.LogError("ExtendCurveHandler.ExtendCurveToIntersection", "=== DATABASE IS NULL ===", null, new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() }
                });
                // Callers read Success and ErrorMessage. Status alone does not distinguish this
                // case from the other failures.
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Database is not available. An active document is required."
                };
            }

            // Every later branch reads TopTransaction or starts a transaction through this
            // manager, so it must exist before routing.
            if (Database.TransactionManager == null)
            {
                logger.LogError("ExtendCurveHandler.ExtendCurveToIntersection", "=== TRANSACTION MANAGER IS NULL ===", null, new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() }
                });
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Transaction manager is not available."
                };
            }

            // Xref definition curves take the xref path unless forceHostSpaceTrim is set.
            // ExtendXrefViaHostCloneWriteback sets it when it calls back in with its host clone,
            // so that call goes straight to the host-space extend below and does not route again.
            if (!forceHostSpaceTrim && BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(currentCurveId, Database))
            {
                // When the caller already has a transaction open, the xref path works inside it
                // and commits nothing here. Commit or abort is left to the caller.
                var hostTopXref = Database.TransactionManager.TopTransaction;
                if (hostTopXref != null)
                {
                    return ExtendXrefDefinitionCurveToIntersection(
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hostTopXref,
                        hangNodeReferenceWcs);
                }

                // No live host transaction: start a temporary one for reading the boundary curve.
                logger.LogOperation("ExtendCurveHandler.ExtendCurveToIntersection", "Xref extend: no host TopTransaction — starting host transaction for boundary read", new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() }
                });

                // This transaction exists only for this call. Any host clone appended and edited
                // inside it stays only if the xref extend succeeds. Abort discards those host
                // changes on failure.
                using (var hostTrx = Database.TransactionManager.StartTransaction())
                {
                    var xrefOuterResult = ExtendXrefDefinitionCurveToIntersection(
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hostTrx,
                        hangNodeReferenceWcs);
                    // The decision rests on Success alone, so a failure returned without an
                    // exception still rolls back the host transaction.
                    if (xrefOuterResult.Success)
                        hostTrx.Commit();
                    else
                        hostTrx.Abort();

                    return xrefOuterResult;
                }
            }

            // Host-space curves follow the same rule: reuse an open transaction, or own a
            // temporary one.
            var hostTopExisting = Database.TransactionManager.TopTransaction;
            if (hostTopExisting == null)
            {
                logger.LogOperation("ExtendCurveHandler.ExtendCurveToIntersection", "No TopTransaction — starting document transaction for DRTWRK extend", new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() }
                });

                using (var docTrans = Database.TransactionManager.StartTransaction())
                {
                    var extendResult = ExtendHostSpaceCurveToIntersection(
                        docTrans,
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hangNodeReferenceWcs);
                    // Committing only on success means a failed extend leaves no half-applied
                    // edit, such as a prepared editable copy of a block curve.
                    if (extendResult.Success)
                        docTrans.Commit();
                    else
                        docTrans.Abort();

                    return extendResult;
                }
            }

            // With an existing TopTransaction the edit stays uncommitted. It becomes permanent
            // only if the caller commits.
            return ExtendHostSpaceCurveToIntersection(
                hostTopExisting,
                currentCurveId,
                testingCurveId,
                edgeWrapper,
                hangNodeReferenceWcs);
        }

        /// <summary>
        /// Performs the actual host-space extend inside the given open transaction and never
        /// commits or aborts it. Any exception becomes a failed result, so callers only need to
        /// check Success.
        /// </summary>
        private TrimExtendResult ExtendHostSpaceCurveToIntersection(
            Transaction tr,
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Point3d? hangNodeReferenceWcs)
        {

            try
            {
                // TryEnsureEditableCurrentSpaceCurve can replace the id through ref. Every later
                // read and write uses editableCurveId, while the error logging below still reports
                // the original currentCurveId.
                var editableCurveId = currentCurveId;
                if (!BlockExtractReviewGeometryHelper.TryEnsureEditableCurrentSpaceCurve(
                        tr,
                        Database,
                        edgeWrapper,
                        ref editableCurveId,
                        out var editablePrepError))
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = editablePrepError ?? "Block/xref curve could not be prepared for extend."
                    };
                }

                // Open specific curves by ID
                var currentCurve = tr.GetObject(editableCurveId, OpenMode.ForWrite) as Curve;
                // The boundary is opened for read only and is never changed by this handler.
                var testingCurve = tr.GetObject(testingCurveId, OpenMode.ForRead) as Curve;

                // Validate curves
                var validationResult = ValidateCurves(currentCurve, testingCurve, "ExtendCurveHandler");
                // A non-null result from ValidateCurves is already a complete failure result and
                // is returned unchanged.
                if (validationResult != null)
                    return validationResult;

                // Find intersection points
                Point3dCollection intersectionPoints = new Point3dCollection();
                // Intersect.ExtendBoth treats both curves as extended past their ends. This is
                // what finds a crossing the current curve would only reach if it were longer. For
                // example, a line ending at (0,0) toward +X and a vertical boundary at x=2 yield
                // (2,0).
                currentCurve.IntersectWith(
                    testingCurve,
                    Intersect.ExtendBoth,
                    intersectionPoints,
                    IntPtr.Zero,
                    IntPtr.Zero);

                // Parallel lines, or curves whose extensions never meet, give no candidates at
                // all.
                if (intersectionPoints.Count == 0)
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "No intersection found between the curves."
                    };
                }

                // Find the best intersection point (closest to current curve endpoint)
                Point3d? bestIntersection = FindBestUnderhangIntersection(currentCurve, testingCurve, intersectionPoints);

                // A null result means every candidate either lies on the current curve already,
                // lies off the real span of the boundary, or is farther than MaxIssueLengthToFlag
                // from the current curve.
                if (!bestIntersection.HasValue)
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "No valid underhang intersection found among intersection points."
                    };
                }

                // The target used from here on, for choosing the side, editing the geometry and
                // measuring coincidence, is the output of SnapToNearbyEndpoint for the testing
                // curve, not the raw intersection.
                Point3d intersectionPoint = HangSideResolver.SnapToNearbyEndpoint(bestIntersection.Value, testingCurve);

                // Determine which end of current curve should be extended using directional analysis
                Point3d currentSearchPoint = currentCurve.GetClosestPointTo(intersectionPoint, extend: false);

                // Convert edge wrapper points to Point3d for comparison
                Point3d? edgeStartPoint = null;
                Point3d? edgeEndPoint = null;
                // Edge points are passed to the resolver only when both ends are present.
                // Otherwise both stay null and the resolver works from the curve, the target and
                // the hang node alone.
                if (edgeWrapper != null && edgeWrapper.StartPoint != null && edgeWrapper.EndPoint != null)
                {
                    edgeStartPoint = new Point3d(
                        edgeWrapper.StartPoint.X,
                        edgeWrapper.StartPoint.Y,
                        edgeWrapper.StartPoint.Z);
                    edgeEndPoint = new Point3d(
                        edgeWrapper.EndPoint.X,
                        edgeWrapper.EndPoint.Y,
                        edgeWrapper.EndPoint.Z);
                }

                // True moves the start end to the target and false moves the end end. The hang
                // node reference lets the resolver keep the side already chosen at that node
                // instead of inferring it again from the geometry.
                bool extendFromStart = HangSideResolver.ResolveExtendFromStart(
                    currentCurve,
                    intersectionPoint,
                    hangNodeReferenceWcs,
                    edgeStartPoint,
                    edgeEndPoint);

                // Perform the extension based on curve type
                if (!ExtendCurveGeometry(currentCurve, intersectionPoint, extendFromStart, tr))
                {
                    // ExtendCurveGeometry also returns false when the chosen end is already within
                    // GlobalEqualPointTolerance of the target, or when the curve type is not
                    // handled. Both cases are reported here as a failed extend.
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "Failed to extend curve geometry."
                    };
                }

                // Update edge wrapper segments to reflect the extended curve
                if (edgeWrapper != null)
                    CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening(edgeWrapper, currentCurve, tr);

                // Calculate results
                double extensionDistance = currentSearchPoint.DistanceTo(intersectionPoint);

                // extensionDistance runs from the point on the curve nearest the target, found
                // before the edit, to the target. For a line that ended at (0,0) and now ends at
                // (0.5,0), the logged distance is 0.5.
                Loggers.GradingFeatureLinesLogger.Debug(
                    $"\n{currentCurve.GetType().Name} successfully extended by {extensionDistance:F6} units to resolve underhang.");

                // Evaluate coincidence at the intended snap point (nearest end to intersection).
                double shortestEndDist = Math.Min(
                    intersectionPoint.DistanceTo(currentCurve.StartPoint),
                    intersectionPoint.DistanceTo(currentCurve.EndPoint));
                // This is measured after the edit. An end that landed on the target gives 0.
                // EndsMatched is true when the distance is at or below HangResolvedTolerance, so a
                // 0.002 gap against a 0.005 tolerance still counts as matched.
                _logger.LogOperation("ExtendCurveHandler.Coincidence", "Measured end coincidence after extend", new Dictionary<string, object>
                {
                    { "Coincidence", shortestEndDist },
                    { "Threshold", DocumentManager.HangResolvedTolerance },
                    { "EndsMatched", shortestEndDist <= DocumentManager.HangResolvedTolerance }
                });

                // The coincidence values go back to the caller, so it can decide whether the hang
                // counts as resolved without measuring again.
                return new TrimExtendResult
                {
                    Success = true,
                    Status = PromptStatus.OK,
                    ErrorMessage = null,
                    CoincidenceDistance = shortestEndDist,
                    EndsMatched = shortestEndDist <= DocumentManager.HangResolvedTolerance
                };
            }
            catch (System.Exception ex)
            {
                // Exceptions from opening objects, intersecting or editing are all turned into a
                // failed result. A temporary transaction owned by the caller is then aborted
                // because Success is false.
                _logger.LogError("ExtendCurveHandler.ExtendCurveToIntersection", "=== ERROR IN EXTEND CURVE TO INTERSECTION ===", ex, new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() },
                    { "ExceptionMessage", ex.Message }
                });
                Loggers.GradingFeatureLinesLogger.Debug($"\nError in ExtendCurveToIntersection: {ex.Message}");

                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Extends an Xref definition-space curve using a stable clone in the host for geometry, then writes the
        /// result back into the xref. That avoids relying on an always-open xref source <see cref="Database"/> reference
        /// and keeps the visible xref in sync after external sources are closed (next <c>XREF</c> / insert still matches).
        /// </summary>
        private TrimExtendResult ExtendXrefViaHostCloneWriteback(
            ObjectId xrefDefinitionCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs,
            Database xrefDb,
            Matrix3d defToWorld,
            Matrix3d worldToDef)
        {
            // The xref definition curve is cloned into the host through defToWorld inside hostTr,
            // so the extend can run on world-coordinate geometry in an editable host entity.
            if (!BlockExtractReviewGeometryHelper.TryAppendXrefDefinitionCurveCloneToHost(
                    hostTr,
                    Database,
                    xrefDefinitionCurveId,
                    defToWorld,
                    out var cloneId,
                    out var cloneErr))
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = cloneErr ?? "Could not clone the xref lot line into the host drawing for extend."
                };
            }

            // The edge wrapper is pointed at the clone for the nested extend. The finally block
            // restores the original id even if the nested call throws, so the wrapper always
            // refers to the xref curve afterwards.
            var edgePreservedId = ObjectId.Null;
            if (edgeWrapper != null)
            {
                edgePreservedId = edgeWrapper.ObjectId;
                edgeWrapper.ObjectId = cloneId;
            }

            TrimExtendResult extendResult;
            try
            {
                // Because hostTr is open, the nested call finds it as TopTransaction and edits the
                // clone inside it without committing. The flag keeps that call on the host-space
                // path.
                extendResult = ExtendCurveToIntersection(cloneId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, true);
            }
            finally
            {
                if (edgeWrapper != null)
                    edgeWrapper.ObjectId = edgePreservedId;
            }

            // A detached copy of the extended clone is taken before the clone is erased, because
            // the write-back below still needs its geometry. detachedPl3Wcs is an extra output of
            // the copy helper and is passed on to the write-back unchanged.
            Curve extendedWorldCopy = null;
            List<Point3d> detachedPl3Wcs = null;
            try
            {
                if (extendResult.Success)
                {
                    var extended = hostTr.GetObject(cloneId, OpenMode.ForRead, false) as Curve;
                    if (extended != null)
                        extendedWorldCopy = CurveGeometryUpdater.TryCreateDetachedCurveCopy(
                            extended, hostTr, out detachedPl3Wcs);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("ExtendCurveHandler.ExtendXrefViaHostCloneWriteback", "Failed to create detached curve copy for xref write-back.", ex, null);
            }

            // The temporary clone is erased whether or not the extend succeeded, so the host
            // drawing does not keep it. An erase error is only logged and does not change the
            // result.
            try
            {
                hostTr.GetObject(cloneId, OpenMode.ForWrite, false)?.Erase();
            }
            catch (Exception erex)
            {
                _logger.LogError("ExtendCurveHandler.ExtendXrefViaHostCloneWriteback", "Failed to erase temporary host clone after extend (non-fatal).", erex, null);
            }

            // The failure is returned only after the clone cleanup above, so failed extends leave
            // no clone behind either.
            if (!extendResult.Success)
                return extendResult;

            // If the copy step failed, there is no geometry to write back even though the clone
            // was extended.
            if (extendedWorldCopy == null)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Extend reported success but the host clone could not be copied for write-back to the xref."
                };
            }

            // The detached copy is disposed once the write-back finishes, whatever its outcome.
            using (extendedWorldCopy)
            {
                // The write-back runs through ExecuteWithXrefFileLock against the xref database in
                // its own transaction, separate from hostTr. The lambda's result becomes
                // writeBack.
                var writeBack = BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(
                    xrefDb,
                    () =>
                    {
                        using (var xtr = xrefDb.TransactionManager.StartTransaction())
                        {
                            // The original xref definition curve is opened for write here. The
                            // clone only supplied the new shape.
                            var xrefCurve = xtr.GetObject(xrefDefinitionCurveId, OpenMode.ForWrite) as Curve;
                            if (xrefCurve == null)
                            {
                                return new TrimExtendResult
                                {
                                    Success = false,
                                    Status = PromptStatus.Error,
                                    ErrorMessage = "Could not open xref definition curve for write-back."
                                };
                            }

                            // The world-space copy is mapped back into definition space with
                            // worldToDef and its geometry replaces that of the xref curve. If this
                            // returns false, the early return disposes xtr without committing, so
                            // the xref database is left unchanged.
                            if (!CurveGeometryUpdater.TryReplaceDefinitionCurveFromWorldClone(
                                    xrefCurve, extendedWorldCopy, worldToDef, xtr, hostTr, detachedPl3Wcs))
                            {
                                return new TrimExtendResult
                                {
                                    Success = false,
                                    Status = PromptStatus.Error,
                                    ErrorMessage = "Could not apply extended geometry to the xref definition curve."
                                };
                            }

                            // The wrapper is refreshed from the rewritten xref curve through
                            // defToWorld, so its points are back in world coordinates after the
                            // clone detour.
                            if (edgeWrapper != null)
                                CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(edgeWrapper, xrefCurve, defToWorld);

                            // Commit comes only after the geometry replacement and the wrapper
                            // refresh have both run, so the xref database is changed only when the
                            // whole write-back went through.
                            xtr.Commit();
                        }

                        // Coincidence values come from the clone extend, which measured them in
                        // world coordinates, so they can be compared directly with the host-space
                        // path.
                        return new TrimExtendResult
                        {
                            Success = true,
                            Status = PromptStatus.OK,
                            ErrorMessage = null,
                            CoincidenceDistance = extendResult.CoincidenceDistance,
                            EndsMatched = extendResult.EndsMatched
                        };
                    });

                // The command-line message about saving the xref is written only after a
                // successful write-back. The debug text only notes whether the xref database is an
                // external source.
                if (writeBack.Success)
                {
                    BlockExtractReviewGeometryHelper.TryWriteXrefPersistCommandLineMessage(
                        Editor,
                        xrefDb,
                        Database,
                        "extended");
                    if (BlockExtractReviewGeometryHelper.IsExternalXrefSourceDatabase(xrefDb, Database))
                    {
                        Loggers.GradingFeatureLinesLogger.Debug(
                            $"\nXrefDefinition{extendedWorldCopy.GetType().Name} extended via host clone; geometry written back to xref.");
                    }
                    else
                    {
                        Loggers.GradingFeatureLinesLogger.Debug(
                            $"\nXrefDefinition{extendedWorldCopy.GetType().Name} extended via host clone.");
                    }
                }
                return writeBack;
            }
        }

        /// <summary>
        /// Chooses how to extend a curve that lives in an xref definition. If the boundary can be
        /// read from the host transaction, the host clone write-back is used. Otherwise the curve
        /// is edited directly in the xref database. The host database is re-set as the working
        /// database both before and after.
        /// </summary>
        private TrimExtendResult ExtendXrefDefinitionCurveToIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs = null)
        {
            // The curve's own database is the xref database that owns the definition, not the host
            // Database.
            var xrefDb = currentCurveId.Database;
            // Without an edge wrapper, definition space and world space are treated as the same.
            var defToWorld = edgeWrapper != null
                ? edgeWrapper.BlockDefinitionToWorld
                : Matrix3d.Identity;

            Matrix3d worldToDef;
            try
            {
                // If Inverse throws, for example for a transform that cannot be inverted, this
                // gives a failed result rather than an exception.
                worldToDef = defToWorld.Inverse();
            }
            catch (System.Exception)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Could not map between xref definition and world coordinates for extend."
                };
            }

            var hostDb = Database;
            try
            {
                // The host is set as the working database before any helper runs, and the finally
                // block sets it again. Helpers that switch the working database therefore leave
                // the host in place when this method returns.
                if (!ReferenceEquals(HostApplicationServices.WorkingDatabase, hostDb))
                    HostApplicationServices.WorkingDatabase = hostDb;

                // pairAcadHostCutting becomes true when the boundary opens as a Curve in the host
                // transaction. haveHostCuttingChord becomes true when that curve also yields at
                // least one plan segment.
                var haveHostCuttingChord = false;
                var pairAcadHostCutting = false;
                var hostPlanSegments = new List<(Point3d, Point3d)>();
                try
                {
                    // A null or invalid id skips the host read, so both flags stay false and the
                    // decision below falls to the probe or the xref-only path.
                    if (hostTr != null && testingCurveId.IsValid && !testingCurveId.IsNull)
                    {
                        var hostCutting = hostTr.GetObject(testingCurveId, OpenMode.ForRead, false) as Curve;
                        if (hostCutting != null)
                        {
                            pairAcadHostCutting = true;
                            XrefTrimIntersectionProxy.CollectPlanSegmentsFromHostCurve(hostCutting, hostPlanSegments);
                            haveHostCuttingChord = hostPlanSegments.Count > 0;
                        }
                    }
                }
                catch (Exception hostReadEx)
                {
                    // A failed host read is only logged. The flags stay false and the probe below
                    // decides the route.
                    _logger.LogError(
                        "ExtendCurveHandler.ExtendXrefDefinitionCurveToIntersection",
                        "Failed to read host cutting curve for trim/extend (non-fatal; fallback paths may apply).",
                        hostReadEx,
                        null);
                }

                // A boundary that can be read but gives no plan segments fails at once. No other
                // intersection route is tried for it.
                if (pairAcadHostCutting && !haveHostCuttingChord)
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "The boundary curve in the host drawing is degenerate (no usable span for intersection)."
                    };
                }

                // When the host read produced segments, the clone path is chosen directly.
                // Otherwise a boundary that still opens from the host transaction and is not
                // itself an xref definition curve also selects the clone path.
                var chordNeedsHostClone = haveHostCuttingChord;
                if (!chordNeedsHostClone && hostTr != null)
                {
                    try
                    {
                        if (hostTr.GetObject(testingCurveId, OpenMode.ForRead, false) is Curve probeCutting &&
                            !BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(testingCurveId, Database))
                            chordNeedsHostClone = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("ExtendCurveHandler.ExtendXrefDefinitionCurveToIntersection", "Failed to probe host testing curve for clone write-back decision (non-fatal).", ex, null);
                    }
                }

                // Exceptions from either extend path become a failed result. The working database
                // is still reset in the outer finally.
                try
                {
                    if (chordNeedsHostClone)
                    {
                        return ExtendXrefViaHostCloneWriteback(
                            currentCurveId,
                            testingCurveId,
                            edgeWrapper,
                            hostTr,
                            hangNodeReferenceWcs,
                            xrefDb,
                            defToWorld,
                            worldToDef);
                    }

                    // This path edits the xref definition curve in place, without a host clone,
                    // and receives the flag and segments gathered above.
                    return ExtendXrefDefinitionCurveInXrefDatabaseOnly(
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hangNodeReferenceWcs,
                        xrefDb,
                        defToWorld,
                        worldToDef,
                        haveHostCuttingChord,
                        hostPlanSegments);
                }
                catch (System.Exception ex)
                {
                    Loggers.GradingFeatureLinesLogger.Debug($"\nError extending xref definition curve: {ex.Message}");
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = ex.Message
                    };
                }
            }
            finally
            {
                if (!ReferenceEquals(HostApplicationServices.WorkingDatabase, hostDb))
                    HostApplicationServices.WorkingDatabase = hostDb;
            }
        }

        /// <summary>
        /// Edits the xref definition curve directly in its own transaction on the xref database,
        /// run under the xref file lock. The target comes either from host plan segments in world
        /// coordinates or from the boundary opened through the xref transaction in definition
        /// coordinates, and is mapped to definition space before editing.
        /// </summary>
        private TrimExtendResult ExtendXrefDefinitionCurveInXrefDatabaseOnly(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Point3d? hangNodeReferenceWcs,
            Database xrefDb,
            Matrix3d defToWorld,
            Matrix3d worldToDef,
            bool haveHostCuttingChord,
            List<(Point3d A, Point3d B)> hostPlanSegments)
        {
            // Everything that touches the xref database happens inside the lock callback. The
            // command-line message is written after it returns.
            var result = BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(
                xrefDb,
                () =>
                {
                    using (var tr = xrefDb.TransactionManager.StartTransaction())
                    {
                        // The curve is first opened for read and is opened for write only once a
                        // target has been found.
                        var currentCurve = tr.GetObject(currentCurveId, OpenMode.ForRead) as Curve;
                        if (currentCurve == null)
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not open xref definition curve for read."
                            };
                        }

                        Point3d? intersectionPoint;
                        var usedHostChord = false;

                        // In the host-chord route, the xref curve is reduced to the chord between
                        // its two endpoints, taken to world through defToWorld and flattened to
                        // plan. It is then intersected with each host plan segment as an unbounded
                        // line.
                        if (haveHostCuttingChord)
                        {
                            usedHostChord = true;
                            // A curve whose endpoints give no usable chord, for example a closed
                            // curve whose ends coincide, cannot take part in a chord intersection,
                            // so the method fails here.
                            if (!XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(currentCurve, out var pCurveMin, out var pCurveMax))
                            {
                                return new TrimExtendResult
                                {
                                    Success = false,
                                    Status = PromptStatus.Error,
                                    ErrorMessage = "The lot line in the xref is degenerate (no usable span for intersection)."
                                };
                            }

                            var currentWorldMin = pCurveMin.TransformBy(defToWorld);
                            var currentWorldMax = pCurveMax.TransformBy(defToWorld);
                            var currentPlanStart = XrefTrimIntersectionProxy.FlattenWorldToPlan(currentWorldMin);
                            var currentPlanEnd = XrefTrimIntersectionProxy.FlattenWorldToPlan(currentWorldMax);

                            // The plan line and each segment line are in-memory entities, never
                            // added to a database. The using blocks dispose them.
                            using (var currentPlanLine = new Line(currentPlanStart, currentPlanEnd))
                            {
                                var pts = new Point3dCollection();
                                foreach (var seg in hostPlanSegments)
                                {
                                    var a = seg.A;
                                    var b = seg.B;
                                    using (var cuttingSegLine = new Line(a, b))
                                    {
                                        var segPts = new Point3dCollection();
                                        // An IntersectWith failure on one segment is logged and
                                        // skipped, so the other segments still contribute
                                        // candidates.
                                        try
                                        {
                                            currentPlanLine.IntersectWith(
                                                cuttingSegLine,
                                                Intersect.ExtendBoth,
                                                segPts,
                                                IntPtr.Zero,
                                                IntPtr.Zero);
                                            foreach (Point3d p in segPts)
                                                pts.Add(p);
                                        }
                                        catch (Exception extIx)
                                        {
                                            _logger.LogOperation(
                                                "ExtendCurveHandler.XrefChordHostIntersect",
                                                "IntersectWith failed for xref chord vs host plan segment (skipped).",
                                                new Dictionary<string, object> { { "Message", extIx.Message } });
                                        }
                                    }
                                }

                                // Candidates are filtered against every host segment, not only the
                                // one that produced them. The result is in world plan coordinates,
                                // which is why usedHostChord later triggers the worldToDef
                                // mapping.
                                intersectionPoint = FindBestUnderhangIntersectionWithHostSegments(currentPlanLine, hostPlanSegments, pts);
                            }
                        }
                        else
                        {
                            // Without host segments, the boundary is opened through the xref
                            // transaction. If it does not come back as a Curve, the extend fails.
                            var testingHostProbe = tr.GetObject(testingCurveId, OpenMode.ForRead, false) as Curve;
                            if (testingHostProbe == null)
                            {
                                return new TrimExtendResult
                                {
                                    Success = false,
                                    Status = PromptStatus.Error,
                                    ErrorMessage = "Could not read boundary curve in host transaction or in the xref source drawing."
                                };
                            }

                            var pts = new Point3dCollection();
                            // Chord against chord is tried first: both curves are replaced by
                            // lines between their chord endpoints, intersected as unbounded lines,
                            // filtered with FindBestUnderhangIntersection and snapped to an
                            // endpoint of the boundary chord.
                            if (XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(currentCurve, out var curveChordA, out var curveChordB) &&
                                XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(testingHostProbe, out var boundChordA, out var boundChordB))
                            {
                                using (var currentChord = new Line(curveChordA, curveChordB))
                                using (var boundChord = new Line(boundChordA, boundChordB))
                                {
                                    currentChord.IntersectWith(boundChord, Intersect.ExtendBoth, pts, IntPtr.Zero, IntPtr.Zero);
                                    intersectionPoint = FindBestUnderhangIntersection(currentChord, boundChord, pts);
                                    if (intersectionPoint.HasValue)
                                    {
                                        intersectionPoint = HangSideResolver.SnapToNearbyEndpoint(
                                            intersectionPoint.Value, boundChord);
                                    }
                                }
                            }
                            else
                            {
                                // If either chord is degenerate, the real curves are intersected
                                // instead. Any exception here leaves no target, which ends in the
                                // no-intersection failure below.
                                try
                                {
                                    currentCurve.IntersectWith(
                                        testingHostProbe,
                                        Intersect.ExtendBoth,
                                        pts,
                                        IntPtr.Zero,
                                        IntPtr.Zero);
                                    intersectionPoint = FindBestUnderhangIntersection(
                                        currentCurve, testingHostProbe, pts);
                                    if (intersectionPoint.HasValue)
                                    {
                                        intersectionPoint = HangSideResolver.SnapToNearbyEndpoint(
                                            intersectionPoint.Value, testingHostProbe);
                                    }
                                }
                                catch (Exception)
                                {
                                    intersectionPoint = null;
                                }
                            }
                        }

                        // Every route ends here without a target when no candidate passed the
                        // filter.
                        if (!intersectionPoint.HasValue)
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "No valid underhang intersection found among intersection points."
                            };
                        }

                        // Only the host-chord route works in world coordinates. The other routes
                        // used definition-space geometry, so their point is used as it is.
                        var intersectionPointInDef = usedHostChord
                            ? intersectionPoint.Value.TransformBy(worldToDef)
                            : intersectionPoint.Value;

                        // The same curve is reopened for write within the same transaction, now
                        // that there is a target to write.
                        var extCurve = tr.GetObject(currentCurveId, OpenMode.ForWrite) as Curve;
                        if (extCurve == null)
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not open xref definition curve for write."
                            };
                        }

                        // Taken before the edit, so the logged extension distance is the length of
                        // the gap that was closed.
                        Point3d currentSearchPoint = extCurve.GetClosestPointTo(intersectionPointInDef, extend: false);

                        // Edge points and the hang node reference are mapped from world into
                        // definition space, so the resolver compares them with the curve and the
                        // target in one space.
                        Point3d? edgeStartInDef = null;
                        Point3d? edgeEndInDef = null;
                        if (edgeWrapper != null && edgeWrapper.StartPoint != null && edgeWrapper.EndPoint != null)
                        {
                            edgeStartInDef = new Point3d(edgeWrapper.StartPoint.X, edgeWrapper.StartPoint.Y, edgeWrapper.StartPoint.Z)
                                .TransformBy(worldToDef);
                            edgeEndInDef = new Point3d(edgeWrapper.EndPoint.X, edgeWrapper.EndPoint.Y, edgeWrapper.EndPoint.Z)
                                .TransformBy(worldToDef);
                        }

                        var hangRefDef = hangNodeReferenceWcs.HasValue
                            ? hangNodeReferenceWcs.Value.TransformBy(worldToDef)
                            : (Point3d?)null;
                        bool extendFromStart = HangSideResolver.ResolveExtendFromStart(
                            extCurve,
                            intersectionPointInDef,
                            hangRefDef,
                            edgeStartInDef,
                            edgeEndInDef);

                        // The same rules as the host path apply: an end already at the target, or
                        // an unsupported curve type, counts as failure, and the early return
                        // leaves tr uncommitted.
                        if (!ExtendCurveGeometry(extCurve, intersectionPointInDef, extendFromStart, tr))
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Failed to extend xref curve geometry."
                            };
                        }

                        // The wrapper is refreshed before commit, from the edited definition curve
                        // mapped to world through defToWorld.
                        if (edgeWrapper != null)
                            CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(edgeWrapper, extCurve, defToWorld);

                        double extensionDistance = currentSearchPoint.DistanceTo(intersectionPointInDef);

                        Loggers.GradingFeatureLinesLogger.Debug(
                            $"\n{extCurve.GetType().Name} successfully extended by {extensionDistance:F6} units (xref).");

                        // Measure end coincidence in world coordinates.
                        var snapWorld = intersectionPointInDef.TransformBy(defToWorld);
                        // Coincidence is measured in world coordinates so it can be compared with
                        // the world tolerance. If defToWorld scales by 1000, a definition gap of
                        // 0.001 becomes 1 world unit.
                        var shortestEndDist = Math.Min(
                            snapWorld.DistanceTo(extCurve.StartPoint.TransformBy(defToWorld)),
                            snapWorld.DistanceTo(extCurve.EndPoint.TransformBy(defToWorld)));

                        // The commit comes after extCurve is last read, while it is still open.
                        tr.Commit();

                        return new TrimExtendResult
                        {
                            Success = true,
                            Status = PromptStatus.OK,
                            ErrorMessage = null,
                            CoincidenceDistance = shortestEndDist,
                            EndsMatched = shortestEndDist <= DocumentManager.HangResolvedTolerance
                        };
                    }
                });

            // The command-line message about saving the xref is written only when the edit
            // committed.
            if (result.Success)
            {
                BlockExtractReviewGeometryHelper.TryWriteXrefPersistCommandLineMessage(
                    Editor,
                    xrefDb,
                    Database,
                    "extended");
            }

            return result;
        }

        /// <summary>
        /// Picks the candidate closest to the current plan line among those lying on at least one
        /// host segment. Each segment is treated as bounded. Empty inputs give null.
        /// </summary>
        private Point3d? FindBestUnderhangIntersectionWithHostSegments(
            Line currentPlanLine,
            IReadOnlyList<(Point3d A, Point3d B)> hostSegs,
            Point3dCollection pts)
        {
            if (pts == null || pts.Count == 0 || hostSegs == null || hostSegs.Count == 0)
                return null;

            // Origin is only a placeholder. It is returned only if validPointFound becomes true.
            Point3d bestPoint = Point3d.Origin;
            double minDistance = double.MaxValue;
            bool validPointFound = false;

            foreach (Point3d pt in pts)
            {
                var curveClosestPt = currentPlanLine.GetClosestPointTo(pt, extend: false);
                var curveDistance = curveClosestPt.DistanceTo(pt);

                // The boundary distance is the smallest over all segments. A point 0.3 past the
                // plan line's end that lies on one segment has a curve distance of 0.3 and a
                // boundary distance of 0.
                double minTestingDist = double.MaxValue;
                foreach (var seg in hostSegs)
                {
                    var a = seg.A;
                    var b = seg.B;
                    using (var segLine = new Line(a, b))
                    {
                        var testingClosestPt = segLine.GetClosestPointTo(pt, extend: false);
                        minTestingDist = Math.Min(
                            minTestingDist,
                            testingClosestPt.DistanceTo(pt));
                    }
                }

                // The same four conditions as FindBestUnderhangIntersection apply. The strict
                // less-than keeps the first of equally distant candidates.
                if (curveDistance > DocumentManager.GlobalEqualPointTolerance &&
                    minTestingDist <= DocumentManager.GlobalEqualPointTolerance &&
                    curveDistance <= DocumentManager.MaxIssueLengthToFlag &&
                    curveDistance < minDistance)
                {
                    bestPoint = pt;
                    minDistance = curveDistance;
                    validPointFound = true;
                }
            }

            return validPointFound ? bestPoint : (Point3d?)null;
        }

        /// <summary>
        /// Finds the best intersection point for underhang resolution
        /// </summary>
        private Point3d? FindBestUnderhangIntersection(
            Curve currentCurve,
            Curve testingCurve,
            Point3dCollection pts)
        {
            // Origin is only a placeholder. The flag decides whether a point is returned.
            Point3d bestPoint = Point3d.Origin;
            double minDistance = double.MaxValue;
            bool validPointFound = false;

            foreach (Point3d pt in pts)
            {
                // Find closest points on both curves without extending
                Point3d curveClosestPt = currentCurve.GetClosestPointTo(pt, extend: false);

                Point3d testingClosestPt = testingCurve.GetClosestPointTo(pt, extend: false);

                // Calculate distance from curve to intersection point
                double curveDistance = curveClosestPt.DistanceTo(pt);

                // Calculate distance from testing curve to intersection point (should be minimal)
                double testingDistance = testingClosestPt.DistanceTo(pt);

                // We want intersection points that are:
                // 1. Not coincident with current curve (curveDistance > tolerance)
                // 2. Very close to testing curve (testingDistance <= tolerance) - indicating true intersection
                // 3. Closest to current curve endpoint (minimal curveDistance)
                // 4. Within reasonable distance
                if (curveDistance > DocumentManager.GlobalEqualPointTolerance &&
                    testingDistance <= DocumentManager.GlobalEqualPointTolerance &&
                    curveDistance <= DocumentManager.MaxIssueLengthToFlag &&
                    curveDistance < minDistance)
                {
                    // With candidates 0.4 and 2.0 beyond the current curve's ends, both on the
                    // boundary and both within MaxIssueLengthToFlag, 0.4 wins. A point already on
                    // the current curve has distance 0 and is always rejected.
                    bestPoint = pt;
                    minDistance = curveDistance;
                    validPointFound = true;
                }
            }

            return validPointFound ? bestPoint : (Point3d?)null;
        }



        /// <summary>
        /// Extends the curve geometry to the specified point
        /// </summary>
        private bool ExtendCurveGeometry(Curve currentCurve, Point3d intersection, bool extendFromStart, Transaction tr)
        {

            // Extend based on curve type
            if (currentCurve is Line line)
            {
                // Extend the line
                if (extendFromStart)
                {
                    // Check if the change is significant enough
                    if (!HasPointChanged(line.StartPoint, intersection))
                        return false;

                    // Only the chosen end moves. The opposite endpoint keeps its position.
                    line.StartPoint = intersection;
                }
                else
                {
                    // Check if the change is significant enough
                    if (!HasPointChanged(line.EndPoint, intersection))
                        return false;

                    line.EndPoint = intersection;
                }

                // Mark the curve as modified
                MarkCurveGraphicsModified(line, "ExtendCurveHandler.ExtendCurveGeometry");
                return true;
            }
            else if (currentCurve is Arc arc)
            {
                // Extend the arc
                bool arcModified = ExtendArcGeometry(arc, intersection, extendFromStart);
                if (arcModified)
                {
                    // Mark the curve as modified
                    MarkCurveGraphicsModified(arc, "ExtendCurveHandler.ExtendCurveGeometry");
                }
                return arcModified;
            }
            else if (currentCurve is Polyline polyline)
            {
                // Both branches build the new vertex from only the X and Y of the target.
                Point2d point2d;

                // Extend the polyline
                if (extendFromStart)
                {
                    point2d = new Point2d(intersection.X, intersection.Y);

                    // Check if the change is significant enough
                    if (!HasPointChanged(polyline.GetPoint3dAt(0), intersection))
                        return false;

                    // SetPointAt moves only the vertex position. The bulge stored for that vertex
                    // is not changed.
                    polyline.SetPointAt(0, point2d); // Set the first vertex
                }
                else
                {
                    point2d = new Point2d(intersection.X, intersection.Y);

                    // Check if the change is significant enough
                    if (!HasPointChanged(polyline.GetPoint3dAt(polyline.NumberOfVertices - 1), intersection))
                        return false; // No significant change, no need to modify

                    // The last vertex is NumberOfVertices minus one. The comparison above uses the
                    // same index.
                    polyline.SetPointAt(polyline.NumberOfVertices - 1, point2d); // Set the last vertex
                }

                // Mark the curve as modified
                MarkCurveGraphicsModified(polyline, "ExtendCurveHandler.ExtendCurveGeometry");
                return true;
            }
            else if (currentCurve is Polyline3d polyline3d)
            {
                // The helper moves only the first or last vertex entity. Success is returned only
                // when that vertex actually moved.
                bool polyline3dModified = ExtendPolyline3dGeometry(polyline3d, intersection, extendFromStart, tr);
                if (polyline3dModified)
                {
                    // Mark the curve as modified
                    MarkCurveGraphicsModified(polyline3d, "ExtendCurveHandler.ExtendCurveGeometry");
                }
                return polyline3dModified;
            }
            else
            {
                // Any other curve type, such as a spline or ellipse, is logged and returns false,
                // so the caller reports the geometry step as failed.
                _logger.LogError("ExtendCurveHandler.ExtendCurveGeometry", "=== UNSUPPORTED CURVE TYPE FOR EXTENSION ===", null, new Dictionary<string, object>
                {
                    { "CurrentCurveType", currentCurve.GetType().Name }
                });
                return false;
            }
        }

        /// <summary>
        /// Extends an arc to the specified point
        /// </summary>
        private bool ExtendArcGeometry(Arc arc, Point3d intersection, bool extendFromStart)
        {
            // Calculate new angle for the specified end
            Vector3d toIntersection = intersection - arc.Center;
            // Atan2 gives the direction from the center to the target, in the range -π to π.
            double newAngle = Math.Atan2(toIntersection.Y, toIntersection.X);

            // Store original angle
            double originalAngle = extendFromStart ? arc.StartAngle : arc.EndAngle;

            // Check if angle needs adjustment based on arc direction
            if (extendFromStart)
            {
                // Extending the start on a counterclockwise arc keeps the new angle at or below
                // EndAngle. For example, with StartAngle 0.5, EndAngle 1.0 and a target angle of
                // 1.2, the new angle becomes 1.2−2π ≈ −5.08.
                if (arc.EndAngle > arc.StartAngle) // Counterclockwise
                {
                    if (newAngle > arc.EndAngle)
                        newAngle -= 2.0 * Math.PI;
                }
                else // Clockwise
                {
                    if (newAngle < arc.EndAngle)
                        newAngle += 2.0 * Math.PI;
                }
                arc.StartAngle = newAngle;
            }
            else // Extend end
            {
                // Extending the end on a counterclockwise arc keeps the new angle at or above
                // StartAngle. For example, with StartAngle 2.0 and a target angle of 0.3, the new
                // angle becomes 0.3+2π ≈ 6.58.
                if (arc.EndAngle > arc.StartAngle) // Counterclockwise
                {
                    if (newAngle < arc.StartAngle)
                        newAngle += 2.0 * Math.PI;
                }
                else // Clockwise
                {
                    if (newAngle > arc.StartAngle)
                        newAngle -= 2.0 * Math.PI;
                }
                // The angle is written before the change check. The return value compares the
                // final adjusted angle with the original one, and 1e-10 rad or less gives false.
                arc.EndAngle = newAngle;
            }

            // Check if the angle change is significant enough
            // threshold 1e-10 radians
            return Math.Abs(newAngle - originalAngle) > 0.0000000001;
        }

        /// <summary>
        /// Extends a Polyline3d to the specified point by accessing only the first or last vertex
        /// </summary>
        private bool ExtendPolyline3dGeometry(Polyline3d polyline3d, Point3d intersection, bool extendFromStart, Transaction tr)
        {
            // Get vertex ObjectIds
            var vertexIds = new List<ObjectId>();
            // Enumerating a Polyline3d yields its vertex ids. Erased, null or invalid ids are
            // dropped, so the first and last valid vertices are the ones edited.
            foreach (ObjectId vertexId in polyline3d)
            {
                if (vertexId.IsValid && !vertexId.IsErased && !vertexId.IsNull)
                {
                    vertexIds.Add(vertexId);
                }
            }

            // A polyline with no usable vertices cannot be extended and is logged as an error.
            if (vertexIds.Count == 0)
            {
                _logger.LogError("ExtendCurveHandler.ExtendPolyline3dGeometry", "Polyline3d has no valid vertices", null, null);
                return false;
            }

            // Get first and last vertices without loading the entire polyline
            ObjectId firstVertexId = vertexIds[0];
            ObjectId lastVertexId = vertexIds[vertexIds.Count - 1];

            // Update the specified end vertex
            if (extendFromStart)
            {
                // Only the end vertex is opened for write, through the given transaction, so the
                // edit commits or rolls back with it.
                var firstVertex = tr.GetObject(firstVertexId, OpenMode.ForWrite) as PolylineVertex3d;

                if (firstVertex != null)
                {
                    // Check if the change is significant enough
                    if (!HasPointChanged(firstVertex.Position, intersection))
                        return false;

                    firstVertex.Position = intersection;
                    return true;
                }
            }
            else
            {
                var lastVertex = tr.GetObject(lastVertexId, OpenMode.ForWrite) as PolylineVertex3d;

                if (lastVertex != null)
                {
                    // Check if the change is significant enough
                    if (!HasPointChanged(lastVertex.Position, intersection))
                        return false;

                    lastVertex.Position = intersection;
                    return true;
                }
            }

            // This is reached when the chosen vertex does not open as a PolylineVertex3d.
            return false;
        }

        /// <summary>
        /// A move counts only when it is strictly greater than GlobalEqualPointTolerance. A
        /// distance exactly equal to the tolerance is treated as no change, so the extend reports
        /// failure.
        /// </summary>
        private static bool HasPointChanged(Point3d current, Point3d next)
        {
            return current.DistanceTo(next) > DocumentManager.GlobalEqualPointTolerance;
        }
    }
}
