/*
 * Checks from outside, as a client would, the server the shared fixture started through the view
 * extension: the start messages in both logs, the handshake and list methods over the request
 * pipe, JSON-RPC error codes, and how the HTTP listener on the pinned port answers a caller
 * without a token. All tests in the "server" collection share that one server and workspace.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Tests.Server;

[Collection("server")]
public class ServerProtocolTests(ServerFixture server)
{
    [Fact]
    public void ExtensionStartsServerThatAnswersOverThePipe()
    {
        // The fixture subscribed to both logs before starting the extension, so the start messages
        // are already captured, and the logged URL must carry the port that PinFreePort pinned.
        Assert.Contains(server.ExtensionLog, m => m.Message.Contains("Initialized Successfully"));
        Assert.Contains(server.HostLog, l => l.Contains($"started on http://localhost:{server.Port}"));

        var init = server.Initialize();
        Assert.False(string.IsNullOrEmpty(init.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString()));
        Assert.True(init.GetProperty("result").TryGetProperty("instructions", out _));

        var tools = server.Request("tools/list").GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        Assert.Contains(tools, t => t.GetProperty("name").GetString() == "get_workspace_info" && t.TryGetProperty("inputSchema", out _));
        Assert.NotEmpty(server.Request("prompts/list").GetProperty("result").GetProperty("prompts").EnumerateArray());
        Assert.True(server.Request("resources/list").TryGetProperty("result", out _));
        Assert.True(server.Request("resources/templates/list").TryGetProperty("result", out _));
        Assert.True(server.Request("ping").TryGetProperty("result", out _));
    }

    [Fact]
    public void ProtocolErrorsGetTheirCodes()
    {
        // -32601 is JSON-RPC's method-not-found code. SendLine skips Request's serialization, so
        // the malformed text reaches the server's parser and gets the parse-error code -32700.
        Assert.Equal(-32601, server.Request("no/such/method").GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(-32700, server.SendLine("{not json").GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task HttpGateRefusesWithoutToken()
    {
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{server.Port}") };
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/mcp"))).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.GetAsync("/mcp")).StatusCode);
        var body = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}", Encoding.UTF8, "application/json");
        // A well-formed ping over HTTP is refused for lack of a token, while OPTIONS is answered
        // and GET is not allowed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/mcp", body)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/")).StatusCode);
        // The in-process handover that stops HTTP runs on a server of its own (Tests.Assistant.AssistantHandoverTests).
    }
}
