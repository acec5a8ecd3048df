/*
 * Wraps one AutoCAD transaction together with a document lock so callers can use a using block.
 * The factory methods lock the document and start the transaction, Complete and Abort only set
 * flags, and Dispose settles everything. Dispose first aborts and disposes any transactions left
 * open above this one, then commits or aborts its own transaction by the flags, then releases the
 * lock. Each step runs even if an earlier one failed, and the first failure is rethrown wrapped.
 * The scope is tied to its creating thread, faults are reported as crash breadcrumbs, and
 * TransactionDisposal returns disposal failures instead of throwing them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Owns a CAD transaction and the document lock needed to start it safely.
    /// </summary>
    public sealed class TransactionContext : IDisposable
    {
        private DocumentLock _documentLock;
        private Transaction _transaction;
        private readonly TransactionManager _transactionManager;
        private readonly int _startDepth;
        private readonly int _creatingThreadId;
        private readonly string _documentName;
        private readonly string _ownerOperation;
        private bool _completeRequested;
        private bool _abortRequested;
        private bool _readOnly;
        private bool _disposed;

        /// <summary>
        /// The caller's member name becomes the owner label in fault messages and breadcrumbs
        /// unless one is passed explicitly.
        /// </summary>
        public static TransactionContext StartTransaction(
            Document document,
            [CallerMemberName] string ownerOperation = null)
        {
            return new TransactionContext(document, ownerOperation, false);
        }

        /// <summary>
        /// Read-only scopes always abort on dispose, and calling Complete on one throws.
        /// </summary>
        public static TransactionContext StartReadOnlyTransaction(
            Document document,
            [CallerMemberName] string ownerOperation = null)
        {
            return new TransactionContext(document, ownerOperation, true);
        }

        private TransactionContext(Document document, string ownerOperation, bool readOnly)
        {
            if (document is null || document.IsDisposed)
            {
                throw new InvalidOperationException(
                    "Cannot start a transaction without an active AutoCAD document database.");
            }

            Database database = document.Database;
            if (database is null || database.IsDisposed)
            {
                throw new InvalidOperationException(
                    "Cannot start a transaction without an active AutoCAD document database.");
            }

            // These values are captured before the transaction starts so RecordFault can report
            // them even if starting fails.
            _creatingThreadId = Thread.CurrentThread.ManagedThreadId;
            _documentName = document.Name;
            _ownerOperation = string.IsNullOrWhiteSpace(ownerOperation) ? "unknown" : ownerOperation;
            _readOnly = readOnly;
            _transactionManager = database.TransactionManager;
            if (_transactionManager is null || _transactionManager.IsDisposed)
            {
                throw new InvalidOperationException(
                    "Cannot start a transaction while the AutoCAD transaction manager is disposed.");
            }
            // Depth is taken before this transaction starts, so at teardown a depth of startDepth
            // + 1 means only this scope's transaction is open.
            _startDepth = _transactionManager.NumberOfActiveTransactions;

            try
            {
                // The lock is taken first and released in both catch blocks, so a failed start
                // never leaves the document locked.
                _documentLock = document.LockDocument();
                _transaction = _transactionManager.StartTransaction();
            }
            catch (NullReferenceException ex)
            {
                // A null reference from AutoCAD here becomes an InvalidOperationException and is
                // recorded as a start fault. Any other exception is rethrown unchanged after the
                // lock is released.
                DisposeDocumentLock();
                InvalidOperationException faultException = new InvalidOperationException(
                    "AutoCAD refused to start a transaction for " +
                    _ownerOperation + "; the document is not in a state where a transaction can be opened.",
                    ex);
                RecordFault("start", faultException);
                throw faultException;
            }
            catch
            {
                DisposeDocumentLock();
                throw;
            }
        }

        public Transaction Transaction => _transaction;

        public void Complete()
        {
            if (_readOnly)
            {
                throw new InvalidOperationException(
                    "Read-only transaction scopes cannot be completed. CAGK-1486.");
            }

            // Once Abort has been called, Complete is ignored, so abort wins whichever order the
            // calls come in.
            if (_abortRequested)
            {
                return;
            }

            _completeRequested = true;
        }

        public void Abort()
        {
            // Clearing the complete flag means a scope that was completed and then aborted still
            // rolls back.
            _abortRequested = true;
            _completeRequested = false;
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed)
            {
                return;
            }

            // The check comes before _disposed is set, so a dispose from another thread throws and
            // leaves the scope intact for a later dispose on the creating thread.
            if (Thread.CurrentThread.ManagedThreadId != _creatingThreadId)
            {
                InvalidOperationException threadException = new InvalidOperationException(
                    "CAD transaction scope must be disposed on the thread that created it.");
                RecordFault("wrong-thread-dispose", threadException);
                throw threadException;
            }

            _disposed = true;
            Exception teardownException = null;
            bool stackClosedUnderScope = false;
            // The three teardown steps are nested in finally blocks so the lock is released even
            // if unwinding or the owned transaction fails, and ??= keeps only the first failure.
            // Critical exceptions are not caught and propagate, though the finally blocks still
            // run.
            try
            {
                teardownException = TryUnwindNestedTransactions(out stackClosedUnderScope);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                teardownException = ex;
            }
            finally
            {
                try
                {
                    Exception transactionException = DisposeOwnedTransaction(stackClosedUnderScope);
                    teardownException ??= transactionException;
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    teardownException ??= ex;
                }
                finally
                {
                    try
                    {
                        DisposeDocumentLock();
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        teardownException ??= ex;
                    }
                }
            }
            if (teardownException != null)
            {
                // The phase label records whether the failure came from the stack being closed
                // underneath the scope.
                RecordFault(stackClosedUnderScope
                    ? "dispose-stack-closed"
                    : "dispose", teardownException);
                throw new InvalidOperationException(
                    "CAD transaction scope failed for " + _ownerOperation + ".",
                    teardownException);
            }
        }

        /// <summary>
        /// Closes transactions opened inside this scope after an exception or an early
        /// return skips their using blocks. The AutoCAD COM transaction stack is thread
        /// affine, unlike the managed using blocks, so only the creating worker may close it.
        /// </summary>
        private Exception TryUnwindNestedTransactions(out bool stackClosedUnderScope)
        {
            stackClosedUnderScope = false;
            if (_transactionManager is null || _transactionManager.IsDisposed)
            {
                return null;
            }

            int depth = _transactionManager.NumberOfActiveTransactions;
            // A depth at or below the starting depth means this scope's own transaction is already
            // gone.
            if (depth <= _startDepth)
            {
                stackClosedUnderScope = true;
                return new InvalidOperationException(
                    "The CAD transaction stack was closed underneath this scope (depth " +
                    depth + " at teardown, " + _startDepth + " at creation); its writes cannot be trusted.");
            }

            // Example: a scope created at depth 1 puts its transaction at depth 2. If the depth is
            // 4 at teardown, nestedCount is 4 - 1 - 1 = 2, and those two are closed from the top
            // down.
            int nestedCount = Math.Max(0, depth - _startDepth - 1);
            for (int i = 0; i < nestedCount; i++)
            {
                if (_transactionManager.IsDisposed)
                {
                    return null;
                }

                Transaction top = _transactionManager.TopTransaction;
                // Stops early when the top is this scope's transaction or the stack is empty, even
                // if fewer than nestedCount were closed.
                if (top is null || top == _transaction)
                {
                    break;
                }

                Exception disposeException = null;
                try
                {
                    if (top.IsDisposed)
                    {
                        break;
                    }

                    // Nested transactions are always aborted, never committed, and they are
                    // disposed in finally even if Abort throws.
                    top.Abort();
                }
                finally
                {
                    disposeException = TransactionDisposal.SafeDispose(top);
                }

                if (disposeException != null)
                {
                    return new InvalidOperationException(
                        "Failed to dispose a nested CAD transaction.",
                        disposeException);
                }
            }

            // After unwinding, any transaction other than this scope's on top means the stack
            // order was broken, which is treated like a closed stack.
            if (!_transactionManager.IsDisposed &&
                _transactionManager.TopTransaction != _transaction)
            {
                stackClosedUnderScope = true;
                return new InvalidOperationException("CAD transactions were not closed in reverse creation order.");
            }

            return null;
        }

        private Exception DisposeOwnedTransaction(bool stackClosedUnderScope)
        {
            Transaction transaction = _transaction;
            if (transaction is null)
            {
                return null;
            }

            Exception transactionException = null;
            Exception disposeException = null;
            try
            {
                if (transaction.IsDisposed)
                {
                    _transaction = null;
                    return null;
                }

                // When the stack was closed underneath, neither Commit nor Abort is attempted and
                // the transaction is only disposed.
                if (!stackClosedUnderScope)
                {
                    if (_readOnly)
                    {
                        transaction.Abort();
                    }
                    else if (_completeRequested && !_abortRequested)
                    {
                        // Commits only when Complete was called and Abort was not. A scope
                        // disposed without Complete, for example after an exception skipped it, is
                        // aborted.
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.Abort();
                    }
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                transactionException = ex;
                // If Commit or Abort throws, a best-effort abort is tried before disposal, and
                // that failure is reported ahead of any disposal failure.
                TryAbort(transaction);
            }
            finally
            {
                disposeException = TransactionDisposal.SafeDispose(transaction);
                // Cleared so teardown never touches this transaction again.
                _transaction = null;
            }

            if (transactionException != null)
            {
                return transactionException;
            }

            if (disposeException != null)
            {
                return new InvalidOperationException(
                    "Failed to dispose the owned CAD transaction.",
                    disposeException);
            }

            return null;
        }

        /// <summary>
        /// Swallows non-critical exceptions because it only runs while another failure is already
        /// being reported.
        /// </summary>
        private static void TryAbort(Transaction transaction)
        {
            if (transaction is null)
            {
                return;
            }

            try
            {
                if (transaction.IsDisposed)
                {
                    return;
                }
                transaction.Abort();
            }
            catch (Exception abortException) when (!ExceptionHelper.IsCriticalException(abortException))
            {
            }
        }

        private void DisposeDocumentLock()
        {
            if (_documentLock is null)
            {
                return;
            }

            _documentLock.Dispose();
            // Nulling the field makes repeated calls no-ops; both the constructor's catch blocks
            // and Dispose call this.
            _documentLock = null;
        }

        /// <summary>
        /// Reads the command in progress on the active document, or an empty string
        /// when it cannot be read.
        /// </summary>
        private static string ReadCommandInProgress()
        {
            try
            {
                // This reads the application's active document, which need not be the document
                // this scope locked.
                Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return document is not null && !document.IsDisposed
                    ? document.CommandInProgress ?? string.Empty
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void RecordFault(string phase, Exception exception)
        {
            int depth = -1;
            bool topMatches = false;
            // The transaction manager is read only on the creating thread; elsewhere depth stays
            // -1 and topMatches stays false. Any error while reading is ignored so that reporting
            // cannot itself fail.
            if (Thread.CurrentThread.ManagedThreadId == _creatingThreadId)
            {
                try
                {
                    if (_transactionManager is not null && !_transactionManager.IsDisposed)
                    {
                        depth = _transactionManager.NumberOfActiveTransactions;
                        topMatches = _transactionManager.TopTransaction == _transaction;
                    }
                }
                catch
                {
                }
            }

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["owner"] = _ownerOperation,
                ["phase"] = phase,
                ["creatingThreadId"] = _creatingThreadId,
                ["currentThreadId"] = Thread.CurrentThread.ManagedThreadId,
                ["startDepth"] = _startDepth,
                ["currentDepth"] = depth,
                ["topMatches"] = topMatches,
                ["completeRequested"] = _completeRequested,
                ["abortRequested"] = _abortRequested,
                ["readOnly"] = _readOnly,
                ["commandInProgress"] = ReadCommandInProgress(),
                ["exceptionType"] = exception.GetType().FullName,
                ["hresult"] = exception.HResult,
                ["message"] = exception.Message
            };
            // The breadcrumb is tagged with the document name captured at construction.
            Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "cad-transaction-scope-fault", payload, _documentName);
        }
    }

    internal static class TransactionDisposal
    {
        /// <summary>
        /// Dispose an owned transaction without letting AutoCAD's native fallback
        /// abort the host.
        /// </summary>
        public static Exception SafeDispose(Transaction transaction)
        {
            if (transaction is null)
            {
                return null;
            }

            try
            {
                if (transaction.IsDisposed)
                {
                    return null;
                }

                transaction.Dispose();
                return null;
            }
            catch (Exception ex) when (
                !ExceptionHelper.IsCriticalException(ex)
                && ex is not CannotUnloadAppDomainException)
            {
                // On a non-critical failure the finalizer is suppressed so the transaction is not
                // finalized later, and the exception is returned for the caller to report.
                // CannotUnloadAppDomainException and critical exceptions are not caught and
                // propagate.
                GC.SuppressFinalize(transaction);
                return ex;
            }
        }
    }
}
