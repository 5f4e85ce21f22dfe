using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Dynamo.Graph.Nodes;
using Dynamo.Logging;
using Dynamo.MCP;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Server;

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>The server started once, as the host starts it: view extension, loader, mcp_server/MCPServer.dll.</summary>
public sealed class ServerFixture : IDisposable
{
    private readonly McpViewExtension extension = new();
    private readonly PipeClient client;

    public ServerFixture()
    {
        Port = PipeClient.PinFreePort();

        Model = new DynamoModel();
        Model.Logger.MessageLogged += m => HostLog.Add(m.Message);
        extension.MessageLogged += m => ExtensionLog.Add(m);
        extension.Startup(new ViewStartupParams(new Version(4, 0, 0)));
        extension.Loaded(new ViewLoadedParams(new DynamoViewModel(Model)));

        client = new PipeClient();
    }

    /// <summary>The server assembly the extension's loader loaded (the player tests load another copy of it).</summary>
    public static Assembly ServerAssembly
        => (Assembly)typeof(McpServerLoader).GetField("mcpServerAssembly", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    public int Port { get; }
    public DynamoModel Model { get; }
    public List<ILogMessage> ExtensionLog { get; } = new();
    public List<string> HostLog { get; } = new();

    public JsonElement SendLine(string line) => client.SendLine(line);
    public JsonElement Request(string method, object @params = null) => client.Request(method, @params);
    public JsonElement CallTool(string name, object arguments = null) => client.CallTool(name, arguments);
    public JsonElement Initialize() => client.Initialize();

    /// <summary>Creates nodes with create_nodes (creation name, initial value) and returns their ids; every item must succeed.</summary>
    public List<string> CreateNodes(params (string Name, string Value)[] nodes)
    {
        var reply = CallTool("create_nodes", new
        {
            allowPythonNodes = true,
            nodes = nodes.Select((n, i) => new { creationName = n.Name, x = 400.0 * i, y = 0.0, initialValue = n.Value }),
        });
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        return NodeIds(reply);
    }

    public static List<string> NodeIds(JsonElement reply)
        => reply.GetProperty("result").EnumerateArray().Select(n => n.GetProperty("nodeIdentifier").GetProperty("nodeId").GetString()).ToList();

    public NodeModel Node(string id) => Model.CurrentWorkspace.Nodes.Single(n => n.GUID == Guid.Parse(id));

    public void Dispose()
    {
        client.Dispose();
        extension.Shutdown();
    }
}

/// <summary>A client of the server's request pipe; it lists the tools first, as a client does (the server resolves tool calls from that list).</summary>
public sealed class PipeClient : IDisposable
{
    private readonly NamedPipeClientStream pipe = new(".", "autodesk-dynamo-mcp-server", PipeDirection.InOut);
    private readonly StreamReader reader;
    private readonly StreamWriter writer;
    private int nextId;

    public PipeClient()
    {
        pipe.Connect(5000);
        reader = new StreamReader(pipe, Encoding.UTF8);
        writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        Request("tools/list");
    }

    /// <summary>Picks a free loopback port and pins the server's HTTP listener to it (DYNAMO_MCP_PORT).</summary>
    public static int PinFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("DYNAMO_MCP_PORT", port.ToString());
        return port;
    }

    /// <summary>Sends one line over the request pipe and returns the line that answers it.</summary>
    public JsonElement SendLine(string line)
    {
        lock (pipe)
        {
            writer.WriteLine(line);
            return JsonDocument.Parse(reader.ReadLine()!).RootElement.Clone();
        }
    }

    public JsonElement Request(string method, object @params = null)
        => SendLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = Interlocked.Increment(ref nextId), method, @params }));

    public JsonElement Initialize()
        => Request("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });

    /// <summary>Calls a tool and returns its text result parsed as JSON (or as a string when it is not JSON).</summary>
    public JsonElement CallTool(string name, object arguments = null)
    {
        var reply = Request("tools/call", new { name, arguments = arguments ?? new { } });
        var text = reply.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
        try { return JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return JsonSerializer.SerializeToElement(text); }
    }

    public void Dispose() => pipe.Dispose();
}
