using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using Autodesk.ADPDesktopSDK;
using Dynamo.PridaTix;
using Mode = Dynamo.PridaTix.AdpSdkManager.McpTransportMode;

namespace Tests.Assistant;

// The manager and the SDK are process-wide, so these tests run one at a time.
[CollectionDefinition("Assistant", DisableParallelization = true)]
public class AssistantCollection { }

[Collection("Assistant")]
public class AssistantRegistrationTests
{
    private static readonly AdpSdkManager Manager = AdpSdkManager.Instance;

    private static bool DynamoMcpRegistered => ADPDesktopSDKAPI.RegisteredMcpServers.ContainsKey("dynamo-mcp");

    // Plays the server's discovery pipe: every client gets the payload, as the server writes it.
    private static async Task ServeDiscoveryAsync(string json, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        while (!ct.IsCancellationRequested)
        {
            using var server = new NamedPipeServerStream($"DynamoMcp.{Environment.ProcessId}", PipeDirection.Out, -1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(ct);
                await server.WriteAsync(payload, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
        }
    }

    [Fact]
    public async Task WithNoServerRunning_RegistrationReportsItAndRegistersNothing()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RegistrationUtils.RegisterDynamoMcpAsync(1));

        Assert.Contains("DynamoMCP was not found", error.Message);
        Assert.False(DynamoMcpRegistered);
    }

    [Fact]
    public async Task DiscoveredServer_IsRegisteredByUrl_WhenHttpIsAsked_OrTheInProcessRouteFails_AndUnregistered()
    {
        var logs = new ConcurrentQueue<string>();
        Manager.LogAction = logs.Enqueue;
        using var cts = new CancellationTokenSource();
        var serving = Task.Run(() => ServeDiscoveryAsync("{\"port\":8123,\"rpcPipe\":\"dynamo-mcp-test-absent\"}", cts.Token));
        try
        {
            Environment.SetEnvironmentVariable(AdpSdkManager.McpTransportEnvironmentVariable, "http");
            Assert.Equal("http://localhost:8123/mcp", await Manager.RegisterDynamoMcpWithRetryAsync(3, 100));
            Assert.Contains("\"url\":\"http://localhost:8123/mcp\"", ADPDesktopSDKAPI.RegisteredMcpServers["dynamo-mcp"]);
            Assert.Null(Manager.UnregisterMcpServers());
            Assert.False(DynamoMcpRegistered);
            Assert.DoesNotContain(logs, l => l.Contains("in-process"));

            // Auto: the in-process entry is registered and probed; no request pipe answers, so the
            // entry is taken back and the URL registered instead.
            Environment.SetEnvironmentVariable(AdpSdkManager.McpTransportEnvironmentVariable, null);
            Assert.Equal("http://localhost:8123/mcp", await Manager.RegisterDynamoMcpWithRetryAsync(3, 100));
            Assert.True(logs.Any(l => l.Contains("self-check failed (ExecuteMessageFromUI returned")), string.Join("\n", logs));
            Assert.DoesNotContain("callback", ADPDesktopSDKAPI.RegisteredMcpServers["dynamo-mcp"]);
            RegistrationUtils.UnregisterDynamoMcp();
            Assert.False(DynamoMcpRegistered);
        }
        finally
        {
            Environment.SetEnvironmentVariable(AdpSdkManager.McpTransportEnvironmentVariable, null);
            Manager.LogAction = null;
            Manager.UnregisterMcpServers();
            cts.Cancel();
            await serving;
        }
    }

    private static int FromUI(string method, string panelId, JsonValue args, out JsonValue result) =>
        ADPDesktopSDKAPI.ExecuteMessageFromUI(new JsonValue { ["method"] = method, ["panelId"] = panelId, ["args"] = args }, out result);

    [Fact]
    public void PanelMessages_GetTheManagersAnswers()
    {
        Manager.CreateAssistantPanel("tests", new JsonValue(), IntPtr.Zero);
        var panelId = Manager.GetPanelId("tests");
        Assert.NotNull(panelId);
        string ready = null;
        (string Context, string PanelId) closed = default;
        Action<string> onReady = m => ready = m;
        Action<string, string> onClosed = (c, p) => closed = (c, p);
        Manager.PanelReady += onReady;
        Manager.PanelClosedByNativeUI += onClosed;
        try
        {
            Assert.Equal(Constant.T_OK, FromUI("theme", panelId, new JsonValue(), out var theme));
            Assert.Equal(("dark", "high"), (theme.GetObjectForKey<string>("color"), theme.GetObjectForKey<string>("density")));

            Assert.Equal(Constant.T_OK, FromUI("locale", panelId, new JsonValue(), out var locale));
            Assert.Contains(locale.ToString(), new[] { "en-US", "fr-FR", "de-DE", "es-ES", "ja-JP" });

            Assert.False(Manager.IsPanelReady);
            Assert.Equal(Constant.T_OK, FromUI("panelReady", panelId, new JsonValue(), out var readyReply));
            Assert.Equal(("panelReady", true, "received"), (ready, Manager.IsPanelReady, readyReply.GetObjectForKey<string>("status")));

            // With no in-process route registered, mcpExecute reaches the manager, which serves none.
            var servers = new JsonValue { ["mcpServers"] = new JsonValue { ["dynamo-mcp"] = new JsonValue() } };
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
            Manager.DestroyPanel("tests");
        }
    }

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
        Assert.Equal(Mode.Http, AdpSdkManager.ResolveMcpTransportMode(" HTTP "));
        Assert.Equal(Mode.InProcess, AdpSdkManager.ResolveMcpTransportMode("In-Process"));
        Assert.Equal(Mode.Auto, AdpSdkManager.ResolveMcpTransportMode("pipe"));
        Assert.Equal(Mode.Auto, AdpSdkManager.ResolveMcpTransportMode(null));

        Assert.True(AdpAssistantSdkSupport.SupportsPerServerRouting(out _));
        Assert.True(AdpAssistantSdkSupport.SupportsPerServerRouting("7.1.0.0", out _));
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
