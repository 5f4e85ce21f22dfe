using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Tools;
using DynamoServices;
using DynamoPlayer;
using Dynamo.Configuration;
using Dynamo.Graph;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Logging;
using Dynamo.MCP.Server.Common;
using Dynamo.Models;
using Dynamo.ViewModels;
using ModelContextProtocol.Server;
using DynamoNodes = global::Dynamo.Graph.Nodes;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// Tool surface for node editing. Every tool is a static method that runs its body through
    /// DynamoToolHelper.RunAction. Each one checks the Dynamo state first and, when that fails,
    /// returns only the check's message with no result. Otherwise it delegates to an internal
    /// helper. Create, set value and delete also attach a run status. set_node_value and
    /// revert_python_script can rerun the graph once their action has returned.
    /// </summary>
    [McpServerToolType]
    
    public sealed class NodeOperationTool()
    {
        #region Tools
        #region Create Tool
        /// <summary>
        /// Create new node(s) in the Dynamo workspace at specified coordinates and with an init node value. 
        /// </summary>
        /// <param name="nodes">JSON array of node specifications, each with:
        /// - CreationName: Use exact values from get_nodes_info results
        /// - For multiple overloads: Include @ signature (e.g., 'Autodesk.DesignScript.Geometry.Point.ByCoordinates@double,double')
        /// - For single overload: No @ signature needed (e.g., 'CoreNodeModels.Input.DoubleInput')
        /// - X,Y: Canvas coordinates for node placement
        /// Supported node types and their initial values:
        /// - CoreNodeModels.Input.DoubleInput: Initial value (string or number)
        /// - CoreNodeModels.Input.IntegerInput: Initial value (string or number)
        /// - String: Initial text value
        /// - Code Block: DesignScript code to execute
        /// - Watch: Custom name through CustomName field (not InitialValue)
        /// - Point.ByCoordinates: Uses node defaults (0,0,0) - set specific values after creation
        /// - Other node types: Ignore InitialValue - they don't support pre-population and are initialized after being added to the workspace
        /// 
        /// IMPORTANT NOTES:
        /// - InitialValue will be set for Input nodes (number sliders, strings) and Code blocks, custom naming is supported
        /// - Explicit CustomName: Applies directly to input nodes and Watch nodes
        /// - Always use exact creation names from get_nodes_info tool results
        /// - Position nodes with adequate spacing (300+ pixels) to prevent overlap
        /// - CoreNodeModels.Input.DoubleInput is a number equivalent input node for the UI
        /// - For Code blocks, make sure to use valid DesignScript code and is one of valid types of nodes bundled atom of Dynamo. Prefer over Python Nodes.
        /// 
        /// RESPONSE CONTENT:
        /// - Each created node is returned with its input and output ports and their port indexes
        /// - Use those port indexes with connect_nodes
        /// 
        /// STEP-WISE PROCESS:
        /// 1. Use get_workspace_info and assess the workspace state.
        /// 2. Use get_nodes_info to confirm node type and overloads
        /// 3. Create node with this tool 'create_nodes'
        /// 4. Use connect_nodes for connecting the new nodes, using the port indexes returned in step 3
        /// 
        /// 
        /// PYTHON NODES:
        /// - Python nodes execute arbitrary code and are treated as a privileged operation.
        /// - Only create a Python node when the user EXPLICITLY requests it (e.g. 'create a Python script node', 'use IronPython', 'add a Python node').
        /// - NEVER infer or assume a Python node is wanted — prefer standard Dynamo nodes for any transformation/geometry/computation task.
        /// - When in doubt, do NOT create a Python node; ask the user or use non-Python nodes instead.
        /// </param>
        /// <returns>JSON string containing result and any errors that occurred during creation</returns>
        [McpServerTool(
            Name = "create_nodes",
            ReadOnly = false, 
            Destructive = false, 
            Idempotent = false, 
            OpenWorld = false)]
        [Description(
            """
            Create new node(s) in the Dynamo workspace at specified coordinates and with an optional initial value.
            It is better to batch create nodes in a single call to avoid multiple round trips. So, analyze what nodes need to be created and send them all in one request.

            CREATION NAME:
            - Use the 'creationName' from 'get_nodes_info' to specify which node to create
            - For nodes with multiple overloads, creationName includes @ signature (e.g., 'Autodesk.DesignScript.Geometry.Point.ByCoordinates@double,double')
            - For nodes with single version, creationName has no @ signature (e.g., 'CoreNodeModels.Input.DoubleInput')
            - For custom nodes shipped by installed packages (.dyf), creationName is an opaque function GUID; pass it verbatim -- do NOT substitute the node's display name
            - Always use the exact creationName from get_nodes_info results

            RESPONSE:
            - Each created node comes back with its 'inputPorts' and 'outputPorts', every port carrying a 'portName' and the 'portIndex' that 'connect_nodes' consumes.
            - Use those directly to wire the node -- there is no need to call 'get_workspace_info' again just to look its ports up.
            - NEVER infer a port index from a port name. For a Code Block the ports follow the order each identifier FIRST APPEARS in the script, so a script using inp0, inp1, then inp7 reports inp7 at portIndex 2.
            - If a node is created but its 'initialValue' cannot be applied (e.g. a node whose value arrives through ports, or a Date Time node), the node is still returned in 'result' and an entry in 'errors' says why; 'success' is then false. Read 'errors' before assuming every value landed.
            - 'runStatus' says whether the graph has run since this edit; follow it. Creating nodes on an EMPTY canvas starts a build: the workspace is switched to Manual (runStatus says so) and a successful 'run_workspace' switches it back. After the build, call 'run_workspace' yourself instead of asking the user to run it.

            CUSTOM NAMING:
            - CustomName: Direct name assignment for input nodes and Watch nodes
            - Other node types will use their default names
            - If not provided, uses the default node name

            SOME COMMON NODES:
            - CoreNodeModels.Input.DoubleInput: A simple number input node, useful for constants
            - String: A node for string inputs, useful for text values
            - Code Block: A node for writing custom code or DesignScript
            - Point.ByCoordinates: A node to create points in 3D space using X,Y,z coordinates
            - Watch: A node to display values in the workspace

            PREREQUISITES: 
            - Call 'get_workspace_info' first to understand current workspace state (use options to reduce payload when needed)
            - Use 'get_nodes_info' to verify the node type exists, ALWAYS. The node may have several overloads, so you need to know which is the correct one.

            BEST PRACTICES:
            - Position nodes logically (left-to-right data flow), and group related nodes together in a grid-like layout, for bigger nodes like Slider nodes arrange them vertically.
            - Leave space between nodes for connections to avoid overlapping (at least 300 pixels apart in both X and Y direction).
            - Use meaningful names and initial values if provided
            - 'initialValue' applies only to the nodes being created by THIS call. To change a node that is already in the workspace, do not create anything -- read it with 'get_node_value' and change it with 'set_node_value'.

            PYTHON NODES:
            - Python nodes execute arbitrary code and are treated as a privileged operation.
            - Only set allowPythonNodes=true when the user EXPLICITLY requests a Python node (e.g. 'create a Python script node', 'use IronPython', 'add a Python node').
            - NEVER set allowPythonNodes=true based on inferred intent. When in doubt, use standard Dynamo nodes instead.

            COMMON WORKFLOW:
            1. Check workspace state with 'get_workspace_info'
            2. Verify node type with 'get_nodes_info'
            3. Create node with this tool 'create_nodes'
            4. Connect with 'connect_nodes' if needed, taking each target index from the 'portIndex' returned in step 3
            5. Execute with 'run_workspace' to test
            If the node the user is talking about ALREADY EXISTS on the canvas, this workflow does not apply: locate it with 'get_workspace_info', read it with 'get_node_value', and change it with 'set_node_value'.
            """
        )]
        
        public static string CreateNodes(
            [Description("JSON array of node specifications, each containing CreationName, X, Y, and optionally InitialValue and CustomName."), MinLength(1)]
            List<NodeCreationArgs> nodes,
            [Description("Set to true ONLY when the user explicitly requests a Python node (e.g. 'create a Python script node', 'use IronPython'). Defaults to false. Python nodes execute arbitrary code and must never be created based on inferred intent.")]
            bool allowPythonNodes = false)
        {
            // The whole sequence runs inside this one action: state check, empty-canvas switch,
            // creation, rollback and run status, in that order. Both branches of the lambda
            // produce the creation response, which is converted to the returned string after the
            // action completes.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - node creation requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    // Returning here skips the analytics event and the run-mode switch below, so a
                    // call rejected on state never changes the workspace's run type.
                    return new NodeCreationResponse(false, stateMsg, null);
                }

                // A null list is logged as zero. The event is recorded before any node is created,
                // so it counts attempts, including those that end up creating nothing.
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "create_nodes", nodes?.Count ?? 0);

                // Authoring onto an EMPTY canvas is a build, not an edit:
                // Run Auto returns before it reads the workspace's own run type, so
                // "Run Auto builds it when you create nodes" is false while the
                // preference reads Auto. Switch to Manual and remember why, so the
                // graph that is about to be built does not run again after every
                // change and so a failed build can be put back afterwards.
                RunType? authoringPrior =
                    WorkspaceExecutionInternals.BeginAuthoringIfCanvasEmpty();

                // This has to come after BeginAuthoringIfCanvasEmpty. Once any node lands, the
                // canvas is no longer empty, and that check could never report a build.
                // allowPythonNodes is passed through as given; this method does not inspect the
                // node specs itself.
                var result = NodeOperationToolInternal.CreateNodesInternal(nodes, allowPythonNodes);

                // A build that produced nothing must not leave the user's own
                // authoring choice flipped. Roll back only when the attempt did
                // not land a node; a batch with any node in Result is an edit and
                // keeps Manual, because the build will not run on its own.
                if (authoringPrior is RunType priorRun && result.Result is not { Count: > 0 })
                {
                    // This runs only when BeginAuthoringIfCanvasEmpty returned a run type and
                    // Result is null or holds no nodes. priorRun is the run type read before the
                    // switch, so the workspace goes back to exactly what the user had.
                    WorkspaceExecutionInternals.RollBackAuthoringRunMode(priorRun);
                    // Cleared so the status attached below does not report a switch to Manual that
                    // has just been undone.
                    authoringPrior = null;
                }

                // authoringPrior still holds a run type only when the canvas was empty and at
                // least one node landed, which means the workspace stays in Manual. In every other
                // case null is passed, as the other editing tools do. Example: an empty canvas on
                // Auto gets two nodes, so Auto is passed and the workspace is left in Manual. If
                // the same batch fails entirely, Auto is restored and null is passed.
                WorkspaceExecutionInternals.AttachEditRunStatus(result, authoringPrior);
                // The response object is returned as is. The string conversion happens on the
                // action's result, outside the lambda.
                return result;
            }).Result;
        }
        #endregion 
        #region Set Value Tool
        /// <summary>
        /// Set the value of an existing input nodes (Number/String/Boolean slider). Call 'get_node_value' first to see what a node currently holds and what it will accept.
        /// </summary>
        /// <param name="updateData">JSON array with entries pairing each input node ID with its new value. The value is converted to the appropriate type based on the node's configuration.</param>
        /// <returns>JSON string containing result and any errors that occurred during the value assignment</returns>
        [McpServerTool(
            Name = "set_node_value",
            ReadOnly = false, 
            Destructive = false, 
            Idempotent = true, 
            OpenWorld = false)]
        [
            Description
            (
                """
                    Set or change the value of an EXISTING node in the Dynamo workspace -- Number, String, Boolean, sliders, Code Block, Python, Color Palette, and dropdown/selection nodes.
                    THIS IS HOW YOU CHANGE A NODE THAT IS ALREADY ON THE CANVAS. Never delete and recreate a node, never start a new workspace, and never load a sample graph over the current one, just to change a value.
                    Call 'get_node_value' first to see what the node currently holds and what it will accept.
                    Code Block and Python Script nodes are edited with this tool even when they already have input ports. The node id, position, and group membership stay. Other nodes whose input arrives through a connected InPort have no settable value of their own: change the upstream node, or rewire it with 'connect_nodes'.
                    The value will be converted to the appropriate type based on the node requirements. The response reports 'oldValue' and 'newValue' for each node so you can confirm the edit landed. For a Code Block edit it also reports 'droppedConnectors': only the wires whose ports were removed or renamed. Reconnect those. Wires that are not listed are still attached.                     A surviving Code Block wire can have a new connector id, because Dynamo rebuilds the connector object.
                    It is better to batch value updates in a single tool call to avoid multiple round trips. So, analyze what nodes need their values set and then send them all in one request.

                    DROPDOWN / SELECTION NODES (unit selectors, material/element pickers, enum dropdowns, Revit Categories):
                    - This is the tool for changing a dropdown that already exists. 'create_nodes'' 'initialValue' applies ONLY to nodes being created in that same call; it is not an alternative to this tool for a node already in the graph.
                    - The value is matched case-insensitively against the item's display name (or a BuiltInCategory id such as 'OST_Walls' for Categories). Call 'get_node_value' first for the exact legal names. A non-matching value fails with the list of available options and leaves the prior selection untouched -- read the list and retry; do not escalate a failed edit into a rebuild.
                    - This changes WHICH option is selected. It cannot add, rename or remove the options themselves; no tool can. If the user asks to change a Custom Selection's item set, say so and ask before replacing the node.

                    OTHER NODE TYPES:
                    - Color Palette: pass 'R,G,B,A' with four integers 0-255 (e.g. '255,128,0,255'); a malformed colour is rejected rather than silently applied.
                    - Date Time: cannot be set by any tool (Dynamo has no update path for it); the call fails with an explanation to relay to the user.

                    PYTHON NODES (ScriptContent):

                    - Edit the existing node. Do not delete and recreate it when the script changes.
                    - Scripts must be Dynamo-style Python that runs inside the engine selected on the node (commonly PythonNet3; CPython3 or IronPython2 only if that engine is installed). Use set_python_engine to change the engine; do not guess names.
                    - Do NOT use pyRevit constructs: 'from pyrevit import ...', 'import pyrevit', wildcard 'from Autodesk.Revit.DB import *', or pyRevit runtime globals like HOST_APP / EXEC_PARAMS. Such scripts are rejected up front.
                    - Canonical Dynamo-Revit skeleton: 'import clr; clr.AddReference("RevitAPI"); from Autodesk.Revit.DB import <SpecificTypes>; doc = DocumentManager.Instance.CurrentDBDocument; OUT = IN[0]'.
                    - Read inputs from IN[0], IN[1], ... and assign the result to OUT.
                    - If this Dynamo refreshes an open Python editor, a clean editor is updated in place. Do not ask the user to close it.
                    - If the call fails because the editor has unsaved edits, this call did not write and errorCode is editorUnsavedChanges. Dynamo may show a review window. If the user Accepts there, Dynamo writes the assistant script; confirm with get_node_value and do not call this tool again. Reject, or closing that window without Accept, means they kept their typing; do not retry unless they ask. If no review window appears, retry only after they Save or Revert in the editor.
                    - On a successful write, Dynamo may also show a before/after. That window does not block this call. If they later Reject there, the previous script is restored on the node (only if the node still holds this write). Closing that window without Reject keeps the new script. To reject later from the agent, call revert_python_script with expectedCurrent = newValue and restoreTo = oldValue. Do not Undo to reject.
                    - If the call fails because this Dynamo build cannot refresh an open editor, the response errorCode is editorOpenLegacy. Ask the user to close that editor, then retry.
                    - Do not delete the node to get around either failure.
                    - On success, oldValue is the script that was on the node before the write and newValue is the script on the node after the write.

                    CODE BLOCK NODES (Code), including blocks that already have input ports:
                    - Pass the complete DesignScript text. The node stays, and its ports are recomputed from the identifiers in the code. Do not delete and recreate the node.
                    - A comment in the text is part of the code and survives the edit.
                    - Write list/collection literals with modern square brackets: '[1, 2, 3]'. Do NOT use the legacy curly-brace form '{1, 2, 3}' — it is Dynamo 1.x syntax and raises a syntax error in current Dynamo (2.0+).
                    - Square brackets after an expression are indexing (e.g. 'points[0]'), which is correct and expected.
                    - Prefer DesignScript range/sequence shorthand over many literals (e.g. '0..10..2').
                    """
            )]
        
        public static string SetNodeValue(
            [Description("JSON array of node specifications, each containing nodeId and value.")]
            List<SetNodeValueArgs> updateData)
        {
            // The state check, the edit and the run status all run inside this one action. The
            // optional rerun below happens only after it has returned, as separate actions. A
            // failed rerun therefore leaves the edit applied and only adds an error.
            var response = DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - node modification requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    // With a null result, the rerun block below is skipped, because
                    // response.Result is null.
                    return new NodeUpdateResponse(false, stateMsg, null);
                }
                // A null list counts as zero in the event.
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "set_node_value", updateData?.Count ?? 0);
                // Each returned entry carries RunRequired, and that flag decides whether the graph
                // is rerun below.
                var r = NodeOperationToolInternal.SetNodeValueInternal(updateData);
                // Null because a value edit never starts an empty-canvas build, so there is no
                // prior run type to report.
                WorkspaceExecutionInternals.AttachEditRunStatus(r, null);
                return r;
            }).Result;

            // Editing a Code Block or Python node only updates the saved
            // graph. Its ports, connectors, and Watch outputs still show the
            // old run until it executes again.
            if (response?.Result is { } edited
                && edited.Any(n => n.RunRequired == true)
                && DynamoToolHelper.PlayerHost is not null)
            {
                // This is checked in its own action after the edit has finished. The branch is
                // reached only when at least one returned entry has RunRequired true (null counts
                // as false) and a Player host exists. When the run is blocked, nothing is posted
                // and no error is added, and the response keeps the run status attached inside the
                // action.
                bool blocked = DynamoToolHelper.RunAction(
                    DynamoToolHelper.IsRunBlocked).Result;
                if (!blocked)
                {
                    try
                    {
                        // The rerun targets the open graph. With IgnoreInputs set, the request
                        // carries no input values of its own. Issues, Status and Outputs are
                        // requested so that WorkspaceRun reports the rerun's problems and new
                        // results.
                        var runBody = new RunGraph
                        {
                            Target = new CurrentGraphTarget(),
                            IgnoreInputs = true,
                            ResultData = new GraphInfoOptions
                            {
                                Issues = true, Status = true, Outputs = true
                            }
                        };
                        // Only PlayerHost was checked above. The `!` just silences the nullable
                        // warning, and any exception that comes out of this call ends in the catch
                        // below like any other run failure.
                        response.WorkspaceRun = DynamoToolHelper.RunPlayerCall(() =>
                            DynamoToolHelper.PlayerController!.PostGraphRun(runBody)).Result;
                        // This is set only after the run call returns without throwing, and it
                        // replaces the status attached inside the action. When the run fails or is
                        // blocked, that earlier status stays.
                        response.RunStatus =
                            "The graph ran after this edit; its results are current.";
                        // Reruns are counted as a separate event from set_node_value calls, one
                        // per successful rerun.
                        Dynamo.Logging.Analytics.TrackEvent(
                            Actions.Create, "MCP", "set_node_value_auto_run", 1);
                    }
                    catch (Exception ex)
                    {
                        // The edit stays applied and Success is not changed; this entry is the
                        // only sign that the run failed. It relies on Errors being a list whenever
                        // Result is set.
                        response.Errors.Add(
                            $"Script set succeeded but auto-run failed: {ex.Message}");
                    }
                }
            }

            // The conversion happens only now, so WorkspaceRun, RunStatus and any rerun error are
            // part of the returned string.
            return (string)response;
        }
        #endregion 
        #region Move Node Tool
        /// <summary>
        /// Move NODE(s) in the Dynamo visual workspace to absolute canvas coordinates (X and Y).
        /// </summary>
        /// <param name="nodes">JSON array of node specifications, each with:
        /// - NodeId: The node's identifier (GUID) from 'get_workspace_info'
        /// - X, Y: Target canvas coordinates (node top-left as reported by Dynamo)
        /// Only NODES are moved: this tool cannot move notes, groups, connectors, or Python scripts.
        /// If a GUID is not found, the call still returns successful results for the other items.
        /// Response: JSON string containing successful moves and per-item errors</param>
        /// <returns>JSON string containing result and any errors that occurred during the move</returns>
        [McpServerTool(
            Name = "move_nodes",
            ReadOnly = false, 
            Destructive = false, 
            Idempotent = true, 
            OpenWorld = false)]
        [Description(
            """
            Move existing NODE(s) in the Dynamo workspace to explicit canvas coordinates.
            This tool applies to nodes only. It cannot move notes or groups.
            It is better to batch moves in a single call to avoid multiple round trips.

            THIS IS NOT set_node_value. set_node_value changes a node's data (number, string, script, dropdown).
            THIS IS NOT auto_layout_workspace. auto_layout_workspace tidies the graph automatically.
            Use this tool when the user asks to place a node at a chosen X/Y.

            PREREQUISITES:
            - Call 'get_workspace_info' first to read current node IDs and positions (use options to reduce payload when needed).

            BEHAVIOR:
            - Each item is a node GUID plus target x and y.
            - A note GUID is reported for that item and names update_notes. A group GUID is reported for that item; groups cannot be moved. Any other missing id is reported as not found. Other items in the batch still move.
            - If the same node GUID appears more than once in one call, only the last occurrence is applied; earlier copies are skipped silently and do not appear in 'result'.
            - Each successful move is its own Dynamo undo step. Pressing Undo once after a bare batch puts back only the last node. One Undo restores the whole batch only when this call sits inside 'begin_undo_group' / 'end_undo_group'.
            - Confirm by re-reading positions with 'get_workspace_info'.

            BEST PRACTICES:
            - Position nodes left-to-right for data flow and leave space between them (at least 300 pixels).
            - Do not delete and recreate a node just to change its position.
            """)]
        
        public static string MoveNodes(
            [Description("JSON array of node specifications, each containing nodeId, x, and y.")]
            List<MoveNodeArgs> nodes)
        {
            // Same shape as the other tools, but no run status is attached: unlike create, set and
            // delete, a move does not go through AttachEditRunStatus.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // On a failed state check, the response carries only the message and a null
                // result.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new MoveNodesResponse(false, stateMsg, null);
                }

                // A null list counts as zero in the event.
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "move_nodes", nodes?.Count ?? 0);
                // Duplicate ids, unknown ids and note or group ids are handled per item by the
                // internal call. This wrapper passes the list as given, including null.
                return NodeOperationToolInternal.MoveNodesInternal(nodes);
            }).Result;
        }
        #endregion
        #region Port List Level Tool
        /// <summary>
        /// Set the list level of an input port.
        /// </summary>
        /// <param name="nodeId">The GUID of the node to set the port list level of.</param>
        /// <param name="portIndex">Zero-based index of the input port.</param>
        /// <param name="level">List level. 0 disables levels for this port; 1 flattens to lowest-level items; 2 flattens one more level; 3 two more; etc.</param>
        /// <returns>JSON string containing result and any errors</returns>
        [McpServerTool(
            Name = "set_node_port_list_at_level",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description(
            "Sets the list level of an input port. A level of 1 will flatten the list to the lowest level items, a level of two will flatten the list to the last two levels, etc. Example: [[[a,b],[c,d]],[[e,f],[g,h]]] is in the input port.\n" +
        
            "Use level of 1: Transform to [a,b,c,d,e,f,g,h]\n" +
            "Use level of 2: Transform to [[a,b],[c,d],[e,f],[g,h]]\n"+
            "Etc."
        )]
        public static string SetNodePortListAtLevel(
            [Description("The GUID of the node to set the port list level of")] string nodeId,
            [Description("Zero-based index of port to modify the list level of.")] int portIndex,
            [Description("List level to use. If zero, disable levels for this port (default: 0).")] int level = 0)
        {
            // nodeId, portIndex and level are passed through unchecked. Any range handling of the
            // port index or level belongs to the internal call.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new NodePortListLevelResponse(false, stateMsg, null);
                }

                // Always logged as one, since the tool addresses a single port.
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "set_node_port_list_at_level", 1);
                // A level of 0, the default, disables list levels for the port rather than
                // flattening.
                return NodeOperationToolInternal.SetNodePortListAtLevelInternal(nodeId, portIndex, level);
            }).Result;
        }
        #endregion
        #region Delete Node Tool
        /// <summary>
        /// Deletes given list of nodes from the current Dynamo workspace, Call get_workspace_info for available node IDS.
        /// </summary>
        /// <param name="nodes">JSON array with each node spec having:"nodeId": The node's identifier (GUID) from get_workspace_info</param>
        /// <returns>JSON string containing result and any errors that occurred during the deletion</returns>
        [McpServerTool(
            Name = "delete_node",
            ReadOnly = false,
            Destructive = true,
            Idempotent = false,
            OpenWorld = false)]
        [Description("Delete an existing node from the Dynamo workspace with a specific ID. Supports deleting any available Dynamo node type on the current workspace, Use 'get_workspace_info' to see all available node IDs which are available on the workspace")]
        
        public static string DeleteNode(
            [Description("JSON array of node IDs to be deleted.]")] List<string> nodes)
        {
            // Deletion runs inside one action, so the run status is attached to the same response
            // the internal call produced.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - node deletion requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new DeletionResponse(false, stateMsg, null);
                }
                
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "delete_node", nodes?.Count ?? 0);
                var r = NodeOperationToolInternal.DeleteNodeInternal(nodes);
                // Null because deleting never starts an empty-canvas build.
                WorkspaceExecutionInternals.AttachEditRunStatus(r, null);
                return r;
            }).Result;
        }
        #endregion 
        #region SelectNodes Tool
        /// <summary>
        /// Selects nodes given nodeIds. Provide a list of nodes to select nodes individually and add them to the selection. 
        /// </summary>
        /// <param name="nodeIds">List of node GUID strings</param>
        /// <returns>JSON string containing success/error messages and selected node information</returns>
        [McpServerTool(
            Name = "select_nodes",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [DoesNotRecordUndo]
        [Description("Selects nodes in the Dynamo workspace based on user inputs.")]
        public static string SelectNodes(
            [Description("List of string node GUIDs")] List<string> nodeIds)
        {
            // The method carries DoesNotRecordUndo. Selection changes go through the same action
            // and state check as the editing tools.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - node selection requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    // Unlike the other responses, this one is built without a result argument.
                    return new NodeSelectionResponse(false, stateMsg);
                }
                
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "select_nodes", nodeIds?.Count ?? 0);
                // A null list counts as zero in the event above and is passed to the internal call
                // unchanged.
                return NodeOperationToolInternal.SelectNodesInternal(nodeIds);
            }).Result;
        }
        #endregion 
        #region GetNodeProperty Tool
        /// <summary>
        /// Get node UI/properties like IsPreviewed, IsFrozen, bubble content, labels, pin states for given nodes.
        /// </summary>
        /// <param name="nodeIds">The list of string GUIDs of the nodes</param>
        /// <returns>JSON string containing node properties and validation information</returns>
        [McpServerTool(
            Name = "get_node_property",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Get node UI/property flags (preview, freeze, labels, input/output, pin preview) for one or more nodes. This reports UI flags only; for the node's value, use 'get_node_value'. For Python nodes, the response also includes engineName, which can be used to confirm a 'set_python_engine' call, including after save/reload. engineName is null for non-Python nodes. The engine name is not writable via 'set_node_property'; use 'set_python_engine' instead.")]
        public static string GetNodeProperty(
            [MinLength(1)][Description("List of node GUID strings.")]
            List<string> nodeIds)
        {
            // This is a read, so no run status is attached and the workspace is not changed.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - node property query requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new NodePropertyResponse(false, stateMsg, null);
                }

                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "get_node_property", nodeIds?.Count ?? 0);
                // A null list counts as zero in the event; MinLength(1) is the only bound declared
                // on nodeIds.
                return NodeOperationToolInternal.GetNodePropertyInternal(nodeIds);
            }).Result;
        }
        #endregion

        #region GetNodeValue Tool
        /// <summary>
        /// Report the CURRENT VALUE of existing nodes: what a Number/String/Boolean node is set to, a slider's value and range, a Code Block's code, a Python node's script, or the selected item on a dropdown/selection node. Read-only.
        /// </summary>
        /// <param name="nodeIds">List of node GUID strings to inspect (1-50 per call).</param>
        /// <param name="includeAvailableValues">When true (the default), dropdown/selection nodes also report their full list of valid option names.</param>
        [McpServerTool(
            Name = "get_node_value",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description(
            """
            Read the CURRENT value of one or more existing nodes in the workspace -- a Number/String/Boolean value, a slider's value and range, a Code Block's code, a Python node's script, a Color Palette colour, or a dropdown/selection node's currently-selected item plus its valid options. Reports the value the node is SET TO, not a computed result.

            PREREQUISITES:
            - None. This reads the node's own settings, so it does NOT require a prior 'run_workspace' and works on a graph that has never run.
            - Node ids come from 'get_workspace_info' (include 'nodeValue' in nodes.fields to get values in the same call).
            - For a node's computed OUTPUT after a run, use 'get_node_output_values_shapes' instead -- that is a different thing from the value set on the node.
            - Reading a Python node's script through this tool is Python access: the same user-confirmation rule applies as for any other read of Python code.

            BEST PRACTICES:
            - Call this FIRST whenever the user asks to change, update, correct, set or fix something that is ALREADY on the canvas, then change it with 'set_node_value'. Do NOT delete and recreate the node, and do NOT start a new workspace or load a sample graph, to change a value.
            - Call it before 'set_node_value' on a dropdown/selection node to confirm the value you intend to pass is one of the listed options, and after 'set_node_value' to confirm independently that the change landed.
            - Batch every node you care about into one call (up to 50 ids).
            - If more than one node matches the user's description, do NOT guess. The response carries each node's 'position'; list the candidates and ask the user which one they mean.

            BEHAVIOR:
            - 'currentValue' -- the node's current value as text. For a dropdown this is the selected item's display name, which is exactly the string 'set_node_value' accepts back.
            - 'valueKind' -- dropdown | text | number | boolean | slider | filePath | codeBlock | python | color | dateTime | none.
            - 'isEditable' is always present. When true, 'editWith' names the tool that changes this node and 'argumentHint' says what to pass. When false, 'editWith' still names the real alternative (usually 'connect_nodes', because the node's input arrives through a port) and 'notEditableReason' says why. Follow 'editWith'. Report 'notEditableReason' to the user rather than working around it by recreating the node.
            - 'availableValues' (dropdowns) -- the valid option names. Pass 'valueFilter' to search a large list; 'availableValuesTotal' is the true number of options on the dropdown (before any filter or cap) and 'availableValuesTruncated' says whether the returned list was capped at 50.
            - 'note' -- a limitation you must relay to the user rather than route around.
            - 'sliderRange' (sliders) -- min, max and step. 'messages' -- the node's raw Dynamo warning/error text. 'runRequiredAfterEdit' -- true for Code Block and Python nodes, meaning you must call 'run_workspace' after editing them.
            - A host-populated dropdown (e.g. Revit Categories) whose document is not open reports 'availableValuesState': 'notPopulated' with an empty list, 'hostPopulated': true and 'selectedIndex': -1. The node is NOT broken and is NOT unset: its stored selection is in 'selectedUnderlyingValue' (e.g. 'OST_Walls') and is echoed in 'currentValue'. Pass that stored id to 'set_node_value', which populates the list and matches for you. When 'hostPopulated' is true, an empty 'availableValues' means the options are not loaded, not that there are none. When 'hostPopulated' is absent, the list is authoritative: an empty list means the dropdown currently has no options (e.g. a Custom Selection whose items were all removed) and nothing can be selected -- tell the user.
            - This tool searches the CURRENT workspace only; the message names it. A 'Node not found' error means the node is gone or a different workspace is open -- re-locate it, never rebuild.
            """)]
        public static string GetNodeValue(
            [MinLength(1)]
            [Description("List of node GUID strings to inspect (1-50). Batch every node you care about into one call.")]
            List<string> nodeIds,
            [Description("Optional, default true. When true, dropdown/selection nodes also report their valid option display names. Set false on large host dropdowns (Revit Categories) when you only need the current selection.")]
            bool includeAvailableValues = true,
            [Description("Optional case-insensitive substring. Restricts 'availableValues' to matching option names -- use it to test whether a specific option exists on a dropdown with hundreds of items in one call.")]
            string? valueFilter = null)
        {
            // This is a read, so no run status is attached and the workspace is not changed.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - reading values requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new GetNodeValueResponse(false, stateMsg, null);
                }

                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "get_node_value", nodeIds?.Count ?? 0);
                // Value reads go to NodeValueToolInternal, not NodeOperationToolInternal.
                // MinLength(1) is the only bound declared here; the limit of 50 ids in the
                // description is not checked in this method. A null valueFilter applies no
                // filtering.
                return NodeValueToolInternal.GetNodeValueInternal(nodeIds, includeAvailableValues, valueFilter);
            }).Result;
        }
        #endregion

        #region SetNodeProperty Tool
        /// <summary>
        /// Set node UI/properties like IsPreviewed, IsFrozen, bubble content, labels, pin states for given nodes.
        /// </summary>
        /// <param name="nodes">Batch of node property nodes.
        /// PREREQUISITES:
        /// - Call get_node_property first to understand current node property.
        /// - You may send back the get_node_property payload and change only the flags you need.
        /// engineName on a Python node is safe to echo (unchanged). Do not put a new engine name here.</param>
        /// <returns>JSON string containing validation results and modification status</returns>
        [McpServerTool(
            Name = "set_node_property",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Set node UI/property flags (preview, freeze, labels, input/output, pin preview) with validation and no-op detection. engineName is not writable here: omit it, or echo the value from get_node_property (same name is a no-op). A different engineName is rejected — use set_python_engine to change a Python node's engine.")]
        public static string SetNodeProperty(
            [MinLength(1)][Description(
            """
            Batch of node property nodes.

            PREREQUISITES:
            - Call get_node_property first to understand current node property.
            - You may send back the get_node_property payload and change only the flags you need.
            engineName on a Python node is safe to echo (unchanged). Do not put a new engine name here.
            """)] List<NodeProperty> nodes)
        {
            // The whole batch goes through one action and one state check; there is no per-node
            // check at this level.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - node properties modification requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new NodePropertyResponse(false, stateMsg, null);
                }

                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "set_node_property", nodes?.Count ?? 0);
                // Any engineName in the payload is left to the internal call; this wrapper does
                // not strip or compare it.
                return NodeOperationToolInternal.SetNodePropertyInternal(nodes);
            }).Result;
        }
        #endregion

        #region Lacing Strategy Tools
        /// <summary>
        /// Set the lacing strategy for an existing node.
        /// </summary>
        /// <param name="nodeId">The node ID to modify</param>
        /// <param name="lacingMode">The lacing mode to apply</param>
        /// <returns>JSON string containing validation results and modification status</returns>
        [McpServerTool(
            Name = "set_node_lacing",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Set or change the lacing strategy for an existing node with validation.")]
        public static string SetNodeLacing(
            [Description("The GUID of the existing node to modify")] string nodeId,
            [Description("Lacing strategy: Auto, Shortest, Longest, CrossProduct")] string lacingMode)
        {
            // This tool addresses a single node, so the event below always counts one.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - setting lacing strategy requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new NodeLacingResponse(false, stateMsg, null);
                }
                
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "set_node_lacing", 1);
                // lacingMode is passed as raw text. Turning it into a lacing strategy happens in
                // the internal call.
                return NodeOperationToolInternal.SetNodeLacingInternal(nodeId, lacingMode);
            }).Result;
        }

        /// <summary>
        /// Get the lacing strategy for an existing node.
        /// </summary>
        /// <param name="nodeId">The node ID to query</param>
        /// <returns>JSON string containing the lacing strategy information</returns>
        [McpServerTool(
            Name = "get_node_lacing",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Get the current lacing strategy for an existing node.")]
        public static string GetNodeLacing(
            [Description("The GUID of the existing node to query")] string nodeId)
        {
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - getting lacing strategy requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    // Get and set share NodeLacingResponse, so both return the same shape,
                    // including on a state failure.
                    return new NodeLacingResponse(false, stateMsg, null);
                }
                
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "get_node_lacing", 1);
                return NodeOperationToolInternal.GetNodeLacingInternal(nodeId);
            }).Result;
        }
        #endregion

        #region RenameNode Tool
        /// <summary>
        /// Rename input nodes and Watch nodes in the Dynamo workspace to provide better context and readability.
        /// </summary>
        /// <param name="nodeId">The GUID of the input node to rename</param>
        /// <param name="newName">The new descriptive name for the input node</param>
        /// <returns>JSON string containing success/error messages and the updated node information</returns>
        [McpServerTool(
            Name = "rename_node",
            ReadOnly = false, 
            Destructive = false, 
            Idempotent = true, 
            OpenWorld = false)]
        [Description(
            """
            Rename input nodes and Watch nodes in the Dynamo workspace to provide better context and readability.

            RENAMING BEHAVIOR:
            - Input nodes and Watch nodes are automatically renamed during node creation
            - If input or Watch nodes are added later, they are also automatically renamed
            - Function nodes (e.g. Math.Add, Point.ByCoordinates) cannot be renamed; they keep
              their default name so the graph clearly communicates the operation being performed
            - Calling rename_node on a function node returns an error

            SUPPORTED NODE TYPES:
            - Input Nodes: Number Slider, String, Boolean, Code Block, File Path, Color, Date, etc.
            - Watch Nodes (can be renamed repeatedly; the check uses node type, not current label)

            UNSUPPORTED NODE TYPES (rename_node will return an error):
            - Function Nodes: Math operations, Geometry creation, List operations, etc.
            - Custom Nodes and most other Dynamo node types

            PREREQUISITES:
            - Call 'get_workspace_info' first to understand current workspace state (use options to reduce payload when needed)
            - Ensure the node exists in the workspace and is an input node or a Watch node

            BEST PRACTICES:
            - Use descriptive names that indicate the purpose of the input or Watch
            - Use consistent naming conventions (e.g., 'BuildingHeight', 'MaterialType', 'ShowDetails')
            - For input nodes: Use names that describe the input value
            - For Watch nodes: Use names that describe what is being displayed

            EXAMPLES:
            - Rename a number slider from 'Number Slider' to 'Building Height'
            - Rename a string input from 'String' to 'Project Name'
            - Rename a boolean input from 'Boolean' to 'Show Details'
            - Rename a Watch node to 'Final Result'
            """
        )]
        public static string RenameNode(
            [Description("The GUID of the node to rename. This should be a valid GUID string that identifies the specific node in the workspace.")]
            string nodeId,
            [Description("The new descriptive name for the node. This will be displayed in the UI and should clearly indicate the purpose of the input or Watch node (e.g., 'Building Height', 'Project Name', 'Final Result').")]
            string newName)
        {
            // This tool addresses a single node, so the event below always counts one.
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // Check Dynamo state - node renaming requires workspace to be open
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new RenameNodeResponse(false, stateMsg, null);
                }
                
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "rename_node", 1);
                // Whether the node type can be renamed is decided in the internal call; this
                // wrapper does not look at the node.
                return NodeOperationToolInternal.RenameNodeInternal(nodeId, newName);
            }).Result;
        }
        #endregion

        #region SetPythonEngine Tool
        /// <summary>
        /// Set the Python engine on one or more existing Python nodes. Invalid engine names fail with the list of engines available on this runtime. The response includes previousEngineName and currentEngineName per node so you can verify independently.
        /// </summary>
        /// <param name="nodeIds">The list of GUID strings of the Python nodes to update</param>
        /// <param name="engineName">The Python engine name to set (e.g. PythonNet3) — must match an entry in this Dynamo runtime's available engines (often PythonNet3; CPython3 / IronPython2 only if installed)</param>
        /// <returns>JSON string containing validation results, the engine read back per node, and modification status</returns>
        [McpServerTool(
            Name = "set_python_engine",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description(
            """
            Set the Python engine on one or more existing Python nodes.

            Dynamo will persist any engine name string. This tool rejects names that are not in
            this runtime's available engines BEFORE writing, so the node is left untouched.

            PREREQUISITES:
            - A workspace must be open (Dynamo UI is not required).
            - Each nodeId must be a Python node (PythonNode or PythonStringNode).
            - engineName must match an entry from this Dynamo's available engines (often PythonNet3;
            CPython3 / IronPython2 only if that engine is actually installed).

            ON VALIDATION FAILURE:
            - success is false, no node is changed, and both the message and result.availableEngines
            list the engines this runtime actually has so you can retry with a real name in one turn.
            - If Dynamo itself is not ready, only success=false and message are returned (no result).

            READ-BACK:
            - The response includes previousEngineName and currentEngineName per node.
            - A node is only listed in result.nodes if its engine actually reads back as the requested
            name; a node whose engine did not change is reported in errors, never as a success.
            - To confirm independently, call get_node_property with the same nodeIds and read
            currentNodeProperty.engineName. This also works after save/reload.
            - get_workspace_info with nodes.fields including engineName gives the same value in bulk.

            BEST PRACTICES:
            - Batch all target node ids in one call.
            - If the user asks for CPython3, still send that name — if it is not installed the
            error lists what this machine actually has.
            """)]
        public static string SetPythonEngine(
            [MinLength(1)][Description("List of Python node GUID strings.")] List<string> nodeIds,
            [Required][Description("Python engine name to apply (must exist on this runtime). Example: PythonNet3.")] string engineName)
        {
            return (string)DynamoToolHelper.RunAction(() =>
            {
                // On a failed state check, the response has only the message. There is no result,
                // and so no list of available engines.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    return new SetPythonEngineResponse(false, stateMsg, null);
                }

                // A null list counts as zero in the event.
                Dynamo.Logging.Analytics.TrackEvent(Actions.Create, "MCP", "set_python_engine", nodeIds?.Count ?? 0);
                // The engine change is followed by neither a run status nor a rerun here, unlike
                // the script edits in set_node_value and revert_python_script.
                return NodeOperationToolInternal.SetPythonEngineInternal(nodeIds, engineName);
            }).Result;
        }
        #endregion

        #region RevertPythonScript Tool
        /// <summary>
        /// Restore a Python node's script to what it was before the assistant edited it. The agent path for rejecting a change. This is a write, so Dynamo treats it as new work. Use it only for rejecting an assistant edit, not for guessing another script.
        /// </summary>
        /// <param name="nodeId">GUID of the Python node.</param>
        /// <param name="expectedCurrent">The script that must be on the node right now. This is what the node holds after the edit you are undoing. Call get_node_value if you are unsure.</param>
        /// <param name="restoreTo">The script to restore. Normally the value that was on the node before that edit, which set_node_value returned as the old value.</param>
        [McpServerTool(
            Name = "revert_python_script",
            ReadOnly = false,
            Destructive = false,
            Idempotent = false,
            OpenWorld = false)]
        [Description(
            """
            Reject an assistant edit to a Python Script node by writing the previous script back.
            Pass expectedCurrent = the newValue from the set_node_value response, and restoreTo = that response's oldValue.
            The node is changed only when its current script still equals expectedCurrent.
            Not idempotent: after a successful restore, a second call with the same expectedCurrent fails because the node no longer holds that text.
            Success means the script read back from the node equals restoreTo, character for character.
            This is a new write, so one Undo puts the assistant script back. Do not reject by pressing Undo.
            If this Dynamo refreshes an open Python editor, a clean editor is updated in place. Do not ask the user to close it.
            If the call fails because the editor has unsaved edits, errorCode is editorUnsavedChanges and Dynamo may show a review window. If the user Accepts there, Dynamo applies the restore; confirm with get_node_value and do not call again. If they Rejected or closed it without Accept, do not retry unless they ask. If they Save or Revert in the editor instead, then retry. Do not ask them to close the editor.
            If the call fails because this Dynamo build cannot refresh an open editor, errorCode is editorOpenLegacy. Ask the user to close that editor, then retry.
            """)]
        public static string RevertPythonScript(
            [Description("GUID of the Python Script node.")]
            string nodeId,
            [Description("Script currently on the node. Must match exactly or the call does nothing.")]
            string expectedCurrent,
            [Description("Script to restore. Usually oldValue from the set_node_value that made the edit.")]
            string restoreTo)
        {
            // As in SetNodeValue, the restore and the optional rerun are separate actions. The
            // restore is complete before any run is posted, and a blocked or failed run does not
            // touch the restored script.
            var response = DynamoToolHelper.RunAction(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(
                        DynamoModel.DynamoModelState.StartedUIless, true, out string stateMsg))
                {
                    // With a null result, the rerun block below is skipped.
                    return new NodeUpdateResponse(false, stateMsg, null);
                }

                // Always logged as one, since a single node is restored per call.
                Dynamo.Logging.Analytics.TrackEvent(
                    Actions.Create, "MCP", "revert_python_script", 1);
                // The compare-and-write against expectedCurrent happens in the internal call. This
                // wrapper does not trim or normalise either script, so the text is compared
                // exactly as the caller sent it.
                return NodeOperationToolInternal.RevertPythonScriptInternal(
                    nodeId, expectedCurrent, restoreTo);
            }).Result;

            // Reject restores the previous script text. The saved graph changes,
            // but ports and Watch outputs still show the assistant code until the
            // graph runs again.
            if (response?.Result is { } restored
                && restored.Any(n => n.RunRequired == true)
                && DynamoToolHelper.PlayerHost is not null)
            {
                // When the run is blocked, nothing is posted and no error is added; the restore
                // result is returned as is.
                bool blocked = DynamoToolHelper.RunAction(
                    DynamoToolHelper.IsRunBlocked).Result;
                if (!blocked)
                {
                    try
                    {
                        // This is the same run request as in set_node_value: the current graph, no
                        // input values, and issues, status and outputs in the result.
                        var runBody = new RunGraph
                        {
                            Target = new CurrentGraphTarget(),
                            IgnoreInputs = true,
                            ResultData = new GraphInfoOptions
                            {
                                Issues = true, Status = true, Outputs = true
                            }
                        };
                        // Unlike set_node_value, a successful rerun here sets neither RunStatus
                        // nor an auto-run analytics event; only WorkspaceRun records it.
                        response.WorkspaceRun = DynamoToolHelper.RunPlayerCall(() =>
                            DynamoToolHelper.PlayerController!.PostGraphRun(runBody)).Result;
                    }
                    catch (Exception ex)
                    {
                        // The restored script stays on the node, and this entry is the only report
                        // of the failed run.
                        response.Errors.Add(
                            $"Script restore succeeded but auto-run failed: {ex.Message}");
                    }
                }
            }

            // response is the value produced by the action. The `!` only silences the nullable
            // warning before the conversion to string.
            return (string)response!;
        }
        #endregion
        #endregion
    }
}
