/*
 * Hosts a WebView2 page in a WPF user control. The constructor hands this control, an existing
 * view model and a path to a WebView2ViewModel, which owns the browser control and its loading.
 * OnLoaded then starts the update-button setup and the async load. Text messages from the page are
 * checked for "CLOSE" to close a palette tab, and link requests open through the shell.
 */
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.Theme;
using EVMENIX.Civil3D.Common.Types;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace EVMENIX.Civil3D.Common.MVVM.Views
{
    public partial class Web2ViewControl : UserControl
    {
        public WebView2ViewModel ViewModel;
        /// <summary>
        /// A single static command is shared by every instance, but each instance binds its own
        /// handler, so the command acts on whichever control it is routed to.
        /// </summary>
        static public readonly RoutedCommand OpenDevToolsCommand = new RoutedCommand();

        public string TabName { get; set; }

        public Web2ViewControl(ViewModelBase viewModel, string path)
        {
            InitializeComponent();

            ViewModel = new WebView2ViewModel(this, viewModel, path);
            DataContext = ViewModel;

            CommandBindings.Add(new CommandBinding(
                OpenDevToolsCommand,
                OpenDevToolsCommand_Executed));
        }

        /// <summary>
        /// This is an async void handler, so an escaping exception would reach the dispatcher; the
        /// catch shows a failed load in a message box instead.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Initialize the update button state on startup
                CheckUpdatesCommand.InitializeUpdateButtonAsync("manual");

                await ViewModel.OnLoadedAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load WebView2: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open link: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            e.Handled = true;
        }

        private void OpenDevToolsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // CoreWebView2 is null until WebView2 has finished initialising, so the command does
            // nothing before then.
            if (ViewModel?.WebViewControl?.CoreWebView2 != null)
            {
                ViewModel.WebViewControl.CoreWebView2.OpenDevToolsWindow();
            }
        }
        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var messageText = WebView2MessageHelper.GetMessageText(e);

            if (messageText == "CLOSE")
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    // The tab is chosen from the view model's TabName, not this control's own
                    // TabName property; when none is set, the currently active tab is closed.
                    string tabName = ViewModel?.TabName;
                    if (!string.IsNullOrEmpty(tabName))
                    {
                        await PaletteSetServices.CloseActiveTab(tabName);
                    }
                    else
                    {
                        await PaletteSetServices.CloseActiveTab();
                    }
                });
            }
        }
    }
}
