/*
 * Dialog for inspecting an object through an InspectObjectByIdViewModel built from the given
 * CadDocumentSession. Every button handler ends by calling ResetTransientDrawableObject on the
 * view model. Close and a confirmed Cancel also set Canceled, while Save closes and leaves
 * Canceled false.
 */
using System.Windows;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public sealed partial class InspectObjectByIdView : Window
    {
        public bool Canceled { get; private set; }

        public InspectObjectByIdViewModel ViewModel;

        public InspectObjectByIdView(CadDocumentSession objectSession)
        {
            this.InitializeComponent();
            ViewModel = new InspectObjectByIdViewModel(objectSession);
            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
            ViewModel.ResetTransientDrawableObject();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var result = new CancelConfirmationView() { Owner = this };
            result.ShowDialog();
            if (result.UserConfirmed)
            {
                Close();
                Canceled = true;
            }

            // This runs whether or not the user confirmed, so the transient drawable is reset even
            // when the window stays open.
            ViewModel.ResetTransientDrawableObject();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            ViewModel.ResetTransientDrawableObject();
        }
    }
}
