using System.Text.Json;
using Dynamo.Graph.Workspaces;
using Tests.Server;

namespace Tests.Run;

/// <summary>Running graphs and graph files through the server: run modes, cancel, output values, open/insert/save, player, layout, profile.</summary>
[Collection("server")]
public class RunTests(ServerFixture server)
{
    /// <summary>
    /// Builds a GUID with n in hex as its last group, e.g. G(33) ends in 000000000021. Every id in
    /// the graph shares the 00000000- prefix, which the insert test uses to tell original nodes
    /// from inserted ones.
    /// </summary>
    static string G(int n) => $"00000000-0000-0000-0000-{n:x12}";

    /// <summary>2 + 3 (an input and an output), and a subtraction missing its second input.</summary>
    static string AddGraph(string runType = "Automatic", string extraNode = "") => $$"""
        {"Name":"Add","Nodes":[
          {"ConcreteType":"CoreNodeModels.Input.DoubleInput, DynamoCore","Id":"{{G(1)}}","Inputs":[],"Outputs":[{"Id":"{{G(11)}}","Name":""}],"InputValue":2},
          {"ConcreteType":"CoreNodeModels.Input.DoubleInput, DynamoCore","Id":"{{G(2)}}","Inputs":[],"Outputs":[{"Id":"{{G(21)}}","Name":""}],"InputValue":3},
          {"ConcreteType":"Dynamo.Graph.Nodes.ZeroTouch.DSFunction, DynamoCore","FunctionSignature":"+@var[]..[],var[]..[]","Id":"{{G(3)}}",
           "Inputs":[{"Id":"{{G(31)}}","Name":"x"},{"Id":"{{G(32)}}","Name":"y"}],"Outputs":[{"Id":"{{G(33)}}","Name":"var"}]},
          {"ConcreteType":"Dynamo.Graph.Nodes.ZeroTouch.DSFunction, DynamoCore","FunctionSignature":"-@var,var","Id":"{{G(4)}}",
           "Inputs":[{"Id":"{{G(41)}}","Name":"x"},{"Id":"{{G(42)}}","Name":"y"}],"Outputs":[{"Id":"{{G(43)}}","Name":"var"}]}{{extraNode}}],
         "Connectors":[{"Start":"{{G(11)}}","End":"{{G(31)}}","Id":"{{G(51)}}"},{"Start":"{{G(21)}}","End":"{{G(32)}}","Id":"{{G(52)}}"},
           {"Start":"{{G(33)}}","End":"{{G(41)}}","Id":"{{G(53)}}"}],
         "Notes":[{"Id":"{{G(61)}}","Text":"a note"}],"Annotations":[{"Id":"{{G(62)}}","Title":"inputs","Nodes":["{{G(1)}}","{{G(2)}}"]}],
         "View":{"Dynamo":{"RunType":"{{runType}}","RunPeriod":"1000"},"NodeViews":[
           {"Id":"{{G(1)}}","Name":"A","X":0,"Y":0,"IsSetAsInput":true},{"Id":"{{G(2)}}","Name":"B","X":0,"Y":150},
           {"Id":"{{G(3)}}","Name":"Sum","X":250,"Y":50,"IsSetAsOutput":true},{"Id":"{{G(4)}}","Name":"Minus","X":500,"Y":50}],
          "Annotations":[{"Id":"{{G(61)}}","Left":10,"Top":-80}]} }
        """;

    // A folder of this run's own: other checkouts may run these tests at the same time.
    static readonly string Dir = Directory.CreateTempSubdirectory("run-tests-").FullName;

    /// <summary>
    /// Each call overwrites the file of the same name in this run's folder.
    /// </summary>
    string WriteGraph(string json, string name = "add.dyn")
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Clears the unsaved flag left by an earlier test before opening over it. The reply is shown
    /// if the open fails.
    /// </summary>
    JsonElement Open(string json, bool preserveRunMode = false)
    {
        var path = WriteGraph(json);
        server.Model.CurrentWorkspace.HasUnsavedChanges = false;
        var opened = server.CallTool("edit_graph_from_path", new { graphPath = path, preserveRunMode });
        Assert.True(opened.TryGetProperty("success", out var ok) && ok.GetBoolean(), opened.ToString());
        return opened;
    }

