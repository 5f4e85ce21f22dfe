using System.Reflection;
using System.Text.Json;
using Dynamo.MCP;
using Dynamo.Models;
using DynamoPlayer;
using Tests.Server;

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
    private PipeClient client;

    public PlayerFixture()
    {
        PipeClient.PinFreePort();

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
        client = new PipeClient();
        return result;
    }

    public string Shutdown()
    {
        client.Dispose();
        return (string)serverHost.GetMethod("Shutdown")!.Invoke(null, null)!;
    }

    public JsonElement CallTool(string name, object arguments = null) => client.CallTool(name, arguments);
    public JsonElement Initialize() => client.Initialize();

    public void Dispose()
    {
        Shutdown();
        DynamoModel.HostAnalyticsInfo = default;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
