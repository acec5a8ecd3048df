using System;
using EVMENIX.Civil3D.Common.Configuration;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// Builds the test-report context the desktop companion gives its hosted pages, in the shape the
/// plug-in's test report uses: versions, the processing context of the plug-in's last test run
/// (when one was stored) and the testing-file ids lifted to the top.
/// </summary>
internal static class DesktopTestReportContextFactory
{
    /// <summary>
    /// <paramref name="civil3DVersion"/> overrides the Civil 3D version stored with the last run.
    /// Never returns null; without a stored run the processing context only names the source.
    /// </summary>
    internal static JObject BuildPayload(string pluginVersion, string? civil3DVersion = null)
    {
        var lastRun = TestReportContextStore.ReadLastRun();
        var processingContext = lastRun?["processing_context"] as JObject;

        var payload = new JObject
        {
            ["plugin_version"] = pluginVersion ?? string.Empty,
            ["civil3d_version"] = civil3DVersion
                ?? lastRun?["civil3d_version"]?.ToString()
                ?? string.Empty,
            ["processing_context"] = processingContext == null
                ? new JObject { ["source"] = "desktop_host" }
                : (JObject)processingContext.DeepClone()
        };

        if (lastRun?["saved_utc"] != null)
        {
            payload["last_run_saved_utc"] = lastRun["saved_utc"].DeepClone();
        }

        // As in the plug-in's payload, the testing-file ids appear at the top as well when known.
        LiftIdentifier(payload, "testing_file_id");
        LiftIdentifier(payload, "testing_file_version_id");
        return payload;
    }

    private static void LiftIdentifier(JObject payload, string name)
    {
        var value = payload["processing_context"]?[name];
        if (value != null && value.Type != JTokenType.Null && !string.IsNullOrWhiteSpace(value.ToString()))
        {
            payload[name] = value.ToString();
        }
    }
}
