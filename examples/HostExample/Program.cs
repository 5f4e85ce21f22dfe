// Example host: does what the host program does for the extension, and no more.
//   (no option)   view extension path: Startup, then Loaded with the view model
//   --cli         CLI extension path: Startup, then Ready with CLIMode set
//   --version V   the host version passed to Startup (default 4.0.0)
// It prints every line the extension and the host's logger log, stays up until standard input closes or Ctrl+C,
// then calls Shutdown.
using Dynamo.Extensions;
using Dynamo.Logging;
using Dynamo.MCP;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;

var cli = args.Contains("--cli");
var versionIndex = Array.IndexOf(args, "--version");
var hostVersion = versionIndex >= 0 && versionIndex + 1 < args.Length ? Version.Parse(args[versionIndex + 1]) : new Version(4, 0, 0);

void Print(ILogMessage message) => Console.WriteLine($"[{message.Level}] {message.Message}");

var model = new DynamoModel { CLIMode = cli };
// The host's console shows its own log too, where the server writes its start lines.
model.Logger.MessageLogged += message => Console.WriteLine($"[host log] {message.Message}");
Action shutdown = () => { };
try
{
    if (cli)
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
