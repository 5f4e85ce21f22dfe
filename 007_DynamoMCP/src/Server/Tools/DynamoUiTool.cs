/*
 * Exposes the open_dynamo MCP tool. Each call records one analytics event and then hands all the
 * work to DynamoUiInternal.OpenDynamoInternal, whose reply string it returns unchanged.
 */
using Dynamo.MCP.Server.Common;
using Dynamo.Logging;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Dynamo.MCP.Server.Tools
{
    [McpServerToolType]
    public sealed class DynamoUiTool
    {
        /// <summary>
        /// Every open_dynamo call is reported under this action value.
        /// </summary>
        private const Actions ToolCallAction = (Actions)64;

        /// <summary>
        /// Idempotent holds because a repeat call finds Dynamo already running with its UI and only
        /// reports success. ReadOnly is false because the call restarts Dynamo. The Description
        /// text is what MCP clients read, so it has to be kept in step with the branches and
        /// messages in DynamoUiInternal.
        /// </summary>
        [McpServerTool(Name = "open_dynamo", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [DoesNotRecordUndo]
        [Description(@"Open the Dynamo window with the graph that is currently open, so the user can see and work on it in Dynamo. Use it when the user asks to open Dynamo, or to see or continue the graph in Dynamo.

            PREREQUISITES:
            - Works in Revit, Civil 3D, Alias and Tyto. In any other host (for example Dynamo Sandbox running without a window) it returns an error saying so.
            - Nothing else is needed. Do NOT save the graph first and do NOT ask the user where to save: this tool saves nothing.

            BEHAVIOR:
            - A graph that is saved and has no changes (checked against its file, so edits made through the assistant count as changes) is reopened from its own file. If the auto layout described below runs on it, it then has unsaved changes.
            - A new graph, or one with changes since its last save, is NOT saved. It opens in Dynamo as unsaved changes: Dynamo asks to save it when closed, and a graph that already had a file stays linked to it, so Save writes back to that file.
            - Dynamo is restarted with its window, so run results and undo history are lost. Node ids stay the same.
            - Nodes placed while Dynamo had no window have no measured sizes and can overlap once the window draws them. After the graph opens, the tool waits for Dynamo to measure the nodes and, only if some overlap, lays the graph out with Dynamo's auto layout (the message says so). A graph with no overlaps is left as it is, so do not call auto_layout_workspace afterwards for this.
            - Returns immediately with success if Dynamo already has its window.
            - If no graph was open, Dynamo opens with an empty graph.
            - Custom node (.dyf) workspaces are not supported yet: the tool says so and changes nothing.
            - Only one call runs at a time; a second call while one is running returns an error.
            - If the graph cannot be kept for the restart, Dynamo is NOT opened, so nothing is lost. If Dynamo is not restarted, the graph stays open as it was. If something fails after Dynamo restarts, the message gives the path of a recovery copy to open from File > Open.
            - After this, tools that need the Dynamo window (save_workspace, set_run_mode, auto_layout_workspace, export_screenshot) work.")]
        public static string OpenDynamo()
        {
            // The event is tracked before any check, so every call is counted, including one
            // refused because another call is still in flight.
            Analytics.TrackEvent(ToolCallAction, "MCP", "open_dynamo", 1);

            // Concurrent calls are not queued: a second call made while one runs gets a failure
            // reply at once, and that call's slot is freed in a finally block even when opening
            // throws.
            return DynamoUiInternal.OpenDynamoInternal();
        }
    }
}
