/*
 * Dialog window that uses a FileBrowserViewModel as its data context. Close sets Cancelled to
 * true. Cancel first asks through CancelConfirmationView and stays open if the user declines. Save
 * closes the window and leaves Cancelled false.
 */
using System.Windows;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public sealed partial class FileBrowserView : Window
    {
        public bool Cancelled { get; private set; }

        public FileBrowserViewModel ViewModel;

        /// <summary>
        /// The deserialize flag defaults to true and is only passed on to the view model.
        /// </summary>
        public FileBrowserView(bool deserialize = true)
        {
            InitializeComponent();
            ViewModel = new FileBrowserViewModel(deserialize);
            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Cancelled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner keeps the confirmation dialog tied to this window while it runs
            // modally.
            var result = new CancelConfirmationView() { Owner = this };
            result.ShowDialog();
            if (result.UserConfirmed)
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
