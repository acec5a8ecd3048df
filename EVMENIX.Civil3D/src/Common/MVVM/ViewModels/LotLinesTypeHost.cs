/*
 * Hands a fixed JSON payload to a script host and runs an optional asynchronous callback that
 * persists a project ID, reporting the outcome through the ProjectIdPersistenceCompleted event.
 * PersistProjectId validates its input and normalizes the GUID before starting the callback. It
 * then raises the event with the caller's operation ID once the returned task finishes, or
 * immediately if the callback throws. An empty error string in the event signals success.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// C# → JS bridge for Lot Lines, exposed to script as a host object.
    /// </summary>
    [ComVisible(true)]
    public sealed class LotLinesTypeHost
    {
        private readonly string _payloadJson;
        private readonly Func<string, Task>? _persistProjectId;

        public LotLinesTypeHost(string payloadJson, Func<string, Task>? persistProjectId = null)
        {
            // A null payload is stored as an empty string, so GetPayload never returns null.
            _payloadJson = payloadJson ?? string.Empty;
            _persistProjectId = persistProjectId;
        }

        public event Action<string, string>? ProjectIdPersistenceCompleted;

        public string GetPayload()
        {
            return _payloadJson;
        }

        public void PersistProjectId(string operationId, string projectId)
        {
            if (_persistProjectId == null)
                throw new InvalidOperationException("This host does not support project persistence.");
            if (string.IsNullOrWhiteSpace(operationId))
                throw new ArgumentException("An operation ID is required.", nameof(operationId));
            if (!Guid.TryParse(projectId, out Guid parsedProjectId))
                throw new ArgumentException("A valid project UUID is required.", nameof(projectId));

            // The "D" format gives lowercase hyphenated digits, so
            // "{6F9619FF-8B86-D011-B42D-00C04FC964FF}" is passed on as
            // "6f9619ff-8b86-d011-b42d-00c04fc964ff".
            string canonicalProjectId = parsedProjectId.ToString("D");
            Task persistence;
            try
            {
                // A callback that returns a null task counts as already completed, so success is
                // reported.
                persistence = _persistProjectId(canonicalProjectId) ?? Task.CompletedTask;
            }
            catch (Exception exception)
            {
                // A synchronous throw from the callback is reported through the event instead of
                // reaching the script caller; the argument checks above still throw.
                NotifyProjectIdPersistenceCompleted(operationId, exception.Message);
                return;
            }

            // The continuation runs on the thread pool, so event handlers can be invoked off the
            // calling thread.
            _ = persistence.ContinueWith(completedTask =>
            {
                string? errorMessage = null;
                if (completedTask.IsCanceled)
                    errorMessage = "Project ID persistence was canceled.";
                else if (completedTask.IsFaulted)
                    errorMessage = completedTask.Exception?.GetBaseException().Message ?? "Project ID persistence failed.";
                NotifyProjectIdPersistenceCompleted(operationId, errorMessage);
            }, TaskScheduler.Default);
        }

        private void NotifyProjectIdPersistenceCompleted(string operationId, string? errorMessage)
        {
            ProjectIdPersistenceCompleted?.Invoke(operationId, errorMessage ?? string.Empty);
        }
    }
}
