using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Contracts;
using Commands.Production;
using Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// User-triggered command for wrapping selected geometry on demand.
    /// </summary>
    public class WrapSelectedGeometryCommand
    {
        public const string Parameter = "WRAPGEOMETRY ";
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Pending wrap requests, enqueued before this command is posted to
        /// AutoCAD's main thread. Drained in Execute() before creating the work object.
        /// </summary>
        private static readonly ConcurrentQueue<WrapRequest> _pendingRequests = new();

        private sealed class WrapRequest
        {
            internal bool ForceRewrap { get; set; }
            internal string? WizardMode { get; set; }
        }

        public static void EnqueueRequest(bool forceRewrap, string? wizardMode)
        {
            _pendingRequests.Enqueue(new WrapRequest
            {
                ForceRewrap = forceRewrap,
                WizardMode = wizardMode
            });
        }

        [CommandMethod(Parameter)]
        public void Execute()
        {
            // Drain the pending queue. If empty, default to non-force.
            if (!_pendingRequests.TryDequeue(out var request))
            {
                request = new WrapRequest();
            }
            bool forceRewrap = request.ForceRewrap;
            string? wizardMode = request.WizardMode;

            var doc = Application.DocumentManager.MdiActiveDocument;
            // Every early exit or failure notifies the injector so the caller waiting on this
            // request is released.
            if (doc == null)
            {
                WrapSelectedGeometryInjector.NotifyFailed();
                return;
            }

            try
            {
                // Create a lightweight GradingFeatureLines2DWork instance
                // We only need it for the WrapSelectedGeometryForPreview method
                var work = new GradingFeatureLines2DWork(doc, new List<SettingModel>());

                // Apply any pending wizard payload so its per-role layer mappings drive the wrap.
                var wizardPayload = WizardStateService.GetPendingWizard2DPayload(doc);
                if (wizardPayload != null)
                {
                    work.ApplyWizardPayload(wizardPayload);
                }

                // Per-role progress streaming, throttled at 150 ms per role to avoid WS spam.
                var perRoleCount = new Dictionary<string, int>();
                // At most one progress message per role every 150 ms, keeping socket traffic down
                // on large selections.
                var throttle = new Services.WrapProgressThrottle(TimeSpan.FromMilliseconds(150));
                var asyncTask = new AsyncTask(() =>
                {
                    work.WrapSelectedGeometryForPreview(
                        (role, cadLayer) =>
                        {
                            if (string.IsNullOrEmpty(role)) return;
                            perRoleCount.TryGetValue(role, out int prev);
                            perRoleCount[role] = prev + 1;
                            if (!throttle.ShouldEmit(role)) return;

                            WebSocketServerManager.Server?.SendProgress(
                                "WrapLayer",
                                (double)perRoleCount[role],
                                new Dictionary<string, object?>
                                {
                                    { "layerType", role },
                                    { "layerName", cadLayer ?? string.Empty },
                                    { "count", perRoleCount[role] }
                                });
                        },
                        forceRewrap,
                        wizardMode);
                });

                asyncTask.OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryCommand.Execute",
                    "Failed to wrap selected geometry", ex, null);
                WrapSelectedGeometryInjector.NotifyFailed();
            }
        }
    }
}
