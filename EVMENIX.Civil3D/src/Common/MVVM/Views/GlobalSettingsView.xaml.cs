/*
 * Settings window bound to a new GlobalSettingsViewModel. Close closes it, and a left-button press
 * anywhere on it drags it. The Cancel, Save and Save-and-Close handlers each show a message box,
 * and the last one then closes the window.
 */
using System.Windows;
using System.Windows.Input;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public sealed partial class GlobalSettingsView : Window
    {
        public GlobalSettingsView()
        {
            InitializeComponent();
            DataContext = new GlobalSettingsViewModel();
        }
        public void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        public void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, because DragMove requires the left mouse button
            // to be down.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        public void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Cancel clicked");
        }

        public void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Save clicked");
        }
        public void SaveAndCloseButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Save and Close clicked");
            Close();
        }
    }
}
