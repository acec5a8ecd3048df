/*
 * Yes/No confirmation dialog: each button records the choice in UserConfirmed and closes it.
 * Callers use ShowDialog and read UserConfirmed afterwards; it stays false if the window is closed
 * another way.
 */
using System.Windows;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public partial class CancelConfirmationView : Window
    {
        public bool UserConfirmed { get; private set; }

        public CancelConfirmationView()
        {
            InitializeComponent();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            UserConfirmed = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            UserConfirmed = false;
            Close();
        }
    }
}
