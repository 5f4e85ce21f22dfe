/*
 * Drives the server's graph editing tools end to end: each test creates nodes through the fixture,
 * calls tools by name with anonymous argument objects, and checks both the JSON reply (success
 * flag, result array, errors, message) and the live node models the fixture exposes. Every class
 * in the "server" collection shares one fixture, so tests work only with the node ids they create
 * and close any undo group they open before asserting. The last test also reaches the server as a
 * second client over HTTP, with a signed token and its own session id.
 */
using System.Text.Json;
using Tests.Gate;

namespace Tests.Server;

/// <summary>Graph editing tools over the request pipe: nodes, values, properties, wires, undo.</summary>
[Collection("server")]
public class GraphEditingTests(ServerFixture server)
{
    /// <summary>
    /// Reads one node's value by sending a one-id array to get_node_value and taking the first
    /// result entry; values come back as strings, so numbers compare as text such as "7.5".
    /// </summary>
    private string Value(string id)
        => server.CallTool("get_node_value", new { nodeIds = new[] { id } }).GetProperty("result")[0].GetProperty("currentValue").GetString();

    /// <summary>
    /// Turns the whole errors element into text so a test can look for a message with Contains
    /// wherever it sits in the array.
    /// </summary>
    private static string Errors(JsonElement reply) => reply.GetProperty("errors").ToString();

    [Fact]
    public void CreateNodesMakesEachKnownItemAndReportsTheOthers()
    {
        // Six specs: five known creation names and one unknown. The Python spec and the unknown
        // name both produce errors, while the other four are still created.
        var reply = server.CallTool("create_nodes", new
        {
            nodes = new object[]
            {
                new { creationName = "DoubleInput", x = 0, y = 0, initialValue = "2" },
                new { creationName = "StringInput", x = 0, y = 200, initialValue = "text" },
                new { creationName = "CodeBlockNodeModel", x = 0, y = 400, initialValue = "a = b + 1;" },
                new { creationName = "PythonNode", x = 0, y = 600 },
                new { creationName = "DSCore.Math.Add", x = 400, y = 0 },
                new { creationName = "NoSuchNode", x = 0, y = 800 },
            },
        });

        // A partly failed batch reports success as false but still carries the created nodes in
        // result.
        Assert.False(reply.GetProperty("success").GetBoolean());
        var created = reply.GetProperty("result").EnumerateArray().ToList();
        // Four of the six come back, in request order; the library function DSCore.Math.Add is
        // reported under node type DSFunction.
        Assert.Equal(["DoubleInput", "StringInput", "CodeBlockNodeModel", "DSFunction"],
            created.Select(n => n.GetProperty("nodeIdentifier").GetProperty("nodeType").GetString()));
        // The code block's inputs follow its code: in "a = b + 1;" b is the only name used but not
        // assigned, so it becomes the one input port.
        Assert.Equal("b", created[2].GetProperty("inputPorts")[0].GetProperty("portName").GetString());
        Assert.Contains("Python nodes require explicit user intent", Errors(reply));
        // Error positions count from 1 here: NoSuchNode is the sixth entry.
        Assert.Contains("Node name 'NoSuchNode' not found at specification 6", Errors(reply));
        // Each reported id must resolve to a real node in the workspace, not just appear in the
        // reply.
        Assert.All(ServerFixture.NodeIds(reply), id => Assert.NotNull(server.Node(id)));
    }

