/*
 * Keeps one process-wide link to the ADP desktop SDK: it creates, shows and destroys Assistant
 * panels under a caller-chosen context string, and registers a local MCP server with the SDK.
 * Panel ids from the SDK are cached in _panelIds. Both the public methods and the nested callback
 * class read and remove entries there, so a panel closed from its own UI leaves the cache and
 * raises PanelClosedByNativeUI. The MCP URL comes from a named pipe tied to the current process
 * id, which returns JSON holding a port. SDK calls return integer codes where 0 is success; other
 * codes go to LastErrorMessage and LogAction.
 */
using Autodesk.ADPDesktopSDK;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dynamo.PridaTix
{
    public sealed class AdpSdkManager
    {
        /// <summary>
        /// Holds the last requested registration state, so the RegisterCallback(true) that
        /// CreateAssistantPanel makes on every call reaches the SDK only the first time.
        /// </summary>
        private bool _callbackRegistered;

        private const string DynamoMcpServerName = "dynamo-mcp";
        /// <summary>
        /// Each pipe attempt is bounded separately: 500 ms to connect, then 500 ms to read the
        /// whole reply, because CopyToAsync reads until the server closes its end.
        /// </summary>
        private const int DynamoMcpPipeConnectTimeoutMs = 500;
        private const int DynamoMcpPipeReadTimeoutMs = 500;

        /// <summary>
        /// The private constructor leaves Instance as the only way to get a manager, so the panel
        /// cache and callback object are shared process-wide.
        /// </summary>
        private AdpSdkManager() { }

        // Lazy<T> with ExecutionAndPublication makes the singleton initializer
        // thread-safe.
        static readonly Lazy<AdpSdkManager> _instance = new Lazy<AdpSdkManager>(() => new AdpSdkManager());
        public static AdpSdkManager Instance => _instance.Value;

        public string LastErrorMessage { get; private set; }

        public Action<string> LogAction { get; set; }

        /// <summary>
        /// Holds at most one panel id per context; creating again for the same context overwrites
        /// the earlier id. It is internal so the callback's close handling can remove entries.
        /// </summary>
        internal readonly Dictionary<string, string> _panelIds = new Dictionary<string, string>();

        /// <summary>
        /// Created once and handed to the SDK in RegisterCallback; it reaches back to the manager
        /// through Instance rather than holding a reference.
        /// </summary>
        private readonly AssistantCallbackInterface mAssistantCI = new AssistantCallbackInterface();

        public string GetPanelId(string context)
        {
            // Null means no cached panel, which is also the case after DestroyPanel or a close
            // from the panel UI.
            return _panelIds.TryGetValue(context, out var panelId) ? panelId : null;
        }

        public string GetAssistantURL(JsonValue optionalParameters)
        {
            var errorCode = ADPDesktopSDKAPI.GetAssistantURL(out string url, optionalParameters);
            HandleErrorWithMessage(errorCode, "GetAssistantURL failed");
            // The url out value is returned whatever the error code; failures show only through
            // LastErrorMessage and LogAction.
            return url;
        }

        public void RegisterCallback(bool register = true)
        {
            // Makes the call idempotent: only a change of requested state reaches the SDK.
            if (register == _callbackRegistered)
            {
                return;
            }

            // The flag is set before the SDK call, so it records the request even when
            // registration returns an error.
            _callbackRegistered = register;
            var errorCode = ADPDesktopSDKAPI.CallbackRegister("", mAssistantCI, "AAUI", null);
            HandleErrorWithMessage(errorCode, "RegisterCallbackInterface failed");
        }

        public void CreateAssistantPanel(string context, JsonValue optionalParameters, nint parentWindow)
        {
            RegisterCallback(true);
            // Reset here; it becomes true only when the UI sends panelReady or assistantReady,
            // which routes through OnPanelReady.
            IsPanelReady = false;

            var errorCode = ADPDesktopSDKAPI.PanelCreateAssistant(out string panelId, optionalParameters, parentWindow);
            HandleErrorWithMessage(errorCode, "Create Assistant failed");
            // The id is cached whenever it is non-null, regardless of the error code.
            if (panelId != null)
            {
                _panelIds[context] = panelId;
            }
        }

        public event Action<string> PanelReady;

        public bool IsPanelReady { get; private set; }

        /// <summary>
        /// Exceptions from subscribers are logged and not rethrown, so they never propagate back
        /// into HandleMessageFromUI and the SDK callback that called it.
        /// </summary>
        internal void OnPanelReady(string message, string panelId)
        {
            IsPanelReady = true;
            try
            {
                PanelReady?.Invoke(message);
            }
            catch (Exception ex)
            {
                LogAction?.Invoke("PanelReady subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public event Action<string, string> PanelClosedByNativeUI;

        /// <summary>
        /// Raised after the context's id has already left _panelIds; subscriber exceptions are
        /// logged like those in OnPanelReady.
        /// </summary>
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

        public int ShowPanel(string context, bool show)
        {
            // An unknown context returns 0 without an SDK call, the same value as success;
            // GetPanelId tells the two cases apart.
            if (!_panelIds.TryGetValue(context, out var panelId))
            {
                return 0;
            }

            var errorCode = ADPDesktopSDKAPI.PanelShow(panelId, show);
            HandleErrorWithMessage(errorCode, show ? "Show Assistant panel failed" : "Hide Assistant panel failed");
            return errorCode;
        }

        public int DestroyPanel(string context)
        {
            if (!_panelIds.TryGetValue(context, out var panelId))
            {
                return 0;
            }

            var errorCode = ADPDesktopSDKAPI.PanelDestroy(panelId);
            // The cache entry is removed only on success, so a failed destroy keeps the id for
            // another attempt. The code is returned but not recorded in LastErrorMessage.
            if (errorCode == 0)
            {
                _panelIds.Remove(context);
            }
            return errorCode;
        }

        private void HandleErrorWithMessage(int errorCode, string errorMessage)
        {
            // A zero code leaves LastErrorMessage untouched, so it holds the most recent failure,
            // not the latest result. Example: code 5 with "Show Assistant panel failed" gives
            // "Show Assistant panel failed (Error code: 5)".
            if (errorCode == 0)
            {
                return;
            }

            LastErrorMessage = $"{errorMessage} (Error code: {errorCode})";
            Console.WriteLine(LastErrorMessage);
            LogAction?.Invoke(LastErrorMessage);
        }

        public async Task<string> OnPushMcpServersAsync()
        {
            // If no pipe answers, the request carries an empty mcpServers object. The method
            // returns null on success, or an error string.
            var response = await GetMcpServersResponseAsync().ConfigureAwait(false);
            var errorCode = ADPDesktopSDKAPI.UpdateMCPServer(response, ADPDesktopSDKAPI.UpdateType.Add);
            HandleErrorWithMessage(errorCode, "OnPushMcpServers failed");
            return errorCode != 0 ? $"OnPushMcpServers failed (Error code: {errorCode})" : null;
        }

        /// <summary>
        /// Retries discovery until a URL appears. With the defaults, the waits between attempts
        /// alone add up to 30 × 500 ms = 15 s, on top of the pipe timeouts. The first URL found
        /// ends the loop even if registration then fails, in which case null is returned.
        /// Cancellation throws instead of returning null.
        /// </summary>
        public async Task<string> RegisterDynamoMcpWithRetryAsync(int maxAttempts = 30, int retryDelayMs = 500, CancellationToken cancellationToken = default)
        {
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var url = await DiscoverDynamoMcpUrlAsync(cancellationToken).ConfigureAwait(false);
                if (url != null)
                {
                    // A second check so a cancellation that arrives during discovery stops the SDK
                    // update.
                    cancellationToken.ThrowIfCancellationRequested();

                    var server = new JsonValue();
                    server["url"] = url;
                    server["status"] = "running";

                    var servers = new JsonValue();
                    servers[DynamoMcpServerName] = server;

                    // The resulting shape is {"mcpServers": {"dynamo-mcp": {"url": ..., "status":
                    // "running"}}}.
                    var request = new JsonValue();
                    request["mcpServers"] = servers;

                    var errorCode = ADPDesktopSDKAPI.UpdateMCPServer(request, ADPDesktopSDKAPI.UpdateType.Add);
                    HandleErrorWithMessage(errorCode, "RegisterDynamoMcp failed");
                    return errorCode == 0 ? url : null;
                }

                // The token is passed to Task.Delay, so cancelling during the wait throws at once.
                await Task.Delay(retryDelayMs, cancellationToken).ConfigureAwait(false);
            }

            return null;
        }

        public string UnregisterMcpServers()
        {
            var servers = new JsonValue();
            // A removal names the same server key with an empty object as its value.
            servers[DynamoMcpServerName] = new JsonValue();

            var request = new JsonValue();
            request["mcpServers"] = servers;

            var errorCode = ADPDesktopSDKAPI.UpdateMCPServer(request, ADPDesktopSDKAPI.UpdateType.Remove);
            HandleErrorWithMessage(errorCode, "UnregisterMcpServers failed");
            return errorCode == 0 ? null : $"UnregisterMcpServers failed (Error code: {errorCode})";
        }

        /// <summary>
        /// Discovery failures already come back as null, which gives an empty mcpServers object.
        /// The catch handles errors while building the JSON, replacing the whole response with one
        /// entry keyed "error".
        /// </summary>
        private async Task<JsonValue> GetMcpServersResponseAsync()
        {
            var response = new JsonValue();
            try
            {
                var mcpServers = new JsonValue();
                var url = await DiscoverDynamoMcpUrlAsync().ConfigureAwait(false);
                if (url != null)
                {
                    var server = new JsonValue();
                    server["url"] = url;
                    server["status"] = "running";
                    mcpServers[DynamoMcpServerName] = server;
                }
                response["mcpServers"] = mcpServers;
            }
            catch (Exception)
            {
                response = new JsonValue();
                var error = new JsonValue();
                error["status"] = "error";
                error["message"] = "Failed to build server list";
                var mcpServers = new JsonValue();
                mcpServers["error"] = error;
                response["mcpServers"] = mcpServers;
            }
            return response;
        }

        private static async Task<string> DiscoverDynamoMcpUrlAsync(CancellationToken cancellationToken = default)
        {
            // The name carries this process's id; for example, process 4242 looks for the pipe
            // DynamoMcp.4242.
            var pipeName = $"DynamoMcp.{Environment.ProcessId}";
            // Any failure (no server, connect or read timeout, caller cancellation, bad JSON)
            // lands in the empty catch and yields null. Cancellation therefore does not throw
            // here; the retry loop's own token checks handle it.
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.Asynchronous);
                // The linked source honours both the caller's token and the local timeout; the
                // read uses a fresh source with its own timer.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectCts.CancelAfter(DynamoMcpPipeConnectTimeoutMs);
                await client.ConnectAsync(connectCts.Token).ConfigureAwait(false);

                using var buffer = new MemoryStream();
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                readCts.CancelAfter(DynamoMcpPipeReadTimeoutMs);
                await client.CopyToAsync(buffer, readCts.Token).ConfigureAwait(false);

                using var document = JsonDocument.Parse(buffer.ToArray());
                if (document.RootElement.TryGetProperty("port", out var port) && port.ValueKind == JsonValueKind.Number)
                {
                    return $"http://localhost:{port.GetInt32()}/mcp";
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public class AssistantCallbackInterface : CallbackInterface
        {
            /// <summary>
            /// Resolved through the singleton on each access.
            /// </summary>
            private AdpSdkManager _manager => AdpSdkManager.Instance;

            /// <summary>
            /// Matches message names exactly and case-sensitively. Unrecognized names keep result 2
            /// and an empty outResult.
            /// </summary>
            public override int HandleMessageFromUI(string panelId, string message, JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();
                int result = 2;

                if ("theme" == message)
                {
                    var colorScheme = ThemeManager.Instance.CurrentThemeName;
                    // Density is always answered as "high"; only the color follows the current
                    // theme.
                    var density = "high";

                    outResult["color"] = colorScheme;
                    outResult["density"] = density;

                    result = 0;
                }
                else if ("locale" == message)
                {
                    result = getLocale(out string locale);
                    // The locale string itself becomes the whole result, not a keyed field.
                    outResult = locale;
                }
                else if ("groupinfo" == message)
                {
                    // Missing keys become empty strings, so the echoed reply always has all four
                    // fields.
                    var userHubId = args.GetObjectForKey<string>("userHubId") ?? string.Empty;
                    var userHubUrn = args.GetObjectForKey<string>("userHubUrn") ?? string.Empty;
                    var projectId = args.GetObjectForKey<string>("projectId") ?? string.Empty;
                    var projectUrn = args.GetObjectForKey<string>("projectUrn") ?? string.Empty;
                    result = 0;
                    outResult["status"] = "received";
                    outResult["userHubId"] = userHubId;
                    outResult["userHubUrn"] = userHubUrn;
                    outResult["projectId"] = projectId;
                    outResult["projectUrn"] = projectUrn;
                }
                else if ("mcpServers" == message)
                {
                    // Acknowledged with 0 and an empty result.
                    result = 0;
                }
                else if ("panelReady" == message || "assistantReady" == message)
                {
                    result = 0;
                    outResult["status"] = "received";
                    _manager.OnPanelReady(message, panelId);
                }
                else if ("PanelGetProductWindowPosition" == message)
                {
                    result = panelGetProductWindowPosition(args, out outResult);
                }
                else if ("webcontaineruseraction" == message)
                {
                    result = webContainerUserAction(panelId, args, out outResult);
                }

                return result;
            }

            /// <summary>
            /// Recognizes only args whose string form is exactly "ADP_close"; anything else returns
            /// 0 with an empty result.
            /// </summary>
            private int webContainerUserAction(string panelId, JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();
                int result = 0;

                var webCommand = args.ToString();
                if (webCommand == "ADP_close")
                {
                    var param = new JsonValue();
                    param["panelId"] = panelId;
                    result = ADP_close(param, out outResult);
                }

                return result;
            }

            // handle locale request from the Assistant - answers the host's UI language
            public int getLocale(out string locale)
            {
                locale = System.Globalization.CultureInfo.CurrentUICulture.Name;
                return 0;
            }

            private int ADP_close(JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();
                //Close the currently open Panel
                var closedPanelId = args["panelId"].ToString();
                // The SDK is called directly rather than through DestroyPanel, which only knows
                // contexts, so the cache has to be cleaned by reverse lookup below.
                var result = ADPDesktopSDKAPI.PanelDestroy(closedPanelId);
                // Drop the stale panel id from AdpSdkManager's cache so subsequent ShowPanel("main")
                // calls go through the "create" branch instead of trying to show a destroyed panel.
                if (result == 0)
                {
                    // Finds the context by value. With no match, FirstOrDefault yields a default
                    // pair whose Key is null, and nothing is removed or raised.
                    var contextKey = _manager._panelIds.FirstOrDefault(kvp => kvp.Value == closedPanelId).Key;
                    if (contextKey != null)
                    {
                        _manager._panelIds.Remove(contextKey);
                        // Raised after removal, so subscribers calling GetPanelId for this context
                        // get null.
                        _manager.OnPanelClosedByNativeUI(contextKey, closedPanelId);
                    }
                }
                return result;
            }

            /// <summary>
            /// Answers with 0 and an empty result object.
            /// </summary>
            private int panelGetProductWindowPosition(JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();

                nint interopHwndKey = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                return 0;
            }
        }
    }
}
