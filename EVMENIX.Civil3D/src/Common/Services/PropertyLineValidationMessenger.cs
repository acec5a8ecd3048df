/*
 * Reports layer validation outcomes and pick cancellations to the CAD panel as WebSocket progress
 * messages. BroadcastResult flattens a validation result into a metadata dictionary and makes a
 * copy with JToken forms of the list and point values. It records that copy to the E2E event sink,
 * then sends the original as LayerValidationPassed or LayerValidationFailed when a server exists.
 * BroadcastPickCancelled sends a minimal cancelled status carrying only the identifiers it was
 * given.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Core;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Broadcasts per-layer validation results so the CAD panel can update its
    /// layer icon: passed or failed, with remediation hints where available.
    /// </summary>
    public static class PropertyLineValidationMessenger
    {
        /// <summary>
        /// Broadcasts a validation result for the given layer type.
        /// </summary>
        public static void BroadcastResult(
            string layerName,
            string layerType,
            PropertyLineLayerValidationResult result,
            int? layerIndex = null,
            int? nameIndex = null)
        {
            // A null result sends nothing and records nothing.
            if (result == null) return;

            // Both document fields are read from the active document at broadcast time; with no
            // document or no gate session they are empty strings. A null layerType falls back to
            // the Property Line JSON name.
            var metadata = new Dictionary<string, object>
            {
                ["layerType"] = layerType ?? EVMENIX.Civil3D.Common.Managers.LayerManager.PROPERTY_LINE_JSON_NAME,
                ["layerName"] = layerName ?? string.Empty,
                ["status"] = result.IsValid ? "ok" : "error",
                ["boundaryEntityCount"] = result.BoundaryEntityCount,
                ["documentName"] = Application.DocumentManager.MdiActiveDocument?.Name ?? string.Empty,
                ["documentSessionId"] = Helpers.CadCommandGate.GetSession(
                    Application.DocumentManager.MdiActiveDocument)?.Id
                    ?? string.Empty,
            };

            // Null handle and diagnostic lists are sent as empty lists, so consumers can always
            // read these keys.
            metadata["entityHandles"] = result.EntityHandles ?? new List<string>();
            metadata["entityDiagnostics"] = result.EntityDiagnostics
                ?? new List<BoundaryEntityDiagnostic>();
            if (result.NativeClosed.HasValue)
                metadata["nativeClosed"] = result.NativeClosed.Value;
            if (result.HasElevations.HasValue)
                metadata["hasElevations"] = result.HasElevations.Value;
            // The endpoints and their gap are sent only as a set. If either point is null, all
            // three keys are omitted.
            if (result.StartPoint != null && result.EndPoint != null)
            {
                metadata["startPoint"] = result.StartPoint;
                metadata["endPoint"] = result.EndPoint;
                metadata["endpointGap"] = result.EndpointGap;
            }
            if (!string.IsNullOrWhiteSpace(result.Message))
                metadata["message"] = result.Message;

            // Always carry the per-layer geometry counters on every broadcast,
            // even when BoundaryEntityCount == 0.
            metadata["totalVertexCount"] = result.TotalVertexCount;
            metadata["maxVerticesPerEntity"] = result.MaxVerticesPerEntity;

            if (layerIndex.HasValue)
                metadata["layerIndex"] = layerIndex.Value;
            if (nameIndex.HasValue)
                metadata["nameIndex"] = nameIndex.Value;

            // The warning-only case still carries status "ok" and is sent as
            // LayerValidationPassed. Only the extra keys set in this branch distinguish it from a
            // clean pass.
            if (result.IsValid && result.IsWarningOnly)
            {
                // A valid layer that only carries a warning is flagged with
                // `isWarningOnly: true` so the backend can tell it apart from the
                // clean case. Clean rows carry no remediation hints.
                metadata["isWarningOnly"] = true;
                metadata["canRemediate"] = result.CanRemediate;
                if (!string.IsNullOrWhiteSpace(result.FailureCode))
                    metadata["failureCode"] = result.FailureCode;
                if (!string.IsNullOrWhiteSpace(result.RemediationAction))
                    metadata["remediationAction"] = result.RemediationAction;
            }
            else if (!result.IsValid)
            {
                // Surface the remediation affordance on invalid rows too.
                metadata["canRemediate"] = result.CanRemediate;
                if (!string.IsNullOrWhiteSpace(result.FailureCode))
                    metadata["failureCode"] = result.FailureCode;
                if (!string.IsNullOrWhiteSpace(result.RemediationAction))
                    metadata["remediationAction"] = result.RemediationAction;
            }

            // The sink copy starts from every key in metadata and replaces the list and point
            // values with JToken forms. The WebSocket message keeps the original objects, and
            // endpointGap stays a plain value in both.
            var payloadMetadata = new Dictionary<string, object>(metadata)
            {
                ["entityHandles"] = JToken.FromObject(
                    result.EntityHandles ?? new List<string>()),
                ["entityDiagnostics"] = JToken.FromObject(
                    result.EntityDiagnostics
                        ?? new List<BoundaryEntityDiagnostic>()),
            };
            if (result.StartPoint != null && result.EndPoint != null)
            {
                payloadMetadata["startPoint"] = JToken.FromObject(result.StartPoint);
                payloadMetadata["endPoint"] = JToken.FromObject(result.EndPoint);
            }
            // Recording happens before the server check, so E2E events are captured even when no
            // WebSocket server is running.
            Civil3dE2EEventSink.Record(
                "boundary-layer-validation",
                null,
                payloadMetadata);

            if (WebSocketServerManager.Server == null) return;
            var actionName = result.IsValid
                ? "LayerValidationPassed"
                : "LayerValidationFailed";
            // The progress value is fixed at 0; the action name carries the outcome.
            WebSocketServerManager.Server.SendProgress(actionName, 0, metadata);
        }

        /// <summary>
        /// Broadcasts a cancel event so the frontend can release the icon back to
        /// idle without turning it red or green.
        /// </summary>
        public static void BroadcastPickCancelled(
            string layerType = null,
            int? layerIndex = null,
            int? nameIndex = null)
        {
            // Without a server nothing is sent. Unlike BroadcastResult, this method records
            // nothing to the E2E sink.
            if (WebSocketServerManager.Server == null) return;
            var metadata = new Dictionary<string, object>
            {
                ["status"] = "cancelled",
            };
            // Blank layer types and missing indices are left out, so the smallest message holds
            // only status "cancelled".
            if (!string.IsNullOrWhiteSpace(layerType))
                metadata["layerType"] = layerType;
            if (layerIndex.HasValue)
                metadata["layerIndex"] = layerIndex.Value;
            if (nameIndex.HasValue)
                metadata["nameIndex"] = nameIndex.Value;
            WebSocketServerManager.Server.SendProgress("LayerPickCancelled", 0, metadata);
        }
    }
}
