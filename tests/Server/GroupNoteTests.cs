/*
 * Exercises the group and note tools through the same shared server fixture: tests create number
 * inputs, build groups and notes by tool call, and check replies against the workspace's
 * annotation models, looked up by GUID. A note pinned to a node is counted among a group's
 * members, so member checks include note ids. The batch test opens an undo group and closes it
 * before asserting, because the fixture is shared.
 */
using System.Text.Json;
using Dynamo.Graph.Annotations;

namespace Tests.Server;

/// <summary>Group and note tools over the request pipe.</summary>
[Collection("server")]
public class GroupNoteTests(ServerFixture server)
{
    /// <summary>
    /// Creates count number inputs with no initial value; the (string)null cast gives the tuple a
    /// string element type.
    /// </summary>
    private List<string> Create(int count) => server.CreateNodes(Enumerable.Repeat(("DoubleInput", (string)null), count).ToArray());

    /// <summary>
    /// Creates a group, asserts success (printing the reply if it fails) and returns the new
    /// group's id.
    /// </summary>
    private string Group(string title, params string[] nodeIds)
    {
        var reply = server.CallTool("create_group", new { nodeIds, title });
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        return reply.GetProperty("result").GetProperty("id").GetString();
    }

    /// <summary>
    /// Parses the id as a GUID and returns the matching group, or null once it no longer exists,
    /// which the undo and ungroup tests rely on.
    /// </summary>
    private AnnotationModel Annotation(string id) => server.Model.CurrentWorkspace.Annotations.SingleOrDefault(a => a.GUID == Guid.Parse(id));

    private List<JsonElement> Notes(JsonElement reply) => reply.GetProperty("result").EnumerateArray().ToList();

    /// <summary>
    /// Workspace info with groups and notes included.
    /// </summary>
    private JsonElement Info() => server.CallTool("get_workspace_info",
        new { options = new { groups = new { include = true }, notes = new { include = true } } }).GetProperty("result");

    [Fact]
    public void GroupsAreCreatedAroundNodesWithTheirPinnedNotesAndAGroupedNodeIsRefused()
    {
        var ids = Create(3);
        // The note is pinned to the first node, so grouping that node also brings the note into
        // the group.
        var note = Notes(server.CallTool("create_notes", new { notes = new[] { new { text = "pinned", x = 0.0, y = -50.0, pinnedNodeId = ids[0] } } }))[0];
        var group = Group("Inputs A", ids[0], ids[1]);
        // Both sides are ordered so only the set of members is compared.
        Assert.Equal(
            new[] { ids[0], ids[1], note.GetProperty("noteId").GetString() }.Order(),
            Annotation(group).Nodes.Select(m => m.GUID.ToString()).Order());

        server.CallTool("begin_undo_group", new { label = "batch" });
        // ids[1] is already in the first group, so that entry fails while the one for ids[2]
        // succeeds.
        var batch = server.CallTool("create_groups", new { groups = new object[] { new { nodeIds = new[] { ids[1] }, title = "again" }, new { nodeIds = new[] { ids[2] }, title = "other" } } });
        server.CallTool("end_undo_group", new { }); // closed before any assert, so a failure leaves no group open for other tests
        var failed = batch.GetProperty("result").GetProperty("failed")[0];
        Assert.Contains("already part of an existing group", failed.GetProperty("reason").GetString());
        // The failure names the group that already holds the node.
        Assert.Equal(group, failed.GetProperty("existingGroupIds")[0].GetString());
        Assert.Equal("other", batch.GetProperty("result").GetProperty("groups")[0].GetProperty("groupName").GetString());

        // One undo removes the group made inside the undo group but leaves the earlier group.
        server.CallTool("undo", new { });
        Assert.Null(Annotation(batch.GetProperty("result").GetProperty("groups")[0].GetProperty("id").GetString()));
        Assert.NotNull(Annotation(group));
    }

    [Fact]
    public void NodesAreAddedToAnExpandedGroupOnly()
    {
        var ids = Create(3);
        server.CallTool("create_notes", new { notes = new[] { new { text = "follows", x = 0.0, y = 0.0, pinnedNodeId = ids[1] } } });
        var group = Group("G", ids[0]);

        var added = server.CallTool("add_nodes_to_group", new { groupId = group, nodeIds = new[] { ids[1] } });
        Assert.True(added.GetProperty("success").GetBoolean(), added.ToString());
        // Three members: ids[0], ids[1] and the note pinned to ids[1].
        Assert.Equal(3, Annotation(group).Nodes.Count()); // the pinned note came along

        Assert.True(server.CallTool("collapse_group", new { groupId = group, collapsed = true }).GetProperty("result").GetProperty("collapsed").GetBoolean());
        Assert.Equal("Cannot add to group: the host group is collapsed.",
            server.CallTool("add_nodes_to_group", new { groupId = group, nodeIds = new[] { ids[2] } }).GetProperty("message").GetString());
        Assert.False(server.CallTool("collapse_group", new { groupId = group, collapsed = false }).GetProperty("result").GetProperty("collapsed").GetBoolean());
        Assert.True(Annotation(group).IsExpanded);
        // A fresh random GUID matches no group.
        Assert.Contains("No group found", server.CallTool("collapse_group", new { groupId = Guid.NewGuid().ToString(), collapsed = true }).ToString());
    }

