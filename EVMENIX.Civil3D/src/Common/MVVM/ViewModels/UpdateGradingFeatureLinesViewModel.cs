using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// The tree of <c>UpdateGradingFeatureLinesView</c>. Focusing a node that carries a handle
    /// selects that object in the active drawing and zooms to it.
    /// </summary>
    public sealed class UpdateGradingFeatureLinesViewModel : ViewModelBase
    {
        /// <summary>
        /// The view passes itself; it is the window the tree is shown in.
        /// </summary>
        public UpdateGradingFeatureLinesViewModel(Window view)
        {
            View = view;
            ItemFocusedCommand = new RelayCommand(parameter => FocusItem(parameter as JsonNode));
        }

        public Window View { get; }

        public ObservableCollection<JsonNode> Nodes { get; } = new ObservableCollection<JsonNode>();

        /// <summary>
        /// Executed with the <see cref="JsonNode"/> the user selected in the tree.
        /// </summary>
        public ICommand ItemFocusedCommand { get; }

        private static void FocusItem(JsonNode node)
        {
            if (node == null || string.IsNullOrWhiteSpace(node.HandleId))
            {
                return;
            }

            Document document = DocumentManager.ActiveDocument;
            if (document == null)
            {
                return;
            }

            Zoom.SelectAndZoomHandles(CadCommandGate.GetSession(document), new[] { node.HandleId });
        }
    }
}