    [Fact]
    public void WiresAreMadeListedRefusedAndRemoved()
    {
        // Two numbers feed Add's two inputs; the third connector uses port indices that neither
        // node has.
        var ids = server.CreateNodes(("DoubleInput", "1"), ("DoubleInput", "2"), ("DSCore.Math.Add", null));
        var reply = server.CallTool("connect_nodes", new
        {
            connectors = new object[]
            {
                new { sourceNodeId = ids[0], sourcePortIndex = 0, targetNodeId = ids[2], targetPortIndex = 0 },
                new { sourceNodeId = ids[1], sourcePortIndex = 0, targetNodeId = ids[2], targetPortIndex = 1 },
                new { sourceNodeId = ids[1], sourcePortIndex = 3, targetNodeId = ids[2], targetPortIndex = 5 },
            },
        });
        // Only the two valid connectors are made; the bad one is reported without stopping the
        // others.
        Assert.Equal(2, reply.GetProperty("result").GetArrayLength());
        // The error names the source output port: index 3 against the single output of a number
        // input.
        Assert.Contains("Source node output port index 3 is invalid. Node has 1 output ports", Errors(reply));

        var wires = server.CallTool("get_node_connections", new { nodeId = ids[2] }).GetProperty("result");
        // Expects the wires into Add to list their sources as ids[0] then ids[1], matching target
        // ports 0 and 1.
        Assert.Equal([ids[0], ids[1]], wires.EnumerateArray().Select(w => w.GetProperty("fromNode").GetProperty("nodeIdentifier").GetProperty("nodeId").GetString()));

        Assert.True(server.CallTool("disconnect_nodes", new { sourceNodeId = ids[1], targetNodeId = ids[2] }).GetProperty("success").GetBoolean());
        Assert.Equal(1, server.CallTool("get_node_connections", new { nodeId = ids[2] }).GetProperty("result").GetArrayLength());
        // A second disconnect of the same pair fails because that wire is already gone.
        Assert.False(server.CallTool("disconnect_nodes", new { sourceNodeId = ids[1], targetNodeId = ids[2] }).GetProperty("success").GetBoolean());

        // A wire to a Python node's third input first adds the inputs it lacks.
        var python = server.CreateNodes(("PythonNode", null))[0];
        server.CallTool("connect_nodes", new { connectors = new[] { new { sourceNodeId = ids[0], sourcePortIndex = 0, targetNodeId = python, targetPortIndex = 2 } } });
        // Ports are named IN[n], so after the wire to index 2 the node has exactly three inputs.
        Assert.Equal(["IN[0]", "IN[1]", "IN[2]"], server.Node(python).InPorts.Select(p => p.Name));
        Assert.Single(server.Node(python).InPorts[2].Connectors);
    }

    [Fact]
    public void ValuesAreSetReadBackAndRefused()
    {
        // A number, a slider, a day-of-week dropdown, a code block and a Python node, all set in
        // one batch.
        var ids = server.CreateNodes(("DoubleInput", null), ("DoubleSlider", null), ("DayOfWeek", null),
            ("CodeBlockNodeModel", "x = 1;"), ("PythonNode", null));
        // Seven updates: five valid, then "abc" for the number and a blank for the slider, both of
        // which are refused.
        var reply = server.CallTool("set_node_value", new
        {
            updateData = new object[]
            {
                new { nodeId = ids[0], value = "7.5" },
                new { nodeId = ids[1], value = "150" },
                new { nodeId = ids[2], value = "friday" },
                new { nodeId = ids[3], value = "y = a * 2;" },
                new { nodeId = ids[4], value = "OUT = IN[0]" },
                new { nodeId = ids[0], value = "abc" },
                new { nodeId = ids[1], value = " " },
            },
        });

        // Only the five valid updates produce result entries.
        Assert.Equal(5, reply.GetProperty("result").GetArrayLength());
        Assert.Contains("Value 'abc' is not valid for node of type Number", Errors(reply));
        // The whitespace value fails with a generic message, not the type-specific one that "abc"
        // gets.
        Assert.Contains("Invalid nodeId or value provided", Errors(reply));
        Assert.Equal("7.5", Value(ids[0]));
        Assert.Equal("150", Value(ids[1]));
        // "friday" matches the dropdown item regardless of case and reads back as "Friday".
        Assert.Equal("Friday", Value(ids[2]));
        // EndsWith, because the read-back text is only required to end with the script that was
        // set.
        Assert.EndsWith("y = a * 2;", Value(ids[3]));
        Assert.EndsWith("OUT = IN[0]", Value(ids[4]));
        // The slider widened its range to the value, and the code block's ports follow its code.
        Assert.Contains("\"max\":\"150\"", server.CallTool("get_node_value", new { nodeIds = new[] { ids[1] } }).ToString());
        // After "y = a * 2;" the code block has input a and output y; nothing of the earlier "x =
        // 1;" remains.
        Assert.Equal(["a"], server.Node(ids[3]).InPorts.Select(p => p.Name));
        Assert.Equal(["y"], server.Node(ids[3]).OutPorts.Select(p => p.Name));
    }

