/*
 * Runs a CAD export and reports on it through telemetry and diagnostics. ExportToCAD turns the
 * feature line ObjectIds into handles and builds a fresh ExportCore wired with adapters. It runs
 * the core, then copies any handles added past the original list length back into the caller's
 * ObjectId list. It sends start, success or failure telemetry and completes or fails a workflow
 * scope. A finally step runs an optional transaction-state check controlled by an environment
 * variable. RecordExportPhase and BuildExportProgressContext flatten BlockLots and ExportResult
 * data into dictionaries for the activity tracker, breadcrumbs, the log and the event sink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Core;
using Newtonsoft.Json.Linq;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Telemetry;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Handles export of feature lines, gradings, and lot data to CAD from WebView
    /// </summary>
    internal class ExportManager {
        /// <summary>
        /// Returns the core's result and may grow featureLineIds in place with ObjectIds from the
        /// run. A null list passes null handles to the core, and no write-back happens.
        /// </summary>
        internal static ExportResult ExportToCAD(List<ObjectId> featureLineIds, BlockLots blockLots) {
            var activeDocument = DocumentManager.ActiveDocument;
            var exportName = blockLots?.Uuid;
            // This placeholder is replaced by Run's result. If Run throws, the exception
            // propagates and this value is never returned.
            var exportResult = ExportResult.Failed("export_not_started", "Export did not start.", "export_to_cad");
            // The lambda defers building the context until the scope asks for it. The using
            // declaration disposes the scope on every exit path, including exceptions.
            using var workflowScope = new PluginWorkflowTelemetryScope(
                "cad_export",
                activeDocument?.Name,
                () => BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName));

            try {
                PluginTelemetry.Capture(
                    "cad_export_started",
                    BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName)
                );
                var featureLineHandles = featureLineIds != null ? HandleConversions.ToHandles(featureLineIds) : null;
                exportResult = BuildCore().Run(featureLineHandles, blockLots);
                if (featureLineHandles != null && featureLineIds != null)
                {
                    // Only entries beyond the original count are converted. For example, with 3
                    // ids in and 5 handles after the run, indices 3 and 4 are converted. Any that
                    // resolve to a null ObjectId are skipped.
                    for (var index = featureLineIds.Count; index < featureLineHandles.Count; index++)
                    {
                        var objectId = HandleConversions.ToObjectId(featureLineHandles[index]);
                        if (!objectId.IsNull)
                        {
                            featureLineIds.Add(objectId);
                        }
                    }
                }
                if (exportResult.Status == ExportStatus.ValidationFailed)
                {
                    // Built after the write-back, so feature_line_count reflects the grown list
                    // rather than the input count.
                    var failureContext = BuildExportTelemetryContext(
                        activeDocument,
                        featureLineIds,
                        blockLots,
                        exportName
                    );
                    failureContext["error_stage"] = exportResult.ErrorStage;
                    failureContext["error_code"] = exportResult.ErrorCode;
                    failureContext["error_message"] = exportResult.ErrorMessage;
                    PluginTelemetry.Capture("cad_export_failed", failureContext);
                    workflowScope.Fail(exportResult.ErrorCode, exportResult.ErrorMessage, exportResult.ErrorStage);
                    // This early return skips the GradingStateManager reset below, so the static
                    // FeatureLineIds keeps its value after a validation failure.
                    return exportResult;
                }

                if (exportResult.Status == ExportStatus.Succeeded)
                {
                    PluginTelemetry.Capture(
                        "cad_export_succeeded",
                        BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName)
                    );
                    workflowScope.Complete();
                }
                else
                {
                    var failureContext = BuildExportTelemetryContext(
                        activeDocument,
                        featureLineIds,
                        blockLots,
                        exportName
                    );
                    failureContext["error_stage"] = exportResult.ErrorStage;
                    failureContext["error_code"] = exportResult.ErrorCode;
                    failureContext["error_message"] = exportResult.ErrorMessage;
                    PluginTelemetry.Capture("cad_export_failed", failureContext);
                    // A result carrying an exception fails the scope with that exception.
                    // Otherwise the scope gets the code, message and stage.
                    if (exportResult.Exception != null)
                    {
                        workflowScope.Fail(exportResult.Exception, "cad_export");
                    }
                    else
                    {
                        workflowScope.Fail(exportResult.ErrorCode, exportResult.ErrorMessage, exportResult.ErrorStage);
                    }
                }

                // Clears the shared static only after a success or a non-validation failure.
                global::Commands.Production.GradingStateManager.FeatureLineIds = null;
                return exportResult;
            } finally {
                // Runs after both returns and after exceptions. If it throws
                // InvalidOperationException, that exception replaces the returned result or any
                // exception already in flight.
                RunCadFinalizerStressIfEnabled(activeDocument);
            }
        }

        /// <summary>
        /// Does nothing unless the variable equals exactly "1" under ordinal comparison. Values
        /// such as "true" or " 1" leave it disabled.
        /// </summary>
        internal static void RunCadFinalizerStressIfEnabled(Document activeDocument) {
            if (!string.Equals(
                Environment.GetEnvironmentVariable("EVMENIX_E2E_CAD_FINALIZER_STRESS"),
                "1",
                StringComparison.Ordinal)) {
                return;
            }

            Managers.CadUndoDiagnosticState diagnosticState;
            // When the host state cannot be captured, this records a skip breadcrumb and returns
            // without checking or throwing.
            if (!DocumentManager.TryCaptureUndoDiagnosticState(activeDocument, out diagnosticState)) {
                Services.Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "cad-finalizer-stress-skipped",
                    new Dictionary<string, object> { { "hostStateUnavailable", true } });
                return;
            }

            var activeTransactions = diagnosticState.ActiveTransactionCount;
            // Inverts HasTopTransaction, so true means no top transaction is open.
            var topTransactionNull = diagnosticState.HasTopTransaction ? false : true;

            Services.Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "cad-finalizer-stress-start",
                new Dictionary<string, object> { { "activeTransactions", activeTransactions }, { "topTransactionNull", topTransactionNull } },
                diagnosticState.DocumentName);

            // Passes only with zero active transactions and no top transaction. For example, 1
            // active transaction with no top transaction throws with "active=1,
            // topTransaction=False."
            if (activeTransactions != 0 || !topTransactionNull) {
                throw new InvalidOperationException(
                    "Finalizer stress requires all CAD transactions to be closed; active=" +
                    activeTransactions.ToString() + ", topTransaction=" + (!topTransactionNull).ToString() + ".");
            }

            // Records the passing values as constants, since the check above has just proven them.
            Services.Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "cad-finalizer-stress-complete",
                new Dictionary<string, object> { { "activeTransactions", 0 }, { "topTransactionNull", true } },
                diagnosticState.DocumentName);
        }

        /// <summary>
        /// Publishes one export phase to four sinks from a single context dictionary. Any exception
        /// that ExceptionHelper does not class as critical is caught and dropped, so a failing sink
        /// does not reach the export.
        /// </summary>
        internal static void RecordExportPhase(
            string phase,
            Document activeDocument,
            BlockLots blockLots,
            ExportResult result,
            long durationMs,
            long elapsedMs,
            int featureLineCount,
            IDictionary<string, object> summaryCounts) {
            try {
                var context = BuildExportProgressContext(blockLots, result);
                context["phase"] = phase;
                context["durationMs"] = durationMs;
                context["elapsedMs"] = elapsedMs;
                context["featureLineCount"] = featureLineCount;
                // A null result marks a phase recorded before any result exists, reported as
                // "started".
                context["status"] = result?.Status.ToString() ?? "started";
                if (summaryCounts != null) {
                    // Summary entries are applied last, so a key such as "status" or "phase" in
                    // summaryCounts overwrites the value set above.
                    foreach (var entry in summaryCounts) {
                        context[entry.Key] = entry.Value;
                    }
                }

                PluginActivityTracker.RecordOperation("cad-export", phase, activeDocument?.Name, context);
                Services.Civil3dE2EEventSink.RecordCrashBreadcrumb("cad-export-phase-breadcrumb", context, activeDocument?.Name);

                // Missing BlockLots fields log as "unknown", a missing outcome as "pending", and
                // missing error fields as "none". The active id count falls back to 0.
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][phase] phase={phase} durationMs={durationMs} " +
                    $"export={blockLots?.Uuid ?? "unknown"} " +
                    $"project={blockLots?.ProjectId ?? "unknown"} " +
                    $"lotSet={blockLots?.LotSetId ?? "unknown"} " +
                    $"itemType={blockLots?.ExportItemType ?? "unknown"} activeIds={blockLots?.ActiveProjectExportIds?.Count ?? 0} " +
                    $"session={blockLots?.ExportSessionId?.ToString() ?? "unknown"} " +
                    $"status={context["status"]} outcome={result?.Outcome ?? "pending"} " +
                    $"elapsedMs={elapsedMs} error={result?.ErrorCode ?? "none"} " +
                    $"message={result?.ErrorMessage ?? "none"}");

                Services.Civil3dE2EEventSink.Record("cad-export-phase", activeDocument, context);
            } catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex)) {
            }
        }

        /// <summary>
        /// Adds string fields only when they are not null or whitespace, so absent values leave no
        /// key. activeProjectExportIdCount is always present and is 0 when the list or BlockLots is
        /// null. Result fields are added only when a result is given.
        /// </summary>
        internal static Dictionary<string, object> BuildExportProgressContext(
            BlockLots blockLots,
            ExportResult result = null) {
            var context = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(blockLots?.Uuid)) {
                context["blockLotsUuid"] = blockLots.Uuid;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.LotSetId)) {
                context["lotSetId"] = blockLots.LotSetId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.ProjectId)) {
                context["projectId"] = blockLots.ProjectId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.SolutionId)) {
                context["solutionId"] = blockLots.SolutionId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.JobId)) {
                context["jobId"] = blockLots.JobId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.AreaId)) {
                context["areaId"] = blockLots.AreaId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.ExportItemType)) {
                context["exportItemType"] = blockLots.ExportItemType;
            }

            context["activeProjectExportIdCount"] = blockLots?.ActiveProjectExportIds?.Count ?? 0;
            // ExportSessionId is nullable, and its key is written only when it has a value.
            if (blockLots?.ExportSessionId.HasValue == true) {
                context["exportSessionId"] = blockLots.ExportSessionId.Value;
            }
            if (result != null) {
                context["outcome"] = result.Outcome;
                context["errorCode"] = result.ErrorCode;
                context["errorMessage"] = result.ErrorMessage;
                // The nested verification dictionary is stored as a JToken rather than as the raw
                // dictionary.
                context["verification"] = JToken.FromObject(BuildVerificationPayload(result.Verification));
            }
            return context;
        }

        private static Dictionary<string, object> BuildVerificationPayload(CadExportVerification verification) {
            // A null verification becomes a "failed" placeholder with code "missing_verification",
            // so the payload always carries outcome and error fields.
            verification = verification ?? new CadExportVerification(
                "failed", "missing_verification", "Export verification was not produced.");
            return new Dictionary<string, object>
            {
                { "outcome", verification.Outcome },
                { "errorCode", verification.ErrorCode },
                { "errorMessage", verification.ErrorMessage },
                { "categories", verification.Categories.Select(category => new Dictionary<string, object>
                    {
                        { "name", category.Name },
                        { "applicable", category.Applicable },
                        { "expected", category.Expected },
                        { "actual", category.Actual },
                        { "validHandles", category.ValidHandles },
                        { "requiresHandleEvidence", category.RequiresHandleEvidence },
                        { "missing", category.Missing }
                    }).ToList() }
            };
        }

        /// <summary>
        /// Creates a new core with new adapters on each call, so nothing is shared between exports
        /// through this method. The progress callback does nothing when no WebSocket server is set.
        /// </summary>
        private static ExportCore BuildCore() {
            return new ExportCore(
                new ExportCadGatewayAdapter(),
                new EditorOutputAdapter(),
                new SiteProviderAdapter(),
                new ZoneStateAdapter(),
                new GradingStateAdapter(),
                new JsonMetadataReaderAdapter(),
                new ExportCleanupAdapter(),
                new CurbServiceAdapter(),
                new SetbackServiceAdapter(),
                new SwaleServiceAdapter(),
                new DrainageServiceAdapter(),
                new LotLabelServiceAdapter(),
                new WallLabelServiceAdapter(),
                new SurfaceServiceAdapter(),
                (taskName, extraData) => WebSocketServerManager.Server?.SendProgress(taskName, null, extraData),
                new ExportVisualCheckAdapter()
            );
        }

        /// <summary>
        /// Starts from the factory's document context and adds export counts and settings flags.
        /// Null inputs give "unknown_export", zero counts and false flags.
        /// </summary>
        private static Dictionary<string, object> BuildExportTelemetryContext(
            Document activeDocument,
            List<ObjectId> featureLineIds,
            BlockLots blockLots,
            string exportName) {
            var context = PluginTelemetryContextFactory.Create(activeDocument);
            context["export_name"] = exportName ?? "unknown_export";
            context["feature_line_count"] = featureLineIds?.Count ?? 0;
            context["lot_count"] = blockLots?.Lots?.Count ?? 0;
            context["has_export_settings"] = blockLots?.ExportSettings != null;
            context["setbacks_in_2d"] = blockLots?.ExportSettings?.SetbacksIn2d ?? false;
            context["drainage_labels"] = blockLots?.ExportSettings?.DrainageLabels ?? false;
            context["surface_slope_labels"] = blockLots?.ExportSettings?.SurfaceSlopeLabels ?? false;
            return context;
        }
    }
}
