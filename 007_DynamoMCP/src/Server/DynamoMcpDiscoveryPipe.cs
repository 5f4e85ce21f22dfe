/*
 * Serves a small UTF-8 JSON message over a per-process named pipe, telling local clients the HTTP
 * port and the request pipe name. Start builds the message and runs a background loop that gives
 * each client one write and then closes that pipe instance. SetHttpPort replaces the message for
 * later clients. Stop cancels the loop and waits for it to end.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Dynamo.MCP.Server
{
    internal static class DynamoMcpDiscoveryPipe
    {
        public static string PipeName
        {
            get
            {
                var processId = Environment.ProcessId;
                // For process id 4321 this gives DynamoMcp.4321, so a client needs the process id
                // to build the name.
                return $"DynamoMcp.{processId}";
            }
        }

        private static readonly object _startLock = new();
        private static CancellationTokenSource? cts;
        private static Task? acceptLoop;
        /// <summary>
        /// Volatile lets the accept loop read the latest array from SetHttpPort without the lock;
        /// arrays are replaced, never changed in place.
        /// </summary>
        private static volatile byte[] payload;

        public static void Start(int port)
        {
            lock (_startLock)
            {
                // A repeated Start keeps the first port; call Stop before starting again with a
                // new one.
                if (cts is not null) return; // already running

                cts = new CancellationTokenSource();
                payload = BuildPayload(port);
                var token = cts.Token;

                acceptLoop = Task.Run(() => AcceptLoopAsync(token));
            }
        }

        public static void Stop()
        {
            Task? t;
            // The loop task is taken under the lock but awaited outside it, so Start is not
            // blocked during shutdown.
            lock (_startLock)
            {
                try { cts?.Cancel(); } catch { }
                cts?.Dispose();
                cts = null;
                t = acceptLoop;
                acceptLoop = null;
            }

            // wait for a clean shutdown
            try { t?.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Publishes the HTTP port to clients that connect from now on; null says HTTP is off.
        /// </summary>
        public static void SetHttpPort(int? port) => payload = BuildPayload(port);

        private static byte[] BuildPayload(int? port)
        {
            // For port 8080 this serializes to {"port":8080,"rpcPipe":"autodesk-dynamo-mcp-server"}.
            var data = new { port = port, rpcPipe = DynamoMcpRequestPipe.PipeName };
            var json = JsonSerializer.Serialize(data);
            return Encoding.UTF8.GetBytes(json);
        }

        private static async Task AcceptLoopAsync(CancellationToken token)
        {
            var pipeName = PipeName;

            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    server = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.Out,
                        -1, // maxNumberOfServerInstances
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                    // A null port serializes as "port":null.
                    await server.WriteAsync(payload, token).ConfigureAwait(false);
                    await server.FlushAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Regular shutdown
                    break;
                }
                catch
                {
                    // Ignore single-connection/read/write errors
                }
                finally
                {
                    // Disposing ends the stream, so the client's read stops after the payload.
                    try { server?.Dispose(); } catch { }
                }
            }
        }
    }
}
