/*
 * Sends every download started in a WebView2 control through a save dialog, and then either
 * WebView2 or this class writes the file. The DownloadStarting handler takes a deferral and marks
 * the event handled. For http and https URIs it cancels WebView2's download and queues work on the
 * control's dispatcher: a prompt, a read of the session cookies, then a thread-pool task that
 * streams the file to disk with the shared HttpClient. For any other URI it prompts at once, hands
 * the chosen path back to WebView2 and watches the operation's state. Both paths end in the same
 * completion or failure messages. Attach must be called with the core before any download is
 * handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DialogResult = System.Windows.Forms.DialogResult;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Handles WebView2 download events during autograder uploads.
    /// Shows a save file dialog when a download begins.
    /// </summary>
    internal sealed class WebView2DownloadHandler
    {
        /// <summary>
        /// One client is shared by every managed download for the life of the process, so each
        /// download does not open its own connections. It keeps no cookies of its own; each
        /// request carries the browser session's.
        /// </summary>
        private static readonly HttpClient ManagedDownloadClient = new HttpClient(new HttpClientHandler { UseCookies = false });

        /// <summary>
        /// Wraps a raw AutoCAD main-window handle as a WinForms owner, so the save dialog opens as
        /// a child of AutoCAD's main window.
        /// </summary>
        private sealed class AutoCadWindowOwner : System.Windows.Forms.IWin32Window
        {
            public AutoCadWindowOwner(System.IntPtr handle)
            {
                Handle = handle;
            }

            public System.IntPtr Handle { get; }
        }

        private readonly WebView2 _webView;
        /// <summary>
        /// Taken from the control at construction. Both the prompts and the completion messages are
        /// marshalled through it.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebView2DownloadHandler"/> class.
        /// </summary>
        /// <param name="webView">WebView2 control that owns the download events.</param>
        public WebView2DownloadHandler(WebView2 webView)
        {
            // A null control is rejected here, so the dispatcher captured on the next line always
            // comes from a real control.
            _webView = webView ?? throw new ArgumentNullException(paramName: nameof(webView));
            _dispatcher = webView.Dispatcher;
        }

        /// <summary>
        /// Attaches download handling to the provided WebView2 core.
        /// </summary>
        /// <param name="coreWebView2">WebView2 core with download events.</param>
        public void Attach(CoreWebView2 coreWebView2)
        {
            if (coreWebView2 == null)
            {
                return;
            }

            // Each call adds one more subscription, and every subscription runs the handler once
            // per download. Attach the same core only once, and pair it with a single Detach.
            coreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
        }

        /// <summary>
        /// Detaches download handling from the provided WebView2 core.
        /// </summary>
        /// <param name="coreWebView2">WebView2 core with download events.</param>
        public void Detach(CoreWebView2 coreWebView2)
        {
            if (coreWebView2 == null)
            {
                return;
            }

            // Removing a handler that was never added leaves the event unchanged.
            coreWebView2.DownloadStarting -= CoreWebView2_DownloadStarting;
        }

        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            CoreWebView2Deferral deferral = null;
            try
            {
                // The deferral is taken first, so the finally block can complete it on every exit
                // path. If this call throws, the deferral stays null and the null-conditional call
                // skips it.
                deferral = e.GetDeferral();
                // Marking the event handled hides WebView2's default download dialog, because this
                // handler shows its own prompt.
                e.Handled = true;

                // Both values are read while the event arguments are still live. A URI that cannot
                // be read comes back as null, and a null URI takes the WebView2-writes path below.
                var suggestedFileName = GetSuggestedFileName(e);
                var downloadUri = GetDownloadUri(e);

                // For http and https, WebView2's download is cancelled and the file is fetched
                // here instead, with the session's cookies. The prompt is queued rather than shown
                // inline, so the deferral is completed without waiting on the user.
                if (CanUseManagedDownload(downloadUri))
                {
                    e.Cancel = true;
                    QueuePromptedManagedDownload(downloadUri, suggestedFileName);
                    WebView2InitLogger.Instance.LogMessage($"Download prompt handed off to managed downloader: {suggestedFileName}");
                    return;
                }

                string destinationPath = null;
                // Invoke blocks the handler until the user closes the dialog. WebView2 waits on
                // the deferral meanwhile.
                _dispatcher.Invoke(() =>
                {
                    destinationPath = PromptForSavePath(suggestedFileName);
                });

                // The dialog returns null when the user cancels, so that case cancels the download
                // rather than letting WebView2 save to its own path.
                if (string.IsNullOrWhiteSpace(destinationPath))
                {
                    e.Cancel = true;
                    WebView2InitLogger.Instance.LogMessage("Download cancelled by user (no save path selected).");
                    return;
                }

                // From here WebView2 itself transfers the file to the chosen path.
                e.ResultFilePath = destinationPath;

                var downloadOperation = e.DownloadOperation;
                if (downloadOperation != null)
                {
                    // The subscription is removed again in OnDownloadStateChanged once the
                    // download completes or is interrupted.
                    downloadOperation.StateChanged += OnDownloadStateChanged;
                }

                WebView2InitLogger.Instance.LogMessage($"Download starting: {destinationPath}");
            }
            catch (ObjectDisposedException ex)
            {
                // Every handled failure is logged and then cancels the download, so nothing is
                // saved to an unconfirmed path. Exceptions judged critical are not caught. The
                // finally block still completes the deferral before they propagate.
                WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
                TryCancelDownload(e);
            }
            catch (COMException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
                TryCancelDownload(e);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
                TryCancelDownload(e);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
                TryCancelDownload(e);
            }
            finally
            {
                deferral?.Complete();
            }
        }

        /// <summary>
        /// Setting Cancel can itself throw when the WebView2 objects are already gone. Those errors
        /// are swallowed so the caller's catch block does not throw a second time.
        /// </summary>
        private static void TryCancelDownload(CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                e.Cancel = true;
            }
            catch (COMException cancelEx)
            {
                // Best-effort cleanup on download cancel failure
            }
            catch (InvalidOperationException cancelEx)
            {
                // Best-effort cleanup if cancel fails on disposed WebView2
            }
        }

        /// <summary>
        /// Posts the prompt at Background priority, so it runs only after the current handler has
        /// returned and its deferral is complete. WebView2's own download is already cancelled at
        /// this point. If the dispatcher is shutting down or refuses the post, the download is only
        /// logged and nothing is saved.
        /// </summary>
        private void QueuePromptedManagedDownload(string downloadUri, string suggestedFileName)
        {
            var promptAndDownload = new Action(() =>
                PromptAndQueueManagedDownload(downloadUri, suggestedFileName));

            try
            {
                if (_dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "Download prompt cancelled because the WebView dispatcher is unavailable.");
                    return;
                }

                _dispatcher.BeginInvoke(
                    promptAndDownload,
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (ObjectDisposedException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "Download prompt cancelled because the WebView dispatcher is unavailable.",
                    ex);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "Download prompt cancelled because the WebView dispatcher is unavailable.",
                    ex);
            }
        }

        /// <summary>
        /// Runs on the dispatcher as async void, so no caller can observe its exceptions. The catch
        /// blocks below are therefore the only place where prompt, cookie or hand-off failures get
        /// reported.
        /// </summary>
        private async void PromptAndQueueManagedDownload(string downloadUri, string suggestedFileName)
        {
            try
            {
                var destinationPath = PromptForSavePath(suggestedFileName);
                if (string.IsNullOrWhiteSpace(destinationPath))
                {
                    WebView2InitLogger.Instance.LogMessage("Download cancelled by user (no save path selected).");
                    return;
                }

                // The cookies are read on the UI thread, as the browser's cookie store requires, so
                // a download that needs the sign-in is fetched as the page would fetch it.
                var cookies = await _webView.CoreWebView2.CookieManager.GetCookiesAsync(downloadUri);
                // Cookies named a and b with values 1 and 2 give the header "a=1; b=2". An empty
                // cookie list gives an empty header.
                QueueManagedDownload(downloadUri, destinationPath, string.Join("; ", cookies.Select(cookie => cookie.Name + "=" + cookie.Value)));
                WebView2InitLogger.Instance.LogMessage($"Download handed off to managed downloader: {destinationPath}");
            }
            catch (ObjectDisposedException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
            }
            catch (COMException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
            }
        }

        private void QueueManagedDownload(string downloadUri, string destinationPath, string cookieHeader)
        {
            // Fire-and-forget on the thread pool, so the dispatcher is not held while the file
            // streams. The returned task is discarded, and results come back only through the
            // notifications.
            _ = Task.Run(async () =>
            {
                try
                {
                    await DownloadFileWithHttpClientAsync(downloadUri, destinationPath, cookieHeader).ConfigureAwait(false);
                    PostDownloadNotification(() => NotifyDownloadCompleted(destinationPath));
                }
                catch (Exception ex)
                {
                    // A partial file written by this download is removed by the downloader before
                    // reporting, so the user is not left with a truncated file at the chosen path.
                    PostDownloadNotification(() => NotifyDownloadInterrupted(ex.Message));
                }
            });
        }

        /// <summary>
        /// Delivers a notification on the dispatcher at Background priority. When the dispatcher is
        /// shutting down, or BeginInvoke throws, the action runs inline on the calling thread, so
        /// the message is still logged. A null action is ignored.
        /// </summary>
        private void PostDownloadNotification(Action action)
        {
            if (action == null)
            {
                return;
            }

            try
            {
                if (_dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
                {
                    action();
                    return;
                }

                _dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (ObjectDisposedException)
            {
                action();
            }
            catch (InvalidOperationException)
            {
                action();
            }
        }

        /// <summary>
        /// Creates the target folder, sends a GET with the session's Cookie header, and streams the
        /// body to disk. With ResponseHeadersRead the body is not buffered in memory first.
        /// </summary>
        private static async Task DownloadFileWithHttpClientAsync(string downloadUri, string destinationPath, string cookieHeader)
        {
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
            // TryAddWithoutValidation adds the header exactly as built, without HttpClient parsing
            // or rejecting its format.
            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
            using (var response = await ManagedDownloadClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                // A non-success status throws here, before the FileStream is opened. An existing
                // file at the destination is therefore not truncated by a failed request.
                response.EnsureSuccessStatusCode();

                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true))
                {
                    try
                    {
                        await input.CopyToAsync(output).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // The stream is disposed before the delete, because it was opened with
                        // FileShare.None and its handle would block File.Delete. The rethrow then
                        // lets the caller report the failure. The using block's later Dispose call
                        // has no further effect.
                        output.Dispose();
                        TryDeletePartialFile(destinationPath);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the path is blank or no file exists there. If deletion fails with an
        /// I/O or access error, the partial file is left in place.
        /// </summary>
        private static void TryDeletePartialFile(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath) || !File.Exists(destinationPath))
            {
                return;
            }

            try
            {
                File.Delete(destinationPath);
            }
            catch (IOException deleteEx)
            {
                // Best-effort cleanup if partial download deletion fails
            }
            catch (UnauthorizedAccessException deleteEx)
            {
                // Best-effort cleanup if partial download deletion is denied
            }
        }

        /// <summary>
        /// Shows a modal WinForms save dialog, so it must run on the dispatcher thread, and both
        /// callers ensure that. It returns the chosen full path, or null on cancel.
        /// </summary>
        private string PromptForSavePath(string suggestedFileName)
        {
            var profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var downloadsPath = string.IsNullOrEmpty(profilePath)
                ? null
                : Path.Combine(
                    profilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    "Downloads");

            using (var dialog = new SaveFileDialog
            {
                FileName = suggestedFileName,
                Title = "Save download",
                OverwritePrompt = true,
                AddExtension = true
            })
            {
                if (!string.IsNullOrEmpty(downloadsPath) && Directory.Exists(downloadsPath))
                {
                    dialog.InitialDirectory = downloadsPath;
                }

                // For "report.pdf" the extension is ".pdf", DefaultExt becomes "pdf", and the
                // filter reads "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*".
                var extension = Path.GetExtension(suggestedFileName);
                if (!string.IsNullOrEmpty(extension))
                {
                    string extensionWithoutDot = extension.TrimStart('.');
                    dialog.DefaultExt = extensionWithoutDot;
                    dialog.Filter = $"{extensionWithoutDot.ToUpperInvariant()} files (*{extension})|*{extension}|All files (*.*)|*.*";
                }
                else
                {
                    dialog.Filter = "All files (*.*)|*.*";
                }

                var owner = TryGetAutoCadOwner();
                // Without an owner the dialog is shown unowned.
                var result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
                return result == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private static string GetSuggestedFileName(CoreWebView2DownloadStartingEventArgs e)
        {
            var downloadOperation = e.DownloadOperation;
            if (downloadOperation == null)
            {
                return "download";
            }

            if (!string.IsNullOrWhiteSpace(downloadOperation.ResultFilePath))
            {
                return Path.GetFileName(downloadOperation.ResultFilePath);
            }

            var uri = downloadOperation.Uri;
            if (!string.IsNullOrWhiteSpace(uri))
            {
                try
                {
                    var parsedUri = new Uri(uri);
                    var fileName = Path.GetFileName(parsedUri.LocalPath);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        return fileName;
                    }
                }
                catch (UriFormatException uriEx)
                {
                    // Fall through to default filename
                }
            }

            return "download";
        }

        /// <summary>
        /// Returns null when the event arguments or the operation are null, or when reading the URI
        /// throws a COM or invalid-operation error.
        /// </summary>
        private static string GetDownloadUri(CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                return e?.DownloadOperation?.Uri;
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URIs, ignoring case. A blob: or data: URI, or one
        /// that does not parse, returns false, and WebView2 then writes that file itself.
        /// </summary>
        private static bool CanUseManagedDownload(string downloadUri)
        {
            if (string.IsNullOrWhiteSpace(downloadUri) ||
                !Uri.TryCreate(downloadUri, UriKind.Absolute, out var uri))
            {
                return false;
            }

            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
        }

        private static System.Windows.Forms.IWin32Window TryGetAutoCadOwner()
        {
            try
            {
                // A zero handle, or any failure that is not critical, ends in the null return
                // below.
                var handle = Application.MainWindow.Handle;
                if (handle != IntPtr.Zero)
                {
                    return new AutoCadWindowOwner(handle);
                }
            }
            catch (ObjectDisposedException ownerEx)
            {
                // Save dialog will lack owner; acceptable degradation
                WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ownerEx);
            }
            catch (COMException ownerEx)
            {
                // Save dialog will lack owner; acceptable degradation
                WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ownerEx);
            }
            catch (InvalidOperationException ownerEx)
            {
                // Save dialog will lack owner; acceptable degradation
                WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ownerEx);
            }
            catch (Exception ownerEx) when (!ExceptionHelper.IsCriticalException(ownerEx))
            {
                // Save dialog will lack owner; acceptable degradation
                WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ownerEx);
            }

            return null;
        }

        /// <summary>
        /// Handles the <see cref="CoreWebView2DownloadOperation.StateChanged"/> event
        /// logging completion or interruption and detaching the handler.
        /// </summary>
        /// <param name="sender">The download operation that changed state.</param>
        /// <param name="eventArgs">Event arguments (unused).</param>
        private void OnDownloadStateChanged(object sender, object eventArgs)
        {
            // Acts only on the Completed and Interrupted states. Other changes, such as progress
            // while running, are ignored. Both terminal branches unsubscribe first, so the handler
            // is not called again for that operation.
            if (!(sender is CoreWebView2DownloadOperation downloadOp))
            {
                return;
            }

            try
            {
                var state = downloadOp.State;
                if (state == CoreWebView2DownloadState.Completed)
                {
                    downloadOp.StateChanged -= OnDownloadStateChanged;
                    NotifyDownloadCompleted(downloadOp.ResultFilePath);
                }
                else if (state == CoreWebView2DownloadState.Interrupted)
                {
                    downloadOp.StateChanged -= OnDownloadStateChanged;
                    var reason = downloadOp.InterruptReason;
                    // The interrupt reason is reported by its enum member name.
                    NotifyDownloadInterrupted(reason.ToString());
                }
            }
            catch (ObjectDisposedException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
            }
            catch (COMException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
            }
        }

        /// <summary>
        /// A blank path gives "Download completed.", and otherwise "Download saved to:" followed by
        /// the path. The message goes both to the log and, in an "[Autograder]" line, to
        /// DocumentManager.WriteDebugMessage.
        /// </summary>
        private static void NotifyDownloadCompleted(string filePath)
        {
            string message = string.IsNullOrWhiteSpace(filePath)
                ? "Download completed."
                : $"Download saved to: {filePath}";

            WebView2InitLogger.Instance.LogMessage(message);
            Managers.DocumentManager.WriteDebugMessage($"\n[Autograder] {message}\n");
        }

        /// <summary>
        /// A blank reason gives "Download failed.", and a reason of "NetworkFailed" gives "Download
        /// failed: NetworkFailed".
        /// </summary>
        private static void NotifyDownloadInterrupted(string reason)
        {
            string message = "Download failed" +
                (string.IsNullOrWhiteSpace(reason) ? "." : $": {reason}");

            WebView2InitLogger.Instance.LogMessage(message);
            Managers.DocumentManager.WriteDebugMessage($"\n[Autograder] {message}\n");
        }
    }
}
