/*
 * Keeps a process-wide gate for document close and application shutdown, and uses it to skip work
 * on the active AutoCAD document while that document may be torn down. Before touching graphics,
 * QueueGraphicsFlushCore and FlushGraphics take a snapshot through TryCaptureUndoDiagnosticState.
 * That call returns false while the gate is set, or when the document, its database or its
 * transaction manager is missing or disposed. When the running command is an undo or redo, the
 * queued-flush path records crash breadcrumbs before and after the flush and on failure. The class
 * also holds shared static tolerances, folder names, process names and the transient manager.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.GraphicsInterface;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Point-in-time snapshot filled only by TryCaptureUndoDiagnosticState; the flush paths decide
    /// from it whether a usable transaction is open, and copy its values into breadcrumb details.
    /// </summary>
    internal sealed class CadUndoDiagnosticState
    {
        internal string CommandInProgress { get; set; } = string.Empty;

        internal bool UndoRecording { get; set; }

        /// <summary>
        /// QueueGraphicsFlushCore returns without flushing when this or OpenedObjectCount is zero.
        /// </summary>
        internal int ActiveTransactionCount { get; set; }

        internal int OpenedObjectCount { get; set; }

        internal bool HasTopTransaction { get; set; }

        /// <summary>
        /// Stays false when there is no top transaction at all, so read it together with
        /// HasTopTransaction.
        /// </summary>
        internal bool TopTransactionDisposed { get; set; }

        internal string DocumentName { get; set; } = string.Empty;
    }


    public class DocumentManager
    {
        /// <summary>
        /// Five seconds expressed in ticks, 5 × 10,000,000 = 50,000,000; a close mark older than
        /// this is treated as stale.
        /// </summary>
        private const long DocumentCloseGateTimeoutTicks = 5 * TimeSpan.TicksPerSecond;
        /// <summary>
        /// Held as an int so Interlocked and Volatile can be used; once set to 1 nothing in this
        /// class resets it.
        /// </summary>
        private static int _applicationShutdownInProgress = 0;
        /// <summary>
        /// UTC ticks at which a document close began; 0 means no close is in progress.
        /// </summary>
        private static long _documentCloseStartedUtcTicks = 0;

        /// <summary>
        /// True while shutdown is flagged, or while a close mark is younger than five seconds. For
        /// example, a mark set at T and read at T+6 s gives 60,000,000 ticks, which is at least
        /// 50,000,000, so the mark is cleared and the result is false.
        /// </summary>
        internal static bool IsDocumentCloseOrShutdownInProgress
        {
            get
            {
                if (Volatile.Read(ref _applicationShutdownInProgress) > 0)
                {
                    return true;
                }

                long startedAtTicks = Volatile.Read(ref _documentCloseStartedUtcTicks);
                if (startedAtTicks <= 0)
                {
                    return false;
                }

                if (DateTime.UtcNow.Ticks - startedAtTicks < DocumentCloseGateTimeoutTicks)
                {
                    return true;
                }

                // CompareExchange clears the mark only if it still holds the value read above, so
                // a newer mark written meanwhile by EnterDocumentCloseOrShutdown survives.
                Interlocked.CompareExchange(ref _documentCloseStartedUtcTicks, 0, startedAtTicks);
                return false;
            }
        }

        /// <summary>
        /// Each call restarts the five-second window; if no matching exit call comes, the gate
        /// opens again on its own once the window expires.
        /// </summary>
        internal static void EnterDocumentCloseOrShutdown()
        {
            Interlocked.Exchange(ref _documentCloseStartedUtcTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// The shutdown flag alone makes the gate report true regardless of the timestamp's age.
        /// </summary>
        internal static void EnterApplicationShutdown()
        {
            Interlocked.Exchange(ref _applicationShutdownInProgress, 1);
            Interlocked.Exchange(ref _documentCloseStartedUtcTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Ignored once shutdown has begun, so the gate stays closed for the rest of the process.
        /// </summary>
        internal static void ExitDocumentCloseOrShutdown()
        {
            if (Volatile.Read(ref _applicationShutdownInProgress) > 0)
            {
                return;
            }

            Interlocked.Exchange(ref _documentCloseStartedUtcTicks, 0);
        }

        /// <summary>
        /// The parameter is not used; construction registers the app name and reassigns the shared
        /// static TransientManager to the current one.
        /// </summary>
        public DocumentManager(Document _doc)
        {
            ResultBufferHelpers.EnsureRegisteredApp();
            TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
        }

        /// <summary>
        /// The two accessors below use ?. so they yield null when no document is active.
        /// </summary>
        public static Autodesk.AutoCAD.ApplicationServices.Document ActiveDocument
            => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        public static Autodesk.AutoCAD.DatabaseServices.Database? DocumentDatabase => ActiveDocument?.Database;
        public static Autodesk.AutoCAD.EditorInput.Editor? DocumentEditor => ActiveDocument?.Editor;

        /// <summary>
        /// Writes the message to the debug log. Any logging failure is swallowed so callers are
        /// never interrupted.
        /// </summary>
        public static void WriteDebugMessage(string message)
        {
            // Null or empty messages are dropped before reaching the logger.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                GradingFeatureLinesLogger.Debug(message);
            }
            catch
            {
            }
        }


        /// <summary>
        /// EndpointMatchTolerance floors the global tolerance at 1e-6: a global value of 1e-10
        /// gives 1e-6, while 1e-3 stays 1e-3. Curve projection uses the same value.
        /// </summary>
        public static double GlobalEqualPointTolerance => global::Autodesk.AutoCAD.Geometry.Tolerance.Global.EqualPoint;
        public static double ClosedRingEqualPointTolerance = 0.1;
        public static double CurveProjectionEqualPointTolerance => EndpointMatchTolerance;
        public static double HangResolvedTolerance => GlobalEqualPointTolerance;
        public static double EndpointMatchTolerance => Math.Max(GlobalEqualPointTolerance, 1e-6);
        public const double VerySmallNodeIssueLengthToFlag = 1e-3;

        /// <summary>
        /// Max threshold (length in CAD units) for node endpoint issues to be flagged.
        /// </summary>
        public static double MaxIssueLengthToFlag = 1.5;

        /// <summary>
        /// Reads always track the global equal-point tolerance; assigned values are discarded.
        /// </summary>
        public static double MinIssueLengthToFlag
        {
            get => GlobalEqualPointTolerance;
            set { /* Tolerance governs this; no-op for backward compatibility. */ }
        }

        /// <summary>
        /// Wraps the _enableDebugLogging field declared below, which starts false.
        /// </summary>
        public static bool EnableDebugLogging
        {
            get => _enableDebugLogging;
            set => _enableDebugLogging = value;
        }

        public static double MaxOverlapTolerance = 1.0;

        // Deprecated: No longer used. This functionality has been disabled.
        [Obsolete("EVMENIXAutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public static bool EVMENIXAutoTrimOverhangingLotlines = false;

        /// <summary>
        /// Holds the names of seven ProcessType members as strings; the list is public and mutable.
        /// </summary>
        public static List<string> appNames = new List<string>
        {
            ProcessType.Splits.ToString(),
            ProcessType.Extensions.ToString(),
            ProcessType.FeatureLines.ToString(),
            ProcessType.Site.ToString(),
            ProcessType.PiPoints.ToString(),
            ProcessType.Elevations.ToString(),
            ProcessType.Nodes.ToString()
        };

        private static bool _enableDebugLogging = false;
        public static string BundleFolder = "Autodesk/ApplicationPlugins/AutograderTools.bundle/Contents/";
        public static string UserDataFolderName = "UserData";

        /// <summary>
        /// Captured when the type initializes, then overwritten by each DocumentManager
        /// construction.
        /// </summary>
        public static TransientManager TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;

        /// <summary>
        /// The gate is checked before ActiveDocument is read, and any exception turns into false
        /// with a null state.
        /// </summary>
        internal static bool TryCaptureActiveUndoDiagnosticState(out CadUndoDiagnosticState? state)
        {
            state = null;

            if (IsDocumentCloseOrShutdownInProgress)
            {
                return false;
            }

            try
            {
                return TryCaptureUndoDiagnosticState(ActiveDocument, out state);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: gate, then document, database and transaction manager for null or
        /// disposed. Each failure returns false and leaves state null, and on success every field
        /// is read once into the snapshot.
        /// </summary>
        internal static bool TryCaptureUndoDiagnosticState(Document? document, out CadUndoDiagnosticState? state)
        {
            state = null;

            if (IsDocumentCloseOrShutdownInProgress)
            {
                return false;
            }

            try
            {
                if (document == null || document.IsDisposed)
                {
                    return false;
                }

                var database = document.Database;
                if (database == null || database.IsDisposed)
                {
                    return false;
                }

                var transactionManager = database.TransactionManager;
                if (transactionManager == null || transactionManager.IsDisposed)
                {
                    return false;
                }

                int activeTransactionCount = transactionManager.NumberOfActiveTransactions;
                int openedObjectCount = transactionManager.NumberOfOpenedObjects;
                var topTransaction = transactionManager.TopTransaction;
                bool topTransactionDisposed = topTransaction != null && topTransaction.IsDisposed;
                // A null command name or document name becomes an empty string, so snapshot
                // strings are never null.
                string commandInProgress = document.CommandInProgress ?? string.Empty;
                bool undoRecording = database.UndoRecording;
                string documentName = document.Name ?? string.Empty;

                state = new CadUndoDiagnosticState
                {
                    CommandInProgress = commandInProgress,
                    UndoRecording = undoRecording,
                    ActiveTransactionCount = activeTransactionCount,
                    OpenedObjectCount = openedObjectCount,
                    HasTopTransaction = topTransaction != null,
                    TopTransactionDisposed = topTransactionDisposed,
                    DocumentName = documentName
                };

                return true;
            }
            catch
            {
                // Ensures that callers never receive a state when the result is false.
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Skips the flush whenever undo recording is on.
        /// </summary>
        internal static void QueueGraphicsFlush()
        {
            QueueGraphicsFlushCore(allowWhileUndoRecording: false);
        }

        /// <summary>
        /// Same as QueueGraphicsFlush except that undo recording does not block the flush.
        /// </summary>
        internal static void QueueForGraphicsFlushAllowWhileUndoRecording()
        {
            QueueGraphicsFlushCore(allowWhileUndoRecording: true);
        }

        private static void QueueGraphicsFlushCore(bool allowWhileUndoRecording)
        {
            var document = ActiveDocument;
            if (!TryCaptureUndoDiagnosticState(document, out CadUndoDiagnosticState? state) || state == null)
            {
                return;
            }

            // A flush is queued only inside an open, undisposed top transaction holding at least
            // one opened object; otherwise the method returns silently.
            if (state.ActiveTransactionCount == 0
                || state.OpenedObjectCount == 0
                || !state.HasTopTransaction
                || state.TopTransactionDisposed
                || (!allowWhileUndoRecording && state.UndoRecording))
            {
                return;
            }

            bool isUndoRedo = IsUndoOrRedoCommand(state.CommandInProgress);
            // Failures are recorded only for undo or redo commands, matching the start and
            // complete breadcrumbs.
            bool shouldRecordFailure = isUndoRedo;

            if (isUndoRedo)
            {
                SafeRecordUndoBreadcrumb(
                    "graphics-flush-while-undo-start",
                    new Dictionary<string, object?>
                    {
                        ["commandInProgress"] = state.CommandInProgress,
                        ["undoRecording"] = state.UndoRecording,
                        ["activeTransactionCount"] = state.ActiveTransactionCount,
                        ["openedObjectCount"] = state.OpenedObjectCount,
                        ["hasTopTransaction"] = state.HasTopTransaction,
                        ["topTransactionDisposed"] = state.TopTransactionDisposed
                    },
                    state.DocumentName);
            }

            try
            {
                // The document is checked again because it may have been disposed between the
                // snapshot and this point.
                if (document == null || document.IsDisposed)
                {
                    return;
                }

                var database = document.Database;
                if (database == null || database.IsDisposed)
                {
                    return;
                }

                var transactionManager = database.TransactionManager;
                if (transactionManager == null || transactionManager.IsDisposed)
                {
                    return;
                }

                transactionManager.QueueForGraphicsFlush();

                if (isUndoRedo)
                {
                    SafeRecordUndoBreadcrumb(
                        "graphics-flush-while-undo-complete",
                        new Dictionary<string, object?>
                        {
                            ["commandInProgress"] = state.CommandInProgress,
                            ["undoRecording"] = state.UndoRecording
                        },
                        state.DocumentName);
                }
            }
            catch (ObjectDisposedException ex)
            {
                RecordUndoGraphicsFlushFailure(state, shouldRecordFailure, ex);
            }
            catch (InvalidOperationException ex)
            {
                RecordUndoGraphicsFlushFailure(state, shouldRecordFailure, ex);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                RecordUndoGraphicsFlushFailure(state, shouldRecordFailure, ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                RecordUndoGraphicsFlushFailure(state, shouldRecordFailure, ex);
            }
        }

        private static void RecordUndoGraphicsFlushFailure(
            CadUndoDiagnosticState state,
            bool shouldRecordFailure,
            Exception exception)
        {
            if (!shouldRecordFailure)
            {
                return;
            }

            SafeRecordUndoBreadcrumb(
                "graphics-flush-while-undo-failed",
                new Dictionary<string, object?>
                {
                    ["commandInProgress"] = state.CommandInProgress,
                    ["undoRecording"] = state.UndoRecording,
                    ["exceptionType"] = exception?.GetType().FullName ?? string.Empty,
                    ["exceptionMessage"] = exception?.Message ?? string.Empty
                },
                state.DocumentName);
        }

        /// <summary>
        /// Any failure in the breadcrumb sink is swallowed so that diagnostics cannot interrupt the
        /// flush path.
        /// </summary>
        private static void SafeRecordUndoBreadcrumb(
            string eventName,
            IDictionary<string, object?>? details,
            string? documentName)
        {
            try
            {
                Civil3dE2EEventSink.RecordCrashBreadcrumb(eventName, details, documentName);
            }
            catch
            {
            }
        }

        internal static bool IsUndoOrRedoCommand(string? command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            // Leading dots and underscores are stripped in any mix, so "._redo" becomes "redo" and
            // matches, " u " matches U, and "UNDOX" does not match.
            string normalized = command!.Trim().TrimStart('.', '_');
            return string.Equals(normalized, "UNDO", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "U", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "REDO", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "MREDO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the queued path, this flushes without requiring an open transaction or checking
        /// undo recording, and uses the document's transaction manager. Only disposed-object,
        /// invalid-operation and AutoCAD runtime exceptions are swallowed; others propagate.
        /// </summary>
        internal static void FlushGraphics()
        {
            var document = ActiveDocument;
            // The snapshot is taken here only as the gate and validity check; its values are not
            // used afterwards.
            if (!TryCaptureUndoDiagnosticState(document, out CadUndoDiagnosticState? state) || state == null)
            {
                return;
            }

            try
            {
                if (document == null || document.IsDisposed)
                {
                    return;
                }

                var database = document.Database;
                if (database == null || database.IsDisposed)
                {
                    return;
                }

                var tm = document.TransactionManager;
                if (tm == null)
                {
                    return;
                }

                tm.FlushGraphics();
            }
            catch (ObjectDisposedException)
            {
                // no-op
            }
            catch (InvalidOperationException)
            {
                // no-op
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // no-op
            }
        }

        /// <summary>
        /// Public mutable static with no use in this class.
        /// </summary>
        public static double ErrorOffset = 10;
    }
}
