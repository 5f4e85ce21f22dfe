// Example host: does what the host program does for the extension, and no more.
//   (no option)   view extension path: Startup, then Loaded with the view model
//   --cli         CLI extension path: Startup, then Ready with CLIMode set
//   --player      player add-in path: no extension; the add-in creates the player and its controller and starts the
//                 server with them (--host NAME: the host name the host's start-up reports, default one open_dynamo opens)
//   --version V   the host version passed to Startup (default 4.0.0)
// It prints every line the extension and the host's logger log, stays up until standard input closes or Ctrl+C,
// then calls Shutdown.
using System.Reflection;
using Dynamo.Extensions;
using Dynamo.Logging;
using Dynamo.MCP;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using DynamoPlayer;

var cli = args.Contains("--cli");
var player = args.Contains("--player");
var hostIndex = Array.IndexOf(args, "--host");
var hostName = hostIndex >= 0 && hostIndex + 1 < args.Length ? args[hostIndex + 1] : "Tyto";
var versionIndex = Array.IndexOf(args, "--version");
var hostVersion = versionIndex >= 0 && versionIndex + 1 < args.Length ? Version.Parse(args[versionIndex + 1]) : new Version(4, 0, 0);

void Print(ILogMessage message) => Console.WriteLine($"[{message.Level}] {message.Message}");

var model = new DynamoModel { CLIMode = cli };
// The host's console shows its own log too, where the server writes its start lines.
model.Logger.MessageLogged += message => Console.WriteLine($"[host log] {message.Message}");
Action shutdown = () => { };
try
{
    if (player)
    {
        // The host's start-up names the host; the server reads the name to know whether it can open the UI.
        DynamoModel.HostAnalyticsInfo = new HostAnalyticsInfo { HostName = hostName };
        var playerHost = new PlayerHostDynamoDefault(model, new DynamoPlayerLogger<PlayerHostDynamoDefault>());
        var controller = new DynamoController(new DynamoControllerImplementation(playerHost,
            new DynamoModelWorkflows(playerHost, new DynamoPlayerLogger<DynamoModelWorkflows>()),
            new DynamoPlayerLogger<DynamoControllerImplementation>()));
        // The add-in loads the server as the extension's loader does: mcp_server/MCPServer.dll in its own load
        // context, so the server's private packages stay apart while the host's types stay shared; hence reflection.
        var serverPath = Path.Combine(Path.GetDirectoryName(typeof(McpServerAssemblyLoadContext).Assembly.Location)!,
            "mcp_server", "MCPServer.dll");
        var serverHost = new McpServerAssemblyLoadContext(serverPath).LoadFromAssemblyPath(serverPath)
            .GetType("Dynamo.MCP.Server.McpServerHost")!;
        var (started, message) = ((bool, string))serverHost.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static,
            [typeof(PlayerHostDynamo), typeof(DynamoController), typeof(Version)])!.Invoke(null, [playerHost, controller, hostVersion])!;
        Console.WriteLine($"[add-in] {(started ? "started" : "failed")}: {message}");
        shutdown = () => Console.WriteLine($"[add-in] {serverHost.GetMethod("Shutdown")!.Invoke(null, null)}");
    }
    else if (cli)
    {
        var extension = new McpExtension();
        extension.MessageLogged += Print;
        shutdown = extension.Shutdown;
        extension.Startup(new StartupParams(hostVersion));
        extension.Ready(new ReadyParams(model));
    }
    else
    {
        var extension = new McpViewExtension();
        extension.MessageLogged += Print;
        shutdown = extension.Shutdown;
        extension.Startup(new ViewStartupParams(hostVersion));
        extension.Loaded(new ViewLoadedParams(new DynamoViewModel(model)));
    }
}
catch (Exception ex)
{
    // The extension logs and rethrows; the host reports it and goes on without the extension.
    Console.WriteLine($"[host] extension failed to load: {ex.Message}");
}

Console.WriteLine("[host] running; close standard input or press Ctrl+C to shut down");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
stop.Wait();
shutdown();
Console.WriteLine("[host] shut down");
return 0;
