/*
 * Checks the UI-bound tools on the shared server, whose host passed in a view model but never
 * showed a window. open_dynamo reports the UI as already open, while the screenshot tools report
 * that there is no view. They validate their path and size arguments first, so bad arguments get
 * their own messages.
 */
using Tests.Server;

namespace Tests.Ui;

/// <summary>The UI-bound tools where the host started the server with its view model, and no WPF runs.</summary>
[Collection("server")]
public class UiToolTests(ServerFixture server)
{
    private const string NoView = "Image capture needs the Dynamo UI; this session has no Dynamo view (headless/CLI).";

    private string Message(string tool, object args) => server.CallTool(tool, args).GetProperty("message").GetString();

    [Fact]
    public void OpenDynamoReportsTheHostUiAlreadyOpen()
    {
        var reply = server.CallTool("open_dynamo");
        Assert.True(reply.GetProperty("success").GetBoolean());
        Assert.Equal("Dynamo is already open with its UI.", reply.GetProperty("message").GetString());
    }

    [Fact]
    public void ScreenshotReportsThatThereIsNoView()
    {
        var reply = server.CallTool("export_screenshot", new { target = "background3d" });
        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.Equal(NoView, reply.GetProperty("message").GetString());
    }

    [Fact]
    public void ScreenshotRefusesBadPathsAndSizesBeforeCapturing()
    {
        // Argument checks run before the view check, so these paths get their own refusals. A path
        // that starts with / is grouped with UNC and device paths.
        foreach (var path in new[] { @"\\server\share\a.png", "/tmp/a.png" })
            Assert.StartsWith($"path '{path}' is a network (UNC) or device path", Message("export_screenshot", new { path }));
        // A bare file name is refused for having no folder, a relative one for not being absolute,
        // and a .jpg extension is refused before the path is checked at all.
        Assert.StartsWith("path 'a.png' has no folder.", Message("export_screenshot", new { path = "a.png" }));
        Assert.StartsWith("path 'shots/a.png' is not an absolute path.", Message("export_screenshot", new { path = "shots/a.png" }));
        Assert.StartsWith("path must be a .png file (got '.jpg').", Message("export_screenshot", new { path = "shots/a.jpg" }));

        // 63 and 16385 lie just outside 64..16384. The values 0, 64 and 16384 pass validation and
        // only fail on the missing view.
        foreach (var maxDimension in new[] { 63, 16385 })
            Assert.Equal("maxDimension must be 0 (full resolution) or between 64 and 16384.", Message("export_screenshot", new { maxDimension }));
        foreach (var maxDimension in new[] { 0, 64, 16384 })
            Assert.Equal(NoView, Message("export_screenshot", new { maxDimension }));
    }

    [Fact]
    public void NodeHelpDocScreenshotWithoutAViewIsRefused()
    {
        // includeScreenshot is left out here, unlike in the player test, which passes "none", and
        // the call is expected to be refused for lack of a view.
        var reply = Message("export_node_help_doc", new { nodeName = "DSCore.Math.Add", description = "Adds.", includeExampleGraph = false });
        Assert.StartsWith("export_node_help_doc needs the Dynamo UI for screenshots", reply);
    }
}
