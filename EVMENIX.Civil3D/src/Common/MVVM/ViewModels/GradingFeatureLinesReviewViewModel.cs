/*
 * Holds the state of a grading feature line review window and wires it to drawing events. The
 * constructor takes the block and lot elements and gathers the lot and right-of-way lines into one
 * list. It works out the next workflow command, its button label and its title, subscribes at once
 * to edge, label, flag-undo and document command events, and starts a repeating cleanup timer.
 * Each subscribe method has a matching unsubscribe, and a flag guards each pair.
 * ShouldThrottleEvent drops repeats of the same key inside a time window. The AutoFocusEnabled
 * setter focuses the first issue in the UI order when nothing is focused yet.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Types;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Taken from the logger's shared Instance in the constructor, so every view model writes
        /// to the same logger.
        /// </summary>
        private readonly EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger _logger;
        /// <summary>
        /// Created once per view model; the constructor subscribes OnIssueStateChanged to its
        /// IssueStateChanged event.
        /// </summary>
        private readonly IssueStateManager _issueStateManager;
        /// <summary>
        /// Created once per view model; SubscribeToEdgeEvents attaches OnFlagRestoredAfterUndo to
        /// its FlagRestoredAfterUndo event.
        /// </summary>
        private readonly EVMENIX.Civil3D.Common.Managers.FlagManager _flagManager;

        // THREADING SYNCHRONIZATION - Prevents API thread contamination when JSON operations occur during rapid user actions
        private readonly SemaphoreSlim _reviewEventSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Each SemaphoreSlim(1, 1) starts with one free slot and allows at most one, so it works
        /// as a mutual-exclusion gate that can also be awaited asynchronously.
        /// </summary>
        private readonly SemaphoreSlim _flagCleanupSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _jsonUpdateSemaphore = new SemaphoreSlim(1, 1); // CRITICAL: Protects JSON file operations
        private readonly SemaphoreSlim _windowCloseCleanupSemaphore = new SemaphoreSlim(1, 1); // OPTIMIZATION: Serializes OnWindowClosing() calls
        /// <summary>
        /// Plain monitor locks, one per group of fields, so work on one group does not block work
        /// on another.
        /// </summary>
        private readonly object _webViewPublishGateLock = new object();
        private readonly object _autofixPublishBatchLock = new object();
        private readonly object _statePublishDebounceLock = new object();
        private readonly object _autofixSessionLock = new object();
        private readonly ReviewStatePublisher _statePublisher = new ReviewStatePublisher();
        private readonly DeferredFlagCleanupQueue _deferredFlagCleanupCoordinator = new DeferredFlagCleanupQueue();
        private readonly AutofocusCoordinator _autofocusCoordinator = new AutofocusCoordinator();
        /// <summary>
        /// Nested publish suppressions push an owner here, and _webViewPublishSuppressionDepth
        /// counts them; ApplyAutoFocusEnabledSideEffects reads that depth with Volatile.Read.
        /// </summary>
        private readonly Stack<PublishGateOwnerInfo> _webViewPublishSuppressionOwners = new Stack<PublishGateOwnerInfo>();
        private int _reviewEventDispatchCounter;
        private int _pendingReviewInteractionCount;
        private long _reviewCadWorkSequence;
        private int _autofixRequestGate;
        private int _focusFlowCounter;
        private int _autofixDiagnosticSequence;
        private long _reviewMessageSequence;
        /// <summary>
        /// Starts as an already-completed task so the field is never null before the first state
        /// publish is stored in it.
        /// </summary>
        private Task _statePublishTask = Task.CompletedTask;
        private CancellationTokenSource _statePublishDebounceCancellation;
        private int _autofixPublishBatchDepth;
        private string _autofixPublishBatchReason;
        private string _autofixPublishBatchTraceSessionId;
        private bool _autofixSessionIsBusy;
        /// <summary>
        /// The autofix session starts in the "idle" phase, with its timestamp set to the
        /// construction time in UTC.
        /// </summary>
        private string _autofixSessionPhase = "idle";
        private string _autofixSessionIssueId;
        private string _autofixSessionNextIssueId;
        private DateTimeOffset _autofixSessionUpdatedAtUtc = DateTimeOffset.UtcNow;
        private int _webViewPublishSuppressionDepth;
        private bool _deferredWebViewPublishPending;
        private string _deferredWebViewPublishOperation;
        private string _deferredWebViewPublishTraceSessionId;

        /// <summary>
        /// _eventsSubscribed makes SubscribeToEdgeEvents run once. C# events accept the same
        /// handler twice, and a doubled handler would fire twice for every edge or label event.
        /// </summary>
        private bool _isUpdatingFromEvent = false;
        private bool _eventsSubscribed = false;
        private bool _manualCadCommandEventsSubscribed = false;
        /// <summary>
        /// The document whose command events were attached, kept so unsubscribing detaches from
        /// that same document even if another document is active by then.
        /// </summary>
        private Document _manualCadCommandEventDocument;
        private int _manualCadViewInteractionSequence = 0;
        private int _manualCadCommandReconcileSequence = 0;
        private readonly object _manualCadActiveCommandTraceLock = new object();
        private bool _manualCadActiveCommandTraceRunning = false;
        private string _manualCadActiveCommandName = string.Empty;
        /// <summary>
        /// DateTimeOffset.MinValue here and in _manualCadActiveLastDirtyAtUtc stands for "not yet
        /// set".
        /// </summary>
        private DateTimeOffset _manualCadActiveCommandStartedAtUtc = DateTimeOffset.MinValue;
        private HashSet<ObjectId> _manualCadActiveCommandCandidateIds = new HashSet<ObjectId>();
        /// <summary>
        /// OrdinalIgnoreCase makes two handle strings that differ only in letter case count as one
        /// entry.
        /// </summary>
        private HashSet<string> _manualCadActiveCommandTouchedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<ObjectId> _manualCadActiveDirtyCandidateIds = new HashSet<ObjectId>();
        private int _manualCadActiveOpenedForModifyCount = 0;
        private int _manualCadActiveModifiedCount = 0;
        private int _manualCadActiveErasedCount = 0;
        private int _manualCadActiveCandidateEventCount = 0;
        private bool _manualCadActiveIdleReconcileSubscribed = false;
        private DateTimeOffset _manualCadActiveLastDirtyAtUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Quiet period in milliseconds for reconciling manual command changes.
        /// </summary>
        private const int ManualCadActiveReconcileQuietMs = 150;
        private bool _autoFocusEnabled = false;
        private int _deferredAutofocusToken = 0; // CRITICAL: Cancellation token for deferred autofocus
        /// <summary>
        /// Stored as ticks in a long so the last autofix activity time fits in one numeric field.
        /// </summary>
        private long _lastAutofixActivityTicks = 0; // CRITICAL: Timestamp of last autofix activity for chain detection
        private const int AutofixChainQuietMs = 250; // OPTIMIZATION: Quiet period for autofix chain detection (reduced from 500ms for faster response)
        private const int TrimExtendAutofocusDelayMs = 150; // OPTIMIZATION: Reduced delay for grading trim/extend focus (reduced from 500ms for faster response)
        private const int AutofixQuietWaitPollMs = 50; // OPTIMIZATION: Polling interval for autofix quiet period (reduced from 150ms for faster completion detection)
        private readonly object _pendingTrimExtendAutofocusLock = new object();
        private string _pendingTrimExtendAutofocusAnchor = null;
        private string _pendingTrimExtendAutofocusTraceSessionId = null;
        private readonly object _pendingTrimExtendViewerRefreshLock = new object();
        private string _pendingTrimExtendViewerRefreshReason = null;
        private string _pendingTrimExtendViewerRefreshTraceSessionId = null;
        private readonly object _pendingViewerRefreshDispatcherOperationLock = new object();
        private DispatcherOperation _pendingViewerRefreshDispatcherOperation = null;
        private string _pendingViewerRefreshDispatcherTraceSessionId = null;
        private string _pendingViewerRefreshDispatcherReason = null;
        private int _pendingViewerRefreshDispatcherToken = 0;
        private Action _pendingViewerRefreshDispatcherCompletion = null;
        /// <summary>
        /// _disposed and _isCleaningUp are volatile, so a thread that reads them sees the latest
        /// write without taking a lock.
        /// </summary>
        private bool _hosted = false; // Track if currently hosted in palette
        private bool _isHighlighted = false;
        private volatile bool _disposed = false;
        private volatile bool _isCleaningUp = false;
        
        // OPTIMIZATION: Trim/extend auto-fix tracking to prevent concurrent fixes and enable delayed focus
        private volatile bool _trimExtendAutofixInProgress = false;
        
        // OPTIMIZATION: Bulk auto-fix tracking to prevent concurrent bulk fix operations
        private volatile bool _bulkAutofixInProgress = false;
        private readonly SemaphoreSlim _trimExtendAutofixSemaphore = new SemaphoreSlim(1, 1);
        private string _activeAutofixTraceSessionId = null;
        /// <summary>
        /// Compile-time constant set to false.
        /// </summary>
        private const bool SuppressTrimExtendAutofocusForIsolation = false;
        private string _pendingAutofixAutofocusAnchor = null; // Anchor for autofocus after autofix completes
        private string _currentFocusedIssueId;

        /// <summary>
        /// Exposes the volatile _disposed flag read-only.
        /// </summary>
        public bool IsDisposed => _disposed;
        private bool _enableCommandOverride = false;
        /// <summary>
        /// Guards _uiIssueOrder; ApplyAutoFocusEnabledSideEffects reads the first issue id only
        /// while holding this lock.
        /// </summary>
        private readonly object _uiIssueOrderLock = new object();
        private List<string> _uiIssueOrder = new List<string>();
        private List<string> _previousUiIssueOrder = new List<string>();
        private string _uiSortOption;
        private string _lastUiIssueOrderSignature = string.Empty;
        private bool _receivedUiIssueOrderForAutofocus = false;

        // Event throttling to prevent multiple rapid-fire events
        private readonly Dictionary<string, DateTime> _recentFlagRestorations = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _lastLabelDeletedEvents = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _lastLabelRestoredEvents = new Dictionary<string, DateTime>();

        /// <summary>
        /// Created and started in the constructor with CLEANUP_INTERVAL (10 minutes) and AutoReset
        /// on, so it fires repeatedly until stopped.
        /// </summary>
        private readonly System.Timers.Timer _cleanupTimer;

        // Configuration constants
        private readonly TimeSpan CLEANUP_INTERVAL = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Age limit of two hours for resolved issues.
        /// </summary>
        private readonly TimeSpan MAX_RESOLVED_ISSUE_AGE = TimeSpan.FromHours(2);
        private const string LOTLINETYPE = "lotLinesType";

        /// <summary>
        /// Holds the lot lines followed by the right-of-way lines, copied in the constructor;
        /// CanExecute is true only when it holds at least one element.
        /// </summary>
        private List<GeometryWrapperBase> _gradingLotLines = new List<GeometryWrapperBase>();
        private Dictionary<string, List<GeometryWrapperBase>> _blockLotElements;
        private readonly string _buttonLabel;
        private WebView2 _webView;
        /// <summary>
        /// Static, so this token is shared by every instance of the view model, unlike the
        /// per-instance tokens above.
        /// </summary>
        private static int _pendingDrawingRefreshToken = 0; // CRITICAL FIX: Cancellation token for deferred drawing reload

        private readonly ProcessType _currentProcessType;

        // Dynamic next check button properties
        private readonly string _nextButtonLabel;
        private readonly string _dynamicTitle;

        // Next command tracking for automatic palette proc and command execution
        private readonly string _nextCommandName;
        private readonly string _nextCommandParameter;

        // Focus tracking properties
        private readonly string _documentTraceKey;
        private ObjectId _focusedFlagObjectId = ObjectId.Null; // Track which flag ObjectId this review window is focused on
        private string _projectName = string.Empty;
        private readonly LabelManager _labelManager;
        /// <summary>
        /// The WPF application dispatcher when Application.Current exists; otherwise the dispatcher
        /// of the thread that ran the constructor.
        /// </summary>
        private readonly Dispatcher _owningUiDispatcher;

        // Throttling constants
        private const int BulkAutofixProgressIntervalMs = 250;

        #region Constructor

        /// <summary>
        /// Simplified constructor - no longer auto-processes, requires explicit InitializeAndProcessAsync() call.
        /// </summary>
        /// <param name="blockLotElements">Dictionary containing block and lot elements for processing.</param>
        /// <param name="currentProcessType">Current process type.</param>
        /// <param name="projectName">Current Civil3D project name for context-aware flag tracking.</param>
        /// <param name="labelManager">Optional LabelManager instance to use.</param>
        public GradingFeatureLinesReviewViewModel(Dictionary<string, List<GeometryWrapperBase>> blockLotElements, ProcessType currentProcessType, string projectName, LabelManager labelManager = null)
        {
            // Managers are created before any event subscription, so handlers that run right after
            // subscribing find them ready.
            _logger = GradingFeatureLinesLogger.Instance;
            _issueStateManager = new IssueStateManager();
            _flagManager = new EVMENIX.Civil3D.Common.Managers.FlagManager();

            _blockLotElements = blockLotElements;
            _projectName = projectName ?? string.Empty;
            // Grading major tasks intentionally own the authoritative button/title
            // values. Keep the review controller detached until construction is
            // complete; the first real review round-trip will configure it.
            ReviewRolloverGuard.Suppress();
            // Set before ComputeNextCommandName and the label and title lookups run further down,
            // so those calls can read it.
            _currentProcessType = currentProcessType;
            _labelManager = labelManager;
            // Dispatcher.CurrentDispatcher makes a dispatcher for the calling thread if it has
            // none, so this field is not null.
            _owningUiDispatcher = System.Windows.Application.Current?.Dispatcher
                ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            try
            {
                // Stays an empty string when there is no active document. The exception filter
                // lets critical exceptions escape the constructor and logs the rest.
                _documentTraceKey = EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument?.Name ?? string.Empty;
            }
            catch (System.Exception ex) when (!EVMENIX.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(ex))
            {
                _documentTraceKey = string.Empty;
                _logger.LogError(
                    "GradingFeatureLinesReviewViewModel.Constructor",
                    "Could not capture document trace key",
                    ex);
            }
            try
            {
                // Tolerances are restored only when a document is active. A non-critical failure
                // is logged and construction goes on with whatever tolerance values are already
                // set.
                var restoreDocument = EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument;
                if (restoreDocument != null)
                {
                    var tolerancePersistence = new EVMENIX.Civil3D.Common.Core.GradingFeatureLineFilesOperations(restoreDocument);
                    tolerancePersistence.RestoreToleranceValuesFromMetadata();
                }
            }
            catch (System.Exception ex) when (!EVMENIX.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError(
                    "GradingFeatureLinesReviewViewModel.Constructor",
                    "Could not restore issue-length tolerances from JSON metadata",
                    ex);
            }

            // Compute next command for workflow progression
            _nextCommandName = ComputeNextCommandName();

            // Set dynamic button label based on current command and switch

            _nextButtonLabel = GetNextCheckButtonLabel();
            // _nextButtonLabel and _dynamicTitle are computed once here and are readonly
            // afterwards.
            _dynamicTitle = GetDynamicTitle();

            // Look up the next command's parameter using existing command instances dictionary
            if (!string.IsNullOrEmpty(_nextCommandName) && CommandInstances.TryGetValue(_nextCommandName.ToUpper(), out var nextCommand))
            {
                // Reached only when the next command name is not empty and its upper-cased form is
                // a key in CommandInstances.
                _nextCommandParameter = nextCommand.CommandParameter;
            }
            else
            {
                // An empty next command name or a missing command gives an empty string, never
                // null.
                _nextCommandParameter = string.Empty;
            }

            // Copy lot lines
            if (blockLotElements.TryGetValue(LayerManager.LOTLINE_JSON_NAME, out var lotLines))
            {
                // A missing key is skipped without error. For example, three lot lines and two
                // right-of-way lines give five elements, with the lot lines first.
                _gradingLotLines.AddRange(lotLines);
            }

            if (blockLotElements.TryGetValue(LayerManager.RIGHT_OF_WAY_JSON_NAME, out var rightOfWayLines))
            {
                _gradingLotLines.AddRange(rightOfWayLines);
            }

            // Setup for edge events
            SetupEdgeEvents();

            // Subscribe to IssueState changes to keep grading_data.json in sync
            _issueStateManager.IssueStateChanged += OnIssueStateChanged;

            // Subscribe to edge events immediately after basic initialization
            // This ensures we don't miss user changes that happen before InitializeAndProcessAsync completes
            SubscribeToEdgeEvents();

            // Start background cleanup timer
            _cleanupTimer = new System.Timers.Timer(CLEANUP_INTERVAL.TotalMilliseconds);
            // A System.Timers.Timer with no SynchronizingObject raises Elapsed on a thread-pool
            // thread, not on the UI thread.
            _cleanupTimer.Elapsed += OnCleanupTimer;
            _cleanupTimer.AutoReset = true;
            // The timer runs from construction onward, before InitializeAndProcessAsync is called.
            _cleanupTimer.Start();
        }

        #endregion

        #region Properties for WebView2 Binding

        /// <summary>
        /// When true, automatically focuses on the next unresolved issue after user actions or pagination.
        /// </summary>
        public bool AutoFocusEnabled
        {
            // Reads the backing field directly; no change notification is tied to this property.
            get => _autoFocusEnabled;
            set
            {
                // The value is stored before the side effects run, and they check it again.
                // Setting true runs them on every assignment, even when the value was already
                // true.
                _autoFocusEnabled = value;
                if (value)
                {
                    ApplyAutoFocusEnabledSideEffects(nameof(AutoFocusEnabled));
                }
                else
                {
                    // Turning autofocus off only logs; it keeps the current focus.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.AutoFocusEnabled", "AutoFocus disabled",
                        new Dictionary<string, object> { { "CurrentFocusedIssue", _currentFocusedIssueId ?? "none" }, { "AutoFocusEnabled", _autoFocusEnabled } });
                }
            }
        }

        /// <summary>
        /// Returns early, in this order, when autofocus is off or deferred focus work should be
        /// skipped, when web view publishing is suppressed, or when an issue already has focus.
        /// Otherwise it schedules focus on the first id of the UI issue order, or only logs when
        /// that order is still empty.
        /// </summary>
        private void ApplyAutoFocusEnabledSideEffects(string logReason)
        {
            // Checks the flag again because callers other than the setter may call this method.
            if (!_autoFocusEnabled || ShouldSkipDeferredFocusWork())
            {
                return;
            }

            if (IsWebViewPublishSuppressed())
            {
                // The suppressed case only logs here, with the batch, trim/extend and
                // suppression-depth state for tracing.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.AutoFocusEnabled",
                    "AutoFocus enabled side effects deferred during suppressed publish window",
                    new Dictionary<string, object>
                    {
                        { "Reason", logReason },
                        { "BatchActive", IsAutofixPublishBatchActive() },
                        { "TrimExtendInProgress", _trimExtendAutofixInProgress },
                        { "SuppressionDepth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
                    });
                return;
            }

            // Only auto-focus if no current focus exists
            // This prevents user toggling AutoFocus from hijacking focus from dimension clicks
            if (!string.IsNullOrEmpty(_currentFocusedIssueId))
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.AutoFocusEnabled", "AutoFocus enabled but keeping current focus",
                    new Dictionary<string, object> { { "CurrentFocusedIssue", _currentFocusedIssueId }, { "AutoFocusEnabled", _autoFocusEnabled }, { "Reason", logReason } });
                return;
            }

            // The first id is copied under the lock and scheduled after the lock is released, so
            // the lock is not held during scheduling.
            string firstIssueId;
            lock (_uiIssueOrderLock)
            {
                // The null-conditional gives null when the list is null, and FirstOrDefault gives
                // null when it is empty; both go to the waiting branch.
                firstIssueId = _uiIssueOrder?.FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(firstIssueId))
            {
                ScheduleUiOrderAutofocus(firstIssueId, logReason);
            }
            else
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.AutoFocusEnabled",
                    "Waiting for authoritative UI issue order before initial autofocus",
                    new Dictionary<string, object> { { "Reason", logReason }, { "AutoFocusEnabled", _autoFocusEnabled } });
            }
        }

        /// <summary>
        /// When true, allows one command execution that's normally blocked by reactor override protection.
        /// Used for restoring from backup when normal commands are blocked.
        /// </summary>
        public bool EnableCommandOverride
        {
            // Reads the backing field directly.
            get => _enableCommandOverride;
            set
            {
                // Assigning the current value again does nothing, so there is no log entry and no
                // PropertyChanged event.
                if (_enableCommandOverride != value)
                {
                    var previousValue = _enableCommandOverride;
                    _enableCommandOverride = value;
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.EnableCommandOverride",
                        "Command override setting changed",
                        new Dictionary<string, object>
                        {
                            { "NewValue", value },
                            { "PreviousValue", previousValue }
                        });
                    // Raised only after the new value is stored, so bound listeners read the
                    // updated value.
                    OnPropertyChanged(nameof(EnableCommandOverride));
                }
            }
        }

        /// <summary>
        /// Worked out again on each read from the combined lot and right-of-way list.
        /// </summary>
        public bool CanExecute => _gradingLotLines.Any();

        #endregion

        #region Event Throttling
        
        /// <summary>
        /// Returns true when the caller should drop the event. Only allowed events update the key's
        /// timestamp. For a window W, events at 0, W/2 and W+1 give allow, drop, allow, because the
        /// drop at W/2 does not move the window start.
        /// </summary>
        private bool ShouldThrottleEvent(Dictionary<string, DateTime> eventTracker, string eventKey, string eventName)
        {
            try
            {
                // CRITICAL FIX: Validate eventKey parameter to prevent ArgumentNullException
                if (string.IsNullOrEmpty(eventKey))
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ShouldThrottleEvent", 
                        "CRITICAL: Event key is null or empty",
                        null,
                        new Dictionary<string, object> { { "EventName", eventName }, { "EventKey", eventKey ?? "null" } });
                    // A null or empty key is dropped rather than allowed. This check also runs
                    // before the key reaches the dictionary, where a null key would throw.
                    return true; // Throttle invalid events to be safe
                }
                
                // Locks the tracker itself, so callers sharing one dictionary run one at a time
                // while different trackers do not block each other.
                lock (eventTracker)
                {
                    // DateTime.Now is local time, and the same clock must be used for both the
                    // stored and the compared timestamps.
                    var now = DateTime.Now;
                    if (eventTracker.TryGetValue(eventKey, out var lastEventTime) && 
                        (now - lastEventTime) < EVENT_THROTTLE_WINDOW)
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.ShouldThrottleEvent", 
                            "Event throttled due to recent occurrence",
                            new Dictionary<string, object> 
                            { 
                                { "EventName", eventName },
                                { "EventKey", eventKey },
                                { "TimeSinceLastEvent", (now - lastEventTime).TotalMilliseconds },
                                { "ThrottleWindowMs", EVENT_THROTTLE_WINDOW.TotalMilliseconds }
                            });
                        return true; // Throttle this event
                    }
                    
                    // Update timestamp and allow event
                    eventTracker[eventKey] = now;
                    
                    // Clean up old entries to prevent memory growth  
                    if (eventTracker.Count > 100)
                    {
                        // Pruning runs only for allowed events and only when there are more than
                        // 100 keys. It removes entries older than one minute, which can leave more
                        // than 100 keys if most are recent.
                        var cutoffTime = now.Subtract(TimeSpan.FromMinutes(1));
                        var keysToRemove = eventTracker
                            .Where(kvp => kvp.Value < cutoffTime)
                            .Select(kvp => kvp.Key)
                            .ToList();
                            
                        foreach (var key in keysToRemove)
                        {
                            eventTracker.Remove(key);
                        }
                    }
                    
                    return false; // Allow this event
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.ShouldThrottleEvent", 
                    "Error in event throttling logic",
                    ex,
                    new Dictionary<string, object> { { "EventName", eventName }, { "EventKey", eventKey ?? "null" } });
                // If the throttle check itself fails, the event is allowed.
                return false; // Allow event if throttling fails
            }
        }
        #endregion

        #region Event Subscription Management
        /// <summary>
        /// The edge and label monitors are used through static events, so a handler attached here
        /// keeps this view model reachable until UnsubscribeFromEdgeEvents removes it.
        /// </summary>
        private void SubscribeToEdgeEvents()
        {
            if (_eventsSubscribed) return;

            // Subscribe to EdgeEventMonitor for reliable event notifications
            EdgeEventMonitor.EdgeModified += OnEdgeModified;
            EdgeEventMonitor.EdgeDeleted += OnEdgeDeleted;
            EdgeEventMonitor.EdgeRestored += OnEdgeRestored;

            // Subscribe to LabelObjectEventMonitor for label manipulation detection
            LabelObjectEventMonitor.LabelDeleted += OnLabelDeleted;
            LabelObjectEventMonitor.LabelRestored += OnLabelRestored;

            // Subscribe to FlagManager for undo restoration notifications
            _flagManager.FlagRestoredAfterUndo += OnFlagRestoredAfterUndo;
            // Has its own guard flag and can return without subscribing when no document is
            // active; _eventsSubscribed is still set to true just below.
            SubscribeToManualCadCommandEvents();

            _eventsSubscribed = true;
            _logger.LogOperation("SimplifiedGradingReviewViewModel.SubscribeToEdgeEvents", "Subscribed to edge and label events", null);
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing in C#, so every removal runs
        /// whatever _eventsSubscribed says. The flag is reset only if no removal throws.
        /// </summary>
        private void UnsubscribeFromEdgeEvents()
        {
            var wasSubscribed = _eventsSubscribed;
            try
            {
                // Unsubscribe from EdgeEventMonitor
                EdgeEventMonitor.EdgeModified -= OnEdgeModified;
                EdgeEventMonitor.EdgeDeleted -= OnEdgeDeleted;
                EdgeEventMonitor.EdgeRestored -= OnEdgeRestored;

                // Unsubscribe from LabelObjectEventMonitor
                LabelObjectEventMonitor.LabelDeleted -= OnLabelDeleted;
                LabelObjectEventMonitor.LabelRestored -= OnLabelRestored;

                // Unsubscribe from FlagManager
                _flagManager.FlagRestoredAfterUndo -= OnFlagRestoredAfterUndo;
                // Stops any running command trace and detaches the command handlers from the
                // stored document.
                UnsubscribeFromManualCadCommandEvents();

                _eventsSubscribed = false;
                _logger.LogOperation("SimplifiedGradingReviewViewModel.UnsubscribeFromEdgeEvents", "Successfully unsubscribed from edge and label events",
                    new Dictionary<string, object>
                    {
                        { "WasSubscribed", wasSubscribed },
                        { "Disposed", _disposed }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.UnsubscribeFromEdgeEvents", "Error during event unsubscription", ex,
                    new Dictionary<string, object>
                    {
                        { "WasSubscribed", _eventsSubscribed },
                        { "Disposed", _disposed }
                    });
            }
        }

        private void SubscribeToManualCadCommandEvents()
        {
            if (_manualCadCommandEventsSubscribed)
            {
                return;
            }

            // Uses the manager's active document first and falls back to the CAD application's MDI
            // active document.
            var document = EVMENIX.Civil3D.Common.Managers.DocumentManager.ActiveDocument ?? Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.SubscribeToManualCadCommandEvents",
                    "Skipped manual CAD command subscription because no active document is available",
                    null);
                return;
            }

            // CommandCancelled and CommandFailed share one handler, so both end a command the same
            // way.
            document.CommandWillStart += OnManualCadEditCommandWillStart;
            document.CommandEnded += OnManualCadEditCommandEnded;
            document.CommandCancelled += OnManualCadEditCommandCancelledOrFailed;
            document.CommandFailed += OnManualCadEditCommandCancelledOrFailed;
            // The document and the flag are set only after all four handlers are attached.
            _manualCadCommandEventDocument = document;
            _manualCadCommandEventsSubscribed = true;

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.SubscribeToManualCadCommandEvents",
                "Subscribed to manual CAD edit command events",
                new Dictionary<string, object>
                {
                    { "DocumentName", document.Name ?? string.Empty }
                });
            // Records a trace entry with counts taken at this moment: edges among the grading
            // lines and currently active issues. The command name lists are recorded values only.
            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_command_monitor_subscribed",
                "manual_edge_monitor",
                null,
                "subscribed",
                null,
                new Dictionary<string, object>
                {
                    { "document_name", document.Name ?? string.Empty },
                    { "candidate_command_names", "TRIM,EXTEND,ERASE" },
                    { "view_navigation_command_names", "ZOOM,PAN,3DORBIT,ORBIT,DVIEW,VPOINT,VIEW,NAVVCUBE" },
                    { "grading_edge_count", _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0 },
                    { "active_issue_count", _issueStateManager.GetActiveIssues().Count },
                    { "active_command_database_trace", true }
                },
                true);
        }

        private void UnsubscribeFromManualCadCommandEvents()
        {
            try
            {
                // Uses the stored document, not the one active now, so the handlers come off the
                // object they were added to.
                var document = _manualCadCommandEventDocument;
                if (document != null)
                {
                    // The active command trace is stopped before the handlers are detached, while
                    // the document reference is still held.
                    StopManualCadActiveCommandTrace(document, "unsubscribe", null);
                    document.CommandWillStart -= OnManualCadEditCommandWillStart;
                    document.CommandEnded -= OnManualCadEditCommandEnded;
                    document.CommandCancelled -= OnManualCadEditCommandCancelledOrFailed;
                    document.CommandFailed -= OnManualCadEditCommandCancelledOrFailed;
                }

                // Cleared even when no document was stored, so a later subscribe call can attach
                // again.
                _manualCadCommandEventDocument = null;
                _manualCadCommandEventsSubscribed = false;
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.UnsubscribeFromManualCadCommandEvents",
                    "Unsubscribed from manual CAD edit command events",
                    new Dictionary<string, object>
                    {
                        { "HadDocument", document != null }
                    });
            }
            catch (Exception ex)
            {
                // Errors here are logged and not rethrown, so UnsubscribeFromEdgeEvents goes on to
                // reset its own flag.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.UnsubscribeFromManualCadCommandEvents",
                    "Error while unsubscribing from manual CAD edit command events",
                    ex);
            }
        }
        #endregion
    }
}
