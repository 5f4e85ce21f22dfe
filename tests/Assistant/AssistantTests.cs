using System.Collections.Concurrent;
using System.Text;
using Autodesk.ADPDesktopSDK;
using Dynamo.PridaTix;
using Tests.Server;
using Mode = Dynamo.PridaTix.AdpSdkManager.McpTransportMode;

namespace Tests.Assistant;

// The manager and the SDK are process-wide, so these tests run one at a time.
[CollectionDefinition("Assistant", DisableParallelization = true)]
public class AssistantCollection { }

[Collection("Assistant")]
public class AssistantRegistrationTests
{
    private static readonly AdpSdkManager Manager = AdpSdkManager.Instance;

    /// <summary>
    /// Reads the SDK's own registry, so it shows what the SDK holds under "dynamo-mcp", whatever
    /// the manager believes.
    /// </summary>
    private static bool DynamoMcpRegistered => ADPDesktopSDKAPI.RegisteredMcpServers.ContainsKey("dynamo-mcp");

    [Fact]
    public async Task WithNoServerRunning_RegistrationReportsItAndRegistersNothing()
    {
        // One attempt keeps the failed discovery short; no server is started for this collection,
        // so none should be found.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RegistrationUtils.RegisterDynamoMcpAsync(1));

        Assert.Contains("DynamoMCP was not found", error.Message);
        Assert.False(DynamoMcpRegistered);
    }

    /// <summary>
    /// Builds the message shape the SDK dispatches on; returns its status code and puts the reply
    /// in result.
    /// </summary>
    internal static int FromUI(string method, string panelId, JsonValue args, out JsonValue result) =>
        ADPDesktopSDKAPI.ExecuteMessageFromUI(new JsonValue { ["method"] = method, ["panelId"] = panelId, ["args"] = args }, out result);

    [Fact]
    public void PanelMessages_GetTheManagersAnswers()
    {
        Manager.CreateAssistantPanel("tests", new JsonValue(), IntPtr.Zero);
        var panelId = Manager.GetPanelId("tests");
        Assert.NotNull(panelId);
        string ready = null;
        (string Context, string PanelId) closed = default;
        // The manager is process-wide, so these handlers are removed in the finally block; left
        // attached, they would write into this finished test's locals.
        Action<string> onReady = m => ready = m;
        Action<string, string> onClosed = (c, p) => closed = (c, p);
        Manager.PanelReady += onReady;
        Manager.PanelClosedByNativeUI += onClosed;
        try
        {
            Assert.Equal(Constant.T_OK, FromUI("theme", panelId, new JsonValue(), out var theme));
            Assert.Equal(("dark", "high"), (theme.GetObjectForKey<string>("color"), theme.GetObjectForKey<string>("density")));

            Assert.Equal(Constant.T_OK, FromUI("locale", panelId, new JsonValue(), out var locale));
            // Compared with the current UI culture, so the check holds whatever culture the runner
            // uses.
            Assert.Equal(System.Globalization.CultureInfo.CurrentUICulture.Name, locale.ToString());

            // Must be false until the panelReady message arrives, which shows that creating the
            // panel alone does not set it.
            Assert.False(Manager.IsPanelReady);
            Assert.Equal(Constant.T_OK, FromUI("panelReady", panelId, new JsonValue(), out var readyReply));
            Assert.Equal(("panelReady", true, "received"), (ready, Manager.IsPanelReady, readyReply.GetObjectForKey<string>("status")));

            // With no in-process route registered, mcpExecute reaches the manager, which serves none.
            var servers = new JsonValue { ["mcpServers"] = new JsonValue { ["dynamo-mcp"] = new JsonValue() } };
            // A call the manager serves no route for gives status 3 and a JSON-RPC error; -32601
            // is JSON-RPC's "method not found". An unknown message gives 2 instead.
            Assert.Equal(3, FromUI("mcpExecute", panelId, servers, out var mcp));
            Assert.Equal(-32601, mcp["error"].GetObjectForKey<int>("code"));
            Assert.Equal(2, FromUI("no-such-message", panelId, new JsonValue(), out _));

            // The panel's own close button: the panel is destroyed and its context forgotten.
            Assert.Equal(Constant.T_OK, FromUI("webcontaineruseraction", panelId, "ADP_close", out _));
            Assert.Equal(("tests", panelId), closed);
            Assert.Null(Manager.GetPanelId("tests"));
            Assert.Equal(Constant.T_NOT_FOUND, ADPDesktopSDKAPI.PanelShow(panelId, true));
        }
        finally
        {
            Manager.PanelReady -= onReady;
            Manager.PanelClosedByNativeUI -= onClosed;
            // Runs even when an assertion fails before the close, so no "tests" panel outlives the
            // test.
            Manager.DestroyPanel("tests");
        }
    }

