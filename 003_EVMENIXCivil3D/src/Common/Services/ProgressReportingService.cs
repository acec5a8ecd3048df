using System.Collections.Generic;
using Core;
using EVMENIX.Civil3D.Common.Helpers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Sends progress of the grading work to the web UI over the local WebSocket server, then
    /// yields to the UI so the progress panel can repaint. With no server running nothing is sent.
    /// </summary>
    public class ProgressReportingService : IProgressReportingService
    {
        public void SendProgress(string message, int percentage)
        {
            SendProgress(message, percentage, null);
        }

        public void SendProgress(string taskName, int percentage, Dictionary<string, object> extraData = null)
        {
            WebSocketServerManager.Server?.SendProgress(taskName, percentage, extraData);
            ProgressUiHelper.YieldToUi();
        }
    }
}
