/*
 * Builds a JSON payload for a bug-report web page and hands it to the page's script through a
 * WebView2 host object when the view loads. BuildAttachmentPayload first takes report context from
 * TestReportViewModel. It then adds a support-bundle zip through AddSupportBundle. Last, it embeds
 * the active drawing's saved file as base64 when that file fits under the size cap. Each step
 * reuses the shared "attachments" object if it already exists, so the "files", "dwg" and "errors"
 * entries end up side by side. Diagnostic lines collect in one list, which OnLoaded logs one by
 * one; failures are logged or recorded as diagnostics rather than thrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
   /// <summary>
   /// 当前图纸附件：自动附加保存后的 DWG。
   /// </summary>
   public class BugReportViewModel : ViewModelBase
   {
      /// <summary>
      /// 40 * 1024 * 1024 = 41,943,040 bytes. This caps the embedded drawing and is checked twice:
      /// against FileInfo before reading, and against the open stream's length inside the read.
      /// </summary>
      private const long MaxAutoAttachBytes = 40L * 1024L * 1024L;

      private const string LogPrefix = "[BugReport]";

      public BugReportViewModel()
      {
      }

      /// <summary>
      /// Registration needs a ready CoreWebView2. Without one, only a log line is written. Listed
      /// exception types are logged, so a failed attachment build never breaks loading the view.
      /// </summary>
      public override void OnLoaded(WebView2 webView)
      {
         base.OnLoaded(webView);

         if (webView?.CoreWebView2 == null)
         {
            WebView2InitLogger.Instance.LogMessage("[BugReport] OnLoaded: CoreWebView2 is null", null);
            return;
         }

         try
         {
            var payload = BuildAttachmentPayload(out var diagnostics);
            // Diagnostics are logged even when nothing is attached, so a missing drawing or bundle
            // can be traced from the log.
            foreach (var d in diagnostics)
            {
               WebView2InitLogger.Instance.LogMessage($"{LogPrefix} {d}", null);
            }

            if (payload == null || payload.Count == 0)
            {
               WebView2InitLogger.Instance.LogMessage(
                   $"{LogPrefix} No files to auto-attach (save the DWG and/or ensure PersistentFileIdService project JSON exists under LocalApplicationData\\LORDETEC\\Civil3D\\Data).", null);
               return;
            }

            // Formatting.None gives compact single-line JSON. The length logged below is its
            // character count, not its byte size.
            string json = payload.ToString(Formatting.None);
            try
            {
               // Page script reaches the serialized payload under the name bugReportAttachments.
               webView.CoreWebView2.AddHostObjectToScript(
                   "bugReportAttachments",
                   new BugReportAttachmentsHost(json));
               WebView2InitLogger.Instance.LogMessage(
                   $"{LogPrefix} AddHostObjectToScript(bugReportAttachments) OK, length={json.Length}", null);
            }
            catch (COMException ex)
            {
               WebView2InitLogger.Instance.LogMessage("[BugReport] AddHostObjectToScript failed", ex);
            }
            catch (InvalidOperationException ex)
            {
               WebView2InitLogger.Instance.LogMessage("[BugReport] AddHostObjectToScript failed", ex);
            }
            catch (ArgumentException ex)
            {
               WebView2InitLogger.Instance.LogMessage("[BugReport] AddHostObjectToScript failed", ex);
            }
         }
         catch (InvalidOperationException ex)
         {
            WebView2InitLogger.Instance.LogMessage("[BugReport] OnLoaded failed", ex);
         }
         catch (IOException ex)
         {
            WebView2InitLogger.Instance.LogMessage("[BugReport] OnLoaded failed", ex);
         }
         catch (JsonException ex)
         {
            WebView2InitLogger.Instance.LogMessage("[BugReport] OnLoaded failed", ex);
         }
         catch (ArgumentException ex)
         {
            WebView2InitLogger.Instance.LogMessage("[BugReport] OnLoaded failed", ex);
         }
      }

      /// <summary>
      /// 与打开 DWG 的其他进程兼容（FileShare.ReadWrite）；避免 File.ReadAllBytes 使用 FileShare.None 独占导致读取失败。
      /// </summary>
      private static bool TryReadFileBytesWithShare(string path, long maxBytes, out byte[] bytes, out string failureReason)
      {
         bytes = null;
         failureReason = null;
         try
         {
            // The length is read from the open stream, so a file that grew since the caller's
            // FileInfo check is still rejected.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8192, FileOptions.SequentialScan))
            {
               if (fs.Length > maxBytes)
               {
                  failureReason = $"length {fs.Length} exceeds max {maxBytes}";
                  return false;
               }

               // The buffer is presized to the stream length. The int cast holds only while
               // maxBytes stays within int range, as the 40 MiB cap does.
               using (var ms = new MemoryStream((int)fs.Length))
               {
                  fs.CopyTo(ms);
                  bytes = ms.ToArray();
               }
            }

            return true;
         }
         catch (Exception ex) when (
             ex is IOException ||
             ex is UnauthorizedAccessException ||
             ex is System.Security.SecurityException ||
             ex is ArgumentException ||
             ex is ArgumentNullException ||
             ex is PathTooLongException ||
             ex is NotSupportedException)
         {
            // Listed failures come back as "TypeName: message" instead of being thrown. Other
            // exception types still propagate.
            failureReason = ex.GetType().Name + ": " + ex.Message;
            return false;
         }
      }

      /// <summary>
      /// 构建与 mainpage-viewer ReportAttachmentPayload 兼容的 JSON（含 reportContext + attachments）。
      /// 附件路径取自当前 AutoCAD 文档（与 DrawingTreeView 当前文件一致）。
      /// </summary>
      internal static Newtonsoft.Json.Linq.JObject BuildAttachmentPayload(out string[] diagnostics)
      {
         var diagList = new List<string>();

         var reportContext = TestReportViewModel.BuildContextPayload(out var reportDiag);
         diagList.AddRange(reportDiag);

         var root = new JObject
         {
            ["reportContext"] = reportContext
         };

         // The bundle is added before the document checks, so it is present even when no drawing
         // is open.
         AddSupportBundle(root, reportContext, diagList);

         Document doc = DocumentManager.ActiveDocument;
         if (doc == null)
         {
            diagList.Add("ActiveDocument is null");
            diagnostics = diagList.ToArray();
            return root;
         }

         diagList.Add("ActiveDocument.Name=" + doc.Name);

         if (doc.Database != null)
         {
            string dwgPath = null;
            // Reading Filename is guarded; a throw here is recorded and treated like an unsaved
            // drawing.
            try
            {
               dwgPath = doc.Database.Filename;
            }
            catch (SystemException ex)
            {
               diagList.Add("Database.Filename threw: " + ex.Message);
            }

            if (string.IsNullOrWhiteSpace(dwgPath))
            {
               diagList.Add("DWG: Database.Filename is empty (save the drawing to disk for DWG auto-attach)");
            }
            else if (!File.Exists(dwgPath))
            {
               diagList.Add("DWG: path does not exist: " + dwgPath);
            }
            else
            {
               var fi = new FileInfo(dwgPath);
               diagList.Add($"DWG: path={dwgPath}, size={fi.Length}");
               // Empty and over-cap files are skipped from FileInfo alone, before any bytes are
               // loaded.
               if (fi.Length == 0)
               {
                  diagList.Add("DWG: file is empty, skip");
               }
               else if (fi.Length > MaxAutoAttachBytes)
               {
                  diagList.Add($"DWG: exceeds MaxAutoAttachBytes ({MaxAutoAttachBytes}), skip");
               }
               else
               {
                  if (TryReadFileBytesWithShare(dwgPath, MaxAutoAttachBytes, out var bytes, out var readFail))
                  {
                     // This picks up the attachments object that AddSupportBundle may already have
                     // created, keeping its "files" or "errors" entry.
                     var attachments = root["attachments"] as JObject ?? new JObject();
                     attachments["dwg"] = new JObject
                     {
                        ["fileName"] = fi.Name,
                        ["base64"] = Convert.ToBase64String(bytes)
                     };
                     root["attachments"] = attachments;
                     diagList.Add("DWG: embedded in payload");
                  }
                  else
                  {
                     diagList.Add("DWG: read failed: " + (readFail ?? "unknown"));
                  }
               }
            }
         }
         else
         {
            diagList.Add("Database is null");
         }

         diagnostics = diagList.ToArray();
         return root;
      }

      /// <summary>
      /// Writes a zip into a new directory named "manual-" plus a UTC timestamp in
      /// yyyyMMdd-HHmmss-fff form, then lists it under attachments.files. If an IO, access or
      /// argument exception occurs, it records a required-attachment error instead of the file
      /// entry.
      /// </summary>
      private static void AddSupportBundle(JObject payload, JObject reportContext, List<string> diagnostics)
      {
         try
         {
            string bundlesRoot = DesktopHostPaths.GetCrashBundlesDirectoryPath();
            string prefix = "manual-";
            string outputPath = SupportBundleFactory.Create(
                DesktopHostPaths.CombineUnder(
                    DesktopHostPaths.CombineUnder(
                        bundlesRoot,
                        prefix + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")),
                    "lordetec-support-bundle.zip"),
                reportContext,
                PluginActivityTracker.ReadCurrentSnapshot(),
                DateTime.UtcNow,
                null,
                null);
            // Pruning runs only after a successful create, since any exception above skips it.
            DesktopHostPaths.PruneOldCrashBundleDirectories();
            var bundle = new FileInfo(outputPath);
            var attachments = payload["attachments"] as JObject ?? new JObject();
            // This replaces any existing "files" array with this single bundle entry.
            attachments["files"] = new JArray
            {
                new JObject
                {
                    ["fileName"] = bundle.Name,
                    ["mimeType"] = "application/zip",
                    // Use a host-local path so the web UI can read and upload the bundle without
                    // materializing a second base64 copy inside the WebView2 JS heap.
                    ["localPath"] = bundle.FullName,
                    ["fileSize"] = bundle.Length,
                    ["required"] = true,
                    ["selectedByDefault"] = true
                }
            };
            payload["attachments"] = attachments;
            diagnostics.Add("Support bundle: " + bundle.FullName);
         }
         catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
         {
            diagnostics.Add("Support bundle: failed: " + ex.Message);
            AddRequiredAttachmentError(
                payload,
                "The required LORDETEC support bundle could not be attached: " + ex.Message);
         }
      }

      /// <summary>
      /// Appends the message to attachments.errors, creating the attachments object and the array
      /// when absent. Repeated calls accumulate messages in call order.
      /// </summary>
      internal static void AddRequiredAttachmentError(JObject payload, string message)
      {
         var attachments = payload["attachments"] as JObject ?? new JObject();
         var errors = attachments["errors"] as JArray ?? new JArray();
         errors.Add(message);
         attachments["errors"] = errors;
         payload["attachments"] = attachments;
      }
   }
}