    /// <summary>
    /// A port given as a string voids the whole payload, pipe included, while a null port still
    /// leaves the pipe; an empty pipe name counts as no pipe.
    /// </summary>
    [Theory]
    [InlineData("{\"port\":8080,\"rpcPipe\":\"p\"}", "http://localhost:8080/mcp", "p")]
    [InlineData("{\"port\":8080,\"rpcPipe\":\"\"}", "http://localhost:8080/mcp", null)]
    [InlineData("{\"port\":null,\"rpcPipe\":\"p\"}", null, "p")]
    [InlineData("{\"port\":\"8080\",\"rpcPipe\":\"p\"}", null, null)]
    [InlineData("{}", null, null)]
    public void DiscoveryPayload_GivesTheUrlAndTheRequestPipe(string json, string url, string rpcPipe)
    {
        var endpoint = AdpSdkManager.ParseDiscoveryPayload(Encoding.UTF8.GetBytes(json));
        Assert.Equal((url, rpcPipe), (endpoint?.Url, endpoint?.RpcPipe));
    }

    [Fact]
    public void TransportChoice_AndSdkVersion_DecideTheInProcessRoute()
    {
        // The value is trimmed and case-insensitive; unknown values and null fall back to Auto
        // instead of failing.
        Assert.Equal(Mode.Http, AdpSdkManager.ResolveMcpTransportMode(" HTTP "));
        Assert.Equal(Mode.InProcess, AdpSdkManager.ResolveMcpTransportMode("In-Process"));
        Assert.Equal(Mode.Auto, AdpSdkManager.ResolveMcpTransportMode("pipe"));
        Assert.Equal(Mode.Auto, AdpSdkManager.ResolveMcpTransportMode(null));

        Assert.True(AdpAssistantSdkSupport.SupportsPerServerRouting(out _));
        Assert.True(AdpAssistantSdkSupport.SupportsPerServerRouting("7.1.0.0", out _));
        // Versions compare by number: 7.0.9 is below the 7.0.14 minimum even though "9" sorts
        // after "1" as text. A version that does not parse is refused.
        Assert.False(AdpAssistantSdkSupport.SupportsPerServerRouting("7.0.9.0", out var reason));
        Assert.Contains("7.0.14", reason);
        Assert.False(AdpAssistantSdkSupport.SupportsPerServerRouting("unknown", out _));

        // A wrapper lacking a member this build binds to is an incompatible SDK, not a passing fault.
        Assert.True(AdpWrapperCompatibility.IsBindingFailure(new MissingMethodException()));
        Assert.False(AdpWrapperCompatibility.IsBindingFailure(new InvalidOperationException()));
    }

    [Fact]
    public void InProcessActiveNotice_ReportsTheServersDecision()
    {
        string sentTo = null, sent = null;
        // The notice goes to the request pipe through the given send function, and every outcome
        // (decision, error reply, exception, timeout) becomes a log line rather than an exception.
        var stopped = AdpSdkManager.NotifyHttpMayStop("rpc", (pipe, request) =>
        {
            (sentTo, sent) = (pipe, request);
            return "{\"jsonrpc\":\"2.0\",\"result\":{\"decision\":\"http-stopped\",\"httpStopped\":true}}";
        });
        Assert.Equal("rpc", sentTo);
        Assert.Contains("\"method\":\"dynamo-mcp/inProcessActive\"", sent);
        Assert.Contains("HTTP listener is off", stopped);

        Assert.Contains("kept HTTP on (http-kept-env)", AdpSdkManager.NotifyHttpMayStop("rpc",
            (_, _) => "{\"result\":{\"decision\":\"http-kept-env\",\"httpStopped\":\"true\"}}"));
        Assert.Contains("does not support", AdpSdkManager.NotifyHttpMayStop("rpc", (_, _) => "{\"error\":{\"code\":-32601}}"));
        Assert.Contains("IOException", AdpSdkManager.NotifyHttpMayStop("rpc", (_, _) => throw new IOException("gone")));
        Assert.Contains("did not answer", AdpSdkManager.NotifyHttpMayStop("rpc",
            (_, _) => { Thread.Sleep(500); return "{}"; }, TimeSpan.FromMilliseconds(50)));
    }
}

// Registration with the server the extension started. DYNAMO_MCP_KEEP_HTTP keeps its HTTP listener on for the
// collection's other tests; the handover that stops it runs on a server of its own (below).
[Collection("server")]
public class AssistantServerRegistrationTests(ServerFixture server)
{
    private static readonly AdpSdkManager Manager = AdpSdkManager.Instance;

    internal static string Registered =>
        ADPDesktopSDKAPI.RegisteredMcpServers.TryGetValue("dynamo-mcp", out var entry) ? entry : null;

    /// <summary>Registers as the view extension does, with the two variables set; returns the manager's log.</summary>
    internal static async Task<List<string>> RegisterAsync(string transport, string keepHttp = null, int attempts = 3)
    {
        var logs = new ConcurrentQueue<string>();
        Manager.LogAction = logs.Enqueue;
        Environment.SetEnvironmentVariable(AdpSdkManager.McpTransportEnvironmentVariable, transport);
        Environment.SetEnvironmentVariable("DYNAMO_MCP_KEEP_HTTP", keepHttp);
        try { await RegistrationUtils.RegisterDynamoMcpAsync(attempts); }
        catch (InvalidOperationException ex) { logs.Enqueue(ex.Message); }
        finally
        {
            Environment.SetEnvironmentVariable(AdpSdkManager.McpTransportEnvironmentVariable, null);
            Environment.SetEnvironmentVariable("DYNAMO_MCP_KEEP_HTTP", null);
            Manager.LogAction = null;
        }
        return logs.ToList();
    }

