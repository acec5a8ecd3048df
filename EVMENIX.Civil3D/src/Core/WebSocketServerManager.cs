using System;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Loggers;
using Core;
using System.Net;
using System.Net.Sockets;


namespace Core
{
    /// <summary>
    /// Manages a singleton WebSocketServer instance and tracks message state.
    /// On first use, this class auto-starts the server.
    /// </summary>
    public static class WebSocketServerManager
    {
        /// <summary>
        /// Holds the last message delivered via WebSocket.
        /// </summary>
        public static string ReceivedMessage { get; set; } = string.Empty;

        /// <summary>
        /// The port we chose at runtime (0 if not running).
        /// </summary>
        public static int ServerPort => _port;

        /// <summary>
        /// Lazily obtains (or creates + starts) the singleton server.
        /// </summary>
        public static WebSocketServer Server
        {
            // Double-checked locking: the first read is lock-free and the second, under the lock,
            // stops two threads from starting two servers.
            get
            {
                if (_progressServer != null) return _progressServer;

                lock (_sync)
                {
                    if (_progressServer != null) return _progressServer;

                    // pick a free port
                    int candidate = FindAvailablePort(9000);
                    // FindAvailablePort checks a port with a loopback TcpListener. HttpListener
                    // can still fail to bind to a port that check accepted, so up to ten
                    // consecutive ports are tried here.
                    const int maxAttempts = 10; // Prevent infinite loop
                    int attempt = 0;

                    // try to start on successive ports if in use
                    while (attempt < maxAttempts)
                    {
                        try
                        {
                            // _port is set before Start succeeds. While the loop runs, and after
                            // it gives up, ServerPort and ListenerUrl report the last port that
                            // was tried, not 0.
                            _port = candidate;
                            var s = new WebSocketServer(_port);
                            s.Start();
                            _progressServer = s;

                            WebView2InitLogger.Instance.LogMessage("WebSocket server started on port " + _port.ToString());

                            // done once the server is up
                            return _progressServer;
                        }
                        catch (InvalidOperationException ex)
                        when (ex.InnerException is HttpListenerException)
                        {
                            // that port was grabbed by another process—advance
                            candidate++;
                            // Only HttpListenerException failures advance the port. Any other
                            // exception from Start leaves the getter at once.
                            attempt++;
                        }
                    }
                    // If we've exhausted all attempts, throw an exception to avoid infinite loop
                    throw new InvalidOperationException("Unable to start WebSocket server: exhausted port attempts.");
                }
            }
        }

        /// <summary>Constructs the URL your listeners should connect to.</summary>
        public static string ListenerUrl => $"ws://localhost:{_port}/progress/";

        private static WebSocketServer? _progressServer;
        private static readonly object _sync = new();
        private static int _port;

        /// <summary>
        /// Finds the first free TCP port ≥ startPort by attempting to bind to it.
        /// </summary>
        private static int FindAvailablePort(int startPort)
        {
            // This search has no upper limit, and each step opens a real listener socket.
            int port = startPort;
            while (!IsPortAvailable(port))
            {
                port++;
            }
            return port;
        }

        /// <summary>
        /// Returns true if nothing (no one) is already listening on that port.
        /// </summary>
        private static bool IsPortAvailable(int port)
        {
            try
            {
                // Try to actually bind to the port instead of relying on listener list
                // which can be flaky, especially with sequential port attempts
                var l = new TcpListener(IPAddress.Loopback, port);
                // The port counts as free only if a loopback bind succeeds at this moment. Another
                // process can take it before HttpListener binds.
                l.Start();
                l.Stop();
                return true;
            }
            catch
            {
                // Port is in use or unavailable
                return false;
            }
        }
    }
}
