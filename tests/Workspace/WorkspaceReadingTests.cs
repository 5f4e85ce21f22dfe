/*
 * Tests the read-only workspace and library tools, plus set_workspace_description, against the
 * shared server's live model. Each test seeds nodes straight into the current workspace and
 * compares the tool replies with the model's own values. The workspace is never cleared, so the
 * assertions find their own nodes by GUID or by a unique name rather than by counting everything.
 * State that a test changes, such as the file name, a node value or the selection, is reset
 * afterward.
 */
using System.Text.Json;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Selection;
using Tests.Server;

namespace Tests.Workspace;

[Collection("server")]
public class WorkspaceReadingTests(ServerFixture server)
{
    /// <summary>Puts library nodes on the workspace as the host's file opening does, and wires the first two into the third's inputs.</summary>
    private List<NodeModel> Seed(params string[] creationNames)
    {
        // Each node gets a fresh GUID, and adding it to the current workspace is what makes it
        // visible to the tools.
        var nodes = creationNames.Select(name => server.Model.CreateNodeFromNameOrType(Guid.NewGuid(), name)).ToList();
        nodes.ForEach(server.Model.CurrentWorkspace.AddNode);
        // Nodes are wired only when exactly three are seeded: outputs 0 and 1 feed inputs 0 and 1
        // of the third node, giving two connectors. With one node, as in the graph JSON test, the
        // loop body never runs. The new ConnectorModel is not stored anywhere, because
        // constructing it is expected to attach it to both ports.
        for (int i = 0; i < 2 && nodes.Count == 3; i++)
            new ConnectorModel(nodes[i].OutPorts[0], nodes[2].InPorts[i], Guid.NewGuid());
        return nodes;
    }

    private static string Message(JsonElement reply) => reply.GetProperty("message").GetString();

    private static IEnumerable<string> Strings(JsonElement array, string property)
        => array.EnumerateArray().Select(e => e.GetProperty(property).GetString());

    [Fact]
    public void WorkspaceInfoDescribesTheWorkspaceAndTheDescriptionToolChangesIt()
    {
        var nodes = Seed("CoreNodeModels.Input.DoubleInput", "CoreNodeModels.Input.DoubleInput", "DSCore.Math.Add");
        // Filtering by the seeded ids keeps nodes from other tests out of the result. Both id
        // lists are ordered before comparing, so the order of the reply does not matter.
        var info = server.CallTool("get_workspace_info", new { options = new { nodes = new { include = true, ids = nodes.Select(n => n.GUID.ToString()) }, descriptions = new { include = true } } });
        var result = info.GetProperty("result");
        Assert.Equal(nodes.Select(n => n.GUID.ToString()).Order(), result.GetProperty("nodes").EnumerateArray()
            .Select(n => n.GetProperty("nodeIdentifier").GetProperty("nodeId").GetString()).Order());
        // The check is "at least two" because earlier tests may have left wired nodes on the
        // shared workspace.
        Assert.True(result.GetProperty("summary").GetProperty("totalConnectors").GetInt32() >= 2);

        var set = server.CallTool("set_workspace_description", new { toolDescription = "adds x and y", graphDescription = "Sums two numbers" });
        Assert.True(set.GetProperty("success").GetBoolean(), Message(set));
        // Descriptions are reported for a saved workspace only.
        var workspace = server.Model.CurrentWorkspace;
        // Only a file name is set, so that the workspace counts as saved. The finally block
        // restores the empty name even if the call throws, so later tests still see an unsaved
        // workspace.
        workspace.FileName = Path.Combine(server.Model.PathManager.UserDataDirectory, "described.dyn");
        JsonElement descriptions;
        try
        {
            descriptions = server.CallTool("get_workspace_info", new { options = new { descriptions = new { include = true } } })
                .GetProperty("result").GetProperty("description");
        }
        finally
        {
            workspace.FileName = string.Empty;
        }
        Assert.Equal("Sums two numbers", descriptions.GetProperty("graphDescription").GetString());
        Assert.Equal("adds x and y", descriptions.GetProperty("toolDescription").GetString());

        // Whitespace counts as an empty description. A tool description without graphDescription
        // is refused with the isUserRequest message, even though that flag is not passed here.
        Assert.Equal("Tool description cannot be null or empty", Message(server.CallTool("set_workspace_description", new { toolDescription = " " })));
        Assert.Equal("graphDescription is required when isUserRequest is true",
            Message(server.CallTool("set_workspace_description", new { toolDescription = "t" })));
    }