    /// <summary>
    /// Pages are numbered from 0.
    /// </summary>
    JsonElement Output(int node, int page = 0)
        => server.CallTool("get_node_output_value", new { nodeId = G(node), pageNumber = page });

    static JsonElement FirstValue(JsonElement output) => output.GetProperty("result")[0].GetProperty("outputPorts")[0].GetProperty("value");

    [Fact]
    public void RunWorkspaceComputesInDependencyOrderWarnsOfAMissingInputAndRestoresTheRunMode()
    {
        // Without preserveRunMode the graph opens in Manual, and the file's Automatic comes back
        // as previousRunMode.
        var opened = Open(AddGraph());
        Assert.Equal("Manual", opened.GetProperty("runMode").GetString());
        Assert.Equal("Automatic", opened.GetProperty("previousRunMode").GetString());
        // Nothing has run yet, so the port has no value.
        Assert.False(Output(3).GetProperty("result")[0].GetProperty("outputPorts")[0].TryGetProperty("value", out _));

        // The run happens in Manual, and Automatic is restored afterwards.
        var run = server.CallTool("run_workspace");
        Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        Assert.Equal("Manual", run.GetProperty("runMode").GetString());
        Assert.Equal("Automatic", run.GetProperty("restoredRunMode").GetString());
        // 2 + 3 = 5.
        Assert.Equal(5, FirstValue(Output(3)).GetDouble());

        var warnings = server.CallTool("get_workspace_warnings").GetProperty("result").GetProperty("warnings");
        // Only the subtraction warns. Its y input, index 1, is unconnected.
        var minus = Assert.Single(warnings.EnumerateArray());
        Assert.Equal(G(4), minus.GetProperty("nodeIdentifier").GetProperty("nodeId").GetString());
        Assert.Contains("y", minus.GetProperty("message").GetString());
        Assert.Equal(1, minus.GetProperty("missingInputPortIndices")[0].GetInt32());

        // Once restored, a second run restores nothing; in Automatic run_workspace only reads the state.
        var again = server.CallTool("run_workspace");
        Assert.Equal("Automatic", again.GetProperty("runMode").GetString());
        Assert.False(again.TryGetProperty("restoredRunMode", out _));
        // In Automatic the reply carries the outputs under Info.Outputs.
        Assert.Equal(5, again.GetProperty("result").GetProperty("Info").GetProperty("Outputs")[0].GetProperty("Value").GetDouble());
    }

    [Fact]
    public void OutputFollowsAnInputChangeInAutomaticButWaitsForARunInManual()
    {
        // preserveRunMode keeps Automatic, so the graph runs as it opens.
        Open(AddGraph(), preserveRunMode: true);
        Assert.Equal(5, FirstValue(Output(3)).GetDouble());
        server.CallTool("set_node_value", new { updateData = new[] { new { nodeId = G(1), value = "7" } } });
        // In Automatic the new input reruns the graph: 7 + 3 = 10.
        Assert.Equal(10, FirstValue(Output(3)).GetDouble());

        Assert.True(server.CallTool("set_run_mode", new { runMode = "Manual" }).GetProperty("success").GetBoolean());
        server.CallTool("set_node_value", new { updateData = new[] { new { nodeId = G(1), value = "1" } } });
        // In Manual the old 10 stays until a run, which then gives 1 + 3 = 4.
        Assert.Equal(10, FirstValue(Output(3)).GetDouble());
        server.CallTool("run_workspace");
        Assert.Equal(4, FirstValue(Output(3)).GetDouble());
    }

