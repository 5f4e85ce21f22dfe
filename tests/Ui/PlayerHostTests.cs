/*
 * Drives the server that the player entry point started in PlayerFixture. The tests check the
 * entry's result and handshake, stopping and restarting the server, opening the player's UI on
 * request, and writing node help markdown into the fixture's temporary root. The tests share one
 * fixture and one server, so the shutdown test starts the server again before it asserts anything.
 */
using System.IO.Pipes;
using Dynamo.Models;

namespace Tests.Ui;

[Collection("player")]
public class PlayerHostTests(PlayerFixture player)
{
    [Fact]
    public void PlayerEntryStartsTheServerAndShutdownStopsIt()
    {
        Assert.True(player.StartResult.Success, player.StartResult.Message);
        var info = player.Initialize().GetProperty("result").GetProperty("serverInfo");
        Assert.Equal("autodesk-dynamo-mcp-server", info.GetProperty("name").GetString());
        // The initial context must name the host that the fixture put into HostAnalyticsInfo
        // before it created the model.
        Assert.Contains(PlayerFixture.HostName, info.GetProperty("initialContext").GetString());

        var stopped = player.Shutdown();
        Exception refused;
        // After Shutdown, connecting with a short timeout must throw, which shows that no server
        // answers on the pipe any more.
        using (var pipe = new NamedPipeClientStream(".", "autodesk-dynamo-mcp-server", PipeDirection.InOut))
            refused = Record.Exception(() => pipe.Connect(300));
        var restarted = player.Start(); // started again before any assert, for the collection's other tests
        Assert.Contains("stopped", stopped);
        Assert.NotNull(refused);
        Assert.True(restarted.Success);
    }

    [Fact]
    public void OpenDynamoStartsThePlayersUiOnce()
    {
        // The fixture builds the model with no view, so it starts UI-less; the second call checks
        // that open_dynamo does not start the UI twice.
        Assert.Equal(DynamoModel.DynamoModelState.StartedUIless, player.Model.State);

        var opened = player.CallTool("open_dynamo");
        Assert.True(opened.GetProperty("success").GetBoolean(), opened.ToString());
        Assert.StartsWith("Dynamo is open with its UI and shows your graph.", opened.GetProperty("message").GetString());
        Assert.Equal(DynamoModel.DynamoModelState.StartedUI, player.Model.State);

        var again = player.CallTool("open_dynamo");
        Assert.Equal("Dynamo is already open with its UI.", again.GetProperty("message").GetString());
    }

    [Fact]
    public void NodeHelpDocWritesTheMarkdownAndRefusesABadFolder()
    {
        var args = new { nodeName = "CoreNodeModels.Input.DoubleInput", description = "Gives a number.", includeScreenshot = "none", includeExampleGraph = false };
        var written = player.CallTool("export_node_help_doc", args);
        Assert.True(written.GetProperty("success").GetBoolean(), written.ToString());
        // With no outputDir, the test expects exactly one markdown file somewhere under the
        // fixture's temporary root.
        var doc = Assert.Single(Directory.GetFiles(player.Root, "*.md", SearchOption.AllDirectories));
        Assert.Contains("Gives a number.", File.ReadAllText(doc));

        // The relative folder "docs" is refused as not absolute, and the message lists the path
        // forms the tool accepts.
        var refused = player.CallTool("export_node_help_doc", new { args.nodeName, args.description, outputDir = "docs", args.includeScreenshot });
        Assert.Equal("outputDir 'docs' is not usable: it is not a valid absolute path. Pass an absolute folder path (Desktop/Documents aliases, %VAR% and ~ are accepted), or omit outputDir to use the default location.",
            refused.GetProperty("message").GetString());
    }
}