    [Fact]
    public void FindNodesAndSelectionMatchTheSeededNodesAndBadFiltersAreRefused()
    {
        var nodes = Seed("CoreNodeModels.Input.StringInput", "CoreNodeModels.Input.BoolSelector", "DSCore.Math.Add");
        // The GUID suffix makes the name unique on the shared workspace, so exactly one match is
        // expected.
        nodes[0].Name = "find-me-" + Guid.NewGuid();
        var byName = server.CallTool("find_nodes", new { filters = new { name = nodes[0].Name } }).GetProperty("result");
        Assert.Equal(nodes[0].GUID.ToString(), Assert.Single(byName.EnumerateArray()).GetProperty("nodeIdentifier").GetProperty("nodeId").GetString());
        // Contains is used because other BoolSelector nodes may already be on the workspace.
        var byType = server.CallTool("find_nodes", new { filters = new { nodeType = "BoolSelector" } }).GetProperty("result");
        Assert.Contains(nodes[1].GUID.ToString(), byType.EnumerateArray().Select(n => n.GetProperty("nodeIdentifier").GetProperty("nodeId").GetString()));

        // "(" opens a group that never closes, so the regex cannot be built. minX 5 is greater
        // than maxX 1, so that box is inverted, and a box with only minX lacks the other three
        // bounds.
        Assert.StartsWith("Invalid nameRegex:", Message(server.CallTool("find_nodes", new { filters = new { nameRegex = "(" } })));
        Assert.StartsWith("boundingBox is inverted", Message(server.CallTool("find_nodes", new { filters = new { boundingBox = new { minX = 5, minY = 0, maxX = 1, maxY = 1 } } })));
        Assert.StartsWith("boundingBox needs all", Message(server.CallTool("find_nodes", new { filters = new { boundingBox = new { minX = 0 } } })));

        // DynamoSelection is a process-wide singleton, so it is cleared before the call and again
        // right after it, before any assertion can fail and leave it set.
        DynamoSelection.Instance.ClearSelection();
        DynamoSelection.Instance.Selection.Add(nodes[2]);
        var selection = server.CallTool("get_selection").GetProperty("result");
        DynamoSelection.Instance.ClearSelection();
        Assert.Equal(nodes[2].GUID.ToString(), Assert.Single(selection.GetProperty("nodes").EnumerateArray()).GetProperty("nodeIdentifier").GetProperty("nodeId").GetString());
        // The selected Add node has the two connectors that Seed made, and both are reported even
        // though their source nodes are not selected.
        Assert.Equal(2, selection.GetProperty("connectors").GetArrayLength());
    }