    [Fact]
    public void SetRunModeTakesManualOrAutomaticOnly()
    {
        Open(AddGraph());
        // The mode name is matched without regard to case.
        var set = server.CallTool("set_run_mode", new { runMode = "automatic" });
        Assert.True(set.GetProperty("success").GetBoolean(), set.ToString());
        // Switching to Automatic runs the graph at once.
        Assert.Equal(5, FirstValue(Output(3)).GetDouble());
        Assert.Contains("already", server.CallTool("set_run_mode", new { runMode = "Automatic" }).GetProperty("message").GetString());
        // Periodic is refused along with unknown names, and the run type stays Automatic.
        Assert.False(server.CallTool("set_run_mode", new { runMode = "Periodic" }).GetProperty("success").GetBoolean());
        Assert.False(server.CallTool("set_run_mode", new { runMode = "Sometimes" }).GetProperty("success").GetBoolean());
        Assert.Equal(Dynamo.Models.RunType.Automatic, ((HomeWorkspaceModel)server.Model.CurrentWorkspace).RunSettings.RunType);
    }

    [Fact]
    public void OutputValuesArePagedBatchedAndShaped()
    {
        var numbers = string.Join(",", Enumerable.Range(1, 40));
        var codeBlocks = $$"""
            ,{"ConcreteType":"Dynamo.Graph.Nodes.CodeBlockNodeModel, DynamoCore","Id":"{{G(5)}}","Code":"[{{numbers}}];",
              "Inputs":[],"Outputs":[{"Id":"{{G(71)}}","Name":""}]},
             {"ConcreteType":"Dynamo.Graph.Nodes.CodeBlockNodeModel, DynamoCore","Id":"{{G(6)}}","Code":"a = \"n\" + 4;\na + 2 * 3;",
              "Inputs":[],"Outputs":[{"Id":"{{G(81)}}","Name":""},{"Id":"{{G(82)}}","Name":""}]}
            """;
        Open(AddGraph(extraNode: codeBlocks));
        server.CallTool("run_workspace");

        var first = Output(5);
        // Pages hold 30 values: page 0 is 1..30 and page 1 is 31..40. totalPages appears only on
        // the first page.
        Assert.Equal(2, first.GetProperty("totalPages").GetInt32());
        Assert.Equal(Enumerable.Range(1, 30), FirstValue(first).EnumerateArray().Select(v => v.GetInt32()));
        Assert.Equal(31, FirstValue(Output(5, 1))[0].GetInt32());
        Assert.False(Output(5, 1).TryGetProperty("totalPages", out _));
        // A negative page is refused.
        Assert.False(Output(5, -1).GetProperty("success").GetBoolean());
        // "n" + 4 gives "n4". 2 * 3 binds first, so a + 6 gives "n46".
        Assert.Equal("[\"n4\",\"n46\"]", FirstValue(Output(6)).GetRawText());

        var batch = server.CallTool("get_node_output_values", new { nodeIds = new[] { G(3), G(99) } });
        // One unknown id makes the batch report failure, yet the found node still comes back.
        Assert.False(batch.GetProperty("success").GetBoolean());
        Assert.True(batch.GetProperty("result").GetProperty(G(3)).GetProperty("found").GetBoolean());
        Assert.False(batch.GetProperty("result").GetProperty(G(99)).GetProperty("found").GetBoolean());

        Assert.Equal(5, FirstValue(server.CallTool("get_node_output_values_shapes", new { nodeId = G(3) })).GetDouble());
        // A single value is returned as is; a 40-item list is summarized by its count.
        Assert.Equal(40, FirstValue(server.CallTool("get_node_output_values_shapes", new { nodeId = G(5) })).GetProperty("count").GetInt32());
    }

