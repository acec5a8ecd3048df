/*
 * Turns per-edge event monitoring on and off for the grading lot lines under review, and declares
 * the small data and result types the rest of this view model passes around. SetupEdgeEvents first
 * logs a summary and requires an active document with a database. It then registers each edge
 * either inside the caller's open top transaction or inside a transaction it starts and completes
 * itself. CleanupEdgeEvents removes the events again without opening a transaction. In both loops
 * a failure on one edge is logged and the loop moves on, so one bad edge does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        private void SetupEdgeEvents()
        {
            // Local function so that the same loop can run under either an existing or a new
            // transaction. OfType skips any element that is not an EdgeWrapperBase, including
            // nulls, so such items are never registered.
            void RegisterEdgesForReview()
            {
                foreach (var edge in _gradingLotLines.OfType<EdgeWrapperBase>())
                {
                    try
                    {
                        // Always reached inside a transaction, because the enclosing method calls
                        // this loop only after it has ensured that one is open.
                        edge.SetupEvents();
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                            "Successfully set up events for edge",
                            new Dictionary<string, object> {
                        { "EdgeId", edge.ObjectId.Handle.ToString() },
                        { "EdgeType", edge.GetType().Name },
                        { "LayerName", edge.LayerName }
                            });
                    }
                    catch (Exception ex)
                    {
                        // The exception is swallowed after logging so that the remaining edges
                        // still get their events.
                        _logger.LogError("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                            "Error setting up events for edge", ex,
                            new Dictionary<string, object> {
                        { "EdgeId", edge.ObjectId.Handle.ToString() ?? "null" },
                        { "EdgeType", edge.GetType().Name },
                        { "LayerName", edge.LayerName ?? "null" }
                            });
                    }
                }
            }

            // The counts cover the whole list, including items the loop will skip. For example,
            // three edges of two wrapper types log TotalEdges 3 and two comma-separated type
            // names.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                "Setting up event monitoring for all edges",
                new Dictionary<string, object> {
                    { "TotalEdges", _gradingLotLines.Count },
                    { "EdgeTypes", string.Join(", ", _gradingLotLines.Select(e => e.GetType().Name).Distinct()) }
                });

            var doc = DocumentManager.ActiveDocument;
            // With no document, or a document without a database, no edge is registered at all;
            // only a warning is logged.
            if (doc?.Database == null)
            {
                _logger.LogWarning("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                    "Skipping review edge event setup because no active document/database is available",
                    new Dictionary<string, object> {
                        { "TotalEdges", _gradingLotLines.Count },
                        { "ProcessType", _currentProcessType.ToString() }
                    });
                return;
            }

            // Reuses the transaction that is already open instead of nesting a second one under
            // it.
            if (doc.Database.TransactionManager.TopTransaction != null)
            {
                RegisterEdgesForReview();
            }
            else
            {
                using (var transactionContext = TransactionContext.StartTransaction(doc, "SetupEdgeEvents"))
                {
                    RegisterEdgesForReview();
                    // Runs only after every edge has been visited. Per-edge exceptions are caught
                    // inside the loop, so they do not prevent this call.
                    transactionContext.Complete();
                }
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                "Completed setting up event monitoring for all edges");
        }

        /// <summary>
        /// Mirrors SetupEdgeEvents but opens no transaction and does not check for an active
        /// document. A null list returns at once without logging.
        /// </summary>
        private void CleanupEdgeEvents()
        {
            if (_gradingLotLines == null) return;

            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                "Cleaning up event monitoring for all edges",
                new Dictionary<string, object> {
                    { "TotalEdges", _gradingLotLines.Count },
                    { "Disposed", _disposed }
                });

            // Cast throws InvalidCastException on any item that is not an EdgeWrapperBase, and
            // that happens outside the per-edge try. The list is therefore expected to hold only
            // edge wrappers here.
            foreach (var edge in _gradingLotLines.Cast<EdgeWrapperBase>())
            {
                try
                {
                    edge.RemoveEvents();
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                        "Successfully cleaned up events for edge",
                        new Dictionary<string, object> {
                            { "EdgeId", edge.ObjectId.Handle.ToString() },
                            { "EdgeType", edge.GetType().Name }
                        });
                }
                catch (Exception ex)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                        "Error cleaning up events for edge", ex,
                        new Dictionary<string, object> {
                            { "EdgeId", edge.ObjectId.Handle.ToString() ?? "null" },
                            { "EdgeType", edge.GetType().Name }
                        });
                }
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                "Completed cleaning up event monitoring for all edges");
        }

        /// <summary>
        /// The comparer makes matching case-insensitive, so "zoom" and "3dOrbit" are members just
        /// as "ZOOM" and "3DORBIT" are.
        /// </summary>
        private static readonly HashSet<string> ManualCadViewNavigationCommands = new(StringComparer.OrdinalIgnoreCase)
        {
            "ZOOM",
            "PAN",
            "3DORBIT",
            "ORBIT",
            "DVIEW",
            "VPOINT",
            "VIEW",
            "NAVVCUBE"
        };
        /// <summary>
        /// Static, so the two-second and 100-millisecond windows are shared by every instance of
        /// the view model.
        /// </summary>
        private static readonly TimeSpan FLAG_RESTORATION_WINDOW = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan EVENT_THROTTLE_WINDOW = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Command instance cache to avoid creating new instances on every command execution
        /// </summary>
        private static readonly Dictionary<string, BaseCommand> CommandInstances = new()
        {
            { new CheckOverlapsCommand().CommandParameter, new CheckOverlapsCommand() },
            { new CheckNodesCommand().CommandParameter, new CheckNodesCommand() },
            { new CheckFeatureLinesCommand().CommandParameter, new CheckFeatureLinesCommand() },
            { new CheckExtensionsElevationsCommand().CommandParameter, new CheckExtensionsElevationsCommand() },
            { new GradingFeatureLines2DWorkCommand().CommandParameter, new GradingFeatureLines2DWorkCommand() },
            { new GradingFeatureLines3DWorkCommand().CommandParameter, new GradingFeatureLines3DWorkCommand() },
            { new LotBlockGradingCommand().CommandParameter, new LotBlockGradingCommand() }
        };

        /// <summary>
        /// Result from the manual CAD command edge-monitor worker.
        /// </summary>
        private sealed class ManualCadCommandReconcileResult
        {
            /// <summary>
            /// Kept as a plain count next to the two lists. It is not derived from their sizes.
            /// </summary>
            public int CandidateEdgeCount { get; set; }
            /// <summary>
            /// Get-only lists start empty. Callers add items to them and cannot replace them.
            /// </summary>
            public List<ManualCadCommandChangedEdge> ChangedEdges { get; } = new();
            public List<EdgeWrapperBase> DeletedEdges { get; } = new();
        }

        /// <summary>
        /// Pairs an edge with its endpoints before and after a change, so each move can be reported
        /// as old versus new.
        /// </summary>
        private sealed class ManualCadCommandChangedEdge
        {
            public EdgeWrapperBase Edge { get; set; }
            public Point3dWrapper OriginalStartPoint { get; set; }
            public Point3dWrapper OriginalEndPoint { get; set; }
            public Point3dWrapper NewStartPoint { get; set; }
            public Point3dWrapper NewEndPoint { get; set; }
        }

        /// <summary>
        /// A result counts as a fault only when Exception is set. Success leaves it null, and
        /// Metadata may be null in both cases.
        /// </summary>
        private sealed class AutofixExecutionResult
        {
            public string Outcome { get; set; }
            public Dictionary<string, object> Metadata { get; set; }
            public Exception Exception { get; set; }

            public static AutofixExecutionResult Success(string outcome, Dictionary<string, object> metadata = null)
            {
                return new AutofixExecutionResult { Outcome = outcome, Metadata = metadata };
            }

            public static AutofixExecutionResult Fault(Exception exception, string outcome, Dictionary<string, object> metadata = null)
            {
                return new AutofixExecutionResult { Outcome = outcome, Metadata = metadata, Exception = exception };
            }
        }

        /// <summary>
        /// A skipped cleanup is still reported as Success = true, with Outcome "skipped". Only
        /// Faulted sets Success false with an exception.
        /// </summary>
        private sealed class DeferredFlagCleanupResult
        {
            public bool Success { get; set; }
            public bool Skipped { get; set; }
            public string Outcome { get; set; }
            public string SkipReason { get; set; }
            public Exception Exception { get; set; }

            /// <summary>
            /// Leaves Skipped false and SkipReason null. Here the caller decides whether the run
            /// succeeded.
            /// </summary>
            public static DeferredFlagCleanupResult Completed(bool success, string outcome)
            {
                return new DeferredFlagCleanupResult
                {
                    Success = success,
                    Outcome = outcome
                };
            }

            public static DeferredFlagCleanupResult SkippedResult(string skipReason)
            {
                return new DeferredFlagCleanupResult
                {
                    Success = true,
                    Skipped = true,
                    Outcome = "skipped",
                    SkipReason = skipReason
                };
            }

            public static DeferredFlagCleanupResult Faulted(Exception exception)
            {
                return new DeferredFlagCleanupResult
                {
                    Success = false,
                    Outcome = "faulted",
                    Exception = exception
                };
            }
        }

        /// <summary>
        /// Separates a wait that finished from one that timed out. Both carry the elapsed
        /// milliseconds and the number of attempts.
        /// </summary>
        private sealed class CleanupWaitResult
        {
            public long DurationMs { get; set; }
            public int Attempts { get; set; }
            public bool TimedOut { get; set; }
            public string Outcome { get; set; }
            public string WaitReason { get; set; }

            public static CleanupWaitResult Completed(long durationMs, int attempts, string outcome, string waitReason = null)
            {
                return new CleanupWaitResult
                {
                    DurationMs = durationMs,
                    Attempts = attempts,
                    TimedOut = false,
                    Outcome = string.IsNullOrWhiteSpace(outcome) ? "completed" : outcome,
                    WaitReason = waitReason ?? string.Empty
                };
            }

            /// <summary>
            /// Always sets TimedOut true and Outcome "timed_out", whatever outcome the caller had
            /// in mind.
            /// </summary>
            public static CleanupWaitResult TimedOutResult(long durationMs, int attempts, string waitReason = null)
            {
                return new CleanupWaitResult
                {
                    DurationMs = durationMs,
                    Attempts = attempts,
                    TimedOut = true,
                    Outcome = "timed_out",
                    WaitReason = waitReason ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Records who entered the publish gate, when (in UTC), at what depth, and whether autofix
        /// owns it.
        /// </summary>
        private sealed class PublishGateOwnerInfo
        {
            public string Reason { get; set; }
            public string TraceSessionId { get; set; }
            public DateTimeOffset EnteredAtUtc { get; set; }
            public int DepthOnEnter { get; set; }
            public bool AutofixOwned { get; set; }
        }

        /// <summary>
        /// Immutable once built. The type and payload are fixed by the constructor.
        /// </summary>
        private sealed class ReviewInteractionCommand
        {
            public ReviewInteractionCommand(ReviewInteractionCommandType type, object payload)
            {
                Type = type;
                Payload = payload;
            }

            public ReviewInteractionCommandType Type { get; }
            public object Payload { get; }
            /// <summary>
            /// Derived from the enum member's name on every read, so renaming an enum member
            /// changes the event name.
            /// </summary>
            public string EventName => Type.ToString();
        }

        /// <summary>
        /// Delegates wholly to DrainDeferredFlagCleanupQueueAsync and checks no condition of its
        /// own before doing so.
        /// </summary>
        private async Task ExecuteDeferredFlagCleanupIfBatchClearedAsync()
        {
            await DrainDeferredFlagCleanupQueueAsync();
        }

        private void PostWebMessageIfWebViewAvailable()
        {
            // When the view model or its web view has been disposed, nothing is posted and no
            // error is raised.
            if (!_disposed && !IsWebViewDisposed(_webView))
            {
                PostWebMessageAsJson();
            }
        }

        #region Error Handling and Retry Infrastructure

        /// <summary>
        /// Point-in-time view of the autofix session: whether it is busy, the current phase, and
        /// the current and next issue ids.
        /// </summary>
        private sealed class AutofixSessionSnapshot
        {
            public bool IsBusy { get; set; }
            public string Phase { get; set; }
            public string IssueId { get; set; }
            public string NextIssueId { get; set; }
            public DateTimeOffset UpdatedAtUtc { get; set; }
        }

        /// <summary>
        /// Holds the outcome of an autofix session as text fields plus two flags, with the next
        /// issue to prepare, if any.
        /// </summary>
        private sealed class AutofixSessionResult
        {
            public string Status { get; set; }
            public string Outcome { get; set; }
            public string Reason { get; set; }
            public bool Resolved { get; set; }
            public bool Faulted { get; set; }
            public GradingElementPreparationStatus NextIssue { get; set; }
        }

        #endregion

        #region Autofix refactor helpers and ownership methods.

        /// <summary>
        /// Stands in wherever a diagnostic IDisposable scope is required but nothing needs to be
        /// tracked. The private constructor makes the static Instance the only object of this type.
        /// </summary>
        private sealed class NoopDiagnosticScope : IDisposable
        {
            public static readonly NoopDiagnosticScope Instance = new NoopDiagnosticScope();

            private NoopDiagnosticScope()
            {
            }

            /// <summary>
            /// Does nothing, so the shared instance can be disposed any number of times.
            /// </summary>
            public void Dispose()
            {
            }
        }

        #endregion
    }
}
