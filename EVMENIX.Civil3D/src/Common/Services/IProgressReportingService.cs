using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    // Service to handle progress reporting
    public interface IProgressReportingService
    {
        // Sends progress update with a general message
        void SendProgress(string message, int percentage);

        // Sends progress update with standard parameters
        void SendProgress(string taskName, int percentage, Dictionary<string, object> extraData = null);
    }
}