    [Fact]
    public void CodeBlocksMadeThroughTheToolsRunPastTheServersCommentLine()
    {
        Open(AddGraph());
        // Three hard cases: several statements, a block comment across lines, and "//" inside a
        // string.
        var ids = server.CreateNodes(("CodeBlockNodeModel", "a = 10;\nb = [a, a * 2, \"x\"];"), ("CodeBlockNodeModel", "1 + 2; /* a\nsum */"),
            ("CodeBlockNodeModel", "s = \"a//b\";"));
        // The server puts a comment line at the start of the code, and the blocks must still run
        // past it.
        Assert.StartsWith("//", ((Dynamo.Graph.Nodes.CodeBlockNodeModel)server.Node(ids[0])).Code);
        server.CallTool("run_workspace");

        var values = server.CallTool("get_node_output_values", new { nodeIds = ids }).GetProperty("result");
        var blocks = ids.Select(id => values.GetProperty(id)).ToList();
        Assert.All(blocks, b => Assert.Equal("Active", b.GetProperty("nodeState").GetProperty("state").GetString()));
        Assert.Equal("[10,[10,20,\"x\"]]", b(0).GetRawText());
        Assert.Equal(3, b(1).GetDouble());
        Assert.Equal("a//b", b(2).GetString());
        JsonElement b(int i) => blocks[i].GetProperty("outputPorts")[0].GetProperty("value");
    }

    [Fact]
    public async Task CancelRunStopsARunInProgressAndMarksValuesStaleUntilACleanRun()
    {
        Open(AddGraph());
        // Nothing is running, so nothing is cancelled, though cancelling is supported.
        var idle = server.CallTool("cancel_run");
        Assert.False(idle.GetProperty("cancelled").GetBoolean());
        Assert.True(idle.GetProperty("cancellationSupported").GetBoolean());

        // Hold the run inside the first node while a second client cancels it.
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var first = server.Node(G(1));
        // The 5 s timeout keeps the run from hanging if the test fails before release is set.
        Action<Dynamo.Graph.Nodes.NodeModel> hold = _ => { entered.Set(); release.Wait(5000); };
        first.NodeExecutionBegin += hold;
        JsonElement cancel, cancelled;
        // The handler is removed in finally, so later runs are not held.
        try
        {
            var run = Task.Run(() => server.CallTool("run_workspace"));
            // Cancel only after the run is known to be inside the first node.
            Assert.True(entered.Wait(5000));
            // The cancel goes through a second client while the first call is still in flight.
            using (var second = new PipeClient()) cancel = second.CallTool("cancel_run");
            release.Set();
            cancelled = await run;
        }
        finally { first.NodeExecutionBegin -= hold; }
        Assert.True(cancel.GetProperty("cancelled").GetBoolean(), cancel.ToString());
        Assert.False(cancelled.GetProperty("success").GetBoolean());
        Assert.True(cancelled.GetProperty("potentiallyStale").GetBoolean());
        // A cancelled run restores no run mode.
        Assert.Equal("Manual", ((HomeWorkspaceModel)server.Model.CurrentWorkspace).RunSettings.RunType.ToString());
        var stale = server.CallTool("get_node_output_values", new { nodeIds = new[] { G(3) } });
        Assert.Contains("runCancelled", stale.GetProperty("result").GetProperty(G(3)).GetProperty("staleReasons").ToString());

        // A clean run clears the stale marks.
        Assert.False(server.CallTool("run_workspace").GetProperty("potentiallyStale").GetBoolean());
        Assert.False(Output(3).GetProperty("potentiallyStale").GetBoolean());
    }