    [Fact]
    public void NodeLibraryAnswersSearchesAndHelp()
    {
        // One search mixes a creation name with a plain name. The Add node is matched by
        // creationName and Twice by name, and Twice is reported as a custom node.
        var found = server.CallTool("get_nodes_info", new { searchTerms = new[] { "DSCore.Math.Add", "Twice" }, fields = new[] { "ports", "source" } }).GetProperty("result").GetProperty("availableNodeInfo");
        var add = found.EnumerateArray().Single(n => n.GetProperty("creationName").GetString() == "DSCore.Math.Add");
        Assert.Equal(["x", "y"], Strings(add.GetProperty("nodeInfo").GetProperty("inputPorts"), "portName"));
        var custom = found.EnumerateArray().Single(n => n.TryGetProperty("name", out var name) && name.GetString() == "Twice");
        Assert.Equal("custom", custom.GetProperty("source").GetProperty("sourceType").GetString());
        Assert.Equal("result", Strings(custom.GetProperty("nodeInfo").GetProperty("outputPorts"), "portName").Single());

        var none = server.CallTool("get_nodes_info", new { searchTerms = new[] { "no-such-node-kind" } });
        // A term with no match still gives a reply, with a total of zero. An empty list is
        // refused, and so is a list of eleven terms, one over the limit of ten.
        Assert.Equal(0, none.GetProperty("result").GetProperty("summary").GetProperty("totalMatches").GetInt32());
        Assert.Equal("searchTerms is required and must contain at least one search term.", Message(server.CallTool("get_nodes_info", new { searchTerms = Array.Empty<string>() })));
        Assert.Equal("Too many search terms. Please provide 10 or fewer search terms.", Message(server.CallTool("get_nodes_info", new { searchTerms = Enumerable.Repeat("a", 11) })));

        var help = server.CallTool("get_node_help", new { nodeName = "DSCore.Math.Add" });
        Assert.Contains("x + y", help.GetProperty("result").GetProperty("documentation").GetString());
        Assert.StartsWith("No node help found for 'No.Such.Node'", Message(server.CallTool("get_node_help", new { nodeName = "No.Such.Node" })));
        Assert.Equal("nodeName is required.", Message(server.CallTool("get_node_help", new { nodeName = " " })));
    }

    [Fact]
    public void GraphFoldersGraphFilesAndInstallationAreReported()
    {
        var samples = server.Model.PathManager.SamplesDirectory;
        var folders = server.CallTool("get_available_graphs_folders").GetProperty("result").GetProperty("folders");
        Assert.Contains(samples, folders.EnumerateArray().Select(f => f.GetString()));

        var graphs = server.CallTool("get_graphs_info_from_path", new { path = samples, includeSubdirectories = true }).GetProperty("result");
        Assert.Contains("Adds two numbers and shows the sum.", Strings(graphs, "graphDescription"));
        // Without includeSubdirectories the search stays at the samples root and finds no graphs
        // there.
        Assert.Equal(0, server.CallTool("get_graphs_info_from_path", new { path = samples }).GetProperty("result").GetArrayLength());
        var one = Path.Combine(samples, "Basics", "AddTwoNumbers.dyn");
        Assert.Equal("Successfully read graph file: AddTwoNumbers.dyn", Message(server.CallTool("get_graphs_info_from_path", new { path = one })));
        var help = Path.Combine(server.Model.PathManager.DynamoCoreDirectory, "en-US", "fallback_docs", "DSCore.Math.Add.md");
        // A node help markdown file from the core folder serves as an existing file with the wrong
        // extension.
        Assert.StartsWith("File is not a .dyn or .dyf file", Message(server.CallTool("get_graphs_info_from_path", new { path = help })));
        Assert.StartsWith("Path does not exist", Message(server.CallTool("get_graphs_info_from_path", new { path = one + ".missing" })));
        Assert.Equal("Path cannot be null or empty", Message(server.CallTool("get_graphs_info_from_path", new { path = "" })));

        var install = server.CallTool("get_installation_info").GetProperty("result");
        Assert.StartsWith("4.0.0", install.GetProperty("coreVersion").GetString());
        Assert.Equal(server.Model.State.ToString(), install.GetProperty("dynamoState").GetString());
    }

