/*
 * Hosts a WebSocket endpoint on a local HttpListener, keeps a shared list of connected sockets,
 * and pushes JSON progress payloads and relayed client messages to them. Start must run first: it
 * binds the listener and launches the accept loop, which upgrades each request, greets the client
 * with a protocol hello and then gives it its own receive loop. SendProgress fills a missing task
 * name or percentage from the previous call, serializes the payload and sends it to a snapshot of
 * open clients under a timeout that grows with payload size. All sends go through
 * SendSerializedAsync, so each socket has at most one send in flight from this class. Telemetry
 * and failure reporting are best-effort side paths that never stop delivery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Constants;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Telemetry;
using Newtonsoft.Json;

namespace Core
{
    /// <summary>
    /// Every client receives every progress payload, and every text message another client sends
    /// (a page's ActivatePaletteTab or ActivateDocument reaches the plug-in's own listeners so).
    /// Close frames are answered.
    /// </summary>
    public class WebSocketServer
    {
        /// <summary>
        /// Version number sent to every new client in the ProtocolHello message.
        /// </summary>
        public const int ProtocolVersion = 2;

        private readonly int _port;
        private readonly List<WebSocket> _clients = new();
        private readonly object _clientsLock = new();
        private readonly object _startLock = new();
        /// <summary>
        /// One single-slot semaphore per socket; ConditionalWeakTable ties its lifetime to the
        /// socket, so removing a client from the list needs no cleanup here.
        /// </summary>
        private readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> _sendLocks = new();
        /// <summary>
        /// Only gates telemetry capture in TryCaptureProgressTelemetry; it has no effect on which
        /// payloads reach clients.
        /// </summary>
        private readonly ProgressEventThrottler _progressTelemetryThrottler =
            new ProgressEventThrottler(minimumPercentDelta: 10);
        private HttpListener? _listener;
        private bool _running;
        /// <summary>
        /// Static and shared by all instances; only a positive result is cached, so outside CAD the
        /// assembly scan is repeated on each check.
        /// </summary>
        private static bool _isCadEnvironment;

        /// <summary>
        /// Remembered between SendProgress calls so a later call may omit the task name or the
        /// percentage; not guarded by a lock.
        /// </summary>
        private string? _lastTaskName;
        private double _lastPercentage;

        public WebSocketServer(int port = 9000)
        {
            _port = port;
        }


        /// <summary>
        /// Throws InvalidOperationException wrapping the HttpListenerException when the port cannot
        /// be bound; WebSocketServerManager catches exactly that shape to move on to the next port.
        /// </summary>
        public void Start()
        {
            if (_running) return;
            lock (_startLock)
            {
                _listener = new HttpListener();
                var prefix = $"http://localhost:{_port}/progress/";
                _listener.Prefixes.Add(prefix);
                try
                {
                    _listener.Start();
                    _running = true;
                }
                catch (HttpListenerException ex)
                {
                    _running = false; // Ensure _running is false if Start fails
                    throw new InvalidOperationException($"Failed to start WebSocket server on {_port}: {ex.Message}", ex);
                }
            }
            // The accept loop runs on the thread pool and is not awaited, so Start returns as soon
            // as the listener is bound.
            _ = Task.Run(AcceptClientsAsync);
        }

        /// <summary>
        /// _running is cleared first so the accept loop will not continue; clients are aborted
        /// rather than sent a close frame, and stopping the listener makes a pending
        /// GetContextAsync fail, which also ends the loop.
        /// </summary>
        public void Stop()
        {
            _running = false;
            List<WebSocket> clientsToClose;
            lock (_clientsLock)
            {
                clientsToClose = _clients.ToList();
                _clients.Clear();
            }

            foreach (var c in clientsToClose)
            {
                try
                {
                    c?.Abort();
                    c?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // Ignore if already disposed    
                }
                catch (WebSocketException)
                {
                    // Ignore if already closed    
                }
            }
            try { _listener?.Stop(); _listener?.Close(); } catch { }
        }

        private async Task AcceptClientsAsync()
        {
            while (_running)
            {
                HttpListenerContext ctx;
                try
                {
                    // Any failure here, including the one caused by Stop, ends the accept loop for
                    // good; a new Start is needed to accept clients again.
                    ctx = await _listener!.GetContextAsync().ConfigureAwait(false);
                }
                catch
                {
                    break;
                }

                if (ctx.Request.IsWebSocketRequest)
                {
                    // A failed upgrade drops only this request. The accept loop goes on.
                    HttpListenerWebSocketContext wsContext;
                    try
                    {
                        wsContext = await ctx.AcceptWebSocketAsync(subProtocol: null);
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        continue;
                    }

                    lock (_clientsLock)
                    {
                        // Dead or closed sockets are pruned each time a client joins, so the list
                        // does not keep growing with disconnected pages.
                        _clients.RemoveAll(c => c == null || c.State != WebSocketState.Open);
                        _clients.Add(wsContext.WebSocket);
                    }

                    try
                    {
                        // The client is in the list before the hello is sent. A concurrent
                        // SendProgress may reach it first; sends to one socket run one at a time.
                        await SendProtocolHelloAsync(wsContext.WebSocket);
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        // A client whose hello could not be sent is removed and disposed and never
                        // gets a receive loop.
                        lock (_clientsLock)
                        {
                            _clients.Remove(wsContext.WebSocket);
                        }
                        wsContext.WebSocket.Dispose();
                        continue;
                    }

                    // Fire-and-forget: each client's receive loop runs independently and ends
                    // silently on any socket error.
                    _ = ReceiveLoop(wsContext.WebSocket);
                }
                else
                {
                    // Plain HTTP requests to the prefix are answered with 400 and closed.
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                }
            }
        }

        private async Task SendProtocolHelloAsync(WebSocket client)
        {
            // Serializes to {"task":"ProtocolHello","protocolVersion":2}.
            string payload = JsonConvert.SerializeObject(new Dictionary<string, object?>
            {
                ["task"] = "ProtocolHello",
                ["protocolVersion"] = ProtocolVersion
            });

            await SendSerializedAsync(
                client,
                new ArraySegment<byte>(Encoding.UTF8.GetBytes(payload)),
                CancellationToken.None);
        }

        /// <summary>
        /// Reads into a 1024-byte buffer and reassembles text messages; binary frames are ignored.
        /// The socket stays in _clients after the loop ends and is pruned later by the next join or
        /// broadcast.
        /// </summary>
        private async Task ReceiveLoop(WebSocket ws)
        {
            var buf = new byte[1024];
            var message = new List<byte>();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // After answering the close frame the state is no longer Open, so the
                        // while condition ends the loop.
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // A text message may arrive in several frames; it is handed on whole.
                        message.AddRange(buf.AsSpan(0, result.Count).ToArray());
                        if (result.EndOfMessage)
                        {
                            // Awaited before the next receive, so messages from one client are
                            // relayed to the others in the order they arrived.
                            await RelayAsync(ws, message.ToArray());
                            message.Clear();
                        }
                    }
                }
            }
            catch (WebSocketException)
            {
                // ignore abrupt socket closures
            }
            catch (ObjectDisposedException)
            {
                // Client disconnected - expected when window closes
            }
            catch (InvalidOperationException)
            {
                // WebSocket in terminal/closing state
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // ignore other socket related exceptions
            }
        }

        /// <summary>
        /// Sends a client's text message to every other open client. One failing client does not
        /// stop delivery to the others.
        /// </summary>
        private async Task RelayAsync(WebSocket sender, byte[] data)
        {
            List<WebSocket> others;
            lock (_clientsLock)
            {
                // The list is copied under the lock and the sends happen outside it, so a slow
                // client does not block joins or other broadcasts.
                others = _clients.Where(c => c != sender && c.State == WebSocketState.Open).ToList();
            }

            foreach (var client in others)
            {
                try
                {
                    await SendSerializedAsync(client, new ArraySegment<byte>(data), CancellationToken.None);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                }
            }
        }

        /// <summary>
        /// Fills gaps from the previous call: with last task "B", SendProgress("A") sends
        /// percentage 0 and remembers "A" with 0; a following SendProgress(null, 40) sends task "A"
        /// at 40. Before any task is known the name is "UnknownTask" and the percentage is 0. A
        /// null, empty or whitespace name does not replace the remembered one.
        /// </summary>
        public async Task SendProgress(
            string? taskName = null,
            double? percentage = null,
            Dictionary<string, object?>? extraData = null)
        {
            // These four task names get delivery timing and a delivery record in the finally
            // block.
            bool isExportTelemetry = taskName == "ExportToCadStarted"
                || taskName == "ExportToCadSucceeded"
                || taskName == "ExportToCadFailed"
                || taskName == "GraphComputed";
            var deliveryStopwatch = isExportTelemetry ? System.Diagnostics.Stopwatch.StartNew() : null;
            int clientCount = 0;
            int successfulSends = 0;
            int failedSends = 0;
            bool timedOut = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(taskName))
                {
                    if (!percentage.HasValue && !string.Equals(taskName, _lastTaskName, StringComparison.Ordinal))
                    {
                        percentage = 0;
                    }

                    _lastTaskName = taskName;
                }
                else
                {
                    taskName = _lastTaskName ?? "UnknownTask";
                }

                if (percentage.HasValue)
                {
                    _lastPercentage = percentage.Value;
                }
                else
                {
                    percentage = _lastPercentage;
                }

                var payloadData = new Dictionary<string, object?>
                {
                    ["task"] = taskName,
                    ["percentage"] = percentage.Value
                };

                // extraData is copied after the base fields, so a key named "task" or "percentage"
                // in it overrides those values.
                if (extraData != null)
                {
                    foreach (var kv in extraData)
                        payloadData[kv.Key] = kv.Value;
                }

                // Runs before serialization and only when the AutoCAD core assembly is loaded.
                if (CanCaptureProgressTelemetry())
                {
                    TryCaptureProgressTelemetry(taskName, percentage.Value);
                }

                string msg = JsonConvert.SerializeObject(payloadData);
                var data = System.Text.Encoding.UTF8.GetBytes(msg);


                // snapshot clients
                List<WebSocket> snapshot;
                lock (_clientsLock)
                {
                    _clients.RemoveAll(c => c == null || c.State != WebSocketState.Open);
                    snapshot = _clients.ToList();
                }
                clientCount = snapshot.Count;
                // Allows 2 seconds per megabyte, clamped to 3–30 seconds: 500 KB gives 1 s and is
                // raised to 3 s, 5 MB gives 10 s, 20 MB gives 40 s and is cut to 30 s.
                var sendTimeout = TimeSpan.FromSeconds(
                    Math.Max(3, Math.Min(30, (data.Length / 1_000_000.0) * 2)));
                // One token covers the whole broadcast, so the timeout bounds the total time
                // across all clients, including time spent waiting on a socket's send lock.
                using var sendCts = new CancellationTokenSource(sendTimeout);

                // broadcast JSON
                foreach (var client in snapshot)
                {
                    try
                    {
                        await SendSerializedAsync(
                            client,
                            new ArraySegment<byte>(data),
                            sendCts.Token);
                        successfulSends++;
                    }
                    catch (OperationCanceledException)
                    {
                        timedOut = true;
                        failedSends++;
                        // Once the shared token has expired every further send would be cancelled
                        // too, so the remaining clients in the snapshot are skipped.
                        break;
                    }
                    catch (WebSocketException)
                    {
                        // Socket-level failures only count against this client; the loop goes on
                        // to the next one.
                        failedSends++;
                    }
                    catch (ObjectDisposedException)
                    {
                        failedSends++;
                    }
                    catch (InvalidOperationException)
                    {
                        failedSends++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (WebSocketException)
            {
            }
            catch (JsonException ex)
            {
                // Serialization and unexpected failures are reported as a dropped payload;
                // cancellation and WebSocket errors that reach this level are swallowed without a
                // report.
                ReportDroppedPayload(taskName, ex);
            }
            catch (ObjectDisposedException ex)
            {
                ReportDroppedPayload(taskName, ex);
            }
            catch (InvalidOperationException ex)
            {
                ReportDroppedPayload(taskName, ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                ReportDroppedPayload(taskName, ex);
            }
            finally
            {
                // Runs even when an exception cut the broadcast short, so the counters show how
                // far delivery got.
                if (deliveryStopwatch != null)
                {
                    deliveryStopwatch.Stop();
                    RecordExportProgressDelivery(
                        taskName, extraData, clientCount,
                        successfulSends, failedSends, timedOut,
                        deliveryStopwatch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Builds a delivery record with client and send counts, copies only the three correlation
        /// keys present in extraData, writes a log line and records an end-to-end event; any
        /// non-critical failure is swallowed so reporting never affects delivery.
        /// </summary>
        private static void RecordExportProgressDelivery(
            string? taskName,
            Dictionary<string, object?>? extraData,
            int clientCount,
            int successfulSends,
            int failedSends,
            bool timedOut,
            long elapsedMs)
        {
            try
            {
                var snapshot = new Dictionary<string, object?>
                {
                    ["task"] = taskName,
                    ["clientCount"] = clientCount,
                    ["successfulSends"] = successfulSends,
                    ["failedSends"] = failedSends,
                    ["timedOut"] = timedOut,
                    ["elapsedMs"] = elapsedMs,
                };

                if (extraData != null)
                {
                    foreach (var key in new[] {
                        "blockLotsUuid",
                        "lotSetId",
                        "exportSessionId" })
                    {
                        if (extraData.ContainsKey(key))
                            snapshot[key] = extraData[key];
                    }
                }

                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][delivery] task={taskName} clients={clientCount} " +
                    $"sent={successfulSends} failed={failedSends} timedOut={timedOut} " +
                    $"elapsedMs={elapsedMs}");

                Civil3dE2EEventSink.Record(
                    "cad-export-progress-delivery", null, snapshot, string.Empty);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
            }
        }

        /// <summary>
        /// Subclasses may replace the actual transport; SendSerializedAsync still wraps whatever
        /// this returns in the per-socket lock.
        /// </summary>
        protected virtual Task SendToClientAsync(WebSocket client, ArraySegment<byte> payload, CancellationToken cancellationToken)
            => client.SendAsync(
                payload,
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken);

        private async Task SendSerializedAsync(WebSocket client, ArraySegment<byte> payload, CancellationToken cancellationToken)
        {
            // WebSocket allows only one outstanding send per socket, and progress broadcasts,
            // relays and the hello can target the same socket concurrently.
            var gate = _sendLocks.GetValue(client, _ => new SemaphoreSlim(1, 1));
            // If the token is cancelled while waiting, WaitAsync throws before the slot is taken,
            // so the finally below is never reached and no extra Release happens.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await SendToClientAsync(client, payload, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Optional observer hook for progress payloads that could not be delivered.
        /// </summary>
        public static Action<string?, Exception>? PayloadDropped { get; set; }

        /// <summary>
        /// A null task name is passed to the observer as "(null)"; the overridable hook runs after
        /// the observer.
        /// </summary>
        private void ReportDroppedPayload(string? taskName, Exception ex)
        {
            PayloadDropped?.Invoke(taskName ?? "(null)", ex);
            HandleNonCriticalSendProgressException(ex);
        }

        /// <summary>
        /// Does nothing by default; subclasses can observe non-critical SendProgress failures here.
        /// </summary>
        protected virtual void HandleNonCriticalSendProgressException(Exception ex)
        {
        }

        private static bool CanCaptureProgressTelemetry()
        {
            if (_isCadEnvironment)
            {
                return true;
            }

            // Detects the AutoCAD host by looking for a loaded assembly named accoremgd, ignoring
            // case.
            _isCadEnvironment = AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => string.Equals(a.GetName().Name, "accoremgd", StringComparison.OrdinalIgnoreCase));
            return _isCadEnvironment;
        }

        private void TryCaptureProgressTelemetry(string taskName, double percentage)
        {
            try
            {
                // Both the task-name filter and the percentage throttler must allow the event,
                // otherwise nothing is captured.
                if (!ProgressTelemetryTaskFilter.ShouldEmit(taskName) ||
                    !_progressTelemetryThrottler.ShouldCapture(taskName, percentage))
                {
                    return;
                }

                // DocumentManager may be null here; the null document is still passed on to the
                // context factory.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager?.MdiActiveDocument;
                var context = PluginTelemetryContextFactory.Create(doc);
                context["task_name"] = taskName;
                context["progress_percentage"] = percentage;

                var commandName = PluginTelemetrySessionContextService
                    .GetActiveCommand(doc?.Name);
                // The command name is added only when one is active for the current document's
                // name.
                if (!string.IsNullOrWhiteSpace(commandName))
                {
                    context["command_name"] = commandName;
                }

                PluginTelemetry.Capture(
                    PluginTelemetryEventNames.PluginProgressUpdated,
                    context);
            }
            catch (FileNotFoundException)
            {
                // Telemetry assemblies can be unavailable in partial deployments.
                // Never break live UI progress delivery for telemetry.
            }
            catch (TypeLoadException)
            {
                // Do not fail progress messages because optional telemetry assets
                // could not be resolved inside AutoCAD.
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Other failures are only logged at debug level with the exception type, never
                // rethrown.
                GradingFeatureLinesLogger.Debug(
                    $"[WebSocketServer] Opportunistic progress telemetry skipped: {ex.GetType().Name}.");
            }
        }
    }
}
