/*
 * Runs a delegate on AutoCAD's UI dispatcher and inside AutoCAD's application context, and returns
 * a Task that reports how it ended. The dispatcher is the ribbon's, falling back to the WPF
 * application's. The synchronous overload wraps its action as a task-returning one, so every call
 * takes one path: queue to the dispatcher if called from another thread, enter application context
 * if needed, run the delegate, then mirror the delegate's task into the returned task. Apart from
 * a null delegate, failures reach the caller through the returned task, not as thrown exceptions.
 */
using Autodesk.Windows;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Executes a unit of work on AutoCAD's UI thread and application context.
    /// </summary>
    public static class ApplicationThreadExecutor
    {
        /// <summary>
        /// True only when a dispatcher is found and the caller is on its thread; no dispatcher
        /// yields null, which compares false.
        /// </summary>
        public static bool HasUiThreadAccess => GetUiDispatcher()?.CheckAccess() == true;

        public static Task ExecuteAsync(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return ExecuteAsync(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        public static Task ExecuteAsync(Func<Task> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // RunContinuationsAsynchronously keeps code awaiting the returned task from running
            // inline inside the TrySet calls.
            var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                var dispatcher = GetUiDispatcher();
                Action invokeAction = () =>
                {
                    // Already in application context, the delegate runs directly; otherwise the
                    // document manager is asked to run it in that context.
                    if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.IsApplicationContext)
                    {
                        ExecuteAction(action, completionSource);
                    }
                    else
                    {
                        ExecuteInApplicationContext(
                            action,
                            completionSource);
                    }
                };

                // Only a caller off the dispatcher's thread is queued, at Background priority;
                // with no dispatcher, or on its thread, the work runs synchronously here.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(invokeAction, DispatcherPriority.Background);
                }
                else
                {
                    invokeAction();
                }
            }
            catch (Exception ex)
            {
                completionSource.TrySetException(ex);
            }

            return completionSource.Task;
        }

        private static Dispatcher GetUiDispatcher()
        {
            return ComponentManager.Ribbon?.Dispatcher
                ?? Application.Current?.Dispatcher;
        }

        private static void ExecuteInApplicationContext(
            Func<Task> action,
            TaskCompletionSource<bool> completionSource)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .ExecuteInApplicationContext(
                    (object _) =>
                    {
                        ExecuteAction(action, completionSource);
                    },
                    null);
        }

        private static void ExecuteAction(
            Func<Task> action,
            TaskCompletionSource<bool> completionSource)
        {
            try
            {
                var task = action();
                // A delegate returning null instead of a task counts as a success.
                if (task == null)
                {
                    completionSource.TrySetResult(true);
                    return;
                }

                // Completion runs on the thread pool, and a fault is reported as its first inner
                // exception rather than the AggregateException.
                task.ContinueWith(
                    continuation =>
                    {
                        if (continuation.IsCanceled)
                        {
                            completionSource.TrySetCanceled();
                        }
                        else if (continuation.IsFaulted)
                        {
                            completionSource.TrySetException(
                                continuation.Exception?.InnerException
                                ?? continuation.Exception);
                        }
                        else
                        {
                            completionSource.TrySetResult(true);
                        }
                    },
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // Catches a delegate that throws before returning a task.
                completionSource.TrySetException(ex);
            }
        }
    }
}
