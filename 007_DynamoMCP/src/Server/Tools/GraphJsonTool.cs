/*
 * Exposes the current workspace's serialized graph JSON as an MCP tool, served in pages. Each call
 * either starts a new serialization or reads a page of one already taken. TakesNewSnapshot, given
 * the page number and snapshot id, decides which. A new serialization runs through
 * DynamoToolHelper.RunAction after a state check. A page read calls the internal helper directly
 * after a different state check. Either way, the typed response is converted to a string by an
 * explicit cast before it returns to the MCP client.
 */
using System.ComponentModel;
using Dynamo.Logging;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using Dynamo.Models;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// Holds only static members; the McpServerToolType attribute is what lets the MCP server find
    /// the tool method below.
    /// </summary>
    [McpServerToolType]
    public sealed class GraphJsonTool
    {
        /// <summary>
        /// Action value cast from an integer and passed to every analytics event in this class;
        /// GroupOperationTool uses the same value.
        /// </summary>
        private const Actions ToolCallAction = (Actions)64;

        [McpServerTool(Name = "get_graph_json", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description(@"Serialize the current Dynamo workspace and return its graph JSON (the same content a .dyn file holds).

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
                    - Requires an open workspace.")]
        public static string GetGraphJson(
            [Description("Zero-based page index. Default 0. The response's top-level totalPages is only set when this is 0 (first page).")]
            int pageNumber = 0,
            [Description("Omit on the first call (pageNumber 0). Required for every later page: pass the result.snapshotId that page 0 returned, unchanged, so all pages come from the same serialization.")]
            string snapshotId = null)
        {
            // A false result means the call reads a page of an existing snapshot, so nothing is
            // serialized and RunAction is not used on this path.
            if (!GraphJsonToolInternal.TakesNewSnapshot(pageNumber, snapshotId))
            {
                // Passes false as the second argument, where the new-snapshot branch below passes
                // true; a failed check returns before analytics is recorded.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    false, out var errorMessage))
                {
                    return (string)new GraphJsonResponse(false, errorMessage);
                }

                // Page reads use the same event name and count as a fresh serialization, so
                // fetching n pages records n events in all.
                Analytics.TrackEvent(ToolCallAction, "MCP", "get_graph_json", 1);
                return (string)GraphJsonToolInternal.GetSnapshotPageInternal(pageNumber, snapshotId);
            }

            // Serialization runs inside the lambda given to RunAction, and the method reads
            // .Result, so it returns only once that response is available.
            return (string)DynamoToolHelper.RunAction<GraphJsonResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new GraphJsonResponse(false, errorMessage);
                }

                Analytics.TrackEvent(ToolCallAction, "MCP", "get_graph_json", 1);
                // Reached only after the state check passes; it produces the response for a call
                // that starts a new serialization.
                return GraphJsonToolInternal.SerializeWorkspaceInternal();
            }).Result;
        }
    }
}
