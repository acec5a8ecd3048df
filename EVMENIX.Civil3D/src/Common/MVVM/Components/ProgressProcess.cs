using System.Windows.Controls;
using Core;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;

namespace EVMENIX.Civil3D.Common.MVVM.Components
{
    /// <summary>
    /// The progress tab of the standalone checks (check nodes, combine surfaces): the progress
    /// page, fed over the local WebSocket server. One instance is shared by those commands.
    /// </summary>
    public class ProgressProcess : UserControl
    {
        /// <summary>
        /// The shared progress tab; created by the first command that shows it.
        /// </summary>
        public static ProgressProcess? Instance { get; set; }

        public ProgressProcess()
        {
            Content = new Web2ViewControl(new ProgressViewModel(), ModalManager.ProgressBar.Path ?? "progress");
        }

        /// <summary>
        /// Sets the page's progress back to zero before a new run.
        /// </summary>
        public void ResetProgress()
        {
            _ = WebSocketServerManager.Server?.SendProgress(WebSocketTask.Progress.Name, 0);
        }
    }
}
