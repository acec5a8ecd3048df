using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Environments;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Builds the common properties of a telemetry event: plug-in version, environment and process
    /// session, and for a drawing its session id, file name, wizard and web UI sessions and the
    /// signed-in user the web UI reported. Callers add their own keys to the returned dictionary.
    /// </summary>
    public static class PluginTelemetryContextFactory
    {
        public static Dictionary<string, object> Create(Document document)
        {
            var context = new Dictionary<string, object>(StringComparer.Ordinal);

            TryAdd(context, "plugin_version", () => EnvironmentManager.Instance.Version);
            TryAdd(context, "environment", () => EnvironmentManager.Instance.EnvironmentType.ToString().ToLowerInvariant());
            TryAdd(context, "process_session_id", () => PluginActivityTracker.ReadCurrentSnapshot().ProcessSessionId);

            if (document == null)
            {
                return context;
            }

            string documentName = null;
            TryAdd(context, "drawing_id", () => DrawingSessionIdentityService.Get(document));
            TryAdd(context, "document_name", () =>
            {
                documentName = document.Name;
                return string.IsNullOrEmpty(documentName) ? documentName : Path.GetFileName(documentName);
            });
            TryAdd(context, "wizard_session_id", () => WizardStateService.GetWizardSessionId(document));
            TryAdd(context, "frontend_session_id", () => PluginTelemetrySessionContextService.GetFrontendSessionId(documentName));

            PluginTelemetrySessionContextService.ActorIdentityContext actor =
                PluginTelemetrySessionContextService.GetActorIdentity(documentName);
            if (actor != null)
            {
                TryAdd(context, "distinct_id", () => actor.DistinctId);
                TryAdd(context, "user_id", () => actor.UserId);
                TryAdd(context, "company_id", () => actor.CompanyId);
                TryAdd(context, "user_type", () => actor.UserType);
            }

            return context;
        }

        /// <summary>
        /// A value that cannot be read, or is blank, is left out.
        /// </summary>
        private static void TryAdd(Dictionary<string, object> context, string key, Func<string> read)
        {
            try
            {
                string value = read();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    context[key] = value;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