    [Fact]
    public void GraphJsonPagesTheWorkspaceJson()
    {
        var node = (CoreNodeModels.Input.StringInput)Seed("CoreNodeModels.Input.StringInput")[0];
        // The 60,000-character value enlarges the workspace JSON. The finally block empties the
        // value again, so later reads of the shared workspace see it empty.
        node.Value = new string('v', 60_000);
        try
        {
            var first = server.CallTool("get_graph_json");
            var snapshotId = first.GetProperty("result").GetProperty("snapshotId").GetString();
            // The first call returns totalPages and a snapshotId. Every page from 0 is then
            // requested with that id and the pieces are joined, so the result parses only if the
            // pages fit together with no gaps or overlaps.
            var json = string.Concat(Enumerable.Range(0, first.GetProperty("totalPages").GetInt32()).Select(page =>
                server.CallTool("get_graph_json", new { pageNumber = page, snapshotId }).GetProperty("result").GetProperty("json").GetString()));
            var graph = JsonDocument.Parse(json).RootElement;
            // The graph JSON writes node ids in the "N" form, 32 hex digits with no hyphens, while
            // the tool replies use the default hyphenated form.
            var id = node.GUID.ToString("N");
            Assert.Equal(node.Value, graph.GetProperty("Nodes").EnumerateArray().Single(n => n.GetProperty("Id").GetString() == id).GetProperty("InputValue").GetString());
            Assert.Contains(id, Strings(graph.GetProperty("View").GetProperty("NodeViews"), "Id"));
            Assert.StartsWith("snapshotId is required for pageNumber 1", Message(server.CallTool("get_graph_json", new { pageNumber = 1 })));
        }
        finally
        {
            node.Value = string.Empty;
        }
    }

    [Fact]
    public void TailLogReturnsTheLastLinesAndFilters()
    {
        // The GUID marker keeps the filter from matching lines that other tests or runs logged.
        var marker = "read-test-" + Guid.NewGuid();
        server.Model.Logger.Log(marker + " one");
        server.Model.Logger.Log(marker + " two");
        // With lines = 1 only the newer of the two matching lines is returned, while
        // matchedLineCount still counts both. truncated is set because one matching line was left
        // out, and the file at logPath holds both lines.
        var tail = server.CallTool("tail_dynamo_log", new { options = new { filter = marker, lines = 1 } }).GetProperty("result");
        Assert.EndsWith(marker + " two", Assert.Single(tail.GetProperty("logLines").EnumerateArray()).GetString());
        Assert.Equal(2, tail.GetProperty("matchedLineCount").GetInt32());
        Assert.True(tail.GetProperty("truncated").GetBoolean());
        Assert.Contains(marker + " one", File.ReadAllText(tail.GetProperty("logPath").GetString()));
        Assert.Equal("'lines' must be greater than zero", Message(server.CallTool("tail_dynamo_log", new { options = new { lines = 0 } })));
    }

    [Fact]
    public void ResourcesReturnContentAndUnknownOnesAreNotFound()
    {
        // Read takes the text of the first content item. Error reads the JSON-RPC error message,
        // so unknown resources are expected as protocol errors rather than as tool results.
        string Read(string uri) => server.Request("resources/read", new { uri }).GetProperty("result").GetProperty("contents")[0].GetProperty("text").GetString();
        string Error(string uri) => server.Request("resources/read", new { uri }).GetProperty("error").GetProperty("message").GetString();

        Assert.Contains("(`dynamo://samples/Basics/AddTwoNumbers`) -- Adds two numbers", Read("dynamo://samples"));
        // Line endings are normalized so that the markdown comparison holds whichever newline the
        // resource uses.
        Assert.Contains("## Inputs\n\n- x: 2\n- y: 3", Read("dynamo://samples/Basics/AddTwoNumbers").ReplaceLineEndings("\n"));
        Assert.Contains("x + y", Read("dynamo://node-help/DSCore.Math.Add"));
        Assert.Contains("dynamo://designscript-guidance/lists", Read("dynamo://designscript-guidance"));
        Assert.StartsWith("# Lists", Read("dynamo://designscript-guidance/lists"));
        Assert.Equal("number", JsonDocument.Parse(Read("schemas://dynamo-types")).RootElement.GetProperty("types").GetProperty("dynamo.number").GetProperty("type").GetString());
        // A path with a ".." segment gets the same not-found message as any unknown sample.
        foreach (var uri in new[] { "dynamo://samples/Basics/NoSuchSample", "dynamo://samples/../x", "dynamo://node-help/No.Such.Node", "dynamo://designscript-guidance/no-such-topic" })
            Assert.Equal("Resource not found", Error(uri));
    }
}
