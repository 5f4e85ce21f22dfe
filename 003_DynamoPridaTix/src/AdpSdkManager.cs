using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.ADPDesktopSDK;
using UpdateType = Autodesk.ADPDesktopSDK.ADPDesktopSDKAPI.UpdateType;

namespace Dynamo.PridaTix
{
    public sealed partial class AdpSdkManager
    {
        /// <summary>
        /// Returns null when no panel has been created for the context or after it was destroyed. A
        /// null context throws, because the dictionary rejects null keys.
        /// </summary>
        public string GetPanelId( string context)
        {
            if (_panelIds.TryGetValue(context, out var panelId))
            {
                return panelId;
            }
            return null;
        }
        private bool _callbackRegistered = false;
        /// <summary>
        /// Lazy's default mode builds exactly one instance on first access, even when threads race.
        /// The private constructor keeps that instance the only one.
        /// </summary>
        private static readonly Lazy<AdpSdkManager> _instance =
            new Lazy<AdpSdkManager>(() => new AdpSdkManager());
        public System.Action<string> LogAction { get; set; }

        public static AdpSdkManager Instance => _instance.Value;
        /// <summary>
        /// Maps the caller's context to the SDK panel id. It is internal so the callback class can
        /// find a context from a panel id and drop it when the native UI closes the panel.
        /// </summary>
        internal readonly Dictionary<string, string> _panelIds = new Dictionary<string, string>();
        
        public string LastErrorMessage { get; private set; }
        private readonly Object _inProcessBridgeLock = new Object();
        private readonly AssistantCallbackInterface mAssistantCI = new AssistantCallbackInterface();

        private AdpSdkManager()
        {
        }

        // send mcp server name to PridaTix panel
        const string DynamoMcpServerName = "dynamo-mcp";

        // --- Transport selection ---
        // Whether dynamo-mcp is handed to PridaTix as an HTTP URL or routed
        // in-process through the SDK callback, chosen by the
        // DYNAMO_MCP_AA_TRANSPORT environment variable (http / auto / inprocess).
        internal const string McpTransportEnvironmentVariable = "DYNAMO_MCP_AA_TRANSPORT";

        internal enum McpTransportMode
        {
            Http,
            Auto,
            InProcess
        }

        /// <summary>
        /// Trims and lower-cases before matching, so " HTTP " gives Http and "In-Process" gives
        /// InProcess. A null value stays null through ?. and falls to Auto.
        /// </summary>
        internal static McpTransportMode ResolveMcpTransportMode(string value) =>
            value?.Trim().ToLowerInvariant() switch
            {
                "http" => McpTransportMode.Http,
                "inprocess" or "in-process" => McpTransportMode.InProcess,
                _ => McpTransportMode.Auto // unset, auto and anything unrecognised
            };

        // Holds the bridge for the lifetime of a successful in-process registration. The
        // bridge forwards the dynamo-mcp JSON-RPC envelopes to DynamoMCP's private pipe.
        // Null while registration is by URL.
        private InProcessMcpBridge _inProcessBridge;

        /// <summary>
        /// Each discovery attempt waits at most 500 ms to connect and 500 ms to read. With the
        /// retry defaults, one attempt costs up to about 1.5 s including the delay.
        /// </summary>
        private const int DynamoMcpPipeConnectTimeoutMs = 500;
        private const int DynamoMcpPipeReadTimeoutMs = 500;

        // JSON-RPC method that asks a running DynamoMCP to stop its own HTTP listener.
        internal const string InProcessActiveMethod = "dynamo-mcp/inProcessActive";

        // How long Register waits for DynamoMCP's reply to the in-process announcement before
        // giving up on the HTTP switch-off and keeping HTTP on.
        internal static readonly TimeSpan NotifyReplyTimeout = TimeSpan.FromSeconds(5);

        // Connects to the DynamoMCP endpoint discovery pipe. Production uses the real named
        // pipe; tests substitute a stub so discovery can be exercised deterministically.
        internal static Func<CancellationToken, Task<DynamoMcpEndpoint>> DiscoverEndpoint { get; set; }
            = ct => DiscoverDynamoMcpAsync(ct);

