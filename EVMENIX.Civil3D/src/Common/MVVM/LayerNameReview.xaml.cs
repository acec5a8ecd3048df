/*
 * Code-behind for a borderless WPF dialog that lets the user review layer names held by a
 * LayerNameReviewViewModel. Each constructor builds that view model from a different set of inputs
 * and makes it the data context, so the markup's bindings read from it. Callers read Cancelled
 * after the window closes: it is false after Save and true after the close button or a confirmed
 * cancel, and the edited values are read from ViewModel.
 */
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Types;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVMENIX.Civil3D.Common.MVVM
{
    public partial class LayerNameReviewView : Window
    {
        public LayerNameReviewViewModel ViewModel { get; private set; }
        public bool Cancelled { get; private set; } = false;
        public LayerNameReviewView(List<LayerModel> layerModels)
        {
            InitializeComponent();

            // Initialize the ViewModel
            ViewModel = new LayerNameReviewViewModel(layerModels);

            // Set the DataContext to the ViewModel
            DataContext = ViewModel;
        }
        public LayerNameReviewView(List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites)
        {
            InitializeComponent();

            // Initialize the ViewModel
            ViewModel = new LayerNameReviewViewModel(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);

            // Set the DataContext to the ViewModel
            DataContext = ViewModel;
        }
        public LayerNameReviewView()
        {
            InitializeComponent();

            // Initialize the ViewModel
            ViewModel = new LayerNameReviewViewModel();

            // Set the DataContext to the ViewModel
            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Cancelled = true;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses of other buttons are
            // ignored here.
            if (e.ChangedButton == MouseButton.Left)
            {
                // Allows dragging of the window without title bar
                DragMove();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmationDialog = new CancelConfirmationView
            {
                Owner = this
            };

            // ShowDialog blocks until the confirmation window closes; if the user does not
            // confirm, this window stays open with its edits intact.
            confirmationDialog.ShowDialog();

            if (confirmationDialog.UserConfirmed)
            {
                Close();
                Cancelled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
