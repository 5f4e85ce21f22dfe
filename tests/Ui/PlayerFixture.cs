using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Dynamo.MCP;
using Dynamo.Models;
using DynamoPlayer;

namespace Tests.Ui;

[CollectionDefinition("player")]
public class PlayerCollection : ICollectionFixture<PlayerFixture> { }

/// <summary>
/// The server started as a player add-in starts it: its own player and controller, mcp_server/MCPServer.dll in its
/// own load context, McpServerHost.Initialize(PlayerHostDynamo, DynamoController, Version); Shutdown at the end.
/// The model's folders lie in a fresh temporary folder.
/// </summary>
public sealed class PlayerFixture : IDisposable
{
    public const string HostName = "Tyto";
    private readonly Type serverHost;
    private readonly PlayerHostDynamo player;
    private readonly DynamoController controller;
    private NamedPipeClientStream pipe;
    private StreamReader reader;
    private StreamWriter writer;
    private int nextId;

    public PlayerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Environment.SetEnvironmentVariable("DYNAMO_MCP_PORT", ((IPEndPoint)probe.LocalEndpoint).Port.ToString());
        probe.Stop();

        DynamoModel.HostAnalyticsInfo = new HostAnalyticsInfo { HostName = HostName };
        Model = new DynamoModel(Root);
        player = new PlayerHostDynamoDefault(Model, new DynamoPlayerLogger<PlayerHostDynamoDefault>());
        controller = new DynamoController(new DynamoControllerImplementation(player,
            new DynamoModelWorkflows(player, new DynamoPlayerLogger<DynamoModelWorkflows>()),
            new DynamoPlayerLogger<DynamoControllerImplementation>()));
        var path = Path.Combine(Path.GetDirectoryName(typeof(McpServerLoader).Assembly.Location)!, "mcp_server", "MCPServer.dll");
        serverHost = new McpServerAssemblyLoadContext(path).LoadFromAssemblyPath(path).GetType("Dynamo.MCP.Server.McpServerHost")!;
        StartResult = Start();
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("ui-player-").FullName;
    public DynamoModel Model { get; }
    public (bool Success, string Message) StartResult { get; }

    /// <summary>Calls the player entry, then connects to the request pipe and lists the tools, as a client does.</summary>
    public (bool Success, string Message) Start()
    {
        var result = ((bool, string))serverHost.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static,
            [typeof(PlayerHostDynamo), typeof(DynamoController), typeof(Version)])!.Invoke(null, [player, controller, new Version(4, 0, 0)])!;
        pipe = new NamedPipeClientStream(".", "autodesk-dynamo-mcp-server", PipeDirection.InOut);
        pipe.Connect(5000);
        reader = new StreamReader(pipe, Encoding.UTF8);
        writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        Request("tools/list");
        return result;
    }

    public string Shutdown()
    {
        pipe.Dispose();
        return (string)serverHost.GetMethod("Shutdown")!.Invoke(null, null)!;
    }

    public JsonElement Request(string method, object @params = null)
    {
        writer.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++nextId, method, @params }));
        return JsonDocument.Parse(reader.ReadLine()!).RootElement.Clone();
    }

    /// <summary>Calls a tool and returns its text result parsed as JSON.</summary>
    public JsonElement CallTool(string name, object arguments = null)
    {
        var reply = Request("tools/call", new { name, arguments = arguments ?? new { } });
        return JsonDocument.Parse(reply.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement.Clone();
    }

    public void Dispose()
    {
        Shutdown();
        DynamoModel.HostAnalyticsInfo = default;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
