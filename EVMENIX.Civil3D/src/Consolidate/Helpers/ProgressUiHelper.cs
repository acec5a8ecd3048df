using System;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Yields to the UI thread so the progress window can repaint its
    /// side-panel between slow steps.
    /// </summary>
    /// <remarks>
    /// A nested dispatcher frame is pushed on the current dispatcher and
    /// ended by a Background-priority callback, so the work already queued
    /// at higher priority (input, rendering, layout) is processed first.
    /// A disposed or shut-down dispatcher is ignored.
    /// </remarks>
    internal static class ProgressUiHelper
    {
        public static void YieldToUi()
        {
            try
            {
                // Uses the calling thread's dispatcher, so this yields only when called on the UI
                // thread.
                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                // The frame keeps pumping messages until the callback sets Continue to false.
                var frame = new DispatcherFrame();
                // Background priority runs after input, render and layout work already queued, so
                // the repaint happens before the frame ends.
                dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new DispatcherOperationCallback(a =>
                    {
                        ((DispatcherFrame)a).Continue = false;
                        return null;
                    }),
                    frame);
                // Blocks until the callback runs. The exceptions caught below cover a dispatcher
                // that is shut down or whose processing is disabled.
                Dispatcher.PushFrame(frame);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
