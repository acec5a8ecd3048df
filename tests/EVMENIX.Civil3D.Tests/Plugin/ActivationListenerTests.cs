/*
 * Opens a drawing, starts two task listeners for it, connects a ClientWebSocket to the plug-in's
 * server as a page would, and sends an ActivateDocument message naming the drawing. The host's
 * idle event is pumped until the ActivateDocument listener's action reports that name. The
 * ActivatePaletteTab listener must hear the same message, yet its action must never run. Both
 * listeners are stopped in finally, so later tests in the shared collection start without them.
 */
using System.Net.WebSockets;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Plugin;

/// <summary>
/// BaseCommand's palette-tab and drawing listeners are clients of the plug-in's own WebSocket
/// server; a page, another client, reaches them by sending its message to that server.
/// </summary>
[Collection(StandInHostCollection.Name)]
public class ActivationListenerTests
{
    /// <summary>
    /// Caps the whole exchange, connecting and waiting included, through cts.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AnActivateDocumentMessageAPageSendsReachesThatTasksListenerWithTheDrawingsNameAndNoOtherTasks()
    {
        Document doc = Application.DocumentManager.Add(new Database());
        string name = Path.GetFileName(doc.Name);
        var named = new TaskCompletionSource<string?>();
        var paletteHeard = new TaskCompletionSource();
        bool paletteActivated = false;
        using var cts = new CancellationTokenSource(Bound);
        using var page = new ClientWebSocket();
        _ = WebSocketServerManager.Server;
        int port = WebSocketServerManager.ServerPort;
        try
        {
            // The message callback stores the raw text on WebSocketServerManager.ReceivedMessage,
            // and the action reads the drawing name back out of it.
            await WebSocketListenerHelper.StartTaskListener(WebSocketTask.ActivateDocument.Name, null,
                msg => WebSocketServerManager.ReceivedMessage = msg,
                d => named.TrySetResult((string?)JObject.Parse(WebSocketServerManager.ReceivedMessage)[WebSocketTask.OpenDocName.Name]), doc);
            // This callback completes paletteHeard once the message names the drawing; its action
            // sets a flag that must stay false.
            await WebSocketListenerHelper.StartTaskListener(WebSocketTask.ActivatePaletteTab.Name, null,
                msg => { if (msg.Contains(name)) paletteHeard.TrySetResult(); },
                d => paletteActivated = true, doc);
            // The server serves http://localhost:{port}/progress/, so the page goes to 127.0.0.1
            // under that host name.
            page.Options.SetRequestHeader("Host", $"localhost:{port}");
            await page.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/progress/"), cts.Token);
            string message = new JObject { ["task"] = WebSocketTask.ActivateDocument.Name, [WebSocketTask.OpenDocName.Name] = name }.ToString();
            await page.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cts.Token);

            // Raises idle every 20 ms until the name arrives or the 10-second bound cancels.
            while (!named.Task.IsCompleted && !cts.IsCancellationRequested)
            {
                Application.RaiseIdle();
                await Task.Delay(20);
            }

            Assert.Equal(name, await named.Task.WaitAsync(cts.Token));
            await paletteHeard.Task.WaitAsync(cts.Token);
            // After the palette listener has heard the message, a pause and one more idle give any
            // queued palette action its chance to run before the check.
            await Task.Delay(100);
            Application.RaiseIdle();
            Assert.False(paletteActivated);
        }
        finally
        {
            WebSocketListenerHelper.StopListener(WebSocketTask.ActivateDocument.Name);
            WebSocketListenerHelper.StopListener(WebSocketTask.ActivatePaletteTab.Name);
        }
    }
}
