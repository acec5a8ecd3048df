using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Lets the review wait, with a time limit, until the asynchronous work already queued ahead of
    /// it has run, before it releases the CAD references that work may still touch.
    /// </summary>
    public static class ReviewAsyncProgram
    {
        /// <summary>
        /// Without a UI dispatcher: waits until a marker queued on the thread pool runs, so every
        /// item queued before it has started. False when the time limit passed first.
        /// </summary>
        public static bool WaitForSettled(TimeSpan timeout)
        {
            using (var settled = new ManualResetEventSlim(false))
            {
                ThreadPool.UnsafeQueueUserWorkItem(state => ((ManualResetEventSlim)state!).Set(), settled);
                return settled.Wait(timeout);
            }
        }

        /// <summary>
        /// Waits until the dispatcher has worked off everything queued above idle priority. On the
        /// dispatcher's own thread the queued work is processed in place. False when the dispatcher
        /// is shutting down or the time limit passed first.
        /// </summary>
        public static bool WaitForSettled(Dispatcher dispatcher, TimeSpan timeout)
        {
            if (dispatcher == null)
            {
                return WaitForSettled(timeout);
            }

            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return false;
            }

            try
            {
                var operation = dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                if (dispatcher.CheckAccess())
                {
                    var frame = new DispatcherFrame();
                    operation.Completed += (_, _) => frame.Continue = false;
                    using (new Timer(_ => frame.Continue = false, null, timeout, Timeout.InfiniteTimeSpan))
                    {
                        if (operation.Status != DispatcherOperationStatus.Completed)
                        {
                            Dispatcher.PushFrame(frame);
                        }
                    }

                    return operation.Status == DispatcherOperationStatus.Completed;
                }

                return operation.Task.Wait(timeout);
            }
            catch (TaskCanceledException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