    [Fact]
    public async Task RunningServer_IsRegisteredInProcess_TheAssistantsCallsReachIt_UntilUnregistered()
    {
        try
        {
            var log = await RegisterAsync(null, keepHttp: "1");
            Assert.Contains("dynamo-mcp registered: in-process via autodesk-dynamo-mcp-server, self-check passed", log);
            Assert.Contains(log, l => l.Contains("DynamoMCP kept HTTP on (KeptByUser)"));
            // An in-process entry holds a "callback"; a URL entry holds a "url". This is how the
            // tests tell the two modes apart.
            Assert.Contains("\"callback\"", Registered);

            // An MCP call from the Assistant goes through the bridge to the server's request pipe.
            var initialize = new JsonValue { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "initialize", ["params"] = new JsonValue
            {
                ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonValue(),
                ["clientInfo"] = new JsonValue { ["name"] = "assistant", ["version"] = "1" },
            } };
            var call = new JsonValue { ["mcpServers"] = new JsonValue { ["dynamo-mcp"] = initialize } };
            // A null panel id: the call is routed without any panel, and the reply is keyed by
            // server name.
            Assert.Equal(Constant.T_OK, AssistantRegistrationTests.FromUI("mcpExecute", null, call, out var reply));
            Assert.NotNull(reply["dynamo-mcp"]["result"]["serverInfo"].GetObjectForKey<string>("name"));
        }
        finally { RegistrationUtils.UnregisterDynamoMcp(); }
        // Reached only when the try block succeeds, so it checks that unregistering removed the
        // entry.
        Assert.Null(Registered);
    }

    [Fact]
    public async Task RunningServer_IsRegisteredByUrl_WhenHttpIsAsked_OrWhenTheInProcessProbeFails()
    {
        var url = $"http://localhost:{server.Port}/mcp";
        // DiscoverEndpoint is a static hook; it is restored in finally so the fake endpoint cannot
        // reach later tests.
        var discover = AdpSdkManager.DiscoverEndpoint;
        try
        {
            var log = await RegisterAsync("http");
            Assert.Contains("dynamo-mcp registered: " + url, log);
            Assert.Contains($"\"url\":\"{url}\"", Registered);
            Assert.DoesNotContain(log, l => l.Contains("in-process"));

            // Auto, with a request pipe that nothing serves: the probe fails, its entry is taken back, the URL registered.
            AdpSdkManager.DiscoverEndpoint = _ => Task.FromResult(new AdpSdkManager.DynamoMcpEndpoint(url, "dynamo-mcp-test-absent"));
            log = await RegisterAsync(null);
            Assert.Contains(log, l => l.Contains("self-check failed (ExecuteMessageFromUI returned"));
            Assert.Contains("dynamo-mcp registered: " + url, log);
            // The failed in-process entry must be withdrawn before the URL is registered.
            Assert.DoesNotContain("callback", Registered);
        }
        finally
        {
            AdpSdkManager.DiscoverEndpoint = discover;
            RegistrationUtils.UnregisterDynamoMcp();
        }
    }
}

// A server of its own: the in-process handover stops HTTP for the rest of the server's life.
[CollectionDefinition("server-handover")]
public class ServerHandoverCollection : ICollectionFixture<ServerFixture> { }

[Collection("server-handover")]
public class AssistantHandoverTests(ServerFixture server)
{
    [Fact]
    public async Task InProcessRegistration_TurnsTheServersHttpOff_SoNoUrlIsLeftToRegister()
    {
        try
        {
            // Auto without DYNAMO_MCP_KEEP_HTTP, so the server is free to stop its HTTP listener.
            var log = await AssistantServerRegistrationTests.RegisterAsync(null);
            Assert.Contains("dynamo-mcp registered: in-process via autodesk-dynamo-mcp-server, self-check passed", log);
            Assert.Contains("dynamo-mcp: in-process transport confirmed; DynamoMCP's HTTP listener is off.", log);
            using var http = new HttpClient();
            // The request fails to connect, not just with an error status, because the listener is
            // gone.
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync($"http://localhost:{server.Port}/mcp"));

            // HTTP mode now finds no URL; two attempts keep the retries short, and the "not found"
            // failure is caught into the log.
            log = await AssistantServerRegistrationTests.RegisterAsync("http", attempts: 2);
            Assert.Contains(log, l => l.Contains("DynamoMCP's HTTP listener is off (it was turned off earlier"));
            Assert.Contains(log, l => l.Contains("DynamoMCP was not found"));
        }
        finally { RegistrationUtils.UnregisterDynamoMcp(); }
    }
}
