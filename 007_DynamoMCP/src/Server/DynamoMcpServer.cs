using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using DynamoPlayer.Schemas;
using Dynamo.Logging;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Tools;
using Dynamo.MCP.Server.Resources;
using Dynamo.MCP.Prompts;

namespace Dynamo.MCP.Server
{

    /// <summary>
    /// The server is process-wide static state: one HTTP listener, the request pipe and the
    /// discovery pipe, started and stopped together, with the HTTP listener alone able to be
    /// switched off.
    /// </summary>
    public static class DynamoMcpServer
    {
        private static HttpListener listener;
        private static Task runTask;
        private static CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// 0 means no HTTP listener is bound, either because the server is stopped or because it is
        /// running in-process only.
        /// </summary>
        private static int currentPort = 0;
        /// <summary>
        /// Only StopMcpServer and a failed start clear this; switching to the in-process transport
        /// leaves it true.
        /// </summary>
        private static bool isRunning = false;
        // Guards `listener` + `cancellationTokenSource` between the stop paths and the
        // in-process transport switch.
        private static readonly object httpLifecycleLock = new object();

        /// <summary>Start time of the HTTP listener (ISO 8601), reported by the status endpoint.</summary>
        private static string _serverStartTimeIso8601 = null;

        /// <summary>Methods answered on <c>/mcp</c>; sent in the <c>Allow</c> header of a rejected GET.</summary>
        internal const string AllowedMcpMethods = "POST, DELETE";

        /// <summary>
        /// The ProcessExit handler, kept so it can be unhooked when the server stops within the session.
        /// </summary>
        private static EventHandler s_processExitHandler;

        /// <summary>
        /// 0/1 guard making shutdown reentrant-safe: on exit the stop path can be reached more than once,
        /// and Interlocked.Exchange lets exactly one caller through; every other caller returns the
        /// "not running" no-op.
        /// </summary>
        private static int s_shutdownState;

        public static int CurrentPort => currentPort;

        /// <summary>
        /// Reads the plugin version from pkg.json for use in the MCP initialization handshake.
        /// Falls back to "0.0.0" if the manifest cannot be located or parsed.
        /// </summary>
        internal static string GetVersionFromPkgJson()
        {
            // Every failure, whether a missing file, bad JSON or a non-string "version", ends in
            // "0.0.0"; the file is read again on every call.
            try
            {
                var assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var assemblyDir = System.IO.Path.GetDirectoryName(assemblyPath);
                // The manifest is looked for two levels above the assembly folder, so an assembly
                // in <root>/bin/sub gives <root>/pkg.json; a null folder leaves a relative path
                // that GetFullPath resolves against the current directory.
                string pkgJsonPath = System.IO.Path.Combine(assemblyDir ?? "", "..", "..", "pkg.json");
                pkgJsonPath = System.IO.Path.GetFullPath(pkgJsonPath);

                if (System.IO.File.Exists(pkgJsonPath))
                {
                    string jsonText = System.IO.File.ReadAllText(pkgJsonPath);
                    var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonText);
                    // A JSON null version also yields "0.0.0".
                    if (doc.TryGetProperty("version", out var versionElement))
                        return versionElement.GetString() ?? "0.0.0";
                }
            }
            catch { }
            return "0.0.0";
        }

        /// <summary>
        /// Initialization context text, returned in the `initialize` response's serverInfo.
        /// </summary>
        private static string GetInitializationContext()
        {
            return "autodesk-dynamo-mcp-server " +
                   $"initialized with comprehensive usage context for {DynamoToolHelper.HostName}. " +
                   $"Full guidance is provided in this initialize response's 'instructions' field and via the 'general_dynamo_usage' prompt";
        }

        /// <summary>
        /// Every outcome, success, already running or failure, comes back as a message; exceptions
        /// are caught and turned into the returned text.
        /// </summary>
        public static string StartMcpServer()
        {
            if (isRunning)
            {
                return currentPort == 0
                    ? $"autodesk-dynamo-mcp-server is already running in-process only (HTTP listener is off)"
                    : $"autodesk-dynamo-mcp-server is already running on http://localhost:{currentPort}";
            }

            // Resolve port + transport settings from the process before binding.
            McpPortResolution startupResolution = null;
            try
            {
                startupResolution = McpPortResolver.ResolveFromProcess();
                foreach (var warning in startupResolution.Warnings)
                    DynamoToolHelper.DynamoConsoleLog($"autodesk-dynamo-mcp-server: {warning}");

                int port;
                // The pinned port is probed before binding, but another process can take it
                // between the probe and listener.Start, which is why the catch below also turns an
                // HttpListenerException into the pinned-port message.
                if (startupResolution.PinnedPort is int pinned)
                {
                    // A pinned port is explicit — never silently relocate it.
                    if (!IsPortAvailable(pinned))
                    {
                        var message = LogPinnedPortInUse(pinned, startupResolution);
                        return message;
                    }
                    port = pinned;
                }
                else
                {
                    // The scan goes upward and takes the first free port; the range holds 950
                    // ports, so a full miss costs 950 probe binds before -1 comes back.
                    port = FindAvailablePort(3962, 4911);
                    if (port == -1)
                    {
                        string errorMessage = "Error starting MCP Server: No available ports found in range 3962-4911";
                        McpActivityLog.Write(errorMessage);
                        return errorMessage;
                    }
                }

                cancellationTokenSource = new CancellationTokenSource();
                listener = new HttpListener();

                // Always add localhost prefix for local connections
                listener.Prefixes.Add($"http://localhost:{port}/");

                listener.Start();

                // Captured here so the status endpoint can report it.
                _serverStartTimeIso8601 = DateTime.UtcNow.ToString("o");

                // The loop captures this listener and token in locals, so it keeps using them
                // after a stop or the in-process switch nulls or replaces the static fields.
                var localListener = listener;
                var localToken = cancellationTokenSource.Token;
                runTask = Task.Run(async () =>
                {
                    try
                    {
                        // The loop leaves through the exception GetContextAsync throws once the
                        // listener is stopped, and the filter swallows it only when the token is
                        // already cancelled, so every stop path cancels before it calls Stop;
                        // otherwise runTask ends faulted.
                        while (localListener.IsListening && !localToken.IsCancellationRequested)
                        {
                            var context = await localListener.GetContextAsync();
                            // Process request on background thread without blocking the listener
                            _ = Task.Run(() => HandleRequest(context), localToken);
                        }
                    }
                    catch (Exception) when (localToken.IsCancellationRequested)
                    {
                    }
                });

                // isRunning and currentPort are set only once the listener is started and the loop
                // launched; if a later step such as a pipe start throws, the catch resets them.
                currentPort = port;
                isRunning = true;

                // Publish the resource MCP bearer tokens are audienced to.
                McpRequestAuthorizer.ConfiguredResourceId = $"http://localhost:{port}/mcp";

                // Start the named-pipe endpoint alongside the HTTP listener.
                DynamoMcpRequestPipe.Start(HandlePipeMessage);

                // Local-client discovery beacon advertising this server's port.
                DynamoMcpDiscoveryPipe.Start(port);

                // Defensive shutdown hook: if the host process exits without calling
                // StopMcpServer, AppDomain.ProcessExit lets us tear down the listener/pipes
                // so ports are released. Unhooked again when the server stops.
                s_processExitHandler = OnAppDomainProcessExit;
                // s_processExitHandler is non-null only while the handler is hooked, and every
                // stop and start-failure path unhooks it and nulls it.
                AppDomain.CurrentDomain.ProcessExit += s_processExitHandler;

                // A non-default source gives " (from …)"; a default scan that landed on 3963 gives
                // "(default port 3962 was occupied)"; landing on 3962 adds nothing.
                var portSource = startupResolution.Source != McpPortSource.DefaultScan
                    ? $" (from {startupResolution.SourceDescription})"
                    : (port != 3962 ? " (default port 3962 was occupied)" : string.Empty);
                string successMessage = $"*** autodesk-dynamo-mcp-server started on http://localhost:{port}{portSource}. MCP endpoint available at /mcp (Streamable HTTP transport) ***";
                DynamoToolHelper.DynamoConsoleLog(successMessage);

                return successMessage;
            }
            catch (Exception ex)
            {
                // start never completes cleanly, clean up any grabbed bits to avoid a partially up service
                DynamoMcpDiscoveryPipe.Stop();
                DynamoMcpRequestPipe.Stop();
                // Each step is independently guarded: a `listener.Stop()` throwing must not leave
                // the AppDomain handler attached or the static state stale.
                if (listener != null)
                {
                    try
                    {
                        listener.Stop();
                    }
                    catch (ObjectDisposedException) { }
                    finally
                    {
                        // Close sits in finally so the listener is released even when Stop threw
                        // ObjectDisposedException.
                        listener.Close();
                        listener = null;
                    }
                }
                if (cancellationTokenSource != null)
                {
                    try
                    {
                        cancellationTokenSource.Cancel();
                        cancellationTokenSource.Dispose();
                    }
                    finally
                    {
                        cancellationTokenSource = null;
                    }
                }
                isRunning = false;
                currentPort = 0;
                _serverStartTimeIso8601 = null;
                if (s_processExitHandler != null)
                {
                    try { AppDomain.CurrentDomain.ProcessExit -= s_processExitHandler; } catch { }
                    s_processExitHandler = null;
                }
                // Cleared on start-failure so a stale audience doesn't leak.
                McpRequestAuthorizer.ConfiguredResourceId = null;

                // A pinned port already in use surfaces as an actionable message.
                if (ex is HttpListenerException && startupResolution?.PinnedPort is int pinnedFailed)
                {
                    return LogPinnedPortInUse(pinnedFailed, startupResolution);
                }

                McpActivityLog.WriteException("Error starting MCP Server", ex);
                return $"Error starting MCP Server: {ex.Message}";
            }
        }