    [Fact]
    public void PropertiesLacingAndListLevelAreSetAndRead()
    {
        var ids = server.CreateNodes(("DSCore.Math.Add", null));
        // Freezes the node and hides it in one entry, then reads both flags back through
        // get_node_property.
        server.CallTool("set_node_property", new { nodes = new object[] { new { nodeId = ids[0], isFrozen = true, isVisible = false } } });
        var props = server.CallTool("get_node_property", new { nodeIds = ids }).GetProperty("result")[0].GetProperty("currentNodeProperty");
        Assert.True(props.GetProperty("isFrozen").GetBoolean());
        Assert.False(props.GetProperty("isVisible").GetBoolean());

        Assert.True(server.CallTool("set_node_lacing", new { nodeId = ids[0], lacingMode = "CrossProduct" }).GetProperty("success").GetBoolean());
        Assert.Equal("CrossProduct", server.CallTool("get_node_lacing", new { nodeId = ids[0] }).GetProperty("result").GetProperty("currentLacingStrategy").GetString());
        // An unknown lacing name is refused with success false.
        Assert.False(server.CallTool("set_node_lacing", new { nodeId = ids[0], lacingMode = "Sideways" }).GetProperty("success").GetBoolean());

        // Port index 1 is Add's second input; setting level 2 turns on UseLevels and stores the
        // level.
        Assert.True(server.CallTool("set_node_port_list_at_level", new { nodeId = ids[0], portIndex = 1, level = 2 }).GetProperty("success").GetBoolean());
        Assert.True(server.Node(ids[0]).InPorts[1].UseLevels);
        Assert.Equal(2, server.Node(ids[0]).InPorts[1].Level);
        // Add has two inputs, so index 5 is out of range and the reply's message says so.
        Assert.Equal("Node Port index outside range",
            server.CallTool("set_node_port_list_at_level", new { nodeId = ids[0], portIndex = 5, level = 2 }).GetProperty("message").GetString());
    }

    [Fact]
    public void MoveRenameSelectAndDeleteShowInWorkspaceInfo()
    {
        var ids = server.CreateNodes(("DoubleInput", "1"), ("DoubleInput", "2"));
        server.CallTool("move_nodes", new { nodes = new object[] { new { nodeId = ids[0], x = 123.0, y = 45.0 } } });
        server.CallTool("rename_node", new { nodeId = ids[0], newName = "Width" });
        server.CallTool("select_nodes", new { nodeIds = ids });
        server.CallTool("delete_node", new { nodes = new[] { ids[1] } });

        // Workspace info includes nodes only when asked, giving each node's identifier, name and
        // position.
        var nodes = server.CallTool("get_workspace_info", new { options = new { nodes = new { include = true } } })
            .GetProperty("result").GetProperty("nodes").EnumerateArray().ToList();
        var moved = nodes.Single(n => n.GetProperty("nodeIdentifier").GetProperty("nodeId").GetString() == ids[0]);
        Assert.Equal("Width", moved.GetProperty("nodeIdentifier").GetProperty("nodeName").GetString());
        // x was sent as 123.0 and is read back as a double.
        Assert.Equal(123, moved.GetProperty("position").GetProperty("x").GetDouble());
        Assert.DoesNotContain(nodes, n => n.GetProperty("nodeIdentifier").GetProperty("nodeId").GetString() == ids[1]);
        // Selection is checked on the node model rather than in the reply.
        Assert.True(server.Node(ids[0]).IsSelected);
    }

    [Fact]
    public void PythonEngineIsSwitchedAndScriptReverted()
    {
        var ids = server.CreateNodes(("PythonNode", "OUT = 1"));
        var reply = server.CallTool("set_python_engine", new { nodeIds = ids, engineName = "PythonNet3" });
        // The reply lists each node with the engine it now uses.
        Assert.Equal("PythonNet3", reply.GetProperty("result").GetProperty("nodes")[0].GetProperty("currentEngineName").GetString());
        Assert.Contains("Unknown Python engine 'Nope'", server.CallTool("set_python_engine", new { nodeIds = ids, engineName = "Nope" }).ToString());

        var current = Value(ids[0]);
        // revert_python_script only replaces the script when expectedCurrent matches it, so
        // "other" is refused.
        Assert.False(server.CallTool("revert_python_script", new { nodeId = ids[0], expectedCurrent = "other", restoreTo = "OUT = 0" }).GetProperty("success").GetBoolean());
        // Passing the value just read as expectedCurrent lets the script be replaced by restoreTo.
        server.CallTool("revert_python_script", new { nodeId = ids[0], expectedCurrent = current, restoreTo = "OUT = 0" });
        Assert.Equal("OUT = 0", Value(ids[0]));
    }

