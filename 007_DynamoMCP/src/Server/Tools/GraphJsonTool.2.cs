/*
 * Backs the get_graph_json MCP tool, which returns the current workspace's graph JSON in pages.
 * GetGraphJson first asks GraphJsonToolInternal.TakesNewSnapshot whether the call needs a fresh
 * serialization. If it does not, the method checks state and reads a page of an existing snapshot
 * directly on the calling thread. Otherwise the state check and SerializeWorkspaceInternal run
 * inside PlayerHost.RunAction, and the method blocks on the result.
 */
using System.ComponentModel;
using Dynamo.Logging;
using Dynamo.MCP.Server.Common;
using Dynamo.Models;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools;

/// <summary>
/// MCP tool wrapper for serializing the current workspace to graph JSON.
/// </summary>
/// <remarks>
/// Agents receive the same graph JSON that a <c>.dyn</c> file contains, so they can detect
/// graph changes without knowing how to extract graph JSON from Dynamo Core and Dynamo Player.
/// </remarks>
[McpServerToolType]
public sealed class GraphJsonTool
{
    /// <summary>
    /// The pagination rules the description states are not applied in this method: totalPages only
    /// on page 0, the snapshotId from page 0, the 10-minute expiry. They live in
    /// GraphJsonToolInternal, so the text and that code must change together.
    /// </summary>
    [McpServerTool(Name = "get_graph_json", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("""
        Serialize the current Dynamo workspace and return its graph JSON (the same content a .dyn file holds).

                            WHEN TO USE IT:
                            - As an escape hatch: anything the other tools do not expose is still readable here.
                            - To snapshot the graph before a risky sequence of edits. The snapshot can be inspected
                              with 'get_graph_info_from_json' or executed with 'run_graph_from_json'.
                            - Prefer 'get_workspace_info' for ordinary inspection — it returns structured, filtered
                              data. This tool returns the entire raw graph and is far larger.

                            THIS IS READ-ONLY:
                            - It does not save, rename, or modify the workspace, and does not touch the recent-files
                              list. Serializing does not mark the graph as saved: unsaved changes stay unsaved.

                            PAGINATION:
                            - Large graphs are returned in fragments. Call with pageNumber 0 and no snapshotId
                              first, and read the response's top-level 'totalPages' (set only on page 0).
                            - If totalPages is greater than 1, page 0 also returns 'result.snapshotId'. Call again
                              with pageNumber 1, 2, … AND that snapshotId, then CONCATENATE every page's 'json' in
                              order. An individual page is a raw character fragment and is NOT valid JSON on its
                              own — do not try to parse one page.
                            - Every page is cut from the one serialization page 0 took, so the pages fit together
                              even if the graph is edited or re-run between calls. That snapshot is the graph as it
                              was at page 0: to see later edits, start again from page 0 without a snapshotId.
                            - Snapshots are dropped after 10 minutes unused. If a page call reports the snapshot
                              was not found, start again from page 0 and fetch every page from the new snapshot —
                              never combine pages from different snapshots.
                            - 'totalCharacters' reports the full length so you can verify the reassembled result.
                              Unlike totalPages, it is set on every page, with the same value on each.

                            PREREQUISITES:
                            - Requires an open workspace.
        """)]
    public static string GetGraphJson(
        [Description("Zero-based page index. Default 0. The response's top-level totalPages is only set when this is 0 (first page).")]
        int pageNumber = 0,
        [Description("Omit on the first call (pageNumber 0). Required for every later page: pass the result.snapshotId that page 0 returned, unchanged, so all pages come from the same serialization.")]
        string? snapshotId = null)
    {
        // Page calls that only read an existing snapshot never take a new one, so they
        // need no dispatcher round trip.
        if (!GraphJsonToolInternal.TakesNewSnapshot(pageNumber, snapshotId))
        {
            // This check runs outside RunAction and passes false, where the serializing path
            // passes true.
            if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, false, out string workspaceError))
            {
                // A GraphJsonResponse is returned from a method declared to return string, so it
                // converts implicitly to the tool's string result.
                return new Data.OutputResponses.GraphJsonResponse(false, workspaceError);
            }
            Analytics.TrackEvent(Actions.Executed, "MCP", "get_graph_json", 1);
            // Nothing here validates pageNumber or snapshotId; both reach GetSnapshotPageInternal
            // unchanged.
            return GraphJsonToolInternal.GetSnapshotPageInternal(pageNumber, snapshotId);
        }

        // Serializing the workspace is a read: it does not save, rename, or modify it, and
        // never touches the recent-files list.
        var MCPResult = DynamoToolHelper.PlayerHost.RunAction(() => {
            // Here true is passed, because this path serializes the live workspace inside the
            // host's action.
            if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string workspaceError))
            {
                return new Data.OutputResponses.GraphJsonResponse(false, workspaceError);
            }

            // This path uses the same event name as the cached-page path, so analytics do not tell
            // fresh serializations from page reads.
            Analytics.TrackEvent(Actions.Executed, "MCP", "get_graph_json", 1);
            // Reached when TakesNewSnapshot asks for a new snapshot; per the description, that is
            // page 0 with no snapshotId. Its response carries totalPages and, for multi-page
            // graphs, the snapshotId that later calls must pass back.
            return GraphJsonToolInternal.SerializeWorkspaceInternal();
        }).Result;
        // Result blocks until the host has run the action; the cast turns its value into the
        // declared string return.
        return (string)MCPResult;
    }
}
