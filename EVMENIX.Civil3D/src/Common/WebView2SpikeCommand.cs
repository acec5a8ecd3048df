/*
 * Adds a command that opens a WebView2 window showing the layer-name review view model.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace EVMENIX.Civil3D.Common
{
    internal class WebView2SpikeCommand : BaseCommand
    {
        /// <summary>
        /// Unlike the other commands, this string is mixed case and has no trailing space.
        /// </summary>
        public const string Parameter = "WebView2Spike";

        public const string SmallIcon = "Icons/command_smallicon.ico";

        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => "WebView2 Spike";

        public override string CommandContent => "WebView2 Spike";

        public override string CommandExpandedContent => "WebView2 Spike";

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;


        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteWebView2SpikeCommand()
        {
            // Call the base class method to execute the command
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // ShowDialog is modal, so the base class's run-dispatched event is recorded only after
            // the window closes.
            var view = new MVVM.Views.WebView2View(new MVVM.LayerNameReviewViewModel(), "layer-review");
            view.ShowDialog();

        }
    }
}