    [Fact]
    public void UndoRevertsTheLastEditAndRedoRepeatsIt()
    {
        var ids = server.CreateNodes(("DoubleInput", "1"), ("DSCore.Math.Add", null));
        server.CallTool("connect_nodes", new { connectors = new[] { new { sourceNodeId = ids[0], sourcePortIndex = 0, targetNodeId = ids[1], targetPortIndex = 0 } } });
        server.CallTool("set_node_value", new { updateData = new[] { new { nodeId = ids[0], value = "5" } } });

        // One undo steps back only the last edit, the value change, so the value returns from 5 to
        // 1.
        server.CallTool("undo", new { });
        Assert.Equal("1", Value(ids[0]));
        server.CallTool("redo", new { });
        Assert.Equal("5", Value(ids[0]));

        // Undoing a deletion brings the node back with its wire.
        server.CallTool("delete_node", new { nodes = new[] { ids[0] } });
        server.CallTool("undo", new { });
        // The restored wire must start at the restored node, which is found again under its old
        // id.
        Assert.Single(server.Node(ids[1]).InPorts[0].Connectors, c => c.Start.Owner == server.Node(ids[0]));
        // Step counts are capped at 50, so 51 is refused.
        Assert.Contains("steps must be 50 or fewer", server.CallTool("undo", new { steps = 51 }).ToString());
    }

    [Fact]
    public async Task EditsInAnUndoGroupUndoAsOneStepAndTheGroupHasOneOwner()
    {
        var ids = server.CreateNodes(("DoubleInput", "1"));
        // Edits made after this call record as one undo step until end_undo_group closes the
        // group.
        var group = server.CallTool("begin_undo_group", new { label = "two edits" });
        server.CallTool("set_node_value", new { updateData = new[] { new { nodeId = ids[0], value = "2" } } });
        server.CallTool("rename_node", new { nodeId = ids[0], newName = "Depth" });
        // Undo while a group is open is refused, not applied to part of the group.
        var undoInGroup = server.CallTool("undo", new { });
        var ended = server.CallTool("end_undo_group", new { }); // closed before any assert, so a failure leaves no group open
        Assert.True(group.GetProperty("result").GetProperty("groupingSupported").GetBoolean());
        Assert.Contains("Call end_undo_group first", undoInGroup.ToString());
        // The group holds two commands: the value change and the rename.
        Assert.Equal(2, ended.GetProperty("result").GetProperty("commandCount").GetInt32());

        // One undo after the group reverts both edits: the value goes back to 1 and the name back
        // to Number.
        server.CallTool("undo", new { });
        Assert.Equal("1", Value(ids[0]));
        Assert.Equal("Number", server.Node(ids[0]).Name);
        // The group is closed already, so a second end is refused.
        Assert.Contains("No undo group is open", server.CallTool("end_undo_group", new { }).ToString());

        // While another client (an HTTP session with its own id) holds the group, this client can neither open one nor end it.
        await TestTokens.WithJwksFetch(_ => TestTokens.Jwks, async () =>
        {
            // A token for this server's port as audience, valid for an hour, so the HTTP call is
            // accepted.
            var token = TestTokens.Token(TestTokens.Issuer, TestTokens.Audience(server.Port), TestTokens.InAnHour);
            // Sends one tool call with no arguments as session client-b and unwraps the reply: the
            // tool's JSON arrives as text inside the first content item, so it is parsed twice to
            // reach success.
            async Task<bool> AsClientB(string tool)
            {
                var reply = await (await TestTokens.Post(server.Port, token, "tools/call",
                    new { name = tool, arguments = new { } }, sessionId: "client-b")).Content.ReadAsStringAsync();
                var text = JsonDocument.Parse(reply).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
                return JsonDocument.Parse(text).RootElement.GetProperty("success").GetBoolean();
            }
            // Client B opens the group, this client's begin and end are both refused, then B
            // closes it so no group stays open for later tests.
            Assert.True(await AsClientB("begin_undo_group"));
            var begin = server.CallTool("begin_undo_group", new { }).ToString();
            var end = server.CallTool("end_undo_group", new { }).ToString();
            Assert.True(await AsClientB("end_undo_group"));
            Assert.Contains("another MCP client has one open", begin);
            Assert.Contains("opened by another MCP client", end);
        });
    }
}