    [Fact]
    public void StylesAreListedAndAssigned()
    {
        var styles = server.CallTool("get_available_group_styles", new { }).GetProperty("result").GetProperty("styles");
        // Four styles in this order, so index 3 is Review.
        Assert.Equal(["Actions", "Inputs", "Outputs", "Review"], styles.EnumerateArray().Select(s => s.GetProperty("groupStyleName").GetString()));

        var group = Group("Styled", Create(1)[0]);
        // "review" selects Review regardless of case; the second assignment names a random group
        // id and fails.
        var reply = server.CallTool("assign_group_styles", new { assignments = new object[] { new { groupId = group, styleName = "review" }, new { groupId = Guid.NewGuid().ToString(), styleName = "Review" } } });
        Assert.Contains("not found", reply.GetProperty("errors")[0].GetString());
        Assert.Equal(styles[3].GetProperty("groupStyleGuid").GetString(), Annotation(group).GroupStyleId.ToString());
        // The group takes the style's background colour as well as its id.
        Assert.Equal("#FFA4E1FF", Annotation(group).Background);
    }

    [Fact]
    public void GroupsAreUngroupedByIdAndByTitle()
    {
        var ids = Create(2);
        var byId = Group("First", ids[0]);
        // The title has two spaces, yet ungroup_by_title with "second group" still removes it, so
        // matching tolerates case and that spacing.
        var byTitle = Group("Second  Group", ids[1]);

        // A node id in the same batch is not a group: the node stays and is not reported.
        var ungrouped = server.CallTool("ungroup_by_guid", new { groupIds = new[] { byId, ids[0] } });
        Assert.Equal(byId, ungrouped.GetProperty("result").GetProperty("ungroupedGroupId").EnumerateArray().Single().GetString());
        // Found titles are ungrouped, and the message lists only the titles that were not found.
        Assert.Contains("Some groups were not found: nope",
            server.CallTool("ungroup_by_title", new { groupTitles = new[] { "second group", "nope" } }).GetProperty("message").GetString());
        Assert.Null(Annotation(byId));
        Assert.Null(Annotation(byTitle));
        Assert.NotNull(server.Node(ids[0]));

        // byId was ungrouped above, so nothing matches and the message reports that no groups were
        // found.
        Assert.Equal("No groups were found to ungroup", server.CallTool("ungroup_by_guid", new { groupIds = new[] { byId } }).GetProperty("message").GetString());
        // When no title matches at all, the wording changes from "Some groups were not found" to
        // "Groups not found".
        Assert.Contains("Groups not found: nope", server.CallTool("ungroup_by_title", new { groupTitles = new[] { "nope" } }).GetProperty("message").GetString());
    }

    [Fact]
    public void NotesAreCreatedUpdatedAndListed()
    {
        var node = Create(1)[0];
        // One free note at a position and one pinned to a node; the reply echoes the pinned node
        // id.
        var notes = Notes(server.CallTool("create_notes", new { notes = new object[] { new { text = "free", x = 5.0, y = 6.0 }, new { text = "on node", x = 0.0, y = 0.0, pinnedNodeId = node } } }));
        var ids = notes.Select(n => n.GetProperty("noteId").GetString()).ToList();
        Assert.Equal(node, notes[1].GetProperty("pinnedNodeId").GetString());

        // The second update names a random id, so only that entry errors.
        var update = server.CallTool("update_notes", new { updates = new object[] { new { noteId = ids[0], text = "changed" }, new { noteId = Guid.NewGuid().ToString(), text = "x" } } });
        Assert.Contains("note not found", update.GetProperty("errors")[0].GetString());

        // Listing through workspace info shows the updated text and the pin.
        var listed = Info().GetProperty("notes").EnumerateArray().ToList();
        Assert.Equal("changed", listed.Single(n => n.GetProperty("noteId").GetString() == ids[0]).GetProperty("text").GetString());
        Assert.Equal(node, listed.Single(n => n.GetProperty("noteId").GetString() == ids[1]).GetProperty("pinnedNodeId").GetString());
    }
}
