/*
 * Window whose view model is built with a reference to this window and becomes its DataContext.
 * Tree selection changes are forwarded to the view model's ItemFocusedCommand.
 */
using System.Windows;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public partial class UpdateGradingFeatureLinesView : Window
    {
        public UpdateGradingFeatureLinesViewModel ViewModel { get; set; }

        public UpdateGradingFeatureLinesView()
        {
            this.InitializeComponent();
            ViewModel = new UpdateGradingFeatureLinesViewModel(this);
            DataContext = ViewModel;
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only JsonNode items are forwarded, so clearing the selection or selecting another
            // item type does nothing.
            if (e.NewValue is JsonNode selectedNode)
            {
                ViewModel?.ItemFocusedCommand.Execute(selectedNode);
            }
        }
    }
}
