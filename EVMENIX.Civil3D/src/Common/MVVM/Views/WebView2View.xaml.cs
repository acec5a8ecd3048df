using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public partial class WebView2View : Window
    {
        /// <summary>
        /// Screen size is capped at 1920x1080 before dividing by this 1600x900 base, so windows
        /// never grow past about 1.2x.
        /// </summary>
        private const double BASE_WIDTH = 1600;  // your design width
        private const double BASE_HEIGHT = 900;  // your design height

        public WebView2ViewModel ViewModel;

        /// <summary>
        /// Bound in the constructor; does nothing until the WebView's CoreWebView2 exists.
        /// </summary>
        public static readonly RoutedCommand OpenDevToolsCommand = new RoutedCommand();

        public WebView2View(ViewModelBase viewModel, string path)
        {
            this.InitializeComponent();

            this.StateChanged += MainWindowStateChangeRaised;
            this.Loaded += this.Window_Loaded;

            Activated += Window_Activated;

            // The title comes from shared static state read once at construction and does not
            // update later.
            Title = global::Commands.Production.GradingStateManager.FormTitle;

            // The window passes itself to the view model, which wraps the page view model and
            // path.
            ViewModel = new WebView2ViewModel(this, viewModel, path);
            this.DataContext = ViewModel;

            // subscribe to Closed so we can cleanup
            this.Closed += OnWindowClosed;

            CommandBindings.Add(new CommandBinding(
            OpenDevToolsCommand,
            OpenDevToolsCommand_Executed));

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Focus();

            // Without Modal dimensions the size stays as declared in XAML.
            if (ViewModel.Modal != null)
            {
                // This runs in the constructor, before the window has a handle, so
                // Screen.FromHandle gets a zero handle.
                SetResponsiveFormSize(
                    ViewModel.Modal.Dimensions.Width,
                    ViewModel.Modal.Dimensions.Height);
            }
        }

        /// <summary>
        /// Async void, so exceptions are caught here; otherwise they would reach the dispatcher and
        /// could bring down the host.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Start + navigate asynchronously
                await this.ViewModel.OnLoadedAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load WebView2: " + ex.Message,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // launch the URL in the system’s default browser
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open link: " + ex.Message,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marked handled even on failure so the link never navigates inside the window.
            e.Handled = true;
        }

        /// <summary>
        /// A failure in the base closing logic is shown, then the base call is retried once; a
        /// second failure propagates.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                base.OnClosing(e);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error during window closing: " + ex.Message,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                base.OnClosing(e);
            }
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Unsubscribes first so the cleanup runs at most once.
            this.Closed -= OnWindowClosed;

            if (this.ViewModel == null)
                return;

            try
            {
                // Cleanup errors are logged rather than shown because the window is already gone.
                this.ViewModel.HandleWindowClosed(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "Error during WebView2View closed cleanup",
                    ex);
            }
        }

        private void SetResponsiveFormSize(int formWidth, int formHeight)
        {
            // Determine which monitor this Window is currently on:
            var wih = new WindowInteropHelper(this);
            IntPtr hwnd = wih.Handle;
            WinForms.Screen screen = WinForms.Screen.FromHandle(hwnd);

            // Get monitor resolution
            var dpiScale = VisualTreeHelper.GetDpi(this);
            // Example: a 2560x1440 screen is treated as 1920x1080, giving scaleX 1.2 and scaleY
            // 1.2.
            double widthLimit = screen.Bounds.Width > 1920 ? 1920 : screen.Bounds.Width;
            double heightLimit = screen.Bounds.Height > 1080 ? 1080 : screen.Bounds.Height;
            // Calculate how much bigger/smaller this monitor is compared to your base resolution
            double scaleX = widthLimit / BASE_WIDTH;
            // On 1366x768, scaleX is about 0.854 and scaleY is about 0.853, so the smaller ratio
            // wins.
            double scaleY = heightLimit / BASE_HEIGHT;

            // Use whichever dimension is more “constraining”
            // (For a uniform scale, pick the smaller ratio)
            double scale = Math.Min(scaleX, scaleY);

            // Compute final form sizes
            double finalWidth = (formWidth * scale) / dpiScale.DpiScaleX;
            // Dividing by the DPI scale converts the physical pixel size to device-independent units.
            double finalHeight = (formHeight * scale) / dpiScale.DpiScaleY;

            this.Width = finalWidth;
            this.Height = finalHeight;
        }

        private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // This always returns true because the commands don't rely on a selection in the UI.
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            // This method is called when the minimize button is clicked
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            // This method is called when the maximize button is clicked
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            // This method is called when the restore button is clicked
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            // This method is called when the close button is clicked
            SystemCommands.CloseWindow(this);
        }

        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // A maximized borderless window reaches past the screen edge; the 8-unit border
                // keeps the content visible.
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(0);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Do your “update icon” logic:
            CheckUpdatesCommand.InitializeUpdateButtonAsync("manual");

            // 1) Force the window to the foreground
            this.Activate();

            // 2) Briefly set Topmost = true, so the window stays on top
            this.Topmost = true;
            // Topmost plus Focus pulls the window above the host application's main window as it
            // appears.
            this.Focus();

            // 3) Then revert Topmost = false at idle dispatcher priority,
            // so it doesn't remain pinned on top forever
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // ContextIdle lets layout and rendering finish before Topmost is cleared, so the
                // window is shown on top first.
                this.Topmost = false;
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        // Repeated “pop to front” behavior on activation:
        private void Window_Activated(object sender, EventArgs e)
        {
            // brief bounce to ensure it’s on top
            this.Topmost = true;
            // Toggling Topmost on and off raises the window in Z-order without leaving it pinned.
            this.Topmost = false;
        }

        private void OpenDevToolsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // CoreWebView2 is null until initialization finishes, so the shortcut does nothing
            // before then.
            if (ViewModel?.WebViewControl?.CoreWebView2 != null)
            {
                ViewModel.WebViewControl.CoreWebView2.OpenDevToolsWindow();
            }
        }
    }
}