        /// <summary>Records and returns the actionable "pinned port is taken" message.</summary>
        private static string LogPinnedPortInUse(int port, McpPortResolution resolution)
        {
            string msg = $"Error starting MCP Server: port {port} (from {resolution.SourceDescription}) is already in use. " +
                         $"Free the port, choose another one, or remove {resolution.SourceDescription} to scan " +
                         "3962-4911.";
            McpActivityLog.Write(msg);
            return msg;
        }

        /// <summary>
        /// Both ends are inclusive, and -1 means no port in the range could be bound.
        /// </summary>
        private static int FindAvailablePort(int startPort, int endPort)
        {
            for (int port = startPort; port <= endPort; port++)
            {
                if (IsPortAvailable(port))
                {
                    return port;
                }
            }
            return -1;
        }

        public static string StopMcpServer()
        {
            return StopMcpServer(processExiting: false);
        }

        /// <summary>
        /// Stops the server. <paramref name="processExiting"/> is true when the host process is going away:
        /// the open AI-work undo group is then abandoned rather than closed, and the client tracker is told
        /// not to announce the stop.
        /// </summary>
        internal static string StopMcpServer(bool processExiting)
        {
            // This unguarded check lets the common "already stopped" call return without touching
            // the guard.
            if (!isRunning)
            {
                return "autodesk-dynamo-mcp-server is not running";
            }

            // Single-fire: several shutdown paths can reach here on exit; exactly one caller wins.
            if (Interlocked.Exchange(ref s_shutdownState, 1) == 1)
                return "autodesk-dynamo-mcp-server is not running";

            // Pipes, clients and the undo group are handled before the HTTP listener; the listener
            // block takes httpLifecycleLock so it cannot interleave with StopHttpForInProcess.
            try
            {
                // Snapshot the port for the status message before it is cleared below.
                int formerPort = currentPort;

                // Unhook the ProcessExit handler so a restarted server doesn't accumulate duplicates.
                if (s_processExitHandler != null)
                {
                    AppDomain.CurrentDomain.ProcessExit -= s_processExitHandler;
                    s_processExitHandler = null;
                }

                DynamoMcpDiscoveryPipe.Stop();
                // Idempotent — if the request pipe isn't running, this is a no-op.
                DynamoMcpRequestPipe.Stop();

                // The MCP session ended — detach every client.
                McpClientTracker.OnServerStopped(!processExiting);

                // A clean stop closes the undo group an AI session left open; on process exit it is abandoned.
                UndoGroupCloseResult group = processExiting
                    ? UndoGroupScope.AbandonIfOpen("host process exit")
                    : UndoGroupScope.CloseIfOpen("session teardown");
                if (group != null)
                {
                    string groupDescription = $"undo group '{group.Label}' ({group.CommandCount} command(s))";
                    // An undo group abandoned on process exit is not reported to the console.
                    if (!processExiting)
                    {
                        DynamoToolHelper.DynamoConsoleLog($"Closed {groupDescription} left open when the MCP server stopped.");
                    }
                }

                // Stop the loopback HTTP listener (if any), under the same lock as the in-process switch.
                lock (httpLifecycleLock)
                {
                    // Cancel comes before Stop so the accept loop's exception filter sees the
                    // cancellation when GetContextAsync throws.
                    cancellationTokenSource?.Cancel();
                    listener?.Stop();
                    listener?.Close();
                    cancellationTokenSource?.Dispose();

                    listener = null;
                    cancellationTokenSource = null;
                }
                isRunning = false;
                currentPort = 0;
                _serverStartTimeIso8601 = null;
                // Audience no longer applies.
                McpRequestAuthorizer.ConfiguredResourceId = null;

                return $"autodesk-dynamo-mcp-server stopped (was on port {formerPort})";
            }
            catch (Exception ex)
            {
                // Force-clear on error so the next Start() doesn't refuse on stale state.
                isRunning = false;
                currentPort = 0;
                listener = null;
                cancellationTokenSource = null;
                _serverStartTimeIso8601 = null;
                McpRequestAuthorizer.ConfiguredResourceId = null;
                // Unhook the ProcessExit handler too, so a later ProcessExit doesn't run on torn-down state.
                if (s_processExitHandler != null)
                {
                    try { AppDomain.CurrentDomain.ProcessExit -= s_processExitHandler; } catch { }
                    s_processExitHandler = null;
                }
                return $"Error stopping MCP Server: {ex.Message}";
            }
            finally
            {
                // All paths reset the guard so a repeat call after a partial failure retries cleanly.
                Interlocked.Exchange(ref s_shutdownState, 0);
            }
        }

