using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Loggers;

namespace Core
{
    /// <summary>
    /// Each key is the filter text itself. Two callers asking for the same text share one socket,
    /// so a second call with different callbacks never replaces the first while that socket is
    /// open.
    /// </summary>
    internal static class WebSocketListenerHelper
    {
        /// <summary>
        /// Thread-safe registry: each string has at most one WebSocket + CancellationTokenSource.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (ClientWebSocket ws, CancellationTokenSource cts)>
            _listeners = new();

        /// <summary>
        /// Start listening for messages containing <paramref name="listenFor"/>.
        /// If a listener for that string already exists, this is a no-op.
        /// </summary>
        internal static async Task StartTaskListener(
            string listenFor,
            SynchronizationContext? context = null,
            Action<string>? lastMessageSetter = null,
            Action<Document>? onMessageReceived = null,
            Document? doc = null)
        {
            // if already running for this filter, skip starting a new one
            if (_listeners.TryGetValue(listenFor, out var existing) &&
                existing.ws.State == WebSocketState.Open)
            {
                // An entry whose socket is not Open (connecting, closed or aborted) falls through.
                // The entry is overwritten below without being cancelled or disposed.
                return;
            }

            // create & register new socket + CTS
            var ws = new ClientWebSocket();
            var cts = new CancellationTokenSource();
            // Registration happens before ConnectAsync. StopListener can therefore find and cancel
            // this entry while the connection is still being made.
            _listeners[listenFor] = (ws, cts);

            try
            {
                // attempt connect
                await ws.ConnectAsync(new Uri(WebSocketServerManager.ListenerUrl), CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // Every failed connect removes the entry, so a later call for the same filter
                // starts from a clean state instead of hitting a dead socket.
                StopListener(listenFor);
                return;
            }
            catch (ObjectDisposedException)
            {
                StopListener(listenFor);
                return;
            }
            catch (InvalidOperationException)
            {
                StopListener(listenFor);
                return;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException
                                       and not StackOverflowException
                                       and not ThreadAbortException)
            {
                // Only unexpected errors reach the user. Known socket failures above stay silent.
                Application.ShowAlertDialog($"Unexpected error while connecting WebSocket listener for '{listenFor}': {ex.Message}");
                StopListener(listenFor);
                return;
            }

            // connected — kick off background thread
            try
            {
                // The loop task is not awaited, so StartTaskListener returns as soon as the
                // connection is up. Exceptions that escape the loop body are never observed, which
                // is why every receive error ends the loop by returning.
                Task.Run(async () =>
                {
                    // A frame larger than 1024 bytes arrives across several ReceiveAsync calls.
                    // The bytes collect in messageBuffer until EndOfMessage. For example, a
                    // 2500-byte text message takes three reads of 1024, 1024 and 452 bytes.
                    var buffer = new byte[1024];
                    var messageBuffer = new List<byte>();

                    // The loop stops when the server closes the socket or when StopListener
                    // cancels the token, whichever happens first.
                    while (ws.State == WebSocketState.Open && !cts.Token.IsCancellationRequested)
                    {
                        WebSocketReceiveResult result;
                        try
                        {
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // StopListener was called
                            return;
                        }
                        catch (WebSocketException)
                        {
                            // WebSocket was closed or errored
                            return;
                        }
                        catch (ObjectDisposedException)
                        {
                            // WebSocket was disposed
                            return;
                        }
                        catch
                        {
                            return;
                        }

                        // Only result.Count bytes are valid. The rest of the buffer still holds
                        // bytes from an earlier read.
                        messageBuffer.AddRange(buffer.AsSpan(0, result.Count).ToArray());
                        if (!result.EndOfMessage)
                            continue;

                        // Decoding waits for the whole message so a multi-byte UTF-8 character
                        // split across two reads is not corrupted.
                        var msg = Encoding.UTF8.GetString(messageBuffer.ToArray());
                        messageBuffer.Clear();

                        // The match is a plain ordinal substring test on the raw JSON text, not a
                        // parsed field. The filter "Linework2D" would match both Linework2DStarted
                        // and Linework2DCompleted.
                        lastMessageSetter?.Invoke(msg);

                        // The callback needs both a document and a match. A listener started
                        // without doc only updates the two setters.
                        if (onMessageReceived != null && doc != null && msg.Contains(listenFor))
                        {
                            // Declared as null first so the lambda can refer to itself and
                            // unsubscribe.
                            EventHandler? handler = null;
                            // schedule onMessageReceived on main thread when idle
                            handler = (s, e) =>
                            {
                                // Removing the handler before the callback makes it run once per
                                // matched message, even if Idle fires again while it runs. Several
                                // matches before the next Idle queue several separate handlers,
                                // and each one runs once.
                                Application.Idle -= handler!;
                                onMessageReceived(doc);
                            };
                            // This runs on the receive thread. The callback itself runs later on
                            // the main thread, because document work is only done from there.
                            Application.Idle += handler;
                        }
                    }
                });
            }
            catch (Exception)
            {
                StopListener(listenFor);
                return;
            }

        }

        /// <summary>
        /// Stop the listener for a specific filter string (or all if <paramref name="listenFor"/> is null/empty).
        /// </summary>
        public static void StopListener(string? listenFor = null)
        {
            // if no key provided, stop all
            if (string.IsNullOrEmpty(listenFor))
            {
                // Iterating Keys on a ConcurrentDictionary is allowed while the recursive calls
                // remove entries.
                foreach (var key in _listeners.Keys)
                    StopListener(key);
                return;
            }

            // TryRemove makes stopping idempotent. Of two racing callers, only the one that
            // removes the entry cancels and disposes it.
            if (!_listeners.TryRemove(listenFor, out var entry))
                return;

            // first cancel so ReceiveAsync will throw OperationCanceled immediately
            try
            {
                // Cancelling first ends a pending ReceiveAsync in the background loop, so the loop
                // returns before the socket is disposed under it.
                entry.cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                /* CTS already disposed - cancellation not needed */
            }
            catch (AggregateException)
            {
                /* Some cancellation callbacks threw - best effort only */
            }

            // The cancellation source is never disposed here, only cancelled.
            try
            {
                // only try to close if not already closed
                if (entry.ws.State == WebSocketState.Open)
                {
                    // schedule closure so we don't block the caller,
                    // then dispose the socket in the continuation
                    entry.ws.CloseAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Stopping listener",
                            CancellationToken.None)
                        .ContinueWith(__ =>
                        {
                            try
                            {
                                // Dispose runs whether CloseAsync succeeded, faulted or was
                                // cancelled, because the continuation uses
                                // TaskContinuationOptions.None.
                                entry.ws?.Dispose();
                            }
                            catch (ObjectDisposedException)
                            {
                                /* already disposed, ignore */
                            }
                            catch (InvalidOperationException)
                            {
                                /* socket is in a terminal state, ok */
                            }
                            catch (Exception ex)
                            {
                                // log failure from dispose in continuation
                                try
                                {
                                    // The active document is read before logging. The logger call
                                    // sits inside its own try, so an error raised by either one
                                    // cannot escape the continuation.
                                    var _ = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                                    GradingFeatureLinesLogger.Debug(
                                      $"\n[WebSocketListenerHelper] Error while disposing socket for listener '{listenFor}' in continuation: {ex.Message}");
                                }
                                catch (Exception logEx) when (logEx is not OutOfMemoryException
                                                                and not StackOverflowException
                                                                and not ThreadAbortException)
                                {
                                    // nothing we can do
                                }
                            }
                        },
                        TaskContinuationOptions.None);
                }
                else
                {
                    // already closed — just make sure we dispose
                    try
                    {
                        // A socket that is Closed, Aborted or still Connecting skips the close
                        // handshake and is disposed at once.
                        entry.ws?.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        /* already disposed */
                    }
                    catch (InvalidOperationException)
                    {
                        /* socket may be in a terminal state */
                    }
                }
            }
            catch (Exception ex)
            {
                // logs the exception
                try
                {
                    // Same guard as in the continuation: logging must not throw out of
                    // StopListener.
                    var _ = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    GradingFeatureLinesLogger.Debug($"\n[WebSocketListenerHelper] Error while stopping listener '{listenFor}': {ex.Message}");
                }
                catch (Exception logEx) when (logEx is not OutOfMemoryException
                                            and not StackOverflowException
                                            and not ThreadAbortException)
                {
                    // nothing we can do - logging failed and we're already in error handling
                }

                // fallback: immediately try to dispose (best-effort)
                try
                {
                    // Reached when CloseAsync throws synchronously. The socket would otherwise
                    // never be disposed.
                    entry.ws?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    /* already disposed */
                }
                catch (InvalidOperationException)
                {
                    /* socket may be in a terminal state */
                }
                catch (Exception disposeEx)
                {
                    // logs the dispose failure too
                    try
                    {
                        var _ = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                        GradingFeatureLinesLogger.Debug($"\n[WebSocketListenerHelper] Error while disposing socket for listener '{listenFor}': {disposeEx.Message}");
                    }
                    catch (Exception logEx) when (logEx is not OutOfMemoryException
                                                and not StackOverflowException
                                                and not ThreadAbortException)
                    {
                        /* nothing we can do - logging failed */
                    }
                }
            }
        }

    }
}
