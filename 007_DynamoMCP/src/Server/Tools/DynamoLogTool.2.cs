/*
 * Backs the tail_dynamo_log MCP tool: the single static method hands its work to
 * PlayerHost.RunAction and blocks on the result. Inside that action it checks Dynamo's state,
 * records an analytics event, then passes the caller's options to
 * DynamoLogToolInternal.TailDynamoLogInternal.
 */
using System.ComponentModel;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Server.Common;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools;

/// <summary>
/// MCP tool wrapper for reading Dynamo's in-memory session log tail.
///
/// Paired with <c>tail_engine_log</c>: together they expose the Dynamo console log here
/// and the host engine log there.
/// </summary>
[McpServerToolType]
public sealed class DynamoLogTool
{
    /// <summary>
    /// The Description text is what MCP clients read. Nothing in this method applies the limits it
    /// promises (default 100, cap 2000, an always-present truncated flag), so the text must change
    /// together with TailDynamoLogInternal.
    /// </summary>
    [McpServerTool(Name = "tail_dynamo_log", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("""
        Read the tail of Dynamo's in-memory session log. Use after a tool call fails unexpectedly, after loading a graph, or when the user reports something other tools cannot explain. Returns the most recent log lines (default 100, hard maximum 2000; asking for more is capped to 2000). Large logs are truncated with an explicit 'truncated' flag that is always present (true or false). Optional 'filter' is a case-insensitive substring, not a severity level -- the in-memory log has no ERROR/WARN tags. Also returns 'logPath' (on-disk file) and 'startupNotifications' -- Dynamo LogNotification / library-load toasts only. startupNotifications is not Workspace References: uninstalled graph package dependencies (missing-package dialog, names like Crumple) do not appear there. Unresolved custom nodes typically show in logLines as 'Unable to create instance of custom node with id: <guid>' with no package name. For node warning/error text on the canvas, prefer get_workspace_warnings. Does not require an open workspace.
        """)]
    public static string TailDynamoLog(
        [Description("Optional. Controls how many trailing log lines to return (default 100, max 2000) and an optional substring filter. Omit to use defaults (last 100 lines, no filter).")]
        TailDynamoLogArgs? options = null)
    {
        // Log retrieval needs only an existing log — no workspace.
        var MCPResult = DynamoToolHelper.PlayerHost.RunAction(() => {
            // The second argument is false, whereas get_graph_json's serializing path passes true.
            // A failed check comes back as a failed response carrying the message, not as an
            // exception.
            if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, false, out string workspaceError))
            {
                return new Data.OutputResponses.TailDynamoLogResponse(
                    false,
                    workspaceError);
            }
            // The event is recorded only after the state check passes, so rejected calls are not
            // counted.
            Analytics.TrackEvent(Actions.Executed, "MCP", "tail_dynamo_log", 1);
            // options defaults to null and reaches TailDynamoLogInternal unchanged, so defaults
            // for a null options object are applied there.
            return DynamoLogToolInternal.TailDynamoLogInternal(options);
        }).Result;
        return MCPResult;
    }
}