        /// <summary>
        /// AppDomain.ProcessExit handler. Runs synchronously while the host is
        /// tearing the process down — stop the server, log the result and swallow
        /// exceptions because nothing useful can react to them at that point.
        /// </summary>
        internal static void OnAppDomainProcessExit(object sender, EventArgs e)
        {
            try
            {
                // The log is stopped only after the stop message is written, so that message is
                // the last record.
                McpActivityLog.Write(StopMcpServer(processExiting: true));
                McpActivityLog.Stop();
            }
            catch (Exception)
            {
                // Nothing can react to a failure during process exit.
            }
        }

        public static string GetMcpServerStatus()
        {
            if (!isRunning)
            {
                return "autodesk-dynamo-mcp-server is stopped";
            }

            // Port 0 while running means StopHttpForInProcess has switched HTTP off.
            return currentPort == 0
                ? "autodesk-dynamo-mcp-server is running in-process only (HTTP listener is off) and ready to accept connections"
                : $"autodesk-dynamo-mcp-server is running on http://localhost:{currentPort} and ready to accept connections";
        }

        /// <summary>
        /// True when the loopback HTTP listener is currently bound.
        /// </summary>
        internal static bool IsHttpListening
        {
            get
            {
                // Null after any stop or after the in-process switch.
                lock (httpLifecycleLock) { return listener != null; }
            }
        }

        /// <summary>
        /// Pipe-transport message handler: routes transport control messages to the transport toggle,
        /// everything else to the normal MCP dispatcher.
        /// </summary>
        internal static string HandlePipeMessage(string message)
        {
            // Control messages are consumed here and never reach the JSON-RPC dispatcher.
            if (McpTransportControl.TryHandle(message, StopHttpForInProcess, out string controlReply))
                return controlReply;
            return HandleMessage(message);
        }

        /// <summary>Public string-returning entry point for script-driven callers.</summary>
        public static string StopHttpForInProcessTransport() => StopHttpForInProcess().ToString();

        /// <summary>
        /// Stops the HTTP listener so the in-process pipe becomes the active MCP transport.
        /// Unlike <see cref="StopMcpServer()"/> this keeps the pipe host and plugin state intact.
        /// The user can keep HTTP on by setting <c>DYNAMO_MCP_KEEP_HTTP</c>, which lands here as the
        /// <see cref="HttpStopDecision.KeptByUser"/> branch.
        /// </summary>
        internal static HttpStopDecision StopHttpForInProcess()
        {
            int formerPort;
            // The decision and the teardown share one lock, so StopMcpServer cannot null the
            // listener or token between the check and the Stop calls.
            lock (httpLifecycleLock)
            {
                var decision = McpHttpPolicy.Decide(McpHttpPolicy.IsKeepHttpRequestedFromProcess(), isRunning && listener != null, DynamoMcpRequestPipe.IsRunning);
                // Any decision other than Stop returns with the listener, port and bearer audience
                // untouched.
                if (decision != HttpStopDecision.Stop)
                {
                    if (decision == HttpStopDecision.KeptByUser)
                    {
                        DynamoToolHelper.DynamoConsoleLog(
                            $"autodesk-dynamo-mcp-server: in-process transport is active; keeping HTTP on port {currentPort} " +
                            "because DYNAMO_MCP_KEEP_HTTP is set.");
                    }
                    return decision;
                }

                formerPort = currentPort;

                // Clear currentPort along with the listener.
                try { cancellationTokenSource?.Cancel(); } catch (ObjectDisposedException) { }
                try { listener?.Stop(); } catch (ObjectDisposedException) { }
                listener?.Close();
                cancellationTokenSource?.Dispose();
                listener = null;
                cancellationTokenSource = null;
                // isRunning stays true while currentPort drops to 0, so status and StartMcpServer
                // report "in-process only", and StartMcpServer will not bind HTTP again until a
                // full StopMcpServer.
                currentPort = 0;
                // Listener is gone, so the bearer gate has nothing to enforce.
                McpRequestAuthorizer.ConfiguredResourceId = null;
            }

            // Clear HttpPort so a discovery client doesn't open a URL nothing's bound to.
            DynamoMcpDiscoveryPipe.SetHttpPort(null);

            DynamoToolHelper.DynamoConsoleLog(
                $"*** autodesk-dynamo-mcp-server: in-process transport is active, so the HTTP listener on port {formerPort} " +
                "was stopped. Set DYNAMO_MCP_KEEP_HTTP=1 to keep HTTP on for clients that connect by URL. ***");
            return HttpStopDecision.Stop;
        }

        /// <summary>
        /// Every connection runs here on its own thread-pool task; checks go in the order OPTIONS,
        /// GET /mcp, the bearer gate, POST and DELETE on /mcp, then status for everything else.
        /// </summary>
        private static void HandleRequest(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var response = context.Response;

                // OPTIONS is answered 200 for any path, before the bearer gate.
                if (request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }

                // GET /mcp is the optional SSE server-to-client channel, which is not implemented;
                // it is rejected before the bearer gate.
                if (request.Url?.AbsolutePath == "/mcp" && request.HttpMethod == "GET")
                {
                    RejectGetStream(request, response);
                    return;
                }

                // Bearer gate.
                if (!McpRequestAuthorizer.IsAuthorized(request, out var denial))
                {
                    DynamoToolHelper.DynamoConsoleLog($"401 Unauthorized for {request.HttpMethod} {request.Url?.AbsolutePath} — {denial}", true);
                    McpRequestAuthorizer.WriteUnauthorized(response);
                    return;
                }

                // Attribute the session to the agent environment its token is audienced to.
                McpClientTracker.OnAuthorized(McpRequestAuthorizer.DescribeTokenEnvironment(request.Headers["Authorization"]));

                if (request.Url?.AbsolutePath == "/mcp" && request.HttpMethod == "POST")
                {
                    HandleMcpMessage(request, response);
                }
                else if (request.Url?.AbsolutePath == "/mcp" && request.HttpMethod == "DELETE")
                {
                    HandleSessionDelete(request, response);
                }
                else
                {
                    // Any other authorized path or method, for example GET /, gets the status JSON
                    // with the default 200 status.
                    response.ContentType = "application/json";
                    // Status detail via process introspection.
                    using var ownerProcess = Process.GetCurrentProcess();

                    // Each read is wrapped in its own guard: this is status-only detail, so a throw
                    // there must not fail the whole status response.
                    string currentWorkspaceName = null;
                    try { currentWorkspaceName = DynamoToolHelper.GetCurrentWorkspace()?.Name; }
                    catch (Exception) { }

                    string hostName = null;
                    try { hostName = DynamoToolHelper.HostName; }
                    catch (Exception) { }

                    string statusJson = JsonSerializer.Serialize(new {
                        status = "running",
                        port = currentPort,
                        endpoints = new[] { "/mcp" },
                        server = "autodesk-dynamo-mcp-server",
                        version = GetVersionFromPkgJson(),
                        tools_available = GetAvailableTools().Length,
                        process_id = ownerProcess.Id,
                        process_name = ownerProcess.ProcessName,
                        current_workspace = currentWorkspaceName,
                        host = hostName,
                        server_start_time = _serverStartTimeIso8601
                    }, new JsonSerializerOptions { WriteIndented = true });

                    var buffer = System.Text.Encoding.UTF8.GetBytes(statusJson);
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog($"Request handling failed: {ex.GetType().Name}: {ex.Message}", true);
                McpActivityLog.WriteStackTrace(ex);
            }
        }

