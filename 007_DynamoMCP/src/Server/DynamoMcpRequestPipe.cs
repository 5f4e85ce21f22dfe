using System.IO.Pipes;
using System.Text;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// The in-process transport: a named pipe on which local clients send line-delimited JSON-RPC,
    /// each request answered through the handler given to <see cref="Start"/>. Clients find the
    /// name through <see cref="DynamoMcpDiscoveryPipe"/>; several may be connected at once.
    /// </summary>
    internal static class DynamoMcpRequestPipe
    {
        /// <summary>The pipe name the discovery payload publishes as "rpcPipe".</summary>
        internal const string PipeName = "autodesk-dynamo-mcp-server";

        /// <summary>Wait before listening again after the pipe could not be created.</summary>
        private static readonly TimeSpan retryDelay = TimeSpan.FromSeconds(1);

        private static readonly object _startLock = new();
        private static CancellationTokenSource? cts;
        private static Task? acceptLoop;

        public static bool IsRunning
        {
            get { lock (_startLock) { return cts is not null; } }
        }

        public static void Start(Func<string, string> handler)
        {
            ArgumentNullException.ThrowIfNull(handler);
            lock (_startLock)
            {
                // A second Start is ignored: the handler given first serves until Stop.
                if (cts is not null) return;

                cts = new CancellationTokenSource();
                var token = cts.Token;
                acceptLoop = Task.Run(() => AcceptLoopAsync(handler, token));
            }
        }

        /// <summary>Stops listening and disconnects every connected client. Idempotent.</summary>
        public static void Stop()
        {
            Task? t;
            lock (_startLock)
            {
                try { cts?.Cancel(); } catch { }
                cts?.Dispose();
                cts = null;
                t = acceptLoop;
                acceptLoop = null;
            }

            try { t?.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        }

        private static async Task AcceptLoopAsync(Func<string, string> handler, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                    // The connection is served on its own task, so the next client is accepted at once.
                    var connected = server;
                    server = null;
                    _ = Task.Run(() => ServeAsync(connected, handler, token));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // The pipe could not be created or the connection failed: listen again shortly.
                    try { await Task.Delay(retryDelay, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                finally
                {
                    try { server?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>Answers one client until it disconnects or the pipe stops.</summary>
        private static async Task ServeAsync(NamedPipeServerStream stream, Func<string, string> handler, CancellationToken token)
        {
            using (stream)
            using (token.Register(stream.Dispose))
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    await McpStdioTransport.RunAsync(reader, writer, handler, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
                {
                    // The client went away or the pipe is stopping.
                }
            }
        }
    }
}
