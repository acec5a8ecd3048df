/*
 * Runs trim and extend fixes for hanging feature line ends by handing the geometry work to
 * TrimCurveHandler or ExtendCurveHandler and wrapping each call in a document transaction. The two
 * autofix entry points take the active document and pass a lambda that calls
 * ShortenCurveAtIntersection or ExtendCurveToIntersection into
 * ExecuteDirectTrimExtendInTransaction. After that they refresh the label event handlers and log
 * the outcome. The transaction helper calls Abort when the handler reports failure or a non-OK
 * status. From the autofix entry points, errors come back as a TrimExtendResult with Error status
 * rather than as exceptions, and the returned tasks are already completed.
 */
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Resolvers
{
    /// <summary>
    /// Handles trimming and extending of overlapping FeatureLines
    /// This class acts as a coordinator, delegating actual work to specialized operation classes
    /// </summary>
    public class HangingIssueResolver
    {
        /// <summary>
        /// One shared logger instance serves every static method here, and each entry is tagged
        /// with the class and method name.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Result class for trim/extend operations
        /// </summary>
        public class TrimExtendResult
        {
            /// <summary>
            /// Must be true together with Status OK for ExecuteDirectTrimExtendInTransaction to
            /// skip the abort; either one alone is not enough.
            /// </summary>
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Reuses the editor's prompt status; every failure result built in this class sets it
            /// to Error.
            /// </summary>
            public PromptStatus Status { get; set; }
            // Diagnostics (optional)
            public bool? EndsMatched { get; set; }
            /// <summary>
            /// These nullable diagnostics are never set in this class, so they stay null unless the
            /// handler fills them.
            /// </summary>
            public double? CoincidenceDistance { get; set; }
        }

        /// <summary>
        /// Shortens the current curve at its intersection with a provided feature line for autofix operations
        /// Uses direct database edits without UI recording
        /// </summary>
        /// <param name="currentCurveId">ObjectId of the curve to shorten</param>
        /// <param name="testingCurveId">ObjectId of the curve to trim at</param>
        /// <returns>TrimExtendResult with success status</returns>
        public static Task<TrimExtendResult> ShortenCurveAtIntersectionForAutofixAsync(ObjectId currentCurveId, ObjectId testingCurveId, EdgeWrapperBase edgeWrapper = null, Point3d? hangNodeReferenceWcs = null)
        {
            // Logs drawing handles rather than ObjectIds, because handles persist in the drawing
            // while ObjectIds are valid only for the session; EdgeWrapperNull records whether a
            // wrapper was passed for the handler to update.
            _logger.LogOperation("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                "=== STARTING SHORTEN CURVE AT INTERSECTION FOR AUTOFIX ===",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    {"CurrentCurveId", currentCurveId.Handle.ToString()},
                    {"TestingCurveId", testingCurveId.Handle.ToString()},
                    {"EdgeWrapperNull", edgeWrapper == null}
                });

            try
            {
                // Runs synchronously on the calling thread against the active document. If no
                // document is open, the helper returns a failure result instead of throwing.
                // forceHostSpaceTrim is not passed, so the handler receives false.
                var result = ExecuteDirectTrimExtendInTransaction(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument,
                    "direct_trim",
                    () => ShortenCurveAtIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs));
                // Guard against stale label pickers after direct DB modifications
                try
                {
                    // Runs whatever the trim result was, so handlers are refreshed after failed
                    // attempts too.
                    EVMENIX.Civil3D.Common.Handlers.LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                    _logger.LogOperation("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                        "Label event handlers refreshed after direct trim",
                        new System.Collections.Generic.Dictionary<string, object> { { "Operation", "direct_trim" }, { "Success", result.Success } });
                }
                catch (System.Exception ex)
                {
                    // Refresh errors are logged and swallowed, so they never change the trim
                    // result returned to the caller.
                    _logger.LogError("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync", "Error refreshing label event handlers after direct trim", ex);
                }

                _logger.LogOperation("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                    "=== SHORTEN CURVE AT INTERSECTION COMPLETED WITH DIRECT TRIM ===",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"Command", "direct_trim"},
                        {"Success", result.Success},
                        {"Status", result.Status.ToString()},
                        {"ErrorMessage", result.ErrorMessage ?? "none"}
                    });

                // The Task is already completed, so awaiting it adds no asynchrony.
                return Task.FromResult(result);
            }
            catch (System.Exception ex)
            {
                // Catches anything thrown by the transaction helper or the handler, including
                // exceptions leaving the transaction's using block, and turns it into a failure
                // result that carries only the exception message.
                _logger.LogError("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync", "Error in ShortenCurveAtIntersectionForAutofixAsync", ex,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"CurrentCurveId", currentCurveId.Handle.ToString()},
                        {"TestingCurveId", testingCurveId.Handle.ToString()}
                    });
                return Task.FromResult(new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                });
            }
        }

        /// <summary>
        /// Extends the current curve to its intersection with a provided feature line for autofix operations
        /// Uses direct database edits without UI recording
        /// </summary>
        /// <param name="currentCurveId">ObjectId of the curve to extend</param>
        /// <param name="testingCurveId">ObjectId of the curve to extend to</param>
        /// <returns>TrimExtendResult with success status</returns>
        public static Task<TrimExtendResult> ExtendCurveToIntersectionForAutofixAsync(ObjectId currentCurveId, ObjectId testingCurveId, EdgeWrapperBase edgeWrapper = null, Point3d? hangNodeReferenceWcs = null)
        {
            // Mirrors the shorten path step for step; the only differences are the handler invoked
            // and the "direct_extend" name used in the logs.
            _logger.LogOperation("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                "=== STARTING EXTEND CURVE TO INTERSECTION FOR AUTOFIX ===",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    {"CurrentCurveId", currentCurveId.Handle.ToString()},
                    {"TestingCurveId", testingCurveId.Handle.ToString()},
                    {"EdgeWrapperNull", edgeWrapper == null}
                });

            try
            {
                // As with shortening, the work runs synchronously, and the handler receives
                // forceHostSpaceTrim as false.
                var result = ExecuteDirectTrimExtendInTransaction(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument,
                    "direct_extend",
                    () => ExtendCurveToIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs));
                // Guard against stale label pickers after direct DB modifications
                try
                {
                    EVMENIX.Civil3D.Common.Handlers.LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                    _logger.LogOperation("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                        "Label event handlers refreshed after direct extend",
                        new System.Collections.Generic.Dictionary<string, object> { { "Operation", "direct_extend" }, { "Success", result.Success } });
                }
                catch (System.Exception ex)
                {
                    // Swallowed like in the shorten path, so a refresh failure cannot turn a
                    // successful extend into an error.
                    _logger.LogError("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync", "Error refreshing label event handlers after direct extend", ex);
                }

                _logger.LogOperation("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                    "=== EXTEND CURVE TO INTERSECTION COMPLETED WITH DIRECT EXTEND ===",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"Command", "direct_extend"},
                        {"Success", result.Success},
                        {"Status", result.Status.ToString()},
                        {"ErrorMessage", result.ErrorMessage ?? "none"}
                    });

                // The returned task is already complete, holding the helper's result unchanged.
                return Task.FromResult(result);
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a failure result with Error status, so callers of the
                // autofix path never see it thrown.
                _logger.LogError("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync", "Error in ExtendCurveToIntersectionForAutofixAsync", ex,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"CurrentCurveId", currentCurveId.Handle.ToString()},
                        {"TestingCurveId", testingCurveId.Handle.ToString()}
                    });
                return Task.FromResult(new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                });
            }
        }

        /// <summary>
        /// Checks its inputs, opens a TransactionContext on the document, runs the operation inside
        /// it, and uses the result to decide whether to abort before completing. operationName is
        /// used only for logging.
        /// </summary>
        private static TrimExtendResult ExecuteDirectTrimExtendInTransaction(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            string operationName,
            Func<TrimExtendResult> operation)
        {
            // The null-conditional chain folds a null document and a null database into one null
            // manager, which leads to a failure result with no transaction started.
            var transactionManager = doc?.Database?.TransactionManager;
            if (transactionManager == null)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Active document transaction manager is not available."
                };
            }

            // Checked after the manager, so a missing document is the error reported when both are
            // absent.
            if (operation == null)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Trim/extend operation is not available."
                };
            }

            using (var transactionContext = TransactionContext.StartTransaction(doc, nameof(ExecuteDirectTrimExtendInTransaction)))
            {
                // A handler that returns null is treated as a failure, so the status check below
                // never dereferences null.
                var result = operation() ?? new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Trim/extend operation did not return a result."
                };

                // Example: Success true with Status Cancel still counts as a failure and triggers
                // Abort; only Success true together with Status OK avoids it.
                if (!result.Success || result.Status != PromptStatus.OK)
                {
                    transactionContext.Abort();
                }

                // Logged after the abort decision, so the entry shows the final result.
                _logger.LogOperation("HangingIssueResolver.ExecuteDirectTrimExtendInTransaction",
                    "Direct trim/extend transaction completed",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"Operation", operationName},
                        {"Success", result.Success},
                        {"Status", result.Status.ToString()},
                        {"ErrorMessage", result.ErrorMessage ?? "none"}
                    });

                // Complete is reached whether or not Abort ran above; the using block then
                // disposes the context on every path, including when the operation throws.
                transactionContext.Complete();
                // Returns the operation's own result object, or the synthetic failure, unchanged.
                return result;
            }
        }

        /// <summary>
        /// Updates EdgeWrapper properties after trim/extend operation
        /// </summary>
        /// <param name="edgeWrapper">EdgeWrapper to update</param>
        /// <param name="shortenedCurve">The shortened curve</param>
        /// <param name="tr">Database transaction</param>
        [Obsolete("Use CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening instead")]
        public static void UpdateEdgeWrapperAfterShortening(EdgeWrapperBase edgeWrapper, Curve shortenedCurve, Transaction tr)
        {
            // Forwards all three arguments unchanged; the Obsolete attribute makes the compiler
            // warn callers to switch to the updater directly.
            EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend.CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening(edgeWrapper, shortenedCurve, tr);
        }

        /// <summary>
        /// Shortens the current FeatureLine at intersection with testing FeatureLine
        /// </summary>
        public static TrimExtendResult ShortenCurveAtIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper = null,
            Point3d? hangNodeReferenceWcs = null,
            bool forceHostSpaceTrim = false)
        {
            // Delegate to handler
            var handler = new EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend.TrimCurveHandler();
            // A new handler is created for every call, so no handler instance state carries from
            // one trim to the next. Callers outside the autofix path can set forceHostSpaceTrim
            // here.
            return handler.ShortenCurveAtIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, forceHostSpaceTrim);
        }

        /// <summary>
        /// Extends the current FeatureLine to intersect with testing FeatureLine
        /// </summary>
        public static TrimExtendResult ExtendCurveToIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper = null,
            Point3d? hangNodeReferenceWcs = null,
            bool forceHostSpaceTrim = false)
        {
            // Delegate to handler
            var handler = new EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend.ExtendCurveHandler();
            // Same pattern with ExtendCurveHandler; this method adds no transaction, label refresh
            // or exception catching of its own, which ExtendCurveToIntersectionForAutofixAsync
            // supplies around it.
            return handler.ExtendCurveToIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, forceHostSpaceTrim);
        }
    }
}
