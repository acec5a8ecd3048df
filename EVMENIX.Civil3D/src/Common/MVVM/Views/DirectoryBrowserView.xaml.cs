/*
 * Code-behind for a borderless WPF dialog whose bindings read a new DirectoryBrowserViewModel.
 * Canceled is true after the close button or a confirmed cancel and stays false after Save, so the
 * caller can tell whether to use the view model's result.
 */
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Theme;
using System.Windows;
using System.Windows.Controls;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public sealed partial class DirectoryBrowserView : Window
    {
        public DirectoryBrowserViewModel ViewModel;
        public bool Canceled { get; private set; } = false;

        public DirectoryBrowserView()
        {
            InitializeComponent();

            ViewModel = new DirectoryBrowserViewModel();

            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmationDialog = new CancelConfirmationView
            {
                Owner = this
            };

            // The call is modal, and with Owner set the confirmation stays above this window;
            // declining it leaves this window open.
            confirmationDialog.ShowDialog();

            if (confirmationDialog.UserConfirmed)
            {
                Close();
                Canceled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