        /// <summary>
        /// Answers <c>GET /mcp</c> with 405, announcing the allowed methods via the <c>Allow</c> header.
        /// The Streamable HTTP transport defines this GET as an optional server-to-client SSE channel,
        /// which this server does not offer.
        /// </summary>
        private static void RejectGetStream(HttpListenerRequest request, HttpListenerResponse response)
        {
            var clientId = McpActivityLog.DescribeClientId(request.Headers["Mcp-Session-Id"]);
            McpActivityLog.Write($"GET /mcp from client {clientId} answered 405 Method Not Allowed (expected)");

            response.StatusCode = 405;
            response.AddHeader("Allow", AllowedMcpMethods);

            try
            {
                // Close can throw when the client has already hung up.
                response.Close();
            }
            catch
            {
                // The client is free to hang up.
            }
        }

        /// <summary>
        /// Handles an MCP POST request, recording the issuing client for the reply.
        /// </summary>
        private static void HandleMcpMessage(HttpListenerRequest request, HttpListenerResponse response)
        {
            string method = null;
            try
            {
                using (var reader = new System.IO.StreamReader(request.InputStream))
                {
                    string requestBody = reader.ReadToEnd();

                    // The client id is taken from the header before dispatch, so the undo-group,
                    // cancellation and tracker calls in HandleMessage see the caller; it is null
                    // when the header is absent, as on a first initialize.
                    McpClientContext.CurrentClientId = request.Headers["Mcp-Session-Id"];
                    var jsonResponse = HandleMessage(requestBody, out method);

                    // `initialize` always issues a new session id, replacing whatever the client carried in.
                    if (method == "initialize")
                    {
                        var sessionId = McpClientContext.NewSessionId();
                        // The session header has to be added before the body is written, because
                        // HttpListener sends headers on the first write.
                        response.AddHeader("Mcp-Session-Id", sessionId);

                        RecordClientConnected(requestBody, sessionId);
                    }

                    var buffer = System.Text.Encoding.UTF8.GetBytes(jsonResponse);

                    response.ContentType = "application/json";
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                    response.Close();
                }
            }
            catch (Exception ex) when (IsClientDisconnect(ex))
            {
                // The peer hung up before the reply was written.
                McpActivityLog.Write($"Client {McpActivityLog.DescribeClientId(request.Headers["Mcp-Session-Id"])} disconnected " +
                    $"({(method == null ? "method unknown" : McpActivityLog.CleanForLog(method, 128))}); the reply was not delivered: {ex.Message}");
                // Close can throw again on a connection that is already gone.
                try { response.Close(); } catch { }
            }
        }

        /// <summary>
        /// True when <paramref name="ex"/> is the peer walking away mid-exchange rather than a
        /// defect: an <c>HttpListenerException</c>, directly or inside an IO failure, carrying one
        /// of the connection-abort error codes.
        /// </summary>
        internal static bool IsClientDisconnect(Exception ex)
        {
            // The exception is matched either directly or as the inner exception of an
            // IOException, the form a failed write on the output stream takes.
            var http = ex as System.Net.HttpListenerException ?? (ex as System.IO.IOException)?.InnerException as System.Net.HttpListenerException;
            if (http != null)
            {
                switch (http.ErrorCode)
                {
                case 64:   // ERROR_NETNAME_DELETED
                case 1229: // ERROR_CONNECTION_INVALID
                case 1236: // ERROR_CONNECTION_ABORTED
                    return true;
                }
            }

            return false;
        }

        public static string HandleMessage(string messageBody)
        {
            return HandleMessage(messageBody, out _);
        }

        /// <summary>
        /// Dispatches a JSON-RPC message and returns its response. Also stores the method that was
        /// handled in <paramref name="method"/>.
        /// </summary>
        internal static string HandleMessage(string messageBody, out string method)
        {
            method = null;

            // Every transport funnels through here, so one call covers the HTTP
            // listener and the named pipe.
            UndoGroupScope.NotifyClientActivity(McpClientContext.CurrentClientId);

            try
            {
                using var doc = JsonDocument.Parse(messageBody);
                var request = doc.RootElement;

                // A missing "method" throws here, and any exception from this point on, including
                // one raised inside a handler, is answered as -32700 "Parse error" with a null id.
                string methodName = request.GetProperty("method").GetString();

                // initialize is skipped because the client is recorded only after the reply is
                // built, in RecordClientConnected.
                if (methodName != "initialize")
                    McpClientTracker.NotifyActivity(McpClientContext.CurrentClientId);

                // Per-message usage event. Best-effort by design.
                try { Analytics.TrackEvent(Actions.Play, "MCP", methodName); }
                catch { /* analytics must never fail a request */ }

                object id = null;
                string idKey = null;
                // idKey keeps the raw JSON text, so id 7 gives "7" and id "7" gives "\"7\"", and a
                // numeric id and a string id never share a cancellation entry; a message with no
                // id leaves both id and idKey null.
                if (request.TryGetProperty("id", out var idElement))
                {
                    // Raw JSON fragment — `id` may be a string, number, or any JSON value.
                    idKey = idElement.GetRawText();
                    // Objects, arrays, booleans and JSON null are echoed back as their raw text in
                    // string form; a JSON null id therefore comes back as the string "null".
                    id = idElement.ValueKind switch
                    {
                        JsonValueKind.String => idElement.GetString(),
                        JsonValueKind.Number => JsonRpcHelpers.ParseJsonRpcNumberId(idElement),
                        _ => idKey,
                    };
                }

                // Every message, notifications included, gets a response body; an unknown method
                // gets the JSON-RPC method-not-found code, -32601.
                var result = methodName switch
                {
                    "initialize" => HandleInitialize(doc, id),
                    "tools/list" => HandleToolsList(id),
                    "tools/call" => HandleToolCall(doc, id, idKey),
                    "resources/list" => HandleResourcesList(id),
                    "resources/read" => HandleResourcesRead(doc, id),
                    "resources/templates/list" => HandleResourceTemplatesList(id),
                    "prompts/list" => HandlePromptsList(id),
                    "prompts/get" => HandlePromptsGet(doc, id),
                    "ping" => HandlePing(id),
                    "notifications/initialized" => HandleNotificationInitialized(id),
                    "notifications/cancelled" => HandleNotificationCancelled(doc, id),
                    _ => JsonRpcHelpers.CreateErrorResponse(id, -32601, $"Method not found: {methodName}")
                };

                // method stays null if a handler throws, which callers read as "nothing
                // dispatched".
                method = methodName;
                return result;
            }
            catch (Exception ex)
            {
                try { Analytics.TrackException(ex, false); } catch { }

                DynamoToolHelper.DynamoConsoleLog($"Could not process MCP request from client {McpActivityLog.DescribeClientId(McpClientContext.CurrentClientId)}: {ex.GetType().Name}: {ex.Message}", true);
                McpActivityLog.WriteStackTrace(ex);

                return JsonRpcHelpers.CreateErrorResponse(null, -32700, "Parse error: " + ex.Message);
            }
            finally
            {
                UndoGroupScope.NotifyClientActivity(McpClientContext.CurrentClientId);
            }
        }

