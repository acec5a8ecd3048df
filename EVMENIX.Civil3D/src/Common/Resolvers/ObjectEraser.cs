using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Resolvers
{
    /// <summary>
    /// Erases drawing objects named by handle strings (review flags, flagged edges) in the active
    /// drawing and reports what happened to each requested handle. Handles that no longer resolve
    /// or whose objects are already erased are counted, not treated as faults.
    /// </summary>
    public static class ObjectEraser
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Receives one trace event of an erase (or of the cleanup around it): the event name, the
        /// elapsed milliseconds when measured, the outcome, the fault if any and extra metadata.
        /// </summary>
        public delegate void EraseTraceObserver(
            string eventName,
            long? durationMs,
            string outcome,
            Exception exception,
            Dictionary<string, object> metadata);

        /// <summary>
        /// How an erase ended.
        /// </summary>
        public enum EraseStatus
        {
            /// <summary>Every resolved object was erased.</summary>
            Erased,
            /// <summary>The objects were already erased before this call.</summary>
            AlreadyErased,
            /// <summary>No requested handle resolved in the active drawing.</summary>
            NotFound,
            /// <summary>Some resolved objects could not be erased.</summary>
            PartiallyErased,
            /// <summary>Nothing was requested, or there is no active drawing.</summary>
            InvalidInput,
            /// <summary>The erase threw.</summary>
            Failed
        }

        /// <summary>
        /// The result of one erase call with a count per handle outcome. <see cref="Success"/> is
        /// true when no resolved object failed to erase and at least one handle was resolved or
        /// already erased.
        /// </summary>
        public sealed class EraseResult
        {
            public bool Success { get; set; }
            public EraseStatus Status { get; set; }
            public string ErrorMessage { get; set; }
            public int RequestedObjectCount { get; set; }
            public int ResolvedObjectCount { get; set; }
            public int AlreadyErasedObjectCount { get; set; }
            public int UnresolvedObjectCount { get; set; }
            public int ErasedObjectCount { get; set; }
            public int FailedObjectCount { get; set; }
        }

        /// <summary>
        /// Erases the object of one handle. Unless <paramref name="executeInlineOnCurrentThread"/>
        /// is set, the erase runs in the host's application context (directly when the caller is
        /// already there). <paramref name="beforeEraseAction"/> runs while the object still resolves.
        /// </summary>
        public static Task<EraseResult> EraseFlagAsync(
            string handle,
            Action beforeEraseAction = null,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool executeInlineOnCurrentThread = false)
        {
            if (executeInlineOnCurrentThread)
            {
                return Task.FromResult(EraseFlagInline(handle, beforeEraseAction, traceObserver, traceMetadata));
            }

            var completion = new TaskCompletionSource<EraseResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var documents = AcadApplication.DocumentManager;
                if (documents == null || documents.IsApplicationContext)
                {
                    completion.TrySetResult(EraseFlagInline(handle, beforeEraseAction, traceObserver, traceMetadata));
                }
                else
                {
                    traceObserver?.Invoke("object_eraser_app_context_posted", null, "queued", null, traceMetadata);
                    documents.ExecuteInApplicationContext(
                        _ =>
                        {
                            try
                            {
                                completion.TrySetResult(EraseFlagInline(handle, beforeEraseAction, traceObserver, traceMetadata));
                            }
                            catch (Exception ex)
                            {
                                completion.TrySetException(ex);
                            }
                        },
                        null);
                }
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }

            return completion.Task;
        }

        /// <summary>
        /// Erases the object of one handle on the current thread.
        /// </summary>
        public static EraseResult EraseFlagInline(
            string handle,
            Action beforeEraseAction = null,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null)
        {
            return EraseCore(
                string.IsNullOrWhiteSpace(handle) ? new List<string>() : new List<string> { handle },
                beforeEraseAction,
                traceObserver,
                traceMetadata);
        }

        /// <summary>
        /// Erases the objects of several handles in one pass on the current thread. Duplicate
        /// handles (ignoring case) are erased once.
        /// </summary>
        public static EraseResult EraseObjectsInline(IEnumerable<string> handles, Action beforeEraseAction = null)
        {
            var requested = (handles ?? Enumerable.Empty<string>())
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return EraseCore(requested, beforeEraseAction, null, null);
        }

        private static EraseResult EraseCore(
            List<string> handles,
            Action beforeEraseAction,
            EraseTraceObserver traceObserver,
            Dictionary<string, object> traceMetadata)
        {
            var result = new EraseResult { RequestedObjectCount = handles.Count };
            var stopwatch = Stopwatch.StartNew();

            Document document = DocumentManager.ActiveDocument;
            Database database = document?.Database;
            if (handles.Count == 0 || database == null)
            {
                result.Status = EraseStatus.InvalidInput;
                result.ErrorMessage = handles.Count == 0 ? "No object handle was given." : "No active drawing.";
                result.UnresolvedObjectCount = handles.Count;
                traceObserver?.Invoke("object_eraser_complete", stopwatch.ElapsedMilliseconds, "invalid_input", null, Merge(traceMetadata, result));
                return result;
            }

            try
            {
                var toErase = new List<ObjectId>();
                foreach (var handle in handles)
                {
                    if (!ObjectHelpers.TryGetObjectIdFromHandle(database, handle, out ObjectId id))
                    {
                        result.UnresolvedObjectCount++;
                        continue;
                    }

                    if (id.IsErased)
                    {
                        result.AlreadyErasedObjectCount++;
                        continue;
                    }

                    toErase.Add(id);
                }

                result.ResolvedObjectCount = toErase.Count;
                traceObserver?.Invoke("object_eraser_resolve_complete", stopwatch.ElapsedMilliseconds, "completed", null, Merge(traceMetadata, result));

                // The callback runs while the objects still resolve, so it can read them.
                beforeEraseAction?.Invoke();

                if (toErase.Count > 0)
                {
                    var topTransaction = database.TransactionManager.TopTransaction;
                    if (topTransaction != null)
                    {
                        // The caller's transaction owns the commit.
                        EraseIn(topTransaction, toErase, result);
                    }
                    else
                    {
                        using (var context = TransactionContext.StartTransaction(document, "ObjectEraser.Erase"))
                        {
                            EraseIn(context.Transaction, toErase, result);
                            context.Complete();
                        }
                    }
                }

                result.Success = result.FailedObjectCount == 0
                    && (result.ResolvedObjectCount + result.AlreadyErasedObjectCount) > 0;
                result.Status = result.FailedObjectCount > 0
                    ? (result.ErasedObjectCount > 0 ? EraseStatus.PartiallyErased : EraseStatus.Failed)
                    : result.ResolvedObjectCount > 0
                        ? EraseStatus.Erased
                        : result.AlreadyErasedObjectCount > 0 ? EraseStatus.AlreadyErased : EraseStatus.NotFound;
                if (result.Status == EraseStatus.NotFound)
                {
                    result.ErrorMessage = "The object handle does not resolve in the active drawing.";
                }

                traceObserver?.Invoke("object_eraser_complete", stopwatch.ElapsedMilliseconds, result.Success ? "completed" : "failed", null, Merge(traceMetadata, result));
                return result;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                result.Success = false;
                result.Status = EraseStatus.Failed;
                result.ErrorMessage = ex.Message;
                _logger.LogError("ObjectEraser.Erase", "Erasing objects failed", ex, new Dictionary<string, object>
                {
                    { "Handles", string.Join(",", handles) }
                });
                traceObserver?.Invoke("object_eraser_fault", stopwatch.ElapsedMilliseconds, "faulted", ex, Merge(traceMetadata, result));
                return result;
            }
        }

        private static void EraseIn(Transaction transaction, List<ObjectId> ids, EraseResult result)
        {
            foreach (var id in ids)
            {
                try
                {
                    if (transaction.GetObject(id, OpenMode.ForWrite, false, true) is DBObject dbObject && !dbObject.IsErased)
                    {
                        dbObject.Erase();
                    }

                    result.ErasedObjectCount++;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    result.FailedObjectCount++;
                    result.ErrorMessage ??= ex.Message;
                }
            }
        }

        private static Dictionary<string, object> Merge(Dictionary<string, object> metadata, EraseResult result)
        {
            var merged = metadata != null
                ? new Dictionary<string, object>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            merged["requested_object_count"] = result.RequestedObjectCount;
            merged["resolved_object_count"] = result.ResolvedObjectCount;
            merged["already_erased_object_count"] = result.AlreadyErasedObjectCount;
            merged["unresolved_object_count"] = result.UnresolvedObjectCount;
            merged["erased_object_count"] = result.ErasedObjectCount;
            merged["failed_object_count"] = result.FailedObjectCount;
            return merged;
        }
    }
}
