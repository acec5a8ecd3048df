using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// Hands the arguments of a second launch to the instance already running, over a named pipe of
/// the current user's session, so a route or shutdown requested by the plug-in reaches the
/// companion that is open.
/// </summary>
internal static class DesktopSingleInstanceCommandRelay
{
    /// <summary>
    /// Named for the session, as the single-instance mutex (Local\) is, so each signed-in user's
    /// launches reach their own companion.
    /// </summary>
    private static readonly string PipeName = "LORDETEC.Civil3D.DesktopHost.Commands." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// False when no running instance took the arguments in time.
    /// </summary>
    internal static bool TrySendToRunningInstance(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect((int)ConnectTimeout.TotalMilliseconds);
            using var writer = new StreamWriter(client);
            writer.WriteLine(JsonConvert.SerializeObject(args ?? Array.Empty<string>()));
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] Could not relay arguments to the running instance", ex);
            return false;
        }
    }

    /// <summary>
    /// Receives the arguments later launches relay, one launch at a time, until cancelled.
    /// </summary>
    internal static async Task ListenAsync(Action<string[]> onArguments, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                using var reader = new StreamReader(server);
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                var args = string.IsNullOrWhiteSpace(line) ? null : JsonConvert.DeserializeObject<string[]>(line);
                if (args != null)
                {
                    onArguments(args);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to receive relayed arguments", ex);
            }
        }
    }
}