        /// <summary>
        /// Url is null when DynamoMCP reports no port, that is, when its HTTP listener is off.
        /// RpcPipe is null when no pipe name was given. ParseDiscoveryPayload never returns both as
        /// null.
        /// </summary>
        internal sealed record DynamoMcpEndpoint(string Url, string RpcPipe);

        /// <summary>
        /// Gets the PridaTix URL.
        /// </summary>
        public string GetAssistantURL(JsonValue optionalParameters)
        {
            // The out URL is returned even when the SDK reports an error; the error is only
            // recorded and logged.
            HandleErrorWithMessage(ADPDesktopSDKAPI.GetAssistantURL(out var outUrl, optionalParameters),"GetAssistantURL failed");
            return outUrl;
        }

        /// <summary>
        /// Registers the Dynamo callback interface once so the SDK can ask this process
        /// for the MCP server list and receive panel lifecycle messages.
        /// </summary>
        public void RegisterCallback(bool register=true)
        {
            // Repeated calls with the same value do nothing, so CreateAssistantPanel can call this
            // every time.
            if (register == _callbackRegistered)
            {
                return;
            }

            // The flag changes before the SDK call. A failed registration therefore still counts
            // as done, and the next call with the same value returns early.
            _callbackRegistered = register;
            HandleErrorWithMessage(ADPDesktopSDKAPI.CallbackRegister(
                "",
                mAssistantCI,
                "AAUI",
                null),
                "RegisterCallbackInterface failed");
        }
        /// <summary>
        /// Creates the PridaTix panel.
        /// </summary>
        public void CreateAssistantPanel(string context, JsonValue optionalParameters, IntPtr parentWindow)
        {
            // Registers the callback first, so messages the new panel sends, such as panelReady,
            // have a handler in this process.
            RegisterCallback();
            // Resets readiness so the flag describes the panel about to be created. Only a later
            // panelReady or assistantReady message sets it again.
            IsPanelReady = false;
            var errorId= ADPDesktopSDKAPI.PanelCreateAssistant(out var outPanelId, optionalParameters, parentWindow);
            HandleErrorWithMessage(errorId, "Create Assistant failed");
            // A failed create can leave the id null, and any earlier mapping for the context is
            // then kept. A successful create for a context that already has a panel replaces the
            // stored id.
            if (outPanelId != null)
            {
                _panelIds[context] = outPanelId;
            }
        }
       /// <summary>
        /// Raised once when the PridaTix panel finishes loading and reports
        /// that it is ready to accept follow-up IPC such as theme changes.
        /// </summary>
        public event Action<string> PanelReady;

        /// <summary>
        /// True after the panel has reported ready. Subscribers that attach after the
        /// ready event fired (possible because panel creation is asynchronous) should
        /// check this property and apply the initial theme directly instead of missing
        /// the event entirely.
        /// </summary>
        public bool IsPanelReady { get; private set; }