        /// <summary>
        /// Ends the session an agent named in its <c>Mcp-Session-Id</c> header.
        /// 200 when a session id is given, 400 for a missing header.
        /// </summary>
        private static void HandleSessionDelete(HttpListenerRequest request, HttpListenerResponse response)
        {
            // A blank or whitespace-only header gets 400; any other id is trimmed and gets 200,
            // whether or not a session by that id exists.
            var sessionId = request.Headers["Mcp-Session-Id"];
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                response.StatusCode = 400;
            }
            else
            {
                UndoGroupScope.EndSession(sessionId.Trim());
                McpClientTracker.OnSessionEnded(sessionId.Trim());
                response.StatusCode = 200;
            }

            response.Close();
        }

        /// <summary>
        /// Extracts the client identity from an <c>initialize</c> body and attributes the session to
        /// it. Best-effort: a body that will not parse is recorded without identity.
        /// </summary>
        private static void RecordClientConnected(string messageBody, string sessionId)
        {
            // When the body does not parse, all three fields stay null, but the session is still
            // recorded.
            string name = null;
            string version = null;
            string protocol = null;
            try
            {
                // The body is parsed a second time because HandleMessage returns only the reply
                // text.
                using var doc = JsonDocument.Parse(messageBody);
                if (doc.RootElement.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object)
                {
                    protocol = Str(p, "protocolVersion");
                    if (p.TryGetProperty("clientInfo", out var ci) && ci.ValueKind == JsonValueKind.Object)
                    {
                        name = Str(ci, "name");
                        version = Str(ci, "version");
                    }
                }
            }
            catch (Exception)
            {
            }

            McpClientTracker.OnInitialize(sessionId, name, version, protocol);
        }

        /// <summary>String property, or null when the property is absent or not a string.</summary>
        internal static string Str(JsonElement element, string name) =>
            element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// The request params are not read, so the protocol version sent back is always this fixed
        /// value, whatever the client asked for.
        /// </summary>
        private static string HandleInitialize(JsonDocument request, object id)
        {
            // Get comprehensive workflow guidance for initialization
            var initContext = GetInitializationContext();

            // serverInfo carries an extra initialContext field next to name and version.
            var initResponse = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new
                {
                    protocolVersion = "2024-11-05",
                    capabilities = new
                    {
                        tools = new { listChanged = false },
                        resources = new { subscribe = false, listChanged = false },
                        prompts = new { listChanged = false }
                    },
                    serverInfo = new
                    {
                        name = "autodesk-dynamo-mcp-server",
                        version = GetVersionFromPkgJson(),
                        initialContext = initContext  // Comprehensive workflow context
                    },
                    instructions = DynamoPrompt.BuildGuidance(DynamoToolHelper.HostName)
                }
            };

            return JsonSerializer.Serialize(initResponse);
        }

        private static string HandleToolsList(object id)
        {
            var toolsResponse = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new { tools = GetAvailableTools() }
            };
            return JsonSerializer.Serialize(toolsResponse);
        }

        /// <summary>
        /// A tool failure becomes a text result in a normal JSON-RPC response; only a failure to
        /// read params or to build the reply becomes a JSON-RPC error.
        /// </summary>
        private static string HandleToolCall(JsonDocument request, object id, string idKey)
        {
            string toolName = null;
            // Once the result is built, everything after it is transport plumbing.
            bool resultHandled = false;
            var toolTimer = Stopwatch.StartNew();
            try
            {
                var paramsElement = request.RootElement.GetProperty("params");
                toolName = paramsElement.GetProperty("name").GetString();

                JsonElement? arguments = null;
                if (paramsElement.TryGetProperty("arguments", out var args))
                {
                    arguments = args;
                }

                // Beginning the request registers the token a cancel notification resolves through.
                String idKeyLocal = idKey;
                string clientId = McpClientContext.CurrentClientId;
                bool cancellable = McpRequestCancellation.Begin(clientId, idKeyLocal, toolName);

                // Stamps the prompt id for the tool body, then restores the ambient value.
                string previousPromptId = AiChangeRecorder.PromptId;
                AiChangeRecorder.PromptId = AiChangeRecorder.ReadPromptId(paramsElement);
                Exception thrown = null;
                McpToolResult result;
                try
                {
                    // .Result blocks this thread until the tool finishes, so its failures arrive
                    // wrapped in AggregateException; the reply text uses the outer message while
                    // the log gets the unwrapped cause.
                    result = ToolInvoker(toolName, arguments).Result;
                }
                catch (Exception ex)
                {
                    // Unwrap the AggregateException from the asynchronous invoker so the tool's own
                    // exception is logged.
                    Exception cause = ex is AggregateException aggregate
                        ? aggregate.Flatten().InnerException ?? ex
                        : ex;
                    thrown = cause;
                    McpActivityLog.WriteException($"Tool '{toolName}' failed", thrown);
                    result = $"Tool execution failed: {ex.Message}";
                }
                finally
                {
                    // The token leaves the registry the instant the tool finishes.
                    if (cancellable)
                        McpRequestCancellation.Complete(clientId, idKeyLocal);
                    // The prompt id is restored even when the tool throws, so a later call does
                    // not inherit this call's prompt id.
                    AiChangeRecorder.PromptId = previousPromptId;
                }

                toolTimer.Stop();

                // One structured line per tools/call.
                McpActivityLog.WriteToolCall(toolName, McpClientContext.CurrentClientId, id,
                                             toolTimer.Elapsed, result.Text, thrown);

                // This flag is set after the tool-call line is logged, so a failure in
                // BuildToolCallResponse is logged as a response-building error rather than as a
                // second tool-call line.
                resultHandled = true;

                return BuildToolCallResponse(id, result);
            }
            catch (Exception ex)
            {
                if (resultHandled)
                {
                    McpActivityLog.WriteException($"Tool '{toolName}': could not build the response", ex);
                }
                else
                {
                    toolTimer.Stop();
                    McpActivityLog.WriteToolCall(toolName ?? "(unreadable)", McpClientContext.CurrentClientId,
                                                 id, toolTimer.Elapsed, null, ex);
                }
                // A missing params or name also lands here as -32602, logged under "(unreadable)"
                // when the name was never read.
                return JsonRpcHelpers.CreateErrorResponse(id, -32602, "Invalid params: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the <c>tools/call</c> reply: one text block, followed by one MCP <c>image</c>
        /// content block per image the result carries.
        /// </summary>
        internal static string BuildToolCallResponse(object id, McpToolResult result)
        {
            // One slot for the text plus one per image: two images give three blocks, the text at
            // index 0 and the images at 1 and 2.
            var content = new object[1 + result.Images.Count];
            content[0] = new { type = "text", text = result.Text };
            for (int i = 0; i < result.Images.Count; i++)
            {
                McpImageContent image = result.Images[i];
                content[i + 1] = new { type = "image", data = image.Data, mimeType = image.MimeType };
            }

            var toolResponse = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new { content = content }
            };

            return JsonSerializer.Serialize(toolResponse);
        }

        private static object[] GetAvailableTools()
        {
            return McpReflectionHelper.GetToolDefinitions();
        }

        /// <summary>
        /// The tool dispatch seam: how a resolved tool is invoked. Defaults to <see cref="CallTool"/>
        /// and is read per call.
        /// </summary>
        internal static Func<string, JsonElement?, Task<McpToolResult>> ToolInvoker { get; set; }
            = (name, arguments) => CallTool(name, arguments);

        /// <summary>
        /// Invokes an MCP tool by name, resolved from the same reflection metadata <c>tools/list</c>
        /// is built from. Arguments are converted from their JSON values to each parameter's type.
        /// </summary>
        private static async Task<McpToolResult> CallTool(string toolName, JsonElement? arguments)
        {
            // CallTool reports its own failures as {"error": ...} text inside a successful result,
            // never as JSON-RPC errors.
            if (string.IsNullOrEmpty(toolName))
            {
                return JsonSerializer.Serialize(new { error = "Tool name is required" });
            }

            try
            {
                // Find the method with the McpServerTool attribute using reflection
                var methodInfo = McpReflectionHelper.FindToolMethod(toolName);
                if (methodInfo == null)
                {
                    return JsonSerializer.Serialize(new { error = $"Tool '{toolName}' not found" });
                }

                // Prepare arguments from the params
                var parameters = methodInfo.GetParameters();
                var args = new object[parameters.Length];

                for (int i = 0; i < parameters.Length; i++)
                {
                    var param = parameters[i];
                    string paramName = param.Name;

                    // Arguments are matched to parameters by exact, case-sensitive name; a missing
                    // arguments object counts as every argument missing, and a non-object
                    // arguments value throws here and ends up in the error text.
                    if (arguments.HasValue && arguments.Value.TryGetProperty(paramName, out var argValue))
                    {
                        try
                        {
                            args[i] = SchemaConversionHelper.ConvertJsonElementToType(argValue, param.ParameterType);
                        }
                        catch (Exception ex)
                        {
                            return JsonSerializer.Serialize(new { error = $"Failed to convert parameter '{paramName}' to {param.ParameterType.Name}: {ex.Message}" });
                        }
                    }
                    else
                    {
                        // A missing argument takes the parameter's default, then null for
                        // reference types and Nullable<T>; a missing non-nullable value type such
                        // as an int with no default is refused.
                        if (param.HasDefaultValue)
                        {
                            args[i] = param.DefaultValue;
                        }
                        else
                        {
                            var nullable = Nullable.GetUnderlyingType(param.ParameterType);
                            if (param.ParameterType.IsValueType && nullable == null)
                            {
                                return JsonSerializer.Serialize(new { error = $"Required parameter '{paramName}' is missing" });
                            }
                            args[i] = null;
                        }
                    }
                }

                // Admission into the per-client undo group. Only workspace-mutating tools are guarded;
                // a guarded call is refused here when another client holds the group.
                string clientId = McpClientContext.CurrentClientId;
                // Undo-group admission comes after argument conversion, so a call refused over a
                // bad argument never takes the group.
                bool guardsUndoGroup = IsGuardedEdit(methodInfo, toolName);
                if (guardsUndoGroup && !UndoGroupScope.TryEnterEdit(clientId, out string busyMessage))
                {
                    return (string)new BaseResponse(false, busyMessage);
                }

                // Give a mutating call an editing turn id for the duration of the call.
                string previousTurnId = AiChangeRecorder.EditingTurnId;
                // Only guarded calls get a turn id, but the previous value is restored in every
                // case.
                if (guardsUndoGroup)
                {
                    AiChangeRecorder.EditingTurnId = AiChangeRecorder.ResolveTurnId(
                        UndoGroupScope.CurrentGroupId, AiChangeRecorder.PromptId);
                }
                try
                {
                    // Invoke the method with the prepared arguments
                    var result = methodInfo.Invoke(null, args);

                    // Handle async methods that return Task<T>
                    if (result is Task<string> stringTask)
                    {
                        // Only Task<string> is awaited here.
                        return await stringTask;
                    }

                    // Handle direct return values
                    if (result is string stringResult)
                        return stringResult;
                    if (result is McpToolResult toolResult)
                        return toolResult;

                    // Serialize other result types
                    return JsonSerializer.Serialize(result);
                }
                finally
                {
                    // The finally runs after the await completes, so the edit guard is held for
                    // the whole async body; ExitEdit is reached only after TryEnterEdit succeeded,
                    // because a refusal returns before the try.
                    AiChangeRecorder.EditingTurnId = previousTurnId;
                    if (guardsUndoGroup)
                        UndoGroupScope.ExitEdit(clientId);
                }
            }
            catch (Exception ex)
            {
                // Reflection surfaces the tool's failure as InnerException of the TargetInvocationException.
                Exception cause = ex is TargetInvocationException tie && tie.InnerException != null
                    ? tie.InnerException
                    : ex;
                // An AggregateException is unwrapped only when it holds exactly one inner
                // exception; one that holds several is reported as it stands.
                if (cause is AggregateException both && both.Flatten().InnerExceptions.Count == 1)
                {
                    cause = both.Flatten().InnerExceptions[0];
                }

                try { Analytics.TrackException(cause, false); }
                catch { }
                McpActivityLog.WriteException($"Tool '{toolName}' threw", cause);

                return JsonSerializer.Serialize(new { error = cause.Message });
            }
        }

        /// <summary>
        /// Whether a resolved tool method may mutate the workspace and therefore needs undo-group
        /// admission: not read-only, not marked DoesNotRecordUndo, and not one of the tools that
        /// manage the undo groups themselves.
        /// </summary>
        private static bool IsGuardedEdit(MethodInfo method, string toolName) =>
            !McpReflectionHelper.GetAttribute<McpServerToolAttribute>(method).ReadOnly
            && method.GetCustomAttribute<DoesNotRecordUndoAttribute>() == null
            && !Tools.UndoRedoTool.EnforcesUndoGroupOwnership(toolName);

        private static string HandleResourcesList(object id)
        {
            // A fixed list; per-sample, node-help and per-topic entries are reachable only through
            // the templates.
            var resources = new List<object>
            {
                new
                {
                    uri = "dynamo://samples",
                    name = "Dynamo Sample Graphs",
                    description = "Catalog of sample .dyn graphs organized by category with descriptions",
                    mimeType = "text/markdown"
                },
                new
                {
                    uri = "schemas://dynamo-types",
                    name = "Dynamo Type Schemas",
                    description = "JSON Schema definitions for Dynamo geometry and complex types. Use these schemas to correctly serialize geometry inputs (Point, Vector, Color, etc.) when invoking Dynamo graphs as tools.",
                    mimeType = "application/json"
                },
                new
                {
                    uri = "dynamo://designscript-guidance",
                    name = "DesignScript Authoring Guidance",
                    description = "Modern DesignScript conventions for Code Block nodes (Dynamo 2.0+): square-bracket list literals, ranges, replication guides, associative vs. imperative, and functions. Consult before writing non-trivial DesignScript.",
                    mimeType = "text/markdown"
                }
            };

            var resourcesResponse = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new { resources = resources }
            };

            return JsonSerializer.Serialize(resourcesResponse);
        }

        private static string HandleResourcesRead(JsonDocument request, object id)
        {
            try
            {
                var paramsElement = request.RootElement.GetProperty("params");
                string uri = paramsElement.GetProperty("uri").GetString();

                // Dynamo readiness check for sample and node-help resources
                bool requiresDynamoReady = uri != null && (uri.StartsWith("dynamo://samples/", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(uri, "dynamo://samples", StringComparison.OrdinalIgnoreCase) ||
                                          uri.StartsWith("dynamo://node-help/", StringComparison.OrdinalIgnoreCase));

                if (requiresDynamoReady && !DynamoToolHelper.IsDynamoStateValid(Dynamo.Models.DynamoModel.DynamoModelState.StartedUIless, false, out string dynamoMsg))
                {
                    return CreateResourceErrorResponse(id, -32002, "Dynamo is not ready. Use 'get_workspace_info' to check when Dynamo is available before reading this resource.", uri);
                }

                // Handle sample graphs catalog
                if (uri != null && string.Equals(uri, "dynamo://samples", StringComparison.OrdinalIgnoreCase))
                {
                    var (success, jsonResponse) = SampleResourceProvider.ReadCatalog();
                    if (success)
                    {
                        return CreateResourceResponse(id, uri, "text/markdown", jsonResponse);
                    }
                    return CreateResourceErrorResponse(id, -32002, "Resource not found", uri);
                }

                // Handle sample graphs resources
                if (uri != null && uri.StartsWith("dynamo://samples/", StringComparison.OrdinalIgnoreCase))
                {
                    var (success, jsonResponse) = SampleResourceProvider.ReadResource(uri);
                    if (success)
                    {
                        return CreateResourceResponse(id, uri, "text/markdown", jsonResponse);
                    }
                    return CreateResourceErrorResponse(id, -32002, "Resource not found", uri);
                }

                // Handle node help documentation resources. When the help docs could not be read,
                // the error says Dynamo is busy rather than that the node has no help.
                if (uri != null && uri.StartsWith("dynamo://node-help/", StringComparison.OrdinalIgnoreCase))
                {
                    var (success, jsonResponse) = NodeHelpResourceProvider.ReadResource(uri, out bool readCompleted);
                    if (success)
                    {
                        return CreateResourceResponse(id, uri, "text/markdown", jsonResponse);
                    }
                    // readCompleted tells a missing help page apart from a read that could not
                    // run.
                    var message = readCompleted
                        ? "Resource not found"
                        : "Dynamo is busy (a graph run or another task is in progress), so its node help docs could not be read. Retry get_node_help after the run completes; this does not mean the node has no help.";
                    return CreateResourceErrorResponse(id, -32002, message, uri);
                }

                // Handle DesignScript authoring-guidance catalog and per-topic resources
                if (uri != null && string.Equals(uri, "dynamo://designscript-guidance", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateResourceResponse(id, uri, "text/markdown",
                        DesignScriptGuidanceProvider.ReadCatalog());
                }
                if (uri != null && uri.StartsWith("dynamo://designscript-guidance/", StringComparison.OrdinalIgnoreCase))
                {
                    var (found, guidance) = DesignScriptGuidanceProvider.ReadResource(uri);
                    if (found)
                    {
                        return CreateResourceResponse(id, uri, "text/markdown", guidance);
                    }
                    return CreateResourceErrorResponse(id, -32002, "Resource not found", uri);
                }

                // No null guard is needed here, since string.Equals accepts a null uri.
                if (string.Equals(uri, "schemas://dynamo-types", StringComparison.OrdinalIgnoreCase))
                {
                    var schemaResult = GeometryTypeSchemas.GetSchemaResource();
                    var jsonResponse = JsonSerializer.Serialize(schemaResult, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,

                        // Relaxed escaping keeps characters such as '/', '<', '>' and '&' in the
                        // schema text unescaped.
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    });
                    return CreateResourceResponse(id, uri, "application/json", jsonResponse);
                }

                // A null uri is reported as "unknown" in the error data.
                return CreateResourceErrorResponse(id, -32002, "Resource not found", uri ?? "unknown");
            }
            catch (Exception ex)
            {
                // A missing params or uri throws and is answered here as -32603.
                return JsonRpcHelpers.CreateErrorResponse(id, -32603, $"Error reading resource: {ex.Message}");
            }
        }

        private static string CreateResourceResponse(object id, string uri, string mimeType, string text)
        {
            var response = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new
                {
                    contents = new[]
                    {
                        new
                        {
                            uri = uri,
                            mimeType = mimeType,
                            text = text
                        }
                    }
                }
            };
            return JsonSerializer.Serialize(response);
        }

        private static string HandleResourceTemplatesList(object id)
        {
            var templates = new List<object>
            {
                new
                {
                    uriTemplate = "dynamo://samples/{category}/{name}",
                    name = "Dynamo Sample Graphs",
                    description = "Sample .dyn graphs organized by category (Basics, Core, Geometry, ImportExport)",
                    mimeType = "text/markdown"
                },
                new
                {
                    uriTemplate = "dynamo://node-help/{node-name}",
                    name = "Dynamo Node Help Documentation",
                    description = "Per-node documentation with explanations and usage context. Use node names from get_nodes_info results.",
                    mimeType = "text/markdown"
                },
                new
                {
                    uriTemplate = "dynamo://designscript-guidance/{topic}",
                    name = "DesignScript Authoring Guidance (by topic)",
                    description = "Focused modern-DesignScript guidance for a topic: lists, ranges, replication, imperative, functions, essentials.",
                    mimeType = "text/markdown"
                }
            };

            var templatesResponse = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new { resourceTemplates = templates }
            };

            return JsonSerializer.Serialize(templatesResponse);
        }

        private static string HandlePromptsList(object id)
        {
            var prompts = McpReflectionHelper.GetPromptDefinitions();
            var promptListResponse = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new
                {
                    prompts = prompts.Select(p => new { name = p.Name, description = p.Description }).ToArray()
                }
            };

            return JsonSerializer.Serialize(promptListResponse);
        }

        private static string HandlePromptsGet(JsonDocument request, object id)
        {
            try
            {
                // A missing params gets -32602; name is tried before id, and a value that is not a
                // string is ignored.
                if (!request.RootElement.TryGetProperty("params", out var paramsEl))
                    return JsonRpcHelpers.CreateErrorResponse(id, -32602, "Missing params for prompts/get");

                string promptName = null;
                if (paramsEl.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                    promptName = nameEl.GetString();
                else if (paramsEl.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    promptName = idEl.GetString();

                if (string.IsNullOrEmpty(promptName))
                    return JsonRpcHelpers.CreateErrorResponse(id, -32602, "Prompt name or id is required");

                // now find the method
                MethodInfo methodInfo = null;
                foreach (var type in McpReflectionHelper.GetTypesWithAttribute<McpServerPromptTypeAttribute>())
                {
                    foreach (var method in McpReflectionHelper.GetStaticMethodsWithAttribute<McpServerPromptAttribute>(type))
                    {
                        var promptAttribute = McpReflectionHelper.GetAttribute<McpServerPromptAttribute>(method);
                        // Names match case-insensitively, and the first match in the helper's
                        // enumeration order wins.
                        if (promptAttribute != null && string.Equals(promptAttribute.Name, promptName, StringComparison.OrdinalIgnoreCase))
                        {
                            methodInfo = method;
                            break;
                        }
                    }
                    if (methodInfo != null) break;
                }

                if (methodInfo == null)
                    return JsonRpcHelpers.CreateErrorResponse(id, -32601, $"Prompt method for '{promptName}' not found");

                // The method is invoked with no arguments, so a prompt method that takes
                // parameters throws here and is answered as -32603.
                var callResult = methodInfo.Invoke(null, null);
                string promptText;
                // String and Task<string> results are sent with the role "assistant"; a
                // PromptMessage keeps its own role, lowercased, so User becomes "user".
                string role = "assistant";

                if (callResult is Task<string> t)
                {
                    promptText = t.GetAwaiter().GetResult();
                }
                else if (callResult is string str)
                {
                    promptText = str;
                }
                else if (callResult is PromptMessage pm)
                {
                    // A PromptMessage whose content is not a text block gives a null text.
                    promptText = (pm.Content as TextContentBlock)?.Text;
                    role = pm.Role.ToString().ToLowerInvariant();
                }
                else
                {
                    promptText = callResult?.ToString();
                }

                var resp = new
                {
                    jsonrpc = "2.0",
                    id = id,
                    result = new
                    {
                        messages = new[] {
                            new {
                                role = role,
                                content = new { type = "text", text = promptText }
                            }
                        }
                    }
                };

                return JsonSerializer.Serialize(resp);
            }
            catch (Exception ex)
            {
                return JsonRpcHelpers.CreateErrorResponse(id, -32603, $"Error in prompts/get: {ex.Message}");
            }
        }

        private static string HandlePing(object id)
        {
            var pingResponse = new
            {
                jsonrpc = "2.0",
                id = id,
                result = new { }
            };
            return JsonSerializer.Serialize(pingResponse);
        }

        /// <summary>
        /// The reply echoes the id, which is null for a notification sent without one, with the
        /// fixed result "ok".
        /// </summary>
        private static string HandleNotificationInitialized(object id)
        {
            // Handle client notification that it's initialized
            // For HTTP transport, just acknowledge
            var response = new
            {
                jsonrpc = "2.0",
                id = id,
                result = "ok"
            };
            return JsonSerializer.Serialize(response);
        }

        /// <summary>
        /// Handles `notifications/cancelled`: the client asking that one running call stop.
        /// Plain acknowledgement either way — a cancel that names no in-flight tools/call
        /// is simply nothing to do.
        /// </summary>
        private static string HandleNotificationCancelled(JsonDocument request, object id)
        {
            string requestIdKey = null;
            if (request.RootElement.TryGetProperty("params", out var p) &&
                p.ValueKind == JsonValueKind.Object &&
                p.TryGetProperty("requestId", out var rid))
            {
                // requestId is kept as raw JSON text to match the idKey form registered by
                // McpRequestCancellation.Begin, so requestId 7 matches a call whose id was 7 but
                // not one whose id was "7".
                requestIdKey = rid.GetRawText();
            }

            try
            {
                // The lookup is scoped to the current client, so one client's cancel can only
                // reach a call made under the same client id.
                McpRequestCancellation.TryCancel(
                    McpClientContext.CurrentClientId,
                    requestIdKey,
                    () => WorkspaceExecutionTool.CancelRun());
            }
            catch (Exception)
            {
                // A malformed cancel must never change the acknowledgement below.
            }

            // Whether or not anything was cancelled, the acknowledgement is the same body
            // notifications/initialized gets.
            return HandleNotificationInitialized(id);
        }

        private static string CreateResourceErrorResponse(object id, int code, string message, string uri)
        {
            var error = new
            {
                jsonrpc = "2.0",
                id = id,
                error = new
                {
                    code = code,
                    message = message,
                    data = new { uri = uri }
                }
            };
            return JsonSerializer.Serialize(error);
        }

        /// <summary>
        /// The probe binds and releases a test listener; any exception, not only a port conflict,
        /// counts as unavailable, and the port can be taken again before the real Start.
        /// </summary>
        private static bool IsPortAvailable(int port)
        {
            try
            {
                using var testListener = new HttpListener();
                testListener.Prefixes.Add($"http://localhost:{port}/");
                testListener.Start();
                testListener.Stop();
                testListener.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a JSON-schema-shaped object describing the parameters of <paramref name="method"/>.
        /// Delegates per-parameter type analysis to <see cref="SchemaConversionHelper"/>; this method
        /// is responsible only for assembling the property/required envelope around those schemas.
        /// </summary>
        internal static object BuildInputSchemaFromMethod(System.Reflection.MethodInfo method)
        {
            // A parameter is listed as required when it has no default and is not Nullable<T>, so
            // (string name, int count = 3, int? limit) gives required ["name"]; CallTool still
            // lets a missing reference-type argument through as null.
            var properties = new Dictionary<string, object>();
            var required = new List<string>();

            var parameters = method.GetParameters();
            foreach (var param in parameters)
            {
                string paramName = param.Name;
                var descriptionAttr = param.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();

                bool isRequired = !param.HasDefaultValue && Nullable.GetUnderlyingType(param.ParameterType) == null;
                var schemaInfo = SchemaConversionHelper.BuildSchemaForType(
                    param.ParameterType,
                    System.Linq.Enumerable.ToList(param.GetCustomAttributes()));

                // The description is added only when the helper returns a Dictionary; any other
                // schema shape is used as returned.
                if (schemaInfo is Dictionary<string, object> schemaDict)
                {
                    schemaDict["description"] = descriptionAttr?.Description ?? $"Parameter {param.Name}";
                }
                properties[paramName] = schemaInfo;

                if (isRequired)
                {
                    required.Add(paramName);
                }
            }

            return new
            {
                type = "object",
                properties,
                required = required.ToArray()
            };
        }
    }
}
