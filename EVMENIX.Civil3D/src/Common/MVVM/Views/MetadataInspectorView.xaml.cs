/*
 * Dialog bound to a MetadataInspectorViewModel supplied by the caller. Close and Cancel both close
 * the window and set Canceled. Save copies the view model's process results into ProcessResults
 * before closing, so ProcessResults stays null unless Save was used. A left-button press drags the
 * window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public sealed partial class MetadataInspectorView : Window
    {
        public bool Canceled { get; private set; }
        public List<OperationResult> ProcessResults { get; private set; }

        public MetadataInspectorView(MetadataInspectorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
        }
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // DataContext holds the view model passed to the constructor, and the cast relies on
            // nothing having replaced it.
            var viewModel = (MetadataInspectorViewModel)DataContext;
            ProcessResults = viewModel.GetProcessResults();
            Close();
        }
    }
}
