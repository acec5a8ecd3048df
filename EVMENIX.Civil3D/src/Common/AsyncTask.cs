using System;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Contracts;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Wraps one step of a command (open a screen, run a check) so it runs in the host's
    /// application context, where palettes may be shown and documents locked, and reports its
    /// end through a task.
    /// </summary>
    public class AsyncTask : IAsyncTask
    {
        private readonly Action _operation;

        public AsyncTask(Action operation)
        {
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));
        }

        /// <summary>
        /// Queues the step for the host's next idle moment and runs it there, in the host's
        /// application context, where palettes may be shown and documents locked. It never runs
        /// inside this call, so what the caller does next (store what the step reads, send its
        /// "starting" progress) comes first. The task ends with the step, faulted when the step
        /// throws (the fault is also logged, since several callers do not await the task).
        /// </summary>
        public Task OnStartOperationWithUIAsync()
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnIdle(object? sender, EventArgs e)
            {
                AcadApplication.Idle -= OnIdle;
                try
                {
                    var documents = AcadApplication.DocumentManager;
                    if (documents.IsApplicationContext)
                    {
                        Run(completion);
                    }
                    else
                    {
                        documents.ExecuteInApplicationContext(_ => Run(completion), null);
                    }
                }
                catch (Exception ex)
                {
                    Fail(completion, ex);
                }
            }

            AcadApplication.Idle += OnIdle;
            return completion.Task;
        }

        /// <summary>
        /// Runs the step on the caller's thread, without moving to the application context.
        /// </summary>
        public Task OnStartOperationAsync()
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Run(completion);
            return completion.Task;
        }

        private void Run(TaskCompletionSource<bool> completion)
        {
            try
            {
                _operation();
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Fail(completion, ex);
            }
        }

        private static void Fail(TaskCompletionSource<bool> completion, Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError("AsyncTask.Run", "Command step failed", ex);
            completion.TrySetException(ex);
        }
    }
}