        internal void OnPanelReady(string message, string panelId)
        {
            // Set before raising the event, so a subscriber or a late reader of IsPanelReady sees
            // true.
            IsPanelReady = true;
            try
            {
                PanelReady?.Invoke(message);
            }
            catch (Exception ex)
            {
                // A throwing subscriber must not swallow the panelReady acknowledgement
                // back to the SDK or let an unrelated handler throw through this boundary.
                LogAction?.Invoke("PanelReady subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Raised when the user closes the panel through PridaTix's own UI
        /// (the panel's close button) rather than through <see cref="DestroyPanel"/>.
        /// The consumer should drop its reference to the panel and treat the next
        /// create request as a fresh instance. Arguments are the panel context and
        /// the now-destroyed SDK panel id.
        /// </summary>
        public event Action<string, string> PanelClosedByNativeUI;

        internal void OnPanelClosedByNativeUI(string context, string panelId)
        {
            try
            {
                PanelClosedByNativeUI?.Invoke(context, panelId);
            }
            catch (Exception ex)
            {
                LogAction?.Invoke("PanelClosedByNativeUI subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// shows PridaTix panel.
        /// </summary>
        public int ShowPanel(string context ,bool show)
        {
            // A context with no panel returns 0, the same value as success.
            if (!_panelIds.TryGetValue(context, out var panelId))
            {
                // No panel already created.
                return 0;
            }
            var errorId = ADPDesktopSDKAPI.PanelShow(panelId, show);
            HandleErrorWithMessage(errorId, show ? $"Show Assistant panel failed" : $"Hide Assistant panel failed");
            return errorId;
        }
        /// <summary>
        /// Destroy PridaTix panel.
        /// </summary>
        public int DestroyPanel(string context)
        {
            if (!_panelIds.TryGetValue(context, out var panelId))
            {
                // No panel already created.
                return 0;
            }

            var errorId = ADPDesktopSDKAPI.PanelDestroy(panelId);

            // The mapping is kept when destroy fails, so a later call can try again with the same
            // id.
            if (errorId == 0)
            {
                _panelIds.Remove(context);
            }

            return errorId;
        }
        /// <summary>
        /// Zero means success and leaves LastErrorMessage unchanged. LastErrorMessage is never
        /// cleared, so it holds the most recent failure.
        /// </summary>
        void HandleErrorWithMessage(int errorCode, string errorMessage)
        {
            if (errorCode == 0)
            {
                return;
            }

            LastErrorMessage = $"{errorMessage} (Error code: {errorCode})";
            Console.WriteLine(LastErrorMessage);
            if (LogAction != null)
            {
                LogAction(LastErrorMessage);
                return;
            }
        }

        /// <summary>        
       ///  push mcp servers to PridaTix panel.
       /// </summary>
        public async Task<string> OnPushMcpServersAsync()
        {
            // Discovery runs once here with no retry. If DynamoMCP is not up yet, an empty
            // mcpServers object is pushed.
            var uResult = ADPDesktopSDKAPI.UpdateMCPServer(await GetMcpServersResponseAsync().ConfigureAwait(false), UpdateType.AAU_UpdateType_Register);
            HandleErrorWithMessage(uResult, "OnPushMcpServers failed");
            return uResult != 0 ? $"OnPushMcpServers failed (Error code: {uResult})" : null;
        }

        /// <summary>
        /// Re-pushes the dynamo-mcp entry repeatedly until its url is discovered.
        /// DynamoMCP's URL discovery pipe is in-process and started asynchronously, so
        /// discovery is expected to fail on the first call even when nothing is wrong.
        /// </summary>
        public async Task<string> RegisterDynamoMcpWithRetryAsync(int maxAttempts = 30, int retryDelayMs = 500, CancellationToken cancellationToken = default)
        {
            // loggedNoUrl keeps the long no-URL message to once per call. inProcessGaveUp makes
            // every later attempt go straight to URL registration once the in-process route is
            // unsupported or has failed.
            bool loggedNoUrl = false;
            bool inProcessGaveUp = false;
            // With maxAttempts of zero or less, nothing is tried and null is returned.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var endpoint = await DiscoverEndpoint(cancellationToken).ConfigureAwait(false);
                if (endpoint != null)
                {
                    // Discovery swallows every exception, including cancellation, so cancellation
                    // is checked again here and at the top of the loop.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The variable is read on every attempt, so a change between attempts takes
                    // effect.
                    var mode = ResolveMcpTransportMode(
                        Environment.GetEnvironmentVariable(McpTransportEnvironmentVariable));
                    if (mode != McpTransportMode.Http && endpoint.RpcPipe != null && !inProcessGaveUp)
                    {
                        // Auto verifies the in-process route with a test probe; InProcess
                        // registers directly, still with the SDK version check.
                        if (!AdpAssistantSdkSupport.SupportsPerServerRouting(out var skipReason))
                        {
                            LogAction?.Invoke(
                                "dynamo-mcp in-process registration skipped: " + skipReason +
                                "; registering by URL.");
                            inProcessGaveUp = true;
                        }
                        else
                        {
                            // Only Auto probes the route. InProcess accepts the registration once
                            // the SDK accepts it.
                            var inProcessResult = TryRegisterInProcess(
                                endpoint.RpcPipe, verifyRoute: mode == McpTransportMode.Auto);
                            if (inProcessResult != null)
                            {
                                return inProcessResult;
                            }
                            // In-process registration failed; register by URL from here on.
                            inProcessGaveUp = true;
                        }
                    }
                    if (endpoint.Url == null)
                    {
                        // In-process registration was rejected (or not attempted) and there
                        // is no HTTP URL to fall back to: DynamoMCP switched its listener
                        // off. Keep the SDK's last registered state and retry in case a new
                        // DynamoMCP instance appears.
                        if (!loggedNoUrl)
                        {
                            loggedNoUrl = true;
                            LogAction?.Invoke(
                                "dynamo-mcp: DynamoMCP's HTTP listener is off (it was turned off earlier in " +
                                "this process after an in-process registration) and in-process registration " +
                                "was not used, so there is no URL to register and PridaTix cannot " +
                                "reach dynamo-mcp until Dynamo's MCP server restarts. Set " +
                                "DYNAMO_MCP_KEEP_HTTP=1 before starting the host to keep HTTP on.");
                        }
                        // Attempts spent waiting here count against maxAttempts, so a listener
                        // that stays off ends in null.
                        await Task.Delay(retryDelayMs, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    var url = endpoint.Url;
                    var server = new JsonValue();
                    server["url"] = url;
                    server["status"] = "running";
                    var servers = new JsonValue();
                    servers[DynamoMcpServerName] = server;
                    var mResult = ADPDesktopSDKAPI.UpdateMCPServer(new JsonValue { ["mcpServers"] = servers }, UpdateType.AAU_UpdateType_Register);
                    HandleErrorWithMessage(mResult, "RegisterDynamoMcp failed");
                    // Any SDK answer ends the loop. A rejected URL registration returns null
                    // without another attempt.
                    return mResult == 0 ? url : null;
                }

                await Task.Delay(retryDelayMs, cancellationToken).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Removes the dynamo-mcp registration from the PridaTix panel.
        /// </summary>
        public string UnregisterMcpServers()
        {
            var entry = new JsonValue();
            // An empty object under the server name is the shape the unregister call receives.
            entry[DynamoMcpServerName] = new JsonValue();
            var args = new JsonValue { ["mcpServers"] = entry };
            var result = ADPDesktopSDKAPI.UpdateMCPServer(args, UpdateType.AAU_UpdateType_UnRegister);
            HandleErrorWithMessage(result, "UnregisterMcpServers failed");
            // The bridge is torn down even when the SDK unregister failed.
            lock (_inProcessBridgeLock)
            {
                // Tear down the in-process route along with the registration; a new register
                // call establishes a fresh discovery and, in Auto mode, a fresh probe.
                _inProcessBridge?.Dispose();
                _inProcessBridge = null;
            }
            return result != 0 ? $"UnregisterMcpServers failed (Error code: {result})" : null;
        }

        /// <summary>
        /// Creates the bridge, registers dynamo-mcp with the SDK as an in-process server
        /// carrying the routing callbacks, then (in Auto mode) makes one test call into the
        /// probe method. When the self-check fails the entry is removed before returning.
        /// </summary>
        /// <returns>
        /// A log-ready description of the in-process registration on success, or null when
        /// the in-process route could not be established so the caller registers by URL.
        /// </returns>
        private string TryRegisterInProcess(string rpcPipe, bool verifyRoute)
        {
            // The bridge exists before registration because the callback fields of the entry come
            // from it. Every failure path below disposes it.
            var bridge = new InProcessMcpBridge(DynamoMcpServerName, rpcPipe)
            {
                Log = msg => LogAction?.Invoke(msg)
            };
            try
            {
                // The bridge fills in the callback fields of the server entry.
                var callbackEntry = new JsonValue();
                callbackEntry["version"] = "1.0";
                callbackEntry["status"] = "running";
                bridge.FillCallbackEntry(callbackEntry);
                var servers = new JsonValue();
                servers[DynamoMcpServerName] = callbackEntry;
                var regResult = ADPDesktopSDKAPI.UpdateMCPServer(
                    new JsonValue { ["mcpServers"] = servers },
                    UpdateType.AAU_UpdateType_Register);
                if (regResult != 0)
                {
                    HandleErrorWithMessage(regResult, "RegisterDynamoMcp (in-process) failed; falling back to URL");
                    // The SDK did not accept the entry, so there is nothing to remove before
                    // disposing.
                    bridge.Dispose();
                    return null;
                }
                // The probe runs after registration because it travels through the entry just
                // registered.
                if (verifyRoute && !VerifyInProcessRoute(bridge, out var reason))
                {
                    LogAction?.Invoke("dynamo-mcp in-process self-check failed (" + reason + "); falling back to URL.");
                    // The entry is removed before the bridge is disposed, so the SDK is not left
                    // routing to a disposed bridge.
                    RemoveDynamoMcpEntry();
                    bridge.Dispose();
                    return null;
                }

                // A previous bridge is disposed and replaced under the same lock
                // UnregisterMcpServers takes, so the two never handle the same bridge at once.
                lock (_inProcessBridgeLock)
                {
                    _inProcessBridge?.Dispose();
                    _inProcessBridge = bridge;
                }
                // Log which wrapper this process loaded and how the callback fields were filled.
                LogAction?.Invoke(DescribeInProcessEnvironment(bridge));
                // DynamoMCP is asked to stop HTTP only after a passed probe. InProcess mode never
                // sends the request, so HTTP stays on there. This call can block this thread for
                // up to NotifyReplyTimeout.
                if (verifyRoute)
                {
                    // The in-process route answered the probe, so DynamoMCP may turn HTTP off.
                    LogAction?.Invoke(NotifyHttpMayStop(rpcPipe));
                }

                return verifyRoute
                    ? "in-process via " + rpcPipe + ", self-check passed"
                    : "in-process via " + rpcPipe + ", self-check skipped";
            }
            catch (Exception ex)
            {
                LogAction?.Invoke($"dynamo-mcp in-process registration threw ({ex.GetType().Name}: {ex.Message}); falling back to URL.");
                // Removal can itself throw. It is swallowed so the bridge is still disposed and
                // the caller still falls back to URL.
                try { RemoveDynamoMcpEntry(); } catch { }
                bridge.Dispose();
                return null;
            }
        }

        // One line per register: which SDK wrapper was loaded, and how the callback fields got
        // their values. Name, version and path of the SDK assembly come from the assembly itself.
        private static string DescribeInProcessEnvironment(InProcessMcpBridge bridge)
        {
            try
            {
                var asm = typeof(ADPDesktopSDKAPI).Assembly;
                var location = string.IsNullOrEmpty(asm.Location) ? "<no file path>" : asm.Location;
                // Only the description text is used; the boolean is discarded.
                _ = AdpAssistantSdkSupport.SupportsPerServerRouting(out var sdkCheck);
                return $"dynamo-mcp in-process environment: AdpSDKCSharpWrapper " +
                    $"{AdpWrapperCompatibility.DescribeLoadedWrapper(typeof(ADPDesktopSDKAPI))} from {location}; " +
                    $"callback fields via {(bridge.UsesSdkFillCallbackEntry ? "SDK FillCallbackEntry" : "bridge trampoline")}; " +
                    $"{sdkCheck}.";
            }
            catch (Exception ex)
            {
                return "dynamo-mcp in-process environment could not be described: " +
                    ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// One test call into the probe method. Passes when the loaded SDK routed the
        /// request into the bridge callback (the bridge's CallCount advanced) and the
        /// wrapper reported success. The probe envelope carries a request id so a
        /// matching DynamoMCP answers it.
        /// </summary>
        private static bool VerifyInProcessRoute(InProcessMcpBridge bridge, out string reason)
        {
            // A probe handled anywhere other than this bridge leaves CallCount unchanged, which
            // separates "not routed here" from "routed but failed".
            var before = bridge.CallCount;
            var envelope = new JsonValue();
            envelope["jsonrpc"] = "2.0";
            envelope["id"] = "dynamo-mcp-selfcheck";
            envelope["method"] = "ping";
            var servers = new JsonValue();
            servers[DynamoMcpServerName] = envelope;
            var args = new JsonValue();
            args["mcpServers"] = servers;
            var callbackResult = ADPDesktopSDKAPI.ExecuteMessageFromUI(
                new JsonValue { ["jsonrpc"] = "2.0", ["id"] = "dynamo-mcp-selfcheck", ["method"] = "mcpExecute", ["args"] = args },
                out _);

            // This check comes first, so the reason names a routing failure even when the SDK also
            // returned an error.
            if (bridge.CallCount == before)
            {
                reason = $"probe did not reach this process's callback (ExecuteMessageFromUI returned {callbackResult})";
                return false;
            }
            if (callbackResult != 0)
            {
                reason = $"ExecuteMessageFromUI returned {callbackResult}";
                return false;
            }
            reason = null;
            return true;
        }

        private void RemoveDynamoMcpEntry()
        {
            var entry = new JsonValue();
            entry[DynamoMcpServerName] = new JsonValue();
            var args = new JsonValue { ["mcpServers"] = entry };
            HandleErrorWithMessage(
                ADPDesktopSDKAPI.UpdateMCPServer(args, UpdateType.AAU_UpdateType_UnRegister),
                "RemoveDynamoMcpEntry failed");
        }

        /// <summary>
        /// Never throws. A failure replaces the server list with an error entry under mcpServers.
        /// An undiscovered URL yields an empty mcpServers object.
        /// </summary>
        private async Task<JsonValue> GetMcpServersResponseAsync()
        {
            var response = new JsonValue();
            try
            {
                var mcpServers = new JsonValue();
                var dynamoMcpUrl = await DiscoverDynamoMcpUrlAsync().ConfigureAwait(false);
                if (dynamoMcpUrl != null)
                {
                   var serverPanelConfig= new JsonValue();
                    serverPanelConfig["url"] = dynamoMcpUrl;
                    serverPanelConfig["status"] = "running";
                    mcpServers[DynamoMcpServerName]= serverPanelConfig;
                }
                response["mcpServers"] = mcpServers;
            }
            catch (Exception)
            {
                response = new JsonValue();
                var errData = new JsonValue();
                var errDetail = new JsonValue();
                errDetail["status"] = "error";
                errDetail["message"] = "Failed to build server list";
                errData["error"] = errDetail;
                response["mcpServers"] =errData;
            }

            return response;
        }

        private static async Task<string> DiscoverDynamoMcpUrlAsync(CancellationToken cancellationToken = default)
        {
            return (await DiscoverDynamoMcpAsync(cancellationToken).ConfigureAwait(false))?.Url;
        }

        /// <summary>
        /// Parses the discovery JSON object ({"port":n,"rpcPipe":"..."}).
        /// Null when the object carries neither field or the port is not a number. A
        /// missing or null port yields Url == null with RpcPipe still populated.
        /// </summary>
        internal static DynamoMcpEndpoint ParseDiscoveryPayload(ReadOnlySpan<byte> payload)
        {
            // Malformed JSON, a root that is not an object, or a port that is not an Int32 (1.5,
            // or above int.MaxValue) all throw. DiscoverDynamoMcpAsync turns those into null.
            using var doc = JsonDocument.Parse(payload.ToArray());

            string rpcPipe = doc.RootElement.TryGetProperty("rpcPipe", out var rp) && rp.ValueKind == JsonValueKind.String
                ? rp.GetString()
                : null;
            // An empty pipe name is treated as absent, so {"port":8080,"rpcPipe":""} gives only
            // the URL.
            if (string.IsNullOrEmpty(rpcPipe))
            {
                rpcPipe = null;
            }

            if (!doc.RootElement.TryGetProperty("port", out var portEl) || portEl.ValueKind == JsonValueKind.Null)
            {
                return rpcPipe == null ? null : new DynamoMcpEndpoint(null, rpcPipe);
            }
            if (portEl.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            return new DynamoMcpEndpoint($"http://localhost:{portEl.GetInt32()}/mcp", rpcPipe);
        }

        /// <summary>Builds the dynamo-mcp/inProcessActive announcement.</summary>
        internal static string BuildInProcessActiveRequest() =>
            "{\"jsonrpc\":\"2.0\",\"id\":\"dynamo-mcp-inprocess-active\",\"method\":\"" + InProcessActiveMethod + "\"}";

        /// <summary>
        /// Parses DynamoMCP's decision from an announcement reply: result.decision
        /// ("http-stopped" / "http-kept-env" / "http-already-off") and result.httpStopped.
        /// The decision is null when the reply carries no result (an unknown method error).
        /// </summary>
        internal static (string Decision, bool HttpStopped) ParseInProcessActiveReply(string reply)
        {
            try
            {
                // A null reply throws ArgumentNullException, which this catch does not cover.
                // NotifyHttpMayStop catches it.
                using var doc = JsonDocument.Parse(reply);
                if (!doc.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
                {
                    return (null, false);
                }
                string decision = result.TryGetProperty("decision", out var d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString()
                    : null;
                // Only a JSON true counts. The string "true" or the number 1 give false.
                bool httpStopped = result.TryGetProperty("httpStopped", out var hs) && hs.ValueKind == JsonValueKind.True;
                return (decision, httpStopped);
            }
            catch (JsonException)
            {
                return (null, false);
            }
        }

        /// <summary>
        /// Tells DynamoMCP the in-process path is up so it may turn its HTTP listener off.
        /// Sent over its private pipe. Returns a log-ready line; never throws.
        /// </summary>
        internal static string NotifyHttpMayStop(
            string rpcPipe,
            Func<string, string, string> send = null,
            TimeSpan? replyTimeout = null)
        {
            try
            {
                // Tests pass their own sender; the default writes to the real pipe.
                send ??= InProcessMcpBridge.SendOverPipe;
                var timeout = replyTimeout ?? NotifyReplyTimeout;
                var request = BuildInProcessActiveRequest();
                // Runs on the thread pool so a blocking send can be abandoned after the timeout.
                // It is not cancelled; it finishes in the background and its result is ignored.
                var call = Task.Run(() => send(rpcPipe, request));
                if (!call.Wait(timeout))
                {
                    return $"dynamo-mcp: DynamoMCP did not answer the request to turn HTTP off within " +
                        $"{timeout.TotalSeconds:0.#} s; HTTP stays on.";
                }

                var (decision, httpStopped) = ParseInProcessActiveReply(call.Result);
                if (decision == null)
                {
                    // No result in the reply: this DynamoMCP build does not know the method.
                    return "dynamo-mcp: this DynamoMCP build does not support turning HTTP off; HTTP stays on.";
                }
                return httpStopped
                    ? "dynamo-mcp: in-process transport confirmed; DynamoMCP's HTTP listener is off."
                    : "dynamo-mcp: in-process transport confirmed; DynamoMCP kept HTTP on (" + decision + ").";
            }
            catch (Exception ex)
            {
                // call.Result wraps a sender exception in AggregateException, so the inner one is
                // reported.
                var inner = ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
                return $"dynamo-mcp: could not ask DynamoMCP to turn HTTP off ({inner.GetType().Name}: {inner.Message}); HTTP stays on.";
            }
        }

        private static async Task<DynamoMcpEndpoint> DiscoverDynamoMcpAsync(CancellationToken cancellationToken = default)
        {
            // The pipe name is keyed to this process id, so only a DynamoMCP publishing under this
            // process's id is found.
            var pipeName = $"DynamoMcp.{Environment.ProcessId}";

            try
            {
                // Read-only client. The payload is everything the server writes before closing its
                // end.
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.Asynchronous);
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectCts.CancelAfter(DynamoMcpPipeConnectTimeoutMs);
                await client.ConnectAsync(connectCts.Token).ConfigureAwait(false);

                using var ms = new MemoryStream();
                // A bounded read, matching the connect bound above, so no peer can leave this
                // read stuck. A timeout falls into the null-return path below and is retried
                // like a refused connect.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                readCts.CancelAfter(DynamoMcpPipeReadTimeoutMs);
                // CopyToAsync ends only when the server closes the pipe, so the whole payload must
                // arrive within the read bound.
                await client.CopyToAsync(ms, readCts.Token).ConfigureAwait(false);

                return ParseDiscoveryPayload(ms.ToArray());
            }
            catch (Exception)
            {
            }

            // Every failure, including cancellation by the caller's token, ends here as null.
            // Callers check the token themselves.
            return null;
        }
    }
}
