/*
 * Shortens one curve so that one of its ends lands where it crosses a second, cutting curve, and
 * reports the outcome as a TrimExtendResult carrying success, status, error text and how closely
 * the new end meets the crossing. The public entry checks the database and its transaction
 * manager, then routes the work either to a host-space trim or to an xref-definition trim. It
 * reuses the document's top transaction when one is open and otherwise starts, commits or aborts
 * its own. The host-space trim splits the curve at an interior intersection and copies the kept
 * piece back into the original entity, so its ObjectId survives. Xref curves are trimmed either
 * through a host clone whose result is written back into the definition under a file lock, or
 * directly inside the xref database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Resolvers;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Utils;  // For GetCurveLength

namespace EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Members such as Database, Editor, _logger, ValidateCurves, FindIntersection and
    /// MarkCurveGraphicsModified are used here without being declared, so they come from
    /// BaseTrimExtendHandler. Failures on the main paths come back as TrimExtendResult values with
    /// PromptStatus.Error rather than as thrown exceptions.
    /// </summary>
    public class TrimCurveHandler : BaseTrimExtendHandler
    {
        /// <summary>
        /// Shortens currentCurveId at the intersection between currentCurveId and testingCurveId
        /// FILTERED-ONLY VERSION: Shortens the specific curve that was targeted in the filtered pass
        /// Called when we need to trim the specific curve that caused the hanging issue (one-way only)
        /// </summary>
        /// <param name="hangNodeReferenceWcs">Hanging end (WCS). Used to pick which split segment is kept.</param>
        /// <param name="forceHostSpaceTrim">When true, skip the xref branch and run the host-space trim directly.
        /// Used by the xref trim path on a clone of the definition curve appended to the host drawing, so the
        /// trim works off plan positions and the result can be written back into the xref.</param>
        public EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult ShortenCurveAtIntersection(ObjectId currentCurveId, ObjectId testingCurveId, EdgeWrapperBase edgeWrapper = null, Point3d? hangNodeReferenceWcs = null, bool forceHostSpaceTrim = false)
        {
            // Logs both handles and whether an edge wrapper came in before any validation runs, so
            // even calls that fail at the database checks leave a record of which pair was
            // attempted.
            _logger.LogOperation("TrimCurveHandler.ShortenCurveAtIntersection", "=== STARTING SHORTEN CURVE AT INTERSECTION ===",
                new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() },
                    { "EdgeWrapperNull", edgeWrapper == null },
                    { "EdgeWrapperHandleId", edgeWrapper?.HandleId ?? "null" }
                });

            // With no database there is nothing to open curves from. The call returns an error
            // result immediately, and no transaction is started or touched.
            if (Database == null)
            {
                _logger.LogError("TrimCurveHandler.ShortenCurveAtIntersection", "=== DATABASE IS NULL ===",
                    null, new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Database is not available. An active document is required."
                };
            }

            // Every path below opens objects through this transaction manager, either through its
            // TopTransaction or through StartTransaction. A missing manager is therefore reported
            // as an error result before any branch is chosen.
            if (Database.TransactionManager == null)
            {
                _logger.LogError("TrimCurveHandler.ShortenCurveAtIntersection", "=== TRANSACTION MANAGER IS NULL ===",
                    null, new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Transaction manager is not available."
                };
            }

            // The xref branch runs only when the caller has not forced host-space trimming and the
            // current curve belongs to an xref definition. ShortenXrefViaHostCloneWriteback
            // re-enters this method with forceHostSpaceTrim set to true for its host clone, so
            // that nested call always goes straight to the host-space trim.
            if (!forceHostSpaceTrim && BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(currentCurveId, Database))
            {
                // Xref definition curve: reuse the host's open top transaction for reading the cutting curve.
                var xrefHostTr = Database.TransactionManager.TopTransaction;
                // When the host already has an open top transaction, the xref trim works inside it
                // and leaves committing to whoever opened it.
                if (xrefHostTr != null)
                {
                    return ShortenXrefDefinitionCurveAtIntersection(currentCurveId, testingCurveId, edgeWrapper, xrefHostTr, hangNodeReferenceWcs);
                }

                _logger.LogOperation("TrimCurveHandler.ShortenCurveAtIntersection",
                    "Xref trim: no host TopTransaction — starting host transaction for cutting-curve read",
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() },
                    });
                // No transaction is open, so one is started here and disposed when the method
                // returns. It is committed only when the xref trim reports success and is aborted
                // otherwise, so host-side changes made during a failed attempt are discarded.
                using var hostTr = Database.TransactionManager.StartTransaction();
                var xrefResult = ShortenXrefDefinitionCurveAtIntersection(
                    currentCurveId, testingCurveId, edgeWrapper, hostTr, hangNodeReferenceWcs);
                if (xrefResult.Success)
                    hostTr.Commit();
                else
                    hostTr.Abort();
                return xrefResult;
            }

            // Host-space trim runs in the document's top transaction, or in a new one when none is open.
            var topTr = Database.TransactionManager.TopTransaction;
            // Same ownership rule as the xref branch: the method commits or aborts only a
            // transaction it started itself.
            if (topTr == null)
            {
                _logger.LogOperation("TrimCurveHandler.ShortenCurveAtIntersection",
                    "No TopTransaction — starting document transaction for DRTWRK trim",
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });
                // Because this transaction was just started and none was open before, it is the
                // top transaction for the duration of the call. Anything inside that asks for
                // TopTransaction sees this one.
                using var hostTr = Database.TransactionManager.StartTransaction();
                var result = ShortenHostSpaceCurveAtIntersection(hostTr, currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs);
                if (result.Success)
                    hostTr.Commit();
                else
                    hostTr.Abort();
                return result;
            }
            // The caller's transaction is passed through unchanged. Whether the trim persists
            // depends on the caller committing it, because the host-space trim never commits.
            return ShortenHostSpaceCurveAtIntersection(topTr, currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs);
        }

        /// <summary>
        /// Does all its reads and writes inside tr and never commits or aborts it. AutoCAD runtime,
        /// argument and null-reference exceptions are turned into error results, and exceptions of
        /// other types propagate to the caller.
        /// </summary>
        private EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult ShortenHostSpaceCurveAtIntersection(
            Transaction tr,
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Point3d? hangNodeReferenceWcs)
        {
            try
            {
                // trimTargetId starts as the incoming id but is passed by ref, so the helper can
                // redirect it to another curve in the current space. The error text mentions block
                // and xref curves. Later opens use trimTargetId, while the logs still report
                // currentCurveId.
                var trimTargetId = currentCurveId;
                if (!BlockExtractReviewGeometryHelper.TryEnsureEditableCurrentSpaceCurve(
                        tr, Database, edgeWrapper, ref trimTargetId, out var clonePreparationError))
                {
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = clonePreparationError ?? "Block/xref curve could not be prepared for trim."
                    };
                }

                // The current curve is opened for write because its geometry is overwritten in
                // place. The cutting curve is only read. Either cast yields null when the id is
                // not a Curve, and a non-null validation result from ValidateCurves is returned
                // as-is.
                var currentCurve = tr.GetObject(trimTargetId, OpenMode.ForWrite) as Curve;
                var testingCurve = tr.GetObject(testingCurveId, OpenMode.ForRead) as Curve;

                var validationError = ValidateCurves(currentCurve, testingCurve, "TrimCurveHandler");
                if (validationError != null)
                {
                    return validationError;
                }

                // Collect the intersection candidates, then pick one whose split parameter lies strictly inside
                // the curve (a split at an endpoint would remove nothing), preferring the candidate closest to
                // the hang-node reference.
                Point3d? intersection;
                int intersectionCandidateCount;
                using (Point3dCollection intersectionPoints = new Point3dCollection())
                {
                    // Intersect.OnBothOperands returns only points lying on both curves as they
                    // are, without extending either one, so an end that stops short of the cutting
                    // curve produces no candidate here.
                    currentCurve.IntersectWith(testingCurve, Intersect.OnBothOperands,
                        intersectionPoints, IntPtr.Zero, IntPtr.Zero);

                    // The candidate count is saved before the collection is disposed. It lets the
                    // error message tell "no crossing at all" (zero) apart from "crossings exist
                    // but all sit on an endpoint" (non-zero).
                    intersectionCandidateCount = intersectionPoints.Count;
                    intersection = SelectTrimIntersection(intersectionPoints, currentCurve, testingCurve,
                        hangNodeReferenceWcs);
                }

                // A null selection means either that there were no candidates or that every
                // candidate mapped to an endpoint parameter of the current curve.
                if (!intersection.HasValue)
                {
                    _logger.LogError("TrimCurveHandler.ShortenCurveAtIntersection", "=== NO USABLE INTERSECTION FOUND ===",
                        null, new Dictionary<string, object>
                        {
                            { "CurrentCurveId", currentCurveId.Handle.ToString() },
                            { "TestingCurveId", testingCurveId.Handle.ToString() },
                            { "CandidateCount", intersectionCandidateCount }
                        });
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = intersectionCandidateCount == 0
                            ? "No intersection found between the curves."
                            : "Every intersection sits on an endpoint of the curve being trimmed, so trimming would remove nothing.",
                        EndsMatched = false
                    };
                }

                // The chosen point is projected onto the curve with extend set to false before
                // asking for its parameter. GetParameterAtPoint expects a point on the curve, and
                // an intersection can sit slightly off it through floating-point noise.
                var closestPointComputed = currentCurve.GetClosestPointTo(intersection.Value, false);
                var param = currentCurve.GetParameterAtPoint(closestPointComputed);

                // Reject splits that would land on the curve's own endpoint. The split would create one
                // zero-length remnant and remove nothing.
                if (HangSideResolver.IsSplitParameterAtCurveEnd(currentCurve, param))
                {
                    _logger.LogError("TrimCurveHandler.ShortenCurveAtIntersection",
                        "=== SPLIT PARAMETER LIES ON A CURVE ENDPOINT — TRIM WOULD REMOVE NOTHING ===",
                        null, new Dictionary<string, object>
                        {
                            { "CurrentCurveId", currentCurveId.Handle.ToString() },
                            { "TestingCurveId", testingCurveId.Handle.ToString() },
                            { "IntersectionParam", param },
                            { "StartParam", currentCurve.StartParam },
                            { "EndParam", currentCurve.EndParam }
                        });
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "Intersection lies on an endpoint of the curve being trimmed, so the split would remove nothing.",
                        EndsMatched = false
                    };
                }

                // A single interior parameter should yield exactly two pieces. For example, a line
                // with parameters 0 to 1 split at 0.4 gives pieces spanning 0 to 0.4 and 0.4 to 1.
                var pars = new DoubleCollection();
                pars.Add(param);
                var splitCurves = currentCurve.GetSplitCurves(pars);

                // The pieces are not in the database. They are disposed before the error result
                // returns, so a split that produced one or three pieces does not leave them alive.
                if (splitCurves.Count != 2)
                {
                    CleanupSplitCurves(splitCurves);
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = $"Expected 2 curves after split, got {splitCurves.Count}."
                    };
                }

                // STEP 12: Update the ORIGINAL curve in place with the kept segment data
                // This preserves the original ObjectId.
                var firstCurve = splitCurves[0] as Curve;
                var secondCurve = splitCurves[1] as Curve;
                // The hang reference stays in WCS here because the host curve, and therefore both
                // split pieces, are already in world coordinates.
                Point3d? hangRefForPick = null;
                if (hangNodeReferenceWcs.HasValue)
                    hangRefForPick = hangNodeReferenceWcs.Value;
                // Which piece survives is decided by HangSideResolver from the two pieces and the
                // optional hang reference. When no reference is given, its own rule applies.
                var segmentToKeep = HangSideResolver.PickSegmentToKeepAfterSplit(firstCurve, secondCurve, hangRefForPick);
                // Instead of erasing the original and adding a piece, the kept geometry is copied
                // into the existing entity, so its ObjectId and entity properties stay the same.
                // The intersection is passed along so the trimmed end can be snapped onto it.
                var success = UpdateCurveGeometry(currentCurve, segmentToKeep, intersection.Value, tr);

                // The split pieces are disposed whether or not the update succeeded. Their
                // geometry has already been copied.
                CleanupSplitCurves(splitCurves);

                // Measure-after-apply coincidence check: the trimmed end must now coincide with the
                // intersection within the tolerance that drove detection.
                var trimmedEnd = intersection.Value;
                // The coincidence distance is the smaller of the distances from the intersection
                // to the curve's two ends after the update. For example, ends 0.0004 and 42.1 away
                // give 0.0004, which counts as matched under any tolerance of at least that size.
                double coincidenceDist = Math.Min(trimmedEnd.DistanceTo(currentCurve.StartPoint),
                    trimmedEnd.DistanceTo(currentCurve.EndPoint));
                // EndsMatched also requires that the geometry update itself succeeded, so a failed
                // update never reports matched ends even if an old end happened to sit near the
                // intersection.
                bool endsMatched = success && coincidenceDist <= DocumentManager.HangResolvedTolerance;
                _logger.LogOperation("TrimCurveHandler.Coincidence", "Measured end coincidence after trim",
                    new Dictionary<string, object>
                    {
                        { "Coincidence", coincidenceDist },
                        { "Threshold", DocumentManager.HangResolvedTolerance },
                        { "EndsMatched", endsMatched },
                        { "Updated", success }
                    });

                if (success)
                {
                    // The edge wrapper is refreshed from the shortened curve only on success, so a
                    // failed trim leaves the wrapper describing the untouched curve.
                    if (edgeWrapper != null)
                    {
                        CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening(edgeWrapper, currentCurve, tr);
                    }

                    // GetCurveLength comes from the Utils extension methods and is used here only
                    // for the debug message.
                    var firstLength = currentCurve.GetCurveLength();
                    Loggers.GradingFeatureLinesLogger.Debug($"\nCurve successfully shortened in-place. Kept segment length: {firstLength:F2}");
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = true,
                        Status = PromptStatus.OK,
                        ErrorMessage = null,
                        CoincidenceDistance = coincidenceDist,
                        EndsMatched = endsMatched
                    };
                }
                else
                {
                    // A failed update still reports the measured distance, taken from whatever
                    // state the curve was left in, but EndsMatched is forced to false.
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "Failed to update curve geometry in-place.",
                        CoincidenceDistance = coincidenceDist,
                        EndsMatched = false
                    };
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // AutoCAD runtime errors raised by IntersectWith, GetParameterAtPoint,
                // GetSplitCurves or the entity setters reach only the debug logger, not _logger,
                // and their message becomes the result's error text.
                Loggers.GradingFeatureLinesLogger.Debug("\nError in ShortenCurveAtIntersection: " + ex.Message);
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                };
            }
            catch (ArgumentException ex)
            {
                // Argument errors are logged through _logger with both handles and the exception
                // before being returned as an error result.
                _logger.LogError("TrimCurveHandler.ShortenCurveAtIntersection", "=== ERROR IN SHORTEN CURVE AT INTERSECTION ===",
                    ex, new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() },
                        { "ExceptionMessage", ex.Message }
                    });
                Loggers.GradingFeatureLinesLogger.Debug($"\nError in ShortenCurveAtIntersection: {ex.Message}");
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                };
            }
            catch (NullReferenceException ex)
            {
                // Null-reference errors, such as an edge wrapper or a split piece that cast to
                // null being dereferenced further down, get the same logging and error result as
                // argument errors.
                _logger.LogError("TrimCurveHandler.ShortenCurveAtIntersection", "=== ERROR IN SHORTEN CURVE AT INTERSECTION ===",
                    ex, new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() },
                        { "ExceptionMessage", ex.Message }
                    });
                Loggers.GradingFeatureLinesLogger.Debug($"\nError in ShortenCurveAtIntersection: {ex.Message}");
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Plan A: <paramref name="hostPlanSegs"/> contiguous plan chord in host WCS — intersect lot span without using live xref <see cref="Entity.IntersectWith"/>.
        /// </summary>
        private static Point3d? TryWcsIntersectEdgeWrapperWithHostPlanSegments(
            EdgeWrapperBase edgeWrapper,
            IReadOnlyList<(Point3d A, Point3d B)> hostPlanSegs)
        {
            // Returns null unless the edge wrapper has both endpoints and there is at least one
            // host plan segment. It serves as a fallback intersection source when the xref curve's
            // own chord does not cross the host segments.
            if (edgeWrapper?.StartPoint == null || edgeWrapper.EndPoint == null || hostPlanSegs == null || hostPlanSegs.Count == 0)
                return null;
            // The wrapper's endpoints are copied component by component into Point3d values, which
            // the proxy's intersection test takes as the lot span.
            var lp0 = new Point3d(edgeWrapper.StartPoint.X, edgeWrapper.StartPoint.Y, edgeWrapper.StartPoint.Z);
            var lp1 = new Point3d(edgeWrapper.EndPoint.X, edgeWrapper.EndPoint.Y, edgeWrapper.EndPoint.Z);
            // The out point is used only when the proxy reports a hit. Otherwise the result is
            // null.
            return XrefTrimIntersectionProxy.TryIntersectPlanLotWithHostSegments(lp0, lp1, hostPlanSegs, out var w)
                ? w
                : null;
        }

        /// <summary>
        /// Applies the same shortening logic to a lot line stored in an <b>xref definition</b> (not in model space).
        /// Either trims a host clone and writes the result back, or trims the curve directly in the xref database.
        /// </summary>
        private EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult ShortenXrefDefinitionCurveAtIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs = null)
        {
            // The xref database is taken from the curve's own ObjectId, so every later open of the
            // definition curve goes through that database rather than the host's.
            var xrefDb = currentCurveId.Database;
            // Definition coordinates are mapped to world through the wrapper's
            // BlockDefinitionToWorld matrix. Without a wrapper the identity is used, so definition
            // coordinates are treated as world coordinates.
            var defToWorld = edgeWrapper != null ? edgeWrapper.BlockDefinitionToWorld : Matrix3d.Identity;
            Matrix3d worldToDef;
            try
            {
                // A matrix that cannot be inverted, for example one with a zero scale, makes
                // Inverse throw. That is reported as a mapping error before anything is opened or
                // changed.
                worldToDef = defToWorld.Inverse();
            }
            catch (Exception)
            {
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Could not map between xref definition and world coordinates for trim."
                };
            }

            // The host <paramref name="hostTr"/> belongs to the host database, so keep the working database on the host
            // for the duration of this call and restore it afterwards.
            var hostWorking = Database;
            try
            {
                if (!ReferenceEquals(HostApplicationServices.WorkingDatabase, hostWorking))
                    HostApplicationServices.WorkingDatabase = hostWorking;

                bool chordFromHostClone = false;
                bool hostCloneAttemptedButEmpty = false;
                var hostPlanSegs = new List<(Point3d A, Point3d B)>();
                try
                {
                    // The cutting curve is opened through the host transaction without opening
                    // erased objects. Once it opens as a Curve, the attempted flag is set before
                    // its plan segments are collected, and the chord flag becomes true only when
                    // at least one segment came out.
                    if (hostTr != null && testingCurveId.IsValid && !testingCurveId.IsNull
                        && hostTr.GetObject(testingCurveId, OpenMode.ForRead, false) is Curve hostCutCrv)
                    {
                        hostCloneAttemptedButEmpty = true;
                        XrefTrimIntersectionProxy.CollectPlanSegmentsFromHostCurve(hostCutCrv, hostPlanSegs);
                        chordFromHostClone = hostPlanSegs.Count > 0;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // A runtime failure here is only logged. The two flags keep whatever values
                    // they had reached when the exception was thrown.
                    _logger.LogOperation("TrimCurveHandler.XrefHostCuttingChord",
                        "Failed to read host cutting curve or collect plan segments (continuing without host chord).",
                        new Dictionary<string, object> { { "Message", ex.Message } });
                }

                // When the cutting curve lives in the host, corridor geometry comes only from
                // <paramref name="hostPlanSegs"/>; a host curve without a usable span cannot be trimmed against.
                if (hostCloneAttemptedButEmpty && !chordFromHostClone)
                {
                    // This also fires when segment collection threw after the host curve had
                    // opened, because the attempted flag was already set at that point while no
                    // segments were recorded.
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "The cutting curve in the host drawing is degenerate (no usable span for intersection).",
                    };
                }

                // Write-back through a host clone is chosen when the host cutting curve produced
                // plan segments. Otherwise a second probe chooses it when the testing curve opens
                // in the host and is not itself an xref definition curve. With a null hostTr it
                // stays false.
                bool useHostCloneWriteback = false;
                if (hostTr != null)
                {
                    if (chordFromHostClone)
                    {
                        useHostCloneWriteback = true;
                    }
                    else
                    {
                        try
                        {
                            // IsXrefDefinitionCurve is checked against the host database,
                            // mirroring the check the public entry makes on the current curve.
                            if (hostTr.GetObject(testingCurveId, OpenMode.ForRead, false) is Curve hostCut
                                && !BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(testingCurveId, this.Database))
                            {
                                useHostCloneWriteback = true;
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            // A failed probe leaves useHostCloneWriteback false, so the trim falls
                            // through to the xref-database-only path.
                            _logger.LogOperation("TrimCurveHandler.XrefHostCloneWritebackProbe",
                                "Host clone writeback probe failed (falling back to definition-space shorten).",
                                new Dictionary<string, object> { { "Message", ex.Message } });
                        }
                    }
                }

                try
                {
                    if (useHostCloneWriteback)
                    {
                        // The write-back path gets both matrices: defToWorld to place the clone in
                        // the host and worldToDef to map the trimmed result back into definition
                        // coordinates.
                        return ShortenXrefViaHostCloneWriteback(
                            currentCurveId,
                            testingCurveId,
                            edgeWrapper,
                            hostTr,
                            hangNodeReferenceWcs,
                            xrefDb,
                            defToWorld,
                            worldToDef);
                    }

                    // The xref-only path also receives the chord flag and the host plan segments,
                    // which decide whether it intersects in world coordinates or inside the xref
                    // database.
                    return ShortenXrefDefinitionCurveInXrefDatabaseOnly(
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hangNodeReferenceWcs,
                        xrefDb,
                        defToWorld,
                        worldToDef,
                        chordFromHostClone,
                        hostPlanSegs);
                }
                catch (Exception ex)
                {
                    // Any exception from either path, not only AutoCAD runtime errors, becomes an
                    // error result here, and it is logged only to the debug logger.
                    GradingFeatureLinesLogger.Debug("\nError shortening xref definition curve: " + ex.Message);
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = ex.Message
                    };
                }
            }
            finally
            {
                // Runs on every exit, including the early degenerate-curve return, so the host is
                // the working database when the method returns.
                if (!ReferenceEquals(HostApplicationServices.WorkingDatabase, hostWorking))
                    HostApplicationServices.WorkingDatabase = hostWorking;
            }
        }

        /// <summary>
        /// Clones the xref curve into the host, runs the host-space trim pipeline on the clone, and writes
        /// the trimmed world geometry back into the xref definition. The definition curve <paramref name="xrefDefinitionCurveId"/>
        /// stays untouched until write-back — if anything fails before that, it is unchanged and the clone is erased.
        /// </summary>
        private EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult ShortenXrefViaHostCloneWriteback(
            ObjectId xrefDefinitionCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs,
            Database xrefDb,
            Matrix3d defToWorld,
            Matrix3d worldToDef)
        {
            // The clone is added to the host through hostTr, positioned with defToWorld. If
            // cloning fails, nothing in the xref has been changed and the helper's error text is
            // returned.
            if (!BlockExtractReviewGeometryHelper.TryAppendXrefDefinitionCurveCloneToHost(
                    hostTr, Database, xrefDefinitionCurveId, defToWorld,
                    out var clonedCurveId, out var cloneError))
            {
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = cloneError ?? "Could not clone the xref lot line into the host drawing for trim."
                };
            }

            // The wrapper's ObjectId is pointed at the clone so that the nested host-space trim,
            // including its edge-wrapper refresh, works on the clone. The original id is restored
            // in finally, even if the nested trim throws.
            var originalEdgeWrapperId = ObjectId.Null;
            if (edgeWrapper != null)
            {
                originalEdgeWrapperId = edgeWrapper.ObjectId;
                edgeWrapper.ObjectId = clonedCurveId;
            }

            Curve trimmedWorldCopy = null;
            List<Point3d> detachedPl3Wcs = null;
            EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult trimResult;
            try
            {
                // Run the host-space pipeline on the clone. <c>forceHostSpaceTrim: true</c> skips the xref branch.
                trimResult = ShortenCurveAtIntersection(clonedCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, forceHostSpaceTrim: true);
            }
            finally
            {
                if (edgeWrapper != null)
                    edgeWrapper.ObjectId = originalEdgeWrapperId;
            }

            // Snapshot a detached copy of the trimmed clone (and its PL3 WCS vertices) BEFORE erasing it.
            try
            {
                // The detached copy, together with its vertex list, is taken only after a
                // successful trim and before the clone is erased, because the write-back needs the
                // trimmed world geometry once the clone is gone.
                if (trimResult.Success && hostTr.GetObject(clonedCurveId, OpenMode.ForRead, false) is Curve trimmedClone)
                {
                    trimmedWorldCopy = CurveGeometryUpdater.TryCreateDetachedCurveCopy(trimmedClone, hostTr, out detachedPl3Wcs);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // A failed copy is logged and leaves trimmedWorldCopy null, which is turned into
                // an error result further down.
                _logger.LogError("TrimCurveHandler.ShortenXrefViaHostCloneWriteback",
                    "Failed to create detached curve copy for xref write-back.", ex);
            }

            // Erase the temporary host clone.
            try
            {
                // The clone is erased whether the trim succeeded or not. GetObject returning null
                // is absorbed by the null-conditional call, and a runtime failure during erase is
                // logged as non-fatal.
                hostTr.GetObject(clonedCurveId, OpenMode.ForWrite, false)?.Erase();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError("TrimCurveHandler.ShortenXrefViaHostCloneWriteback",
                    "Failed to erase temporary host clone after trim (non-fatal).", ex);
            }

            // When the nested trim failed, its own result is returned unchanged. The xref
            // definition curve has not been touched on this path.
            if (!trimResult.Success)
            {
                return trimResult;
            }

            // Reached when the trim succeeded but the copy could not be made or threw. The
            // definition is still unchanged, and the caller's abort discards the host-side work.
            if (trimmedWorldCopy == null)
            {
                return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Trim reported success but the host clone could not be copied for write-back to the xref."
                };
            }

            // The detached copy is disposed after write-back, whatever the outcome.
            using (trimmedWorldCopy)
            {
                // The lambda runs inside the xref file lock, and its return value becomes the
                // write-back result. Its transaction on the xref database is committed only after
                // the geometry has been replaced. Early returns leave the using block uncommitted,
                // so those changes are rolled back.
                var writeback = BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(xrefDb, () =>
                {
                    // Write the trimmed curve's state into the xref definition, mapping world coordinates to
                    // definition coordinates through <c>worldToDef</c>.
                    using (var xrefTr = xrefDb.TransactionManager.StartTransaction())
                    {
                        var xrefDefSeg = xrefTr.GetObject(xrefDefinitionCurveId, OpenMode.ForWrite) as Curve;
                        if (xrefDefSeg == null)
                        {
                            return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not open xref definition curve for write-back."
                            };
                        }

                        // The trimmed world geometry is mapped into definition coordinates with
                        // worldToDef. The host transaction and the vertex list captured from the
                        // clone are also supplied to the replacement.
                        if (!CurveGeometryUpdater.TryReplaceDefinitionCurveFromWorldClone(
                                xrefDefSeg, trimmedWorldCopy, worldToDef, xrefTr, hostTr, detachedPl3Wcs))
                        {
                            return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not apply trimmed geometry to the xref definition curve."
                            };
                        }

                        // The wrapper is refreshed from the definition curve mapped through
                        // defToWorld, so it ends up holding world positions that match the
                        // written-back curve.
                        if (edgeWrapper != null)
                            CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(edgeWrapper, xrefDefSeg, defToWorld);

                        xrefTr.Commit();
                    }

                    // The coincidence distance and EndsMatched come from the trim on the host
                    // clone. They are not measured again on the definition curve after write-back.
                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = true,
                        Status = PromptStatus.OK,
                        ErrorMessage = null,
                        CoincidenceDistance = trimResult.CoincidenceDistance,
                        EndsMatched = trimResult.EndsMatched,
                    };
                });

                if (writeback.Success)
                {
                    // The command-line message goes out only after a successful write-back.
                    BlockExtractReviewGeometryHelper.TryWriteXrefPersistCommandLineMessage(
                        this.Editor, xrefDb, this.Database, "shortened");
                }
                return writeback;
            }
        }

        /// <summary>
        /// Trims the definition curve entirely inside one xref transaction under the file lock. The
        /// intersection is found either in world coordinates against host plan segments or in
        /// definition coordinates between two curves that both live in the xref database.
        /// </summary>
        private EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult ShortenXrefDefinitionCurveInXrefDatabaseOnly(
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
            var result = BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(xrefDb, () =>
            {
                using (var xrefTr = xrefDb.TransactionManager.StartTransaction())
                {
                    // The definition curve is first opened for read only. It is reopened for write
                    // once a usable intersection is known.
                    var currentInXref = xrefTr.GetObject(currentCurveId, OpenMode.ForRead) as Curve;
                    if (currentInXref == null)
                    {
                        return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Could not open xref definition curve for read."
                        };
                    }

                    Point3d? intersection = null;
                    if (haveHostCuttingChord)
                    {
                        // A curve without a non-degenerate chord cannot be intersected with the
                        // host segments, so it fails here before any geometry is changed.
                        if (!XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(currentInXref, out var p0, out var p1))
                        {
                            return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "The lot line in the xref is degenerate (no usable span for intersection).",
                            };
                        }

                        // Both chord endpoints are taken into world coordinates, because the host
                        // plan segments are in world coordinates.
                        var wc0 = p0.TransformBy(defToWorld);
                        var wc1 = p1.TransformBy(defToWorld);
                        // Intersect the lot chord with the host plan segments in world coordinates instead of calling
                        // <see cref="Entity.IntersectWith"/> across the xref and host databases.
                        if (XrefTrimIntersectionProxy.TryIntersectPlanLotWithHostSegments(wc0, wc1, hostPlanSegments, out var ptW))
                            intersection = ptW;
                        if (!intersection.HasValue)
                        {
                            // When the lot chord misses the host segments, the edge wrapper's
                            // stored endpoints are tried as the lot span instead.
                            var pEdge = TryWcsIntersectEdgeWrapperWithHostPlanSegments(edgeWrapper, hostPlanSegments);
                            if (pEdge.HasValue)
                                intersection = pEdge;
                        }
                    }
                    else
                    {
                        // Without a host chord, the testing curve is opened through the xref
                        // transaction, so both curves share the definition's coordinate system.
                        var testingInXref = xrefTr.GetObject(testingCurveId, OpenMode.ForRead, false) as Curve;
                        if (testingInXref == null)
                        {
                            return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not read testing curve in host transaction or in the xref source drawing."
                            };
                        }

                        // When both curves expose a non-degenerate plan chord, intersect temporary <see cref="Line"/>s
                        // instead of the xref definition curves themselves.
                        if (XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(currentInXref, out var c0, out var c1)
                            && XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(testingInXref, out var t0, out var t1))
                        {
                            // When both curves yield chord endpoints, each is replaced by a
                            // temporary Line between those points. The lines are not in the
                            // database and are disposed at the end of this block.
                            using var currentChord = new Line(c0, c1);
                            using var testingChord = new Line(t0, t1);
                            intersection = FindIntersection(currentChord, testingChord, out _);
                        }
                        else
                        {
                            try
                            {
                                // Otherwise the definition curves themselves are intersected
                                // through FindIntersection, and an AutoCAD runtime error there is
                                // treated as no intersection.
                                intersection = FindIntersection(currentInXref, testingInXref, out _);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                intersection = null;
                            }
                        }
                    }

                    if (!intersection.HasValue)
                    {
                        return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "No intersection found between the curves."
                        };
                    }

                    // Only a world-space result needs mapping back to definition coordinates. For
                    // example, if defToWorld translates by (100, 50, 0), a world hit at (130, 60,
                    // 0) becomes (30, 10, 0). A result found inside the xref is already in
                    // definition coordinates.
                    var trimPtDef = haveHostCuttingChord
                        ? intersection.Value.TransformBy(worldToDef)
                        : intersection.Value;

                    // Opening the same object for write in the same transaction upgrades it, so
                    // the curve read above and this one are the same entity.
                    var currentInXrefForWrite = xrefTr.GetObject(currentCurveId, OpenMode.ForWrite) as Curve;
                    if (currentInXrefForWrite == null)
                    {
                        return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Could not open xref definition curve for write."
                        };
                    }

                    var cpDef = currentInXrefForWrite.GetClosestPointTo(trimPtDef, false);
                    var param = currentInXrefForWrite.GetParameterAtPoint(cpDef);

                    // Unlike the host path, there is no earlier candidate filtering here, so this
                    // check alone rejects a hit that falls on the curve's start or end parameter.
                    if (HangSideResolver.IsSplitParameterAtCurveEnd(currentInXrefForWrite, param))
                    {
                        _logger.LogError("TrimCurveHandler.ShortenXrefDefinitionCurveInXrefDatabaseOnly",
                            "=== SPLIT PARAMETER LIES ON A CURVE ENDPOINT — TRIM WOULD REMOVE NOTHING ===",
                            null, new Dictionary<string, object>
                            {
                                { "IntersectionParam", param },
                                { "StartParam", currentInXrefForWrite.StartParam },
                                { "EndParam", currentInXrefForWrite.EndParam }
                            });
                        return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Intersection lies on an endpoint of the xref curve being trimmed, so the split would remove nothing.",
                            EndsMatched = false
                        };
                    }

                    var pars = new DoubleCollection();
                    pars.Add(param);
                    var splitCurves = currentInXrefForWrite.GetSplitCurves(pars);

                    if (splitCurves.Count != 2)
                    {
                        // As in the host path, split pieces outside the database are disposed
                        // before a wrong piece count is reported.
                        CleanupSplitCurves(splitCurves);
                        return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = $"Expected 2 curves after split, got {splitCurves.Count}."
                        };
                    }

                    var firstCurve = splitCurves[0] as Curve;
                    var secondCurve = splitCurves[1] as Curve;
                    Point3d? hangRefForPick = null;
                    if (hangNodeReferenceWcs.HasValue)
                        hangRefForPick = hangNodeReferenceWcs.Value.TransformBy(worldToDef);
                    var segmentToKeep = HangSideResolver.PickSegmentToKeepAfterSplit(firstCurve, secondCurve, hangRefForPick);
                    // The trim point is passed in definition coordinates, matching the curve being
                    // updated, so the endpoint snap happens in the same space.
                    var success = UpdateCurveGeometry(currentInXrefForWrite, segmentToKeep, trimPtDef, xrefTr);

                    CleanupSplitCurves(splitCurves);

                    // The trim point and both ends are mapped to world before measuring, so the
                    // distance is in the same units as the host path and is compared against the
                    // same tolerance, even when the definition is scaled.
                    var trimmedEnd = trimPtDef.TransformBy(defToWorld);
                    double coincidenceDist = Math.Min(trimmedEnd.DistanceTo(currentInXrefForWrite.StartPoint.TransformBy(defToWorld)),
                        trimmedEnd.DistanceTo(currentInXrefForWrite.EndPoint.TransformBy(defToWorld)));
                    bool endsMatched = success && coincidenceDist <= DocumentManager.HangResolvedTolerance;

                    // Returning here leaves the transaction uncommitted, so any partial geometry
                    // change to the definition curve is rolled back when it is disposed.
                    if (!success)
                    {
                        return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Failed to update xref curve geometry in-place.",
                            CoincidenceDistance = coincidenceDist,
                            EndsMatched = false
                        };
                    }

                    if (edgeWrapper != null)
                        CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(edgeWrapper, currentInXrefForWrite, defToWorld);

                    // Committing after the wrapper refresh means the xref change becomes permanent
                    // only once both the geometry update and the wrapper update have run.
                    xrefTr.Commit();

                    return new EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult
                    {
                        Success = true,
                        Status = PromptStatus.OK,
                        ErrorMessage = null,
                        CoincidenceDistance = coincidenceDist,
                        EndsMatched = endsMatched
                    };
                }
            });

            if (result.Success)
            {
                // The persistence message is written only on success, after the file lock has been
                // released.
                BlockExtractReviewGeometryHelper.TryWriteXrefPersistCommandLineMessage(
                    this.Editor, xrefDb, this.Database, "shortened");
            }
            return result;
        }

        /// <summary>
        /// Moves the line end nearer to <paramref name="intersection"/> onto its plan position, keeping that end's elevation.
        /// </summary>
        private static void SnapLineEndToIntersection(Line line, Point3d intersection)
        {
            // A null line is ignored, so the caller still reports success for the copy that
            // already happened.
            if (line == null)
                return;

            // The end nearer the intersection is moved, and a tie goes to the start. For example,
            // a start 0.002 away and an end 40 away moves the start to the intersection's X and Y
            // while keeping the start's own Z.
            bool snapStart = line.StartPoint.DistanceTo(intersection) <= line.EndPoint.DistanceTo(intersection);
            var endToSnap = snapStart ? line.StartPoint : line.EndPoint;
            var snapped = new Point3d(intersection.X, intersection.Y, endToSnap.Z);
            if (snapStart)
                line.StartPoint = snapped;
            else
                line.EndPoint = snapped;
        }

        /// <summary>
        /// Moves the polyline end vertex nearer to <paramref name="intersection"/> onto its plan position.
        /// </summary>
        private static void SnapPolylineEndToIntersection(Polyline polyline, Point3d intersection)
        {
            // Polylines with fewer than two vertices are left as they are. Otherwise the end
            // vertex nearer the intersection in X and Y is moved onto it, and a tie picks vertex
            // 0.
            if (polyline == null || polyline.NumberOfVertices < 2)
                return;

            int lastIndex = polyline.NumberOfVertices - 1;
            var target = new Point2d(intersection.X, intersection.Y);
            int index = polyline.GetPoint2dAt(0).GetDistanceTo(target) <= polyline.GetPoint2dAt(lastIndex).GetDistanceTo(target)
                ? 0
                : lastIndex;
            // SetPointAt takes only X and Y, so the polyline's elevation is not altered by the
            // intersection's Z.
            polyline.SetPointAt(index, target);
        }

        /// <summary>
        /// STEP 12: Updates the original curve's geometry with the kept segment data, snapped to the real intersection
        /// </summary>
        /// <param name="intersection">Intersection on the current curve, in the curve's own coordinates.</param>
        private bool UpdateCurveGeometry(Curve currentCurve, Curve segmentToKeep, Point3d intersection, Transaction tr)
        {
            // Geometry is copied only when the current curve and the kept piece have the same
            // supported type (Line, Arc, Polyline or Polyline3d). Any other pairing, including a
            // null kept piece, is logged and returns false.
            _logger.LogOperation("TrimCurveHandler.UpdateCurveGeometry", "STEP 12: Updating curve geometry in-place", new Dictionary<string, object>
            {
                { "CurrentCurveType", currentCurve.GetType().Name },
                { "SegmentToKeepType", segmentToKeep?.GetType().Name ?? "null" }
            });

            // Line
            if (currentCurve is Line currentLine && segmentToKeep is Line keepLine)
            {
                // Both endpoints are replaced by those of the kept piece before the snap adjusts
                // whichever of them lies nearer the intersection.
                currentLine.StartPoint = keepLine.StartPoint;
                currentLine.EndPoint = keepLine.EndPoint;
                // Belt + suspenders: after copying the kept geometry, force the trimmed endpoint onto the
                // intersection so floating-point noise from the split does not leave it just outside
                // DocumentManager.HangResolvedTolerance.
                SnapLineEndToIntersection(currentLine, intersection);
                MarkCurveGraphicsModified(currentLine, "TrimCurveHandler.UpdateCurveGeometry");
                return true;
            }

            if (currentCurve is Arc currentArc && segmentToKeep is Arc keepArc)
            {
                // Arcs are updated through centre, radius and both angles, and no endpoint snap is
                // applied afterwards.
                currentArc.Center = keepArc.Center;
                currentArc.Radius = keepArc.Radius;
                currentArc.StartAngle = keepArc.StartAngle;
                currentArc.EndAngle = keepArc.EndAngle;
                MarkCurveGraphicsModified(currentArc, "TrimCurveHandler.UpdateCurveGeometry");
                return true;
            }

            if (currentCurve is Polyline currentPoly && segmentToKeep is Polyline keepPoly)
            {
                // Vertices are removed from the end until only vertex 0 remains. That vertex is
                // then overwritten, so the entity keeps at least one vertex throughout the update.
                while (currentPoly.NumberOfVertices > 1)
                {
                    currentPoly.RemoveVertexAt(currentPoly.NumberOfVertices - 1);
                }
                // The position, bulge and widths of vertex 0 are copied from the kept piece.
                currentPoly.SetPointAt(0, new Point2d(keepPoly.GetPoint2dAt(0).X, keepPoly.GetPoint2dAt(0).Y));
                currentPoly.SetBulgeAt(0, keepPoly.GetBulgeAt(0));
                currentPoly.SetStartWidthAt(0, keepPoly.GetStartWidthAt(0));
                currentPoly.SetEndWidthAt(0, keepPoly.GetEndWidthAt(0));

                // Each insertion index equals the current vertex count, so every call appends. For
                // example, a kept piece with three vertices ends up as vertex 0 overwritten plus
                // vertices 1 and 2 added.
                for (int i = 1; i < keepPoly.NumberOfVertices; i++)
                {
                    currentPoly.AddVertexAt(i,
                        keepPoly.GetPoint2dAt(i),
                        keepPoly.GetBulgeAt(i),
                        keepPoly.GetStartWidthAt(i),
                        keepPoly.GetEndWidthAt(i));
                }

                // The snap runs after all vertices are copied, so it compares the final first and
                // last vertices with the intersection.
                SnapPolylineEndToIntersection(currentPoly, intersection);
                MarkCurveGraphicsModified(currentPoly, "TrimCurveHandler.UpdateCurveGeometry");
                return true;
            }

            if (currentCurve is Polyline3d currentPoly3d && segmentToKeep is Polyline3d keepPoly3d)
            {
                // 3D polylines are edited through their vertex objects in the transaction instead
                // of being rebuilt from the kept piece, and graphics are marked modified only when
                // that edit succeeds.
                var ok = UpdatePolyline3dGeometry(currentPoly3d, keepPoly3d, intersection, tr);
                if (ok)
                    MarkCurveGraphicsModified(currentPoly3d, "TrimCurveHandler.UpdateCurveGeometry");
                return ok;
            }

            _logger.LogError("TrimCurveHandler.UpdateCurveGeometry", "=== UNSUPPORTED CURVE TYPE ===",
                null, new Dictionary<string, object>
                {
                    { "CurrentCurveType", currentCurve.GetType().Name },
                    { "SegmentToKeepType", segmentToKeep?.GetType().Name ?? "null" }
                });
            return false;
        }

        /// <summary>
        /// STEP 12D: Updates Polyline3d geometry by trimming the start or end side onto the intersection point,
        /// depending on which end of keepPoly3d lies at the intersection
        /// </summary>
        private bool UpdatePolyline3dGeometry(Polyline3d currentPoly3d, Polyline3d keepPoly3d, Point3d intersection, Transaction tr)
        {
            _logger.LogOperation("TrimCurveHandler.UpdatePolyline3dGeometry", "STEP 12D: Updating Polyline3d geometry", new Dictionary<string, object>
            {
                { "OriginalVertices", currentPoly3d.Length },
                { "SegmentToKeepVertices", keepPoly3d.Length }
            });

            // The kept piece's distances from the intersection decide which side of the original
            // 3D polyline is cut. Its end lying at the intersection marks where the kept part
            // meets the cut.
            var keepStartDist = intersection.DistanceTo(keepPoly3d.StartPoint);
            var keepEndDist = intersection.DistanceTo(keepPoly3d.EndPoint);
            // keepFromStart picks which side of the original 3D polyline is trimmed; vertices on
            // the discarded side are erased and the vertex next to the split is relocated.
            // For example, if the kept piece starts 0.0 from the intersection and ends 40.0 away,
            // the start side is trimmed.
            var keepFromStart = keepStartDist <= keepEndDist;
            // For a simple 3D polyline, the integer part of the parameter indexes the segment. A
            // value of 2.4 lies between vertices 2 and 3.
            var splitParam = currentPoly3d.GetParameterAtPoint(currentPoly3d.GetClosestPointTo(intersection, false));

            // Enumerating the Polyline3d yields vertex ObjectIds. Erased or null ids are skipped
            // so that list indices follow the live vertices.
            var vertexList = new System.Collections.Generic.List<ObjectId>();
            foreach (ObjectId vertexId in currentPoly3d)
            {
                if (vertexId.IsValid && !vertexId.IsErased && !vertexId.IsNull)
                {
                    vertexList.Add(vertexId);
                }
            }

            if (vertexList.Count == 0)
            {
                _logger.LogError("TrimCurveHandler.UpdatePolyline3dGeometry", "Polyline3d has no valid vertices", null);
                return false;
            }

            if (keepFromStart)
            {
                // On the start side, every vertex before floor(splitParam) is erased and that
                // vertex is moved to the intersection. With 2.4, vertices 0 and 1 go and vertex 2
                // becomes the new start. With exactly 2.0, the same two go.
                int moveIndex = (int)Math.Floor(splitParam);
                for (int i = 0; i < moveIndex; i++)
                    tr.GetObject(vertexList[i], OpenMode.ForWrite).Erase();
                var firstVertexId = vertexList[moveIndex];
                var firstVertex = tr.GetObject(firstVertexId, OpenMode.ForWrite) as PolylineVertex3d;
                if (firstVertex != null)
                {
                    firstVertex.Position = new Point3d(intersection.X, intersection.Y, intersection.Z);
                    return true;
                }
            }
            else
            {
                // On the end side, every vertex after ceil(splitParam) is erased and that vertex
                // is moved to the intersection. With 2.4 on five vertices, vertex 4 goes and
                // vertex 3 becomes the new end.
                int moveIndex = (int)Math.Ceiling(splitParam);
                for (int i = moveIndex + 1; i < vertexList.Count; i++)
                    tr.GetObject(vertexList[i], OpenMode.ForWrite).Erase();
                var lastVertexId = vertexList[moveIndex];
                var lastVertex = tr.GetObject(lastVertexId, OpenMode.ForWrite) as PolylineVertex3d;
                if (lastVertex != null)
                {
                    lastVertex.Position = new Point3d(intersection.X, intersection.Y, intersection.Z);
                    return true;
                }
            }

            // Reached when the vertex to move does not open as a PolylineVertex3d. The erasures
            // above have already happened within the transaction.
            return false;
        }

        /// <summary>
        /// The split pieces returned by GetSplitCurves are not in the database, so they are
        /// disposed here once their geometry has been copied or rejected.
        /// </summary>
        private void CleanupSplitCurves(DBObjectCollection splitCurves)
        {
            foreach (DBObject curve in splitCurves)
            {
                if (curve is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Picks the intersection candidate whose split parameter is strictly interior to the current curve.
        /// Candidates near an endpoint of the testing curve are snapped onto it first. With <paramref name="preferNear"/>
        /// (typically the hang endpoint) the interior candidate closest to it wins; otherwise the first interior candidate.
        /// </summary>
        /// <returns>Chosen intersection in WCS, or null when every candidate hits an endpoint.</returns>
        private static Point3d? SelectTrimIntersection(Point3dCollection pts,
            Curve currentCurve, Curve testingCurve, Point3d? preferNear)
        {
            // An empty or null collection yields null, which the caller reports as "no
            // intersection found".
            if (pts == null || pts.Count == 0)
                return null;

            Point3d? best = null;
            double bestScore = double.MaxValue;

            for (int idx = 0; idx < pts.Count; idx++)
            {
                var raw = pts[idx];
                // A candidate near an endpoint of the testing curve is moved onto that endpoint
                // and then projected back onto the current curve. If the projection throws, the
                // raw candidate is used instead.
                var candidate = HangSideResolver.SnapToNearbyEndpoint(raw, testingCurve);
                if (candidate != raw)
                {
                    try { candidate = currentCurve.GetClosestPointTo(candidate, false); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { candidate = raw; }
                }

                // Candidates whose parameter cannot be computed, or whose parameter is the current
                // curve's start or end, are skipped, because splitting there would remove nothing.
                if (!TryGetSplitParameter(currentCurve, candidate, out var param))
                    continue;
                if (HangSideResolver.IsSplitParameterAtCurveEnd(currentCurve, param))
                    continue;

                // Without a reference point, the first interior candidate in the collection's
                // order is returned at once.
                if (!preferNear.HasValue)
                    return candidate;

                // The score is the straight distance to the reference, and the strict comparison
                // keeps the earlier candidate on a tie. For example, candidates 3.0 and 7.5 away
                // from the hang end leave the 3.0 one.
                var score = candidate.DistanceTo(preferNear.Value);
                if (!best.HasValue || score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>Closest-point-then-GetParameterAtPoint pair that also gives up gracefully on edge-of-closure failures.</summary>
        private static bool TryGetSplitParameter(Curve curve, Point3d point, out double param)
        {
            // param is zero whenever the method returns false, so callers must check the return
            // value before using it.
            param = 0.0;
            try
            {
                var cp = curve.GetClosestPointTo(point, false);
                param = curve.GetParameterAtPoint(cp);
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }
    }
}
