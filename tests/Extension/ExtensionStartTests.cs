using System.Reflection;
using System.Runtime.Loader;
using Dynamo.Extensions;
using Dynamo.Logging;
using Dynamo.MCP;
using Dynamo.Models;
using Dynamo.Wpf.Extensions;

namespace Tests.Extension;

public class ExtensionStartTests
{
    /// <summary>
    /// Version 3.9 is below 4.0, so startup must log exactly one entry, an error, and nothing more.
    /// </summary>
    [Fact]
    public void ViewExtensionRefusesHostBelowFour()
    {
        var extension = new McpViewExtension();
        var lines = new List<ILogMessage>();
        extension.MessageLogged += lines.Add;

        extension.Startup(new ViewStartupParams(new Version(3, 9, 0)));

        var line = Assert.Single(lines);
        Assert.Equal(LogLevel.Error, line.Level);
        Assert.Contains("incompatible with this version", line.Message);
    }

    [Fact]
    public void CliExtensionWithoutWpfRuntimeDoesNotStartServer()
    {
        var extension = new McpExtension();
        var lines = new List<string>();
        extension.MessageLogged += m => lines.Add(m.Message);

        extension.Startup(new StartupParams(new Version(4, 0, 0)));
        // With CLIMode set there is no WPF runtime, so Ready has to report that the server was not
        // started.
        extension.Ready(new ReadyParams(new DynamoModel { CLIMode = true }));
        extension.Shutdown();

        Assert.Contains(lines, l => l.Contains("MCP server not started"));
    }

    [Fact]
    public void LoaderShutdownBeforeLoadHasNothingToShutDown()
    {
        // The loader keeps its state in statics; a fresh load context gives a loader that never loaded.
        var context = new AssemblyLoadContext("fresh-loader", isCollectible: true);
        try
        {
            var assembly = context.LoadFromAssemblyPath(typeof(McpServerLoader).Assembly.Location);
            // The copy in the new context is a distinct type from typeof(McpServerLoader), so it
            // can only be reached by name and reflection.
            var shutdown = assembly.GetType(typeof(McpServerLoader).FullName)!.GetMethod("Shutdown", BindingFlags.Public | BindingFlags.Static)!;
            // Shutdown before any load returns this text instead of throwing.
            Assert.Equal("MCP Server was not loaded by the extension; nothing to shut down", shutdown.Invoke(null, null));
        }
        finally { context.Unload(); }
    }
}
