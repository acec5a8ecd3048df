using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The settings page of one settings command: the grading settings ("settings/grading") or the
    /// geometry settings ("settings/geometry"). It is the page's view model, so the settings the
    /// page saves stay in <see cref="ViewModelBase.Settings"/> while the command's instance is the
    /// shared GradingConstraints.
    /// </summary>
    public class GlobalSettings : ViewModelBase
    {
        private readonly Document _document;
        private readonly string _route;

        /// <summary>
        /// <paramref name="route"/> is the settings page's path under the web UI, for example
        /// "settings/grading".
        /// </summary>
        public GlobalSettings(Document document, string route)
        {
            _document = document;
            _route = route;
        }

        /// <summary>
        /// Opens the settings page in the add-in's palette. Settings belong to a drawing's session,
        /// so without an open drawing nothing opens.
        /// </summary>
        public void Execute()
        {
            if (_document == null)
            {
                return;
            }

            ModalManager.InitializeModal(this, _route);
        }
    }
}
