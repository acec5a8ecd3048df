/*
 * Builds bug-report payloads for the desktop host, either from a detected crash or on request, and
 * lists the crash artifacts that go with them. CreatePayload gathers the CER session files, the
 * AutoCAD crash logs and the plugin activity snapshot into one local crash context. It copies the
 * CER minidump into a per-crash folder, has SupportBundleFactory write a zip carrying a
 * path-stripped copy of that context, then saves the full context as a JSON manifest.
 * AddExistingBundleFilesToPayload later reads that manifest back to rebuild the attachment list
 * for a bundle that already exists. Files up to 40 MiB are embedded as Base64, larger ones up to
 * 20 GiB are referenced by local path, and any context sent out first passes through
 * BuildHostSafeCrashContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.DesktopHost
{
    /// <summary>
    /// Holds no instance state; each call reads the filesystem, the activity tracker and the
    /// environment singleton afresh, so results reflect disk contents at call time.
    /// </summary>
    internal sealed class DesktopCrashBundleFactory
    {
        /// <summary>
        /// 40 × 1024 × 1024 = 41,943,040 bytes; files at or below this size are read fully and
        /// embedded as Base64, while larger ones are only referenced by path.
        /// </summary>
        private const long MaxInlineAttachmentBytes = 40L * 1024L * 1024L;

        /// <summary>
        /// Builds a report for a user-initiated submission with no crash record: no prefill or
        /// crash context, just the current activity-correlated report context and a freshly built
        /// support zip. Any non-critical failure while building the zip is logged and becomes an
        /// "unavailable" entry, which this method returns under AttachmentErrors; critical
        /// exceptions propagate.
        /// </summary>
        internal DesktopBugReportPayload CreateManualPayload()
        {
            var activity = PluginActivityTracker.ReadSnapshot();
            var reportContext = BuildCorrelatedReportContext(activity);
            var attachments = new List<DesktopHostAttachmentPayload>();
            var attachmentWarnings = new List<DesktopHostAttachmentMessagePayload>();
            try
            {
                // The millisecond timestamp gives each manual report its own folder unless two are
                // created within the same millisecond.
                var supportBundleFolder = DesktopHostPaths.CombineUnder(
                    DesktopHostPaths.GetCrashBundlesDirectoryPath(),
                    "manual-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
                var supportBundlePath = SupportBundleFactory.Create(
                    DesktopHostPaths.CombineUnder(supportBundleFolder, DesktopHostPaths.RequiredCrashArtifactFileName),
                    reportContext,
                    activity,
                    DateTime.UtcNow);
                // Pruning runs only after Create returns, so a failed bundle build skips it
                // entirely.
                DesktopHostPaths.PruneOldCrashBundleDirectories();
                // AddUploadableAttachment returns false for a missing, empty, oversized or
                // unreadable zip, which is reported as unavailable rather than thrown.
                if (!AddUploadableAttachment(attachments, supportBundlePath, "application/zip", required: true, selectedByDefault: true))
                {
                    attachmentWarnings.Add(DesktopHostAttachmentMessagePayload.Unavailable(DesktopHostPaths.RequiredCrashArtifactFileName));
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][BugReport] Failed to create manual support bundle", ex);
                attachmentWarnings.Add(DesktopHostAttachmentMessagePayload.Unavailable(DesktopHostPaths.RequiredCrashArtifactFileName));
            }

            // The report context is a JObject and is converted to a plain dictionary here.
            return new DesktopBugReportPayload
            {
                ReportContext = reportContext.ToObject<Dictionary<string, object>>(),
                Attachments = attachments,
                AttachmentErrors = attachmentWarnings
            };
        }

        /// <summary>
        /// The order of steps matters: the CER minidump is copied before paths are recorded so the
        /// context points at the copy, and the context is completed before the zip is built so the
        /// zip's crash-context carries the auto-attach policy. The support_bundle inventory entry
        /// can only be added after the zip exists, so it appears in the manifest and returned
        /// CrashContext but not inside the zip.
        /// </summary>
        internal DesktopBugReportPayload CreatePayload(DesktopCrashRecord crashRecord)
        {
            if (crashRecord == null)
            {
                throw new ArgumentNullException(nameof(crashRecord));
            }

            // The folder name is the occurrence time as yyyyMMdd_HHmmss, an underscore, then the
            // first eight characters of IdentityHash, or the whole hash if shorter; a
            // five-character hash is used as is. SafeFileName then strips characters not allowed
            // in file names.
            var folderName = SafeFileName(crashRecord.OccurredUtc.ToString("yyyyMMdd_HHmmss")
                + "_"
                + crashRecord.IdentityHash.Substring(0, Math.Min(8, crashRecord.IdentityHash.Length)));
            var targetFolder = Path.Combine(DesktopHostPaths.GetCrashBundlesDirectoryPath(), folderName);
            // CreateDirectory does nothing if the folder exists, so a second call for the same
            // crash reuses it and the copy, zip and manifest below overwrite the earlier files.
            Directory.CreateDirectory(targetFolder);

            // Only top-level files are taken, sorted by name ignoring case; a blank or missing
            // session folder yields an empty sequence.
            var cerFiles = GetCerSessionFiles(crashRecord.CerSessionPath);
            // A null log list is treated as empty so the Select and Sum calls below need no null
            // checks.
            var autoCadCrashLogs = crashRecord.AutoCadCrashLogPaths ?? Array.Empty<string>();
            var activity = crashRecord.ReadActivitySnapshot();
            var reportContext = BuildCorrelatedReportContext(activity);
            // This dictionary keeps full local paths and is written unchanged as the manifest;
            // every copy that leaves the host or goes into the zip is passed through
            // BuildHostSafeCrashContext first. A blank or missing dump gives a dump_size_bytes of
            // 0.
            var localCrashContext = new Dictionary<string, object>
            {
                ["identity_hash"] = crashRecord.IdentityHash,
                ["crash_source"] = crashRecord.SourceKind.ToString(),
                ["dump_path"] = crashRecord.DumpPath,
                ["dump_file_name"] = string.IsNullOrWhiteSpace(crashRecord.DumpPath) ? null : Path.GetFileName(crashRecord.DumpPath),
                ["dump_size_bytes"] = string.IsNullOrWhiteSpace(crashRecord.DumpPath) || !File.Exists(crashRecord.DumpPath) ? 0 : new FileInfo(crashRecord.DumpPath).Length,
                ["dump_last_write_utc"] = crashRecord.LastWriteUtc,
                ["occurred_utc"] = crashRecord.OccurredUtc,
                ["crashing_process_id"] = crashRecord.ProcessId,
                ["dump_is_uploadable"] = crashRecord.IsUploadable,
                ["cer_session_path"] = crashRecord.CerSessionPath,
                ["cer_file_names"] = cerFiles.Select(path => Path.GetFileName(path)).ToArray(),
                ["cer_total_size_bytes"] = cerFiles.Sum(path => new FileInfo(path).Length),
                ["autocad_crash_log_paths"] = autoCadCrashLogs.ToArray(),
                ["autocad_crash_log_file_names"] = autoCadCrashLogs.Select(path => Path.GetFileName(path)).ToArray(),
                ["environment"] = EnvironmentManager.Instance.EnvironmentType.ToString(),
                ["plugin_version"] = EnvironmentManager.Instance.Version,
                ["wer_enabled"] = DesktopCrashDumpConfigurator.IsConfigured(),
                ["drtwrk_active_near_crash"] = activity.WasActiveNearCrash,
                ["drtwrk_active_route"] = activity.Route,
                ["drtwrk_active_modal"] = activity.ModalName,
                ["drtwrk_active_drawing"] = activity.DrawingName,
                ["drtwrk_activity_started_utc"] = activity.SessionStartedUtc == default ? (DateTime?)null : activity.SessionStartedUtc,
                ["drtwrk_activity_ended_utc"] = activity.SessionEndedUtc,
                ["drtwrk_activity_last_heartbeat_utc"] = activity.WasActiveNearCrash ? activity.LastHeartbeatUtc : (DateTime?)null,
                ["drtwrk_process_id"] = activity.ProcessId,
                ["drtwrk_process_session_id"] = activity.ProcessSessionId,
                ["drtwrk_run_id"] = activity.RunId,
                ["drtwrk_managed_thread_id"] = activity.ManagedThreadId,
                ["drtwrk_operation"] = activity.Operation,
                ["drtwrk_operation_stage"] = activity.Stage,
                ["project_id"] = activity.ProjectId,
                ["artifact_inventory"] = new Dictionary<string, object>
                {
                    ["wer_dump"] = DescribeFiles(new[] { crashRecord.DumpPath }),
                    ["cer"] = DescribeFiles(cerFiles),
                    ["autocad_crash_logs"] = DescribeFiles(autoCadCrashLogs)
                }
            };

            // GetCerMinidump returns minidump.dmp.zip when present, otherwise minidump.dmp,
            // otherwise null.
            var cerMinidumpPath = GetCerMinidump(cerFiles);
            if (!string.IsNullOrWhiteSpace(cerMinidumpPath))
            {
                // Copying with overwrite into the crash folder makes the retained copy the path
                // recorded in the manifest and attached below, rather than the file in the CER
                // session folder.
                var copiedMinidumpPath = Path.Combine(targetFolder, Path.GetFileName(cerMinidumpPath));
                File.Copy(cerMinidumpPath, copiedMinidumpPath, true);
                cerMinidumpPath = copiedMinidumpPath;
            }

            // GetFileName keeps only the name part of the configured artifact names, so the zip
            // and manifest always land directly in targetFolder.
            var supportBundlePath = Path.Combine(targetFolder, Path.GetFileName(DesktopHostPaths.RequiredCrashArtifactFileName));
            var manifestPath = Path.Combine(targetFolder, Path.GetFileName(DesktopHostPaths.CrashManifestFileName));

            localCrashContext["support_bundle_path"] = supportBundlePath;
            localCrashContext["cer_minidump_path"] = cerMinidumpPath;
            localCrashContext["optional_wer_dump_path"] = crashRecord.DumpPath;
            localCrashContext["report_context"] = reportContext;
            // The policy marks the zip, plus the minidump when one was found, as required and
            // selected, and lists the WER dump as optional.
            localCrashContext["auto_attach_policy"] = BuildAutoAttachPolicy(cerMinidumpPath, crashRecord.DumpPath);

            // The minidump is left out of the zip because it is attached on its own; other CER
            // files go under cer/ and crash logs under autocad-tmp/, keyed by file name only.
            var supportBundleFiles = new List<SupportBundleFile>();
            supportBundleFiles.AddRange(cerFiles
                .Where(path => !IsCerMinidump(path))
                .Select(path => new SupportBundleFile { Path = path, ArchiveName = "cer/" + Path.GetFileName(path) }));
            supportBundleFiles.AddRange(autoCadCrashLogs.Select(path => new SupportBundleFile
            {
                Path = path,
                ArchiveName = "autocad-tmp/" + Path.GetFileName(path)
            }));

            // The zip receives the host-safe context as a JObject and is stamped with the dump's
            // LastWriteUtc; the support_bundle inventory entry added right after this call, which
            // hashes the finished zip, is not part of the zip's copy of the context.
            SupportBundleFactory.Create(
                supportBundlePath,
                reportContext,
                activity,
                crashRecord.LastWriteUtc,
                supportBundleFiles,
                JObject.FromObject(BuildHostSafeCrashContext(localCrashContext)));
            ((Dictionary<string, object>)localCrashContext["artifact_inventory"])["support_bundle"] = DescribeFiles(new[] { supportBundlePath });

            // The manifest is the retained local source for an "upload existing bundle" rebuild.
            // It is intentionally excluded from required/default upload; the zip is the selected required artifact.
            var manifest = JObject.FromObject(localCrashContext);
            // RestoreCrashContextFromManifest reads this file back to rebuild attachments for an
            // existing bundle, so its keys must keep matching the names looked up there.
            File.WriteAllText(manifestPath, manifest.ToString(Newtonsoft.Json.Formatting.Indented), System.Text.Encoding.UTF8);

            // Failures for required artifacts go to attachmentErrors; the optional WER dump's
            // failure only goes to attachmentWarnings.
            var attachments = new List<DesktopHostAttachmentPayload>();
            var attachmentWarnings = new List<DesktopHostAttachmentMessagePayload>();
            var attachmentErrors = new List<DesktopHostAttachmentMessagePayload>();
            if (!AddUploadableAttachment(attachments, supportBundlePath, "application/zip", required: true, selectedByDefault: true))
            {
                attachmentErrors.Add(DesktopHostAttachmentMessagePayload.Unavailable(Path.GetFileName(supportBundlePath)));
            }

            // The minidump is required only when one was found; with none, nothing is added and no
            // error is recorded.
            if (!string.IsNullOrWhiteSpace(cerMinidumpPath)
                && !AddUploadableAttachment(attachments, cerMinidumpPath, GetCerMimeType(cerMinidumpPath), required: true, selectedByDefault: true))
            {
                attachmentErrors.Add(DesktopHostAttachmentMessagePayload.Unavailable(Path.GetFileName(cerMinidumpPath)));
            }

            // The WER dump is attached from its original location, not copied, and starts
            // unchecked.
            if (!string.IsNullOrWhiteSpace(crashRecord.DumpPath)
                && !AddUploadableAttachment(attachments, crashRecord.DumpPath, "application/octet-stream", required: false, selectedByDefault: false))
            {
                attachmentWarnings.Add(DesktopHostAttachmentMessagePayload.Unavailable(Path.GetFileName(crashRecord.DumpPath)));
            }

            // The count covers every attachment, whether embedded or referenced by path, and only
            // file names are logged.
            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost][Crash] Built support bundle folder=" + targetFolder
                + " inlineAttachments=" + attachments.Count
                + " names=[" + string.Join(", ", attachments.Select(item => item.FileName)) + "]");

            // CrashContext is rebuilt here from the now-complete local context, so unlike the
            // zip's copy it includes the support_bundle inventory entry.
            return new DesktopBugReportPayload
            {
                Prefill = new DesktopBugReportPrefill
                {
                    Title = "Civil 3D crash detected",
                    Description = BuildDescription(crashRecord),
                    Url = null
                },
                CrashContext = BuildHostSafeCrashContext(localCrashContext),
                ReportContext = reportContext.ToObject<Dictionary<string, object>>(),
                Attachments = attachments,
                AttachmentWarnings = attachmentWarnings,
                AttachmentErrors = attachmentErrors
            };
        }

        /// <summary>
        /// Rebuilds attachments for a bundle folder that already exists, using the manifest and zip
        /// written by CreatePayload. Null attachment lists are replaced with empty ones, and a
        /// readable manifest overwrites the payload's CrashContext and, if present, its
        /// ReportContext. A missing zip is always an error, whereas a missing manifest leaves
        /// crashContext null so no minidump or WER dump is restored.
        /// </summary>
        internal void AddExistingBundleFilesToPayload(DesktopBugReportPayload payload, string manifestPath, string archivePath)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            payload.Attachments = payload.Attachments ?? new List<DesktopHostAttachmentPayload>();
            payload.AttachmentWarnings = payload.AttachmentWarnings ?? new List<DesktopHostAttachmentMessagePayload>();
            payload.AttachmentErrors = payload.AttachmentErrors ?? new List<DesktopHostAttachmentMessagePayload>();

            var crashContext = RestoreCrashContextFromManifest(payload, manifestPath);

            if (File.Exists(archivePath))
            {
                if (!AddUploadableAttachment(payload.Attachments, archivePath, "application/zip", required: true, selectedByDefault: true))
                {
                    payload.AttachmentErrors.Add(DesktopHostAttachmentMessagePayload.Unavailable(DesktopHostPaths.RequiredCrashArtifactFileName));
                }
            }
            else
            {
                payload.AttachmentErrors.Add(DesktopHostAttachmentMessagePayload.Unavailable(DesktopHostPaths.RequiredCrashArtifactFileName));
            }

            // Only a manifest that recorded a minidump path leads to a restore attempt; calling
            // RestoreRetainedArtifact as required with no path would add an error naming the
            // manifest.
            if (crashContext != null
                && crashContext.TryGetValue("cer_minidump_path", out var cerMinidumpContextValue)
                && !string.IsNullOrWhiteSpace(Convert.ToString(cerMinidumpContextValue)))
            {
                RestoreRetainedArtifact(payload, crashContext, "cer_minidump_path", required: true, selectedByDefault: true);
            }

            // As an optional artifact, a missing key adds nothing and a missing file adds only a
            // warning.
            RestoreRetainedArtifact(payload, crashContext, "optional_wer_dump_path", required: false, selectedByDefault: false);
        }

        /// <summary>
        /// Joins the sentences with single spaces into one paragraph. For example, with activity
        /// near the crash, a modal named X and a blank route, the last sentence reads "DRTWRK was
        /// active near the crash in X."
        /// </summary>
        private static string BuildDescription(DesktopCrashRecord crashRecord)
        {
            var lines = new List<string>
            {
                "The DRTWRK desktop companion detected a Civil 3D crash and prepared a support bundle.",
                "Please review and submit this report."
            };

            if (!string.IsNullOrWhiteSpace(crashRecord.DumpPath))
            {
                lines.Add("Optional WER dump available (unchecked by default): " + Path.GetFileName(crashRecord.DumpPath) + ".");
            }

            if (!string.IsNullOrWhiteSpace(crashRecord.CerSessionPath))
            {
                lines.Add("Included Autodesk CER session artifacts.");
            }

            if (crashRecord.AutoCadCrashLogPaths != null && crashRecord.AutoCadCrashLogPaths.Count > 0)
            {
                lines.Add("Included AutoCAD managed crash log(s): "
                    + string.Join(", ", crashRecord.AutoCadCrashLogPaths.Select(Path.GetFileName)) + ".");
            }

            // The activity snapshot is read from the record again here rather than passed in from
            // CreatePayload.
            var activity = crashRecord.ReadActivitySnapshot();
            if (activity.WasActiveNearCrash)
            {
                lines.Add("DRTWRK was active near the crash"
                    + (string.IsNullOrWhiteSpace(activity.ModalName) ? "." : " in " + activity.ModalName + ".")
                    + (string.IsNullOrWhiteSpace(activity.Route) ? string.Empty : " Route: " + activity.Route + "."));
            }

            return string.Join(" ", lines);
        }

        /// <summary>
        /// Blank and missing paths are skipped, so an absent WER dump gives an empty array. Each
        /// remaining file is described by name, size, last write time and SHA-256, with an empty
        /// hash when the file could not be read. The object[] type lets each entry serialize as a
        /// JSON array element.
        /// </summary>
        private static object[] DescribeFiles(IEnumerable<string> paths)
        {
            return (paths ?? Enumerable.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Select(path =>
                {
                    var info = new FileInfo(path);
                    return (object)new Dictionary<string, object>
                    {
                        ["name"] = info.Name,
                        ["size_bytes"] = info.Length,
                        ["last_write_utc"] = info.LastWriteTimeUtc,
                        ["sha256"] = ComputeFileSha256(path)
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// Round-trips the context through a JObject so the removal can walk nested dictionaries
        /// and arrays; with Json.NET, nested values come back as JObject or JArray tokens rather
        /// than the original dictionaries. Null input returns null.
        /// </summary>
        internal static Dictionary<string, object> BuildHostSafeCrashContext(
            IDictionary<string, object> localCrashContext)
        {
            if (localCrashContext == null)
            {
                return null;
            }

            JToken token = JObject.FromObject(localCrashContext);
            RemoveLocalPathProperties(token);
            return token.ToObject<Dictionary<string, object>>();
        }

        /// <summary>
        /// Drops every object property whose lowercased name ends in "path" or "paths", at any
        /// depth, such as dump_path, cer_session_path or autocad_crash_log_paths, while names like
        /// dump_file_name are kept. In arrays, string elements that look like rooted paths are
        /// removed and other strings are kept, so "C:\logs\a.txt" goes and "a.txt" stays.
        /// </summary>
        private static void RemoveLocalPathProperties(JToken token)
        {
            var jObject = token as JObject;
            if (jObject != null)
            {
                // Iterating a ToList snapshot is needed because removing from the live
                // Properties() sequence while enumerating it would throw.
                foreach (var property in jObject.Properties().ToList())
                {
                    var name = (property.Name ?? string.Empty).ToLowerInvariant();
                    if (name == "path" || name.EndsWith("_path") || name.EndsWith("_paths")
                        || name.EndsWith("path") || name.EndsWith("paths"))
                    {
                        jObject.Remove(property.Name);
                        continue;
                    }

                    RemoveLocalPathProperties(property.Value);
                }

                return;
            }

            var array = token as JArray;
            if (array == null)
            {
                return;
            }

            foreach (var item in array.ToList())
            {
                if (item.Type == JTokenType.String && IsRootedLocalPath(item.Value<string>()))
                {
                    array.Remove(item);
                    continue;
                }

                RemoveLocalPathProperties(item);
            }
        }

        /// <summary>
        /// Path.IsPathRooted covers the platform's own rooted forms; the explicit check also
        /// catches drive-letter paths such as "D:/dumps/a.dmp" whatever the running platform's path
        /// rules are.
        /// </summary>
        private static bool IsRootedLocalPath(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && (Path.IsPathRooted(value)
                    || (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/')));
        }

        /// <summary>
        /// Produces a 64-character lowercase hex digest; any failure to open or read the file
        /// returns an empty string instead of throwing.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// "required" and "selected_by_default" are the same list. With minidump.dmp.zip found and
        /// a WER dump named x.dmp, both lists hold the bundle name and "minidump.dmp.zip", and
        /// optional_unchecked holds "x.dmp". support_bundle_contents is a fixed list and is not
        /// derived from what the zip actually contains.
        /// </summary>
        private static Dictionary<string, object> BuildAutoAttachPolicy(string cerMinidumpPath, string werDumpPath)
        {
            var required = new List<string> { DesktopHostPaths.RequiredCrashArtifactFileName };
            if (!string.IsNullOrWhiteSpace(cerMinidumpPath))
            {
                required.Add(Path.GetFileName(cerMinidumpPath));
            }

            return new Dictionary<string, object>
            {
                ["required"] = required.ToArray(),
                ["selected_by_default"] = required.ToArray(),
                ["optional_unchecked"] = string.IsNullOrWhiteSpace(werDumpPath) ? Array.Empty<string>() : new[] { Path.GetFileName(werDumpPath) },
                ["support_bundle_contents"] = new[]
                {
                    "report-context.json",
                    "crash-context.json",
                    "evidence-manifest.json",
                    "activity/plugin-session.json",
                    "activity/last-test-run-context.json (when run-correlated)",
                    "activity/plugin-events-*.jsonl",
                    "logs/session-relative artifacts",
                    "cer/*",
                    "autocad-tmp/*"
                },
                ["zip_upload_supported"] = true
            };
        }

        /// <summary>
        /// Removes every character the platform forbids in file names, then trims leading
        /// separators, and falls back to "crash" when nothing remains, so a null or all-invalid
        /// input still yields a usable folder name.
        /// </summary>
        private static string SafeFileName(string value)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string((value ?? string.Empty)
                .Where(ch => Array.IndexOf(invalidChars, ch) < 0)
                .ToArray())
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.IsNullOrWhiteSpace(sanitized) ? "crash" : sanitized;
        }

        private static IEnumerable<string> GetCerSessionFiles(string cerSessionPath)
        {
            if (string.IsNullOrWhiteSpace(cerSessionPath) || !Directory.Exists(cerSessionPath))
            {
                return Enumerable.Empty<string>();
            }

            return Directory.GetFiles(cerSessionPath, "*", SearchOption.TopDirectoryOnly)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Returns null when the session has neither minidump name; matching is case-insensitive on
        /// the file name only.
        /// </summary>
        private static string GetCerMinidump(IEnumerable<string> cerFiles)
        {
            var allFiles = (cerFiles ?? Array.Empty<string>()).ToArray();
            return allFiles.FirstOrDefault(path => string.Equals(Path.GetFileName(path), "minidump.dmp.zip", StringComparison.OrdinalIgnoreCase))
                ?? allFiles.FirstOrDefault(path => string.Equals(Path.GetFileName(path), "minidump.dmp", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches either minidump name, so a session holding both leaves both out of the zip,
        /// while GetCerMinidump attaches only minidump.dmp.zip.
        /// </summary>
        private static bool IsCerMinidump(string path)
        {
            var name = Path.GetFileName(path);
            return string.Equals(name, "minidump.dmp.zip", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "minidump.dmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a fresh report context from the current plugin version unless one is passed in,
        /// and changes the given object in place. When TestReportContextStore finds it does not
        /// match the activity, the testing file ids are removed and processing_context is replaced
        /// with host-derived values; a null activity gives null entries there.
        /// </summary>
        internal static JObject BuildCorrelatedReportContext(PluginSessionSnapshot activity, JObject payload = null)
        {
            payload = payload ?? DesktopTestReportContextFactory.BuildPayload(EnvironmentManager.Instance.Version);
            if (!TestReportContextStore.IsCorrelatedWithActivity(payload, activity))
            {
                payload.Remove("testing_file_id");
                payload.Remove("testing_file_version_id");
                // Preserve that the client supplied a context, but keep it explicitly uncorrelated.
                payload["processing_context"] = new JObject
                {
                    ["source"] = "desktop_host",
                    ["process_session_id"] = activity?.ProcessSessionId,
                    ["run_id"] = activity?.RunId,
                    ["drawing_name"] = activity?.DrawingName,
                    ["operation"] = activity?.Operation
                };
            }

            return payload;
        }

        /// <summary>
        /// Returns the raw manifest dictionary, local paths included, so the caller can find
        /// retained artifacts, while only the path-stripped copy is put on the payload. An empty
        /// object or literal null in the file returns null and leaves the payload unchanged, and a
        /// parse or read error is logged and also returns null.
        /// </summary>
        private static Dictionary<string, object> RestoreCrashContextFromManifest(
            DesktopBugReportPayload payload,
            string manifestPath)
        {
            if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            {
                return null;
            }

            try
            {
                var crashContext = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(manifestPath));
                if (crashContext != null && crashContext.Count > 0)
                {
                    payload.CrashContext = BuildHostSafeCrashContext(crashContext);
                    if (crashContext.TryGetValue("report_context", out var reportContext))
                    {
                        payload.ReportContext = JObject.FromObject(reportContext).ToObject<Dictionary<string, object>>();
                    }

                    return crashContext;
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][Crash] Failed to restore crash context from manifest " + Path.GetFileName(manifestPath) + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// With no context, no key or a blank value, nothing is attached; a required artifact then
        /// gets an error naming the manifest file, since the manifest lacks the information. A
        /// recorded path whose file is gone, or that cannot be attached, goes to errors when
        /// required and warnings otherwise.
        /// </summary>
        private static void RestoreRetainedArtifact(
            DesktopBugReportPayload payload,
            IDictionary<string, object> localCrashContext,
            string contextKey,
            bool required,
            bool selectedByDefault)
        {
            object rawPath;
            if (localCrashContext == null || !localCrashContext.TryGetValue(contextKey, out rawPath) || string.IsNullOrWhiteSpace(Convert.ToString(rawPath)))
            {
                if (required)
                {
                    payload.AttachmentErrors.Add(DesktopHostAttachmentMessagePayload.Unavailable(DesktopHostPaths.CrashManifestFileName));
                }

                return;
            }

            var filePath = Convert.ToString(rawPath);
            if (!File.Exists(filePath))
            {
                var target = required ? payload.AttachmentErrors : payload.AttachmentWarnings;
                target.Add(DesktopHostAttachmentMessagePayload.Unavailable(Path.GetFileName(filePath)));
                return;
            }

            if (!AddUploadableAttachment(
                payload.Attachments,
                filePath,
                GetCerMimeType(filePath),
                required,
                selectedByDefault))
            {
                var target = required ? payload.AttachmentErrors : payload.AttachmentWarnings;
                target.Add(DesktopHostAttachmentMessagePayload.Unavailable(Path.GetFileName(filePath)));
            }
        }

        /// <summary>
        /// Only .zip maps to application/zip; .dmp, .pb and any other extension all map to
        /// application/octet-stream.
        /// </summary>
        private static string GetCerMimeType(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                return "application/zip";
            }

            if (string.Equals(extension, ".dmp", StringComparison.OrdinalIgnoreCase))
            {
                return "application/octet-stream";
            }

            if (string.Equals(extension, ".pb", StringComparison.OrdinalIgnoreCase))
            {
                return "application/octet-stream";
            }

            return "application/octet-stream";
        }

        /// <summary>
        /// Rejects missing or empty files and files over 20 GiB (21,474,836,480 bytes). A 10 MiB
        /// file is embedded through AddAttachmentIfWithinLimit, while a 100 MiB file is added as a
        /// path reference carrying its full path and file hash but no Base64. Any exception is
        /// logged and returns false, so callers only need to check the result.
        /// </summary>
        internal static bool AddUploadableAttachment(
            IList<DesktopHostAttachmentPayload> attachments,
            string filePath,
            string mimeType,
            bool required = false,
            bool selectedByDefault = true)
        {
            try
            {
                var info = new FileInfo(filePath);
                if (!info.Exists || info.Length <= 0 || info.Length > 20L * 1024L * 1024L * 1024L)
                {
                    return false;
                }

                if (info.Length <= MaxInlineAttachmentBytes)
                {
                    if (!AddAttachmentIfWithinLimit(attachments, filePath, mimeType, MaxInlineAttachmentBytes))
                    {
                        return false;
                    }

                    // The inline helper appends at the end, so the last entry is the one just
                    // added; the name check makes sure the required and default flags land on that
                    // entry.
                    var attachment = attachments.LastOrDefault();
                    if (attachment != null
                        && string.Equals(attachment.FileName, info.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        attachment.Required = required;
                        attachment.SelectedByDefault = selectedByDefault;
                    }

                    return true;
                }

                attachments.Add(new DesktopHostAttachmentPayload
                {
                    FileName = info.Name,
                    MimeType = mimeType,
                    LocalPath = info.FullName,
                    FileSizeBytes = info.Length,
                    LastWriteUtc = info.LastWriteTimeUtc,
                    Sha256 = ComputeFileSha256(filePath),
                    Required = required,
                    SelectedByDefault = selectedByDefault
                });
                return true;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][Crash] Skipped uploadable attachment " + Path.GetFileName(filePath) + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The hash is computed from the bytes actually read, so it matches the embedded Base64
        /// content exactly. Required and SelectedByDefault are left at their defaults here, and
        /// AddUploadableAttachment sets them afterwards.
        /// </summary>
        private static bool AddAttachmentIfWithinLimit(
            IList<DesktopHostAttachmentPayload> attachments,
            string filePath,
            string mimeType,
            long maxBytes)
        {
            try
            {
                if (attachments == null || string.IsNullOrWhiteSpace(filePath) || maxBytes <= 0)
                {
                    return false;
                }

                if (!TryReadFileWithinLimit(filePath, maxBytes, out var bytes, out var info))
                {
                    return false;
                }

                var attachment = new DesktopHostAttachmentPayload
                {
                    FileName = info.Name,
                    MimeType = mimeType,
                    Base64 = Convert.ToBase64String(bytes),
                    FileSizeBytes = info.Length,
                    LastWriteUtc = info.LastWriteTimeUtc,
                    Sha256 = ComputeBytesSha256(bytes)
                };

                attachments.Add(attachment);
                return true;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][Crash] Skipped inline attachment " + Path.GetFileName(filePath) + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sharing ReadWrite and Delete lets the file be read while another process still holds it
        /// open. Lengths of zero, above maxBytes or above int.MaxValue are rejected before
        /// allocating. bytes is non-null only when true is returned.
        /// </summary>
        private static bool TryReadFileWithinLimit(string filePath, long maxBytes, out byte[] bytes, out FileInfo info)
        {
            bytes = null;
            info = null;
            using (var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 64 * 1024,
                options: FileOptions.SequentialScan))
            {
                var length = stream.Length;
                if (length <= 0 || length > maxBytes || length > int.MaxValue)
                {
                    return false;
                }

                var buffer = new byte[(int)length];
                var offset = 0;
                while (offset < buffer.Length)
                {
                    // A read returning zero before the buffer is full means the file shrank, so
                    // the partial buffer is discarded.
                    var read = stream.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0)
                    {
                        return false;
                    }

                    offset += read;
                }

                // The artifact was still being collected. We do not trust a capped prefix of a larger file.
                if (stream.Length != length)
                {
                    return false;
                }

                // The refreshed FileInfo must also report the original length, so a file replaced
                // or deleted during the read is rejected.
                info = new FileInfo(filePath);
                info.Refresh();
                if (!info.Exists || info.Length != length)
                {
                    return false;
                }

                bytes = buffer;
                return true;
            }
        }

        /// <summary>
        /// Uses the same lowercase hex format as ComputeFileSha256, and treats a null array as
        /// empty.
        /// </summary>
        private static string ComputeBytesSha256(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes ?? Array.Empty<byte>())).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