    [Fact]
    public void SavedGraphOpensAgainWithTheSameNodesWiresAndPositions()
    {
        Open(AddGraph());
        // The file name gets a suffix, so only the "saved_" prefix is fixed.
        var saved = server.CallTool("save_workspace_to_path", new { directory = Dir, filename = "saved" });
        Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
        var path = saved.GetProperty("result").GetProperty("filePath").GetString()!;
        Assert.StartsWith(Path.Combine(Dir, "saved_"), path);
        Assert.Equal(path, server.Model.CurrentWorkspace.FileName);

        var fresh = server.CallTool("new_workspace");
        Assert.True(fresh.GetProperty("success").GetBoolean(), fresh.ToString());
        Assert.Empty(server.Model.CurrentWorkspace.Nodes);

        Assert.True(server.CallTool("edit_graph_from_path", new { graphPath = path }).GetProperty("success").GetBoolean());
        var ws = server.Model.CurrentWorkspace;
        // Ids and node order survive the round trip.
        Assert.Equal(Enumerable.Range(1, 4).Select(G), ws.Nodes.Select(n => n.GUID.ToString()));
        Assert.Equal(3, ws.Connectors.Count());
        var sum = server.Node(G(3));
        Assert.Equal((250.0, 50.0, "Sum"), (sum.X, sum.Y, sum.Name));
        // The note's Y comes from Top in the file's view section.
        Assert.Equal(("a note", -80.0), ws.Notes.Select(n => (n.Text, n.Y)).Single());
        Assert.Equal(("inputs", 2), ws.Annotations.Select(g => (g.AnnotationText, g.Nodes.Count())).Single());
        Assert.Equal(5, server.CallTool("run_graph_from_path", new { graphPath = path })
            .GetProperty("result").GetProperty("Info").GetProperty("Outputs")[0].GetProperty("Value").GetDouble());

        // save_workspace re-saves in place with no arguments; a relative folder is refused by both tools.
        var resaved = server.CallTool("save_workspace");
        Assert.True(resaved.GetProperty("success").GetBoolean(), resaved.ToString());
        Assert.Equal(path, resaved.GetProperty("result").GetProperty("filePath").GetString());
        // "graphs" is a relative folder.
        Assert.False(server.CallTool("save_workspace_to_path", new { directory = "graphs" }).GetProperty("success").GetBoolean());
        Assert.False(server.CallTool("save_workspace", new { filename = "x", directory = "graphs" }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void NewWorkspaceRefusesUnsavedChanges()
    {
        Open(AddGraph());
        // Set by hand; finally clears it so later opens are not blocked by it.
        server.Model.CurrentWorkspace.HasUnsavedChanges = true;
        try
        {
            Assert.False(server.CallTool("new_workspace").GetProperty("success").GetBoolean());
            Assert.NotEmpty(server.Model.CurrentWorkspace.Nodes);
        }
        finally { server.Model.CurrentWorkspace.HasUnsavedChanges = false; }
    }

    [Fact]
    public void InsertedGraphLandsBesideWithFreshIdsAndIsStaleUntilRun()
    {
        // The file is Manual, so inserting does not trigger a run; the run here leaves the
        // original nodes fresh.
        Open(AddGraph("Manual"));
        server.CallTool("run_workspace");
        var path = WriteGraph(AddGraph(), "insert.dyn");
        var inserted = server.CallTool("insert_graph_from_path", new { graphPath = path });
        Assert.True(inserted.GetProperty("success").GetBoolean(), inserted.ToString());
        var ws = server.Model.CurrentWorkspace;
        // Inserted nodes get new ids, so they lack the shared prefix.
        var added = ws.Nodes.Where(n => !n.GUID.ToString().StartsWith("00000000-")).ToList();
        Assert.Equal(4, added.Count);
        // The originals span X from 0 to 500, so the inserted copy lands to their right.
        Assert.True(added.Min(n => n.X) > 500);
        // 3 original wires plus 3 inserted.
        Assert.Equal(6, ws.Connectors.Count());

        var ids = new[] { G(3), added[2].GUID.ToString() };
        var values = server.CallTool("get_node_output_values", new { nodeIds = ids }).GetProperty("result");
        Assert.False(values.GetProperty(ids[0]).GetProperty("potentiallyStale").GetBoolean());
        // The inserted nodes have not run since they were added.
        Assert.Contains("editedSinceLastRun", values.GetProperty(ids[1]).GetProperty("staleReasons").ToString());

        Assert.False(server.CallTool("insert_graph_from_path", new { graphPath = Path.Combine(Dir, "none.dyn") }).GetProperty("success").GetBoolean());
        Assert.Contains("not found", server.CallTool("edit_graph_from_path", new { graphPath = Path.Combine(Dir, "none.dyn") }).GetProperty("message").GetString());
    }

    [Fact]
    public void PlayerRunsAndDescribesGraphsFromPathOrJson()
    {
        var json = AddGraph();
        var path = WriteGraph(json, "player.dyn");
        var info = server.CallTool("get_graph_info_from_path", new { graphPath = path }).GetProperty("result");
        Assert.Equal(G(1), info.GetProperty("Inputs")[0].GetProperty("Id").GetString());
        Assert.Equal("Sum", info.GetProperty("Outputs")[0].GetProperty("Name").GetString());
        Assert.Equal("A", server.CallTool("get_graph_info_from_json", new { graphJson = json })
            .GetProperty("result").GetProperty("Inputs")[0].GetProperty("Name").GetString());

        // Inputs are passed as a JSON string, not as an array.
        var inputs = JsonSerializer.Serialize(new[] { new { nodeId = G(1), value = 10 } });
        var run = server.CallTool("run_graph_from_json", new { graphJson = json, inputs });
        Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        // 10 + 3 = 13.
        Assert.Equal(13, run.GetProperty("result").GetProperty("Info").GetProperty("Outputs")[0].GetProperty("Value").GetDouble());
        // Running from JSON leaves the open workspace unmarked.
        Assert.False(server.Model.CurrentWorkspace.HasUnsavedChanges);
        // The subtraction's missing input makes the status Warning.
        Assert.Equal("Warning", run.GetProperty("result").GetProperty("Info").GetProperty("Status").GetString());

        Assert.Contains("not found", server.CallTool("run_graph_from_path", new { graphPath = Path.Combine(Dir, "none.dyn") }).GetProperty("message").GetString());
        Assert.False(server.CallTool("get_graph_info_from_path", new { graphPath = Path.Combine(Dir, "none.dyn") }).GetProperty("success").GetBoolean());
        Assert.False(server.CallTool("run_graph_from_json", new { graphJson = "[1]" }).GetProperty("success").GetBoolean());
        var badInput = JsonSerializer.Serialize(new[] { new { nodeId = G(3), value = 1 } });
        // G(3) is the Sum node, an output.
        Assert.Contains("not an input", server.CallTool("run_graph_from_path", new { graphPath = path, inputs = badInput }).GetProperty("message").GetString());
    }

    [Fact]
    public void AutoLayoutMovesOverlappingNodesApart()
    {
        Open(AddGraph());
        var all = server.CallTool("auto_layout_workspace", new { resetPositions = true });
        Assert.True(all.GetProperty("success").GetBoolean(), all.ToString());
        Assert.Equal(0, all.GetProperty("result").GetProperty("overlapCount").GetInt32());
        Assert.True(all.GetProperty("result").GetProperty("nodesMoved").GetInt32() >= 3);

        // A scoped layout leaves the other nodes where they are.
        var sum = server.Node(G(3));
        var (x, y) = (sum.X, sum.Y);
        var scoped = server.CallTool("auto_layout_workspace", new { resetPositions = true, nodeIds = new[] { G(1), G(2) } });
        Assert.Equal(0, scoped.GetProperty("result").GetProperty("overlapCount").GetInt32());
        Assert.Equal((x, y), (sum.X, sum.Y));

        // A list where no id names a node lays nothing out, not the whole workspace.
        sum.X += 500;
        server.CallTool("auto_layout_workspace", new { nodeIds = new[] { Guid.NewGuid().ToString() } });
        Assert.Equal(x + 500, sum.X);
    }

    [Fact]
    public void ProfileWorkspaceNeedsApprovalAndListsNodeTimes()
    {
        Open(AddGraph(), preserveRunMode: true);
        // Without approved = true, profiling is refused.
        Assert.False(server.CallTool("profile_workspace").GetProperty("success").GetBoolean());
        var profile = server.CallTool("profile_workspace", new { approved = true, topN = 2 });
        Assert.True(profile.GetProperty("success").GetBoolean(), profile.ToString());
        var result = profile.GetProperty("result");
        Assert.Equal(2, result.GetProperty("slowestNodes").GetArrayLength());
        // Profiling switched the Automatic graph to Manual, leaves it there, and turns profiling
        // off afterwards.
        Assert.True(result.GetProperty("runModeSwitched").GetBoolean());
        Assert.Equal(Dynamo.Models.RunType.Manual, ((HomeWorkspaceModel)server.Model.CurrentWorkspace).RunSettings.RunType);
        Assert.False(server.Model.EngineController.IsProfilingEnabled);
    }
}
