/*
 * Holds a bug-report JSON payload for a hosted page and keeps local file paths out of it. Each
 * file entry's path is replaced by a generated attachment id, and the page reads file sizes and
 * base64 slices by that id. UpdatePayload rebuilds the payload and the id map under the lock.
 * Readers take the current file-access object under the lock and then read outside it.
 */
using EVMENIX.Civil3D.Common.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
   /// <summary>
   /// 避免整包 JSON 被 ObjectForScripting 按属性序列化为 {} 的问题：只暴露 GetPayload。
   /// </summary>
   [ComVisible(true)]
   public sealed class BugReportAttachmentsHost
   {
      private string _payloadJson;
      private BugReportLocalFileAccess _localFileAccess;
      private Dictionary<string, string> _attachmentPaths;
      private readonly object _sync = new object();

      public BugReportAttachmentsHost(string payloadJson)
      {
         UpdatePayload(payloadJson);
      }

      public string GetPayload()
      {
         lock (_sync)
         {
            return _payloadJson;
         }
      }

      internal void UpdatePayload(string payloadJson)
      {
         lock (_sync)
         {
            // Copies the earlier map instead of editing it. Ids from previous payloads stay valid,
            // and a file access already handed to a reader keeps its own unchanged map.
            var attachmentPaths = new Dictionary<string, string>(
                _attachmentPaths ?? new Dictionary<string, string>(),
                StringComparer.Ordinal);
            // A null payload is treated as empty, which gives an empty payload.
            _payloadJson = BuildOpaquePayload(payloadJson ?? string.Empty, attachmentPaths);
            _attachmentPaths = attachmentPaths;
            _localFileAccess = new BugReportLocalFileAccess(
                new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(attachmentPaths));
         }
      }

      public string ReadFileSlice(string attachmentId, long offset, int length)
      {
         BugReportLocalFileAccess localFileAccess;
         lock (_sync)
         {
            localFileAccess = _localFileAccess;
         }

         // The read happens outside the lock, so a slow file read does not block GetPayload or an
         // update.
         return localFileAccess.ReadBase64Slice(attachmentId, offset, length);
      }

      public long GetLocalFileSize(string attachmentId)
      {
         BugReportLocalFileAccess localFileAccess;
         lock (_sync)
         {
            localFileAccess = _localFileAccess;
         }

         return localFileAccess.GetFileSizeBytes(attachmentId);
      }

      private static string BuildOpaquePayload(string payloadJson, IDictionary<string, string> attachmentPaths)
      {
         if (string.IsNullOrWhiteSpace(payloadJson))
         {
            return string.Empty;
         }

         JObject root;
         try
         {
            root = JObject.Parse(payloadJson);
         }
         catch (JsonException)
         {
            return string.Empty;
         }

         // The files array may sit under "attachments" or at the top level. Without one, the JSON
         // is returned compacted but otherwise unchanged.
         JToken container = root["attachments"] ?? root;
         if (!(container["files"] is JArray files))
         {
            return root.ToString(Formatting.None);
         }

         foreach (var item in files.OfType<JObject>())
         {
            // Both camel and Pascal casing are accepted; entries without a path are left as they
            // are.
            var localPath = item["localPath"]?.ToString() ?? item["LocalPath"]?.ToString();
            if (string.IsNullOrWhiteSpace(localPath))
            {
               continue;
            }

            try
            {
               var normalizedPath = Path.GetFullPath(localPath);
               // A path already in the map, compared ignoring case, reuses its id. When none
               // matches, FirstOrDefault yields a default pair whose key is null, so a new id is
               // made.
               var existingId = attachmentPaths
                   .FirstOrDefault(kvp => string.Equals(kvp.Value, normalizedPath, StringComparison.OrdinalIgnoreCase))
                   .Key;
               if (string.IsNullOrWhiteSpace(existingId))
               {
                  existingId = "attachment-" + Guid.NewGuid().ToString("N");
                  attachmentPaths.Add(existingId, normalizedPath);
               }

               // For example, {"localPath":"a.txt"} becomes {"attachmentId":"attachment-" plus 32
               // hex digits}, while the map holds a.txt resolved to a full path.
               item["attachmentId"] = existingId;
               item.Remove("localPath");
               item.Remove("LocalPath");
            }
            catch (ArgumentException)
            {
               // A path that cannot be resolved is dropped without an id, so the page never sees
               // it.
               item.Remove("localPath");
               item.Remove("LocalPath");
            }
            catch (IOException)
            {
               item.Remove("localPath");
               item.Remove("LocalPath");
            }
         }

         return root.ToString(Formatting.None);
      }
   }
}
