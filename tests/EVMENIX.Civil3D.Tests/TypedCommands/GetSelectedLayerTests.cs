using System.Net.WebSockets;
using System.Text;
using Core;
using EVMENIX.Civil3D.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMENIX.Civil3D.Tests.TypedCommands;

/// <summary>
/// GETSELECTEDLAYER: its [CommandMethod] runs Run directly (no WPF), picks an entity and
/// broadcasts the entity's layer over the plug-in's local WebSocket server; a pick that gets no
/// answer broadcasts the cancelled pick for the slot the web page asked about.
/// </summary>
public class GetSelectedLayerTests
{
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task PickingAnEntityBroadcastsItsLayerAndAnUnansweredPickBroadcastsTheCancelledSlot()
    {
        var doc = Drawings.Open("""{ "name": "LOT LINES" }, { "name": "EG" }""",
            """{ "type": "Line", "handle": "100", "layer": "LOT LINES", "start": [0, 0, 0], "end": [10, 0, 0] }""");
        using var cts = new CancellationTokenSource(Bound);
        using var client = new ClientWebSocket();
        // Reading Server starts it. It serves http://localhost:{port}/progress/, so the socket goes
        // to 127.0.0.1 under that host name.
        _ = WebSocketServerManager.Server;
        int port = WebSocketServerManager.ServerPort;
        client.Options.SetRequestHeader("Host", $"localhost:{port}");
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/progress/"), cts.Token);
        await ReceiveTask(client, "ProtocolHello", cts.Token);
        try
        {
            doc.Editor.AnswerPromptsWith(new[] { "100" });
            new GetSelectedLayerCommand().ExecuteGetSelectedLayerCommand();

            var picked = await ReceiveTask(client, "ProjectLayersUpdate", cts.Token);
            Assert.Equal("GETSELECTEDLAYER", (string?)picked["Command"]);
            Assert.Equal(new[] { "LOT LINES" }, picked["Layers"]!.ToObject<string[]>());
            Assert.Equal("done", (string?)picked["status"]);

            GetSelectedLayerCommand.PendingLayerType = "property_line";
            GetSelectedLayerCommand.PendingLayerIndex = 2;
            doc.Editor.AnswerPromptsWith(Array.Empty<string>());
            new GetSelectedLayerCommand().ExecuteGetSelectedLayerCommand();

            var cancelled = await ReceiveTask(client, "LayerPickCancelled", cts.Token);
            Assert.Equal("cancelled", (string?)cancelled["status"]);
            Assert.Equal("property_line", (string?)cancelled["layerType"]);
            Assert.Equal(2, (int?)cancelled["layerIndex"]);
            Assert.Null(cancelled["nameIndex"]);
            // The pick context is used once: the cancel clears it for the next pick.
            Assert.Null(GetSelectedLayerCommand.PendingLayerType);
        }
        finally
        {
            GetSelectedLayerCommand.ClearPendingPickContext();
        }
    }

    /// <summary>The next message whose task is the one named, skipping others.</summary>
    private static async Task<JObject> ReceiveTask(ClientWebSocket client, string task, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await client.ReceiveAsync(buffer, token);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
            while (!result.EndOfMessage);

            var message = JObject.Parse(text.ToString());
            if ((string?)message["task"] == task)
            {
                return message;
            }
        }
    }
}
