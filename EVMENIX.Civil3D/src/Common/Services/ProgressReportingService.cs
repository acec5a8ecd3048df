using System.Collections.Generic;
using Core;
using EVMENIX.Civil3D.Common.Helpers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Sends progress of the grading work to the web UI over the local WebSocket server. With no
    /// server running nothing is sent; callers yield to the UI where they need a repaint.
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
        }
    }
}
