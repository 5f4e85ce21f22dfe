/*
 * Exposes Dynamo node operations as MCP tools. Each tool is a static method that runs its work
 * through DynamoToolHelper.PlayerHost.RunAction and returns the response converted to text. Inside
 * that host action every tool follows the same order: check the Dynamo model state, record an
 * analytics event sized by the request, delegate to NodeOperationToolInternal or
 * NodeValueToolInternal, and hand back the response object. create_nodes, set_node_value and
 * delete_node also attach a run status through WorkspaceExecutionInternals; create_nodes first
 * switches an empty canvas into authoring run mode and rolls that back when nothing was created.
 * After their host action returns, set_node_value and revert_python_script check whether any
 * edited node needs a run and, unless the host reports runs as blocked, post a run of the current
 * graph and attach its result. The class keeps no state of its own; the host and controller come
 * from DynamoToolHelper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using Dynamo.Models;
using DynamoPlayer;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// The MCP server library finds tools through this type attribute and then reads each static
    /// method marked McpServerTool. The tool name, the behaviour hints (ReadOnly, Idempotent,
    /// Destructive, OpenWorld) and the Description text are what the calling client is given, so
    /// editing a Description changes what the client model is told to do.
    /// </summary>
    [McpServerToolType]
    public sealed class NodeOperationTool
    {
        /// <summary>
        /// Creates a batch of nodes, with an explicit opt-in for Python, and reports each one back.
        /// Inside the host action the authoring-mode switch runs after the state check but before
        /// CreateNodesInternal, because its empty-canvas test no longer holds once nodes are added.
        /// Whatever it switched is either rolled back or reported through the run status before the
        /// response leaves.
        /// </summary>
        [McpServerTool(Name = "create_nodes", ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false), Description(@"Create new node(s) in the Dynamo workspace at specified coordinates and with an optional initial value.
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
            If the node the user is talking about ALREADY EXISTS on the canvas, this workflow does not apply: locate it with 'get_workspace_info', read it with 'get_node_value', and change it with 'set_node_value'."),]
        public static string CreateNodes(
            [MinLength(1),
             Description("JSON array of node specifications, each containing CreationName, X, Y, and optionally InitialValue and CustomName.")] List<NodeCreationArgs> nodes,
             [Description("Set to true ONLY when the user explicitly requests a Python node (e.g. 'create a Python script node', 'use IronPython'). Defaults to false. Python nodes execute arbitrary code and must never be created based on inferred intent.")] bool allowPythonNodes = false)
        {
            // RunAction takes the lambda and a flag (false in every tool here), and its Result is
            // the lambda's return value. Here that is a NodeCreationResponse on both return paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // This early return comes before BeginAuthoringIfCanvasEmpty. A Dynamo that has
                // not reached StartedUI gets a failure with the error text and a null result, and
                // its run mode is left untouched.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new NodeCreationResponse(false, error, null);

                // The ?? 0 keeps a null batch from throwing here. The event is recorded before
                // creation, so it counts requested nodes, not created ones.
                Analytics.TrackEvent(Actions.Click, "MCP", "create_nodes", nodes?.Count ?? 0);

                // Case: edits landed on an empty canvas use Manual authoring mode
                RunType? authoringRaisedFrom = WorkspaceExecutionInternals.BeginAuthoringIfCanvasEmpty();

                // This method does no Python check of its own: allowPythonNodes is handed on
                // unchanged and CreateNodesInternal decides which specs may be built. The size of
                // the Result list it returns is what decides the rollback below.
                var response = NodeOperationToolInternal.CreateNodesInternal(nodes, allowPythonNodes);

                // If nothing was created, restore the mode before reporting
                if (authoringRaisedFrom.HasValue && (response.Result == null || response.Result.Count <= 0))
                {
                    // Example: on an empty canvas a call sends two specs whose creationName
                    // matches no node, so Result comes back empty. The run type that
                    // BeginAuthoringIfCanvasEmpty returned is written back, and the workspace ends
                    // in the mode it had before the call. When no switch happened,
                    // authoringRaisedFrom has no value and this branch is skipped.
                    WorkspaceExecutionInternals.RollBackAuthoringRunMode(authoringRaisedFrom.Value);
                    // Clearing the variable after the rollback keeps AttachEditRunStatus from
                    // describing an authoring mode that has already been undone.
                    authoringRaisedFrom = null;
                }

                // The run status is attached with the run type this call raised the workspace
                // from, or null when no switch is in effect. The status written onto the response
                // can therefore reflect whether this call left the workspace in authoring mode.
                WorkspaceExecutionInternals.AttachEditRunStatus(
                    response,
                    authoringRaisedFrom);
                // The same response object is returned whatever happened to the run mode,
                // including partial results where some specs failed.
                return response;
            }, false);
            // The tool must return text. The explicit cast uses a conversion defined on the
            // response type, which produces the string the MCP client receives.
            return (string)result.Result;
        }

        /// <summary>
        /// Applies a batch of value edits inside one host action. After that action has returned,
        /// it may run the whole graph so that nodes needing a run report current results. Like
        /// revert_python_script, and unlike the other tools, the response is post-processed outside
        /// RunAction before it is converted to text.
        /// </summary>
        [McpServerTool(Name = "set_node_value", ReadOnly =false, Idempotent =true, Destructive = false, OpenWorld = false),
         Description(@"Set or change the value of an EXISTING node in the Dynamo workspace -- Number, String, Boolean, sliders, Code Block, Python, Color Palette, and dropdown/selection nodes.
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
                    - Canonical Dynamo-Revit skeleton: 'import clr; clr.AddReference(""RevitAPI""); from Autodesk.Revit.DB import <SpecificTypes>; doc = DocumentManager.Instance.CurrentDBDocument; OUT = IN[0]'.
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
                    - Prefer DesignScript range/sequence shorthand over many literals (e.g. '0..10..2').")]
        public static string SetNodeValue(
            [Description("JSON array of node specifications, each containing nodeId and value.")]List<SetNodeValueArgs> updateData
             )
        {
            // Taking .Result at once makes result the NodeUpdateResponse itself. This is what lets
            // the code below read its node entries and write WorkspaceRun and RunStatus onto it.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Value edits need only StartedUIless, like the property, value-reading, engine
                // and revert tools here. Create, move, delete, select, list level, lacing and
                // rename require StartedUI.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string error))
                    return new NodeUpdateResponse(false, error, null);

                // Analytics counts requested updates, not applied ones; ?? 0 covers a null list.
                Analytics.TrackEvent(Actions.Click, "MCP", "set_node_value", updateData?.Count ?? 0);
                // SetNodeValueInternal performs the writes and returns the per-node entries. An
                // entry's RunRequired flag is what later decides the auto-run.
                var response = NodeOperationToolInternal.SetNodeValueInternal(updateData);
                // Passing null marks this as a plain edit. Value changes never switch the run
                // mode, so unlike create_nodes there is no prior run type to report.
                WorkspaceExecutionInternals.AttachEditRunStatus(response, null);
                return response;
            }, false).Result;

            // Everything after this point reads or writes members of result, so it only runs for a
            // non-null response.
            if (result is not null)
            {
                // editApplied is true only if at least one entry has RunRequired set to true.
                // Example: flags [null, false, true] give true and [null, false] give false. A
                // null Result list short-circuits ?.Any to null, and null == true is false, so no
                // run happens.
                bool editApplied = result.Result?.Any(n => n.RunRequired ?? false) == true;
                // The host reference is checked again before it is used for a second RunAction.
                if (editApplied
                    && DynamoToolHelper.PlayerHost is not null)
                {
                    // IsRunBlocked is passed as a method group to a separate RunAction, so the
                    // check happens after the edit action has finished. If runs are blocked,
                    // nothing is posted.
                    bool runBlocked = DynamoToolHelper.PlayerHost.RunAction(
                        DynamoToolHelper.IsRunBlocked, false).Result;
                    // When runs are blocked, the response keeps the RunStatus written by
                    // AttachEditRunStatus and gets no WorkspaceRun.
                    if (!runBlocked)
                    {
                        try
                        {
                            // The run targets the open graph as a whole, with IgnoreInputs set. It
                            // asks for issues, status and outputs, which are what the client reads
                            // from WorkspaceRun to check the effect of the edit.
                            var runGraph = new RunGraph
                            {
                                Target = new CurrentGraphTarget(),
                                IgnoreInputs = true,
                                ResultData = new GraphInfoOptions
                                {
                                    Issues = true,
                                    Status = true,
                                    Outputs = true
                                }
                            };
                            // The run is posted through PlayerController rather than inside
                            // RunAction, and its Result becomes WorkspaceRun. If this line throws,
                            // neither WorkspaceRun nor the status line below is set.
                            result.WorkspaceRun = DynamoToolHelper.PlayerController.PostGraphRun(runGraph).Result;
                            // This replaces the RunStatus written by AttachEditRunStatus, because
                            // once the run call has returned, the earlier status no longer
                            // describes the graph.
                            result.RunStatus = "The graph ran after this edit; its results are current.";

                            // A separate event with a count of one records each auto-run, and only
                            // when the run call returned without throwing.
                            Analytics.TrackEvent(Actions.Click, "MCP", "set_node_value_auto_run", 1);
                        }
                        catch (Exception ex)
                        {
                            // A failed run does not undo the edit, since the values were written
                            // in the earlier host action. The message is added to Errors, and the
                            // response is still returned with the RunStatus from
                            // AttachEditRunStatus.
                            result.Errors.Add("Script set succeeded but auto-run failed: " + ex.Message);
                        }
                    }
                }
            }
            // The cast produces the text for the client, now including any WorkspaceRun attached
            // above.
            return (string)result;
        }

        /// <summary>
        /// Moves nodes to given coordinates. Unlike create_nodes, set_node_value and delete_node,
        /// this wrapper attaches no run status, so the response carries only what MoveNodesInternal
        /// reports.
        /// </summary>
        [McpServerTool(Name = "move_nodes", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false),
         Description(@"Move existing NODE(s) in the Dynamo workspace to explicit canvas coordinates.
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
            - Do not delete and recreate a node just to change its position.")]

        public static string MoveNodes(
            [Description("JSON array of node specifications, each containing nodeId, x, and y.")] List<MoveNodeArgs> nodes)
        {
            // All node access happens inside the host action; the lambda returns a
            // MoveNodesResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Moves require StartedUI. On failure the response has the error text and a null
                // result, and no node is touched.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new MoveNodesResponse(false, error, null);

                // Analytics counts the requested moves before any of them is attempted; a null
                // list counts as 0.
                Analytics.TrackEvent(Actions.Click, "MCP", "move_nodes", nodes?.Count ?? 0);
                // Per-item outcomes are left entirely to MoveNodesInternal, and this wrapper
                // returns its response unchanged.
                var internalRes = NodeOperationToolInternal.MoveNodesInternal(nodes);
                return internalRes;
            }, false);
            // As in every tool here, the response type's string conversion produces the text
            // returned to the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Changes the list level of one input port on one node. portIndex is zero-based and level
        /// defaults to 0. Both go to the internal method unchanged, so any range check on them
        /// happens there.
        /// </summary>
        [McpServerTool(Name = "set_node_port_list_at_level", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false),
         Description(
            "Sets the list level of an input port. A level of 1 will flatten the list to the lowest level items, a level of two will flatten the list to the last two levels, etc. Example: [[[a,b],[c,d]],[[e,f],[g,h]]] is in the input port.\nUse level of 1: Transform to [a,b,c,d,e,f,g,h]\nUse level of 2: Transform to [[a,b],[c,d],[e,f],[g,h]]\nEtc.")]
        public static string SetNodePortListAtLevel(
            [Description("The GUID of the node to set the port list level of")] string nodeId,
            [Description("Zero-based index of port to modify the list level of.")] int portIndex,
            [Description("List level to use. If zero, disable levels for this port (default: 0).")] int level = 0)
        {
            // The host action returns a NodePortListLevelResponse on both paths, so .Result below
            // is that response.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Setting a port's list level requires StartedUI; a failed check returns the error
                // with a null result.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new NodePortListLevelResponse(false, error, null);

                // A fixed count of 1 is recorded because the call always targets a single port.
                Analytics.TrackEvent(Actions.Click, "MCP", "set_node_port_list_at_level", 1);
                // nodeId arrives as a string and is passed unparsed; any GUID parsing and lookup
                // belong to the internal method.
                var internalRes = NodeOperationToolInternal.SetNodePortListAtLevelInternal(nodeId, portIndex, level);
                return internalRes;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Deletes a batch of nodes by id and, like create_nodes and set_node_value, attaches a run
        /// status to the response. The attribute marks it Destructive and not Idempotent.
        /// </summary>
        [McpServerTool(Name = "delete_node", ReadOnly = false, Idempotent = false, Destructive = true, OpenWorld = false),
        Description("Delete an existing node from the Dynamo workspace with a specific ID. Supports deleting any available Dynamo node type on the current workspace, Use 'get_workspace_info' to see all available node IDs which are available on the workspace")]
        public static string DeleteNode(
            [Description("JSON array of node IDs to be deleted.]")] List<string> nodes)
        {
            // The lambda returns a DeletionResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Deletion requires StartedUI; a failed check deletes nothing.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new DeletionResponse(false, error, null);

                // The count is the number of ids requested, whether or not each one exists.
                Analytics.TrackEvent(Actions.Click, "MCP", "delete_node", nodes?.Count ?? 0);
                // DeleteNodeInternal decides how unknown ids and empty lists are reported.
                var response = NodeOperationToolInternal.DeleteNodeInternal(nodes);
                // null here, as for value edits, means no run-mode switch is reported.
                WorkspaceExecutionInternals.AttachEditRunStatus(response, null);
                return response;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Selects nodes in the workspace, a UI-level action that requires StartedUI.
        /// </summary>
        [McpServerTool(Name = "select_nodes", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false),
        Description("Selects nodes in the Dynamo workspace based on user inputs.")]
        public static string SelectNodes(
            [Description("List of string node GUIDs")] List<string> nodeIds)
        {
            // The lambda returns a NodeSelectionResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Unlike the other failure paths, this response is built from the flag and error
                // text only, with no result argument.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new NodeSelectionResponse(false, error);

                // Analytics counts the requested ids; a null list counts as 0.
                Analytics.TrackEvent(Actions.Click, "MCP", "select_nodes", nodeIds?.Count ?? 0);
                // The id list is passed as given; matching ids to nodes happens in
                // SelectNodesInternal.
                var internalRes = NodeOperationToolInternal.SelectNodesInternal(nodeIds);
                return internalRes;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Reads UI flags for a batch of nodes. It is read-only and works from StartedUIless, so it
        /// needs no Dynamo UI.
        /// </summary>
        [McpServerTool(Name = "get_node_property", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false),
         Description("Get node UI/property flags (preview, freeze, labels, input/output, pin preview) for one or more nodes. This reports UI flags only; for the node's value, use 'get_node_value'. For Python nodes, the response also includes engineName, which can be used to confirm a 'set_python_engine' call, including after save/reload. engineName is null for non-Python nodes. The engine name is not writable via 'set_node_property'; use 'set_python_engine' instead.")]
        public static string GetNodeProperty(
            [MinLength(1), Description("List of node GUID strings.")] List<string> nodeIds)
        {
            // The lambda returns a NodePropertyResponse on both paths, the same type the setter
            // uses.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // StartedUIless is enough for reading flags.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string error))
                    return new NodePropertyResponse(false, error, null);

                // Analytics counts requested ids.
                Analytics.TrackEvent(Actions.Click, "MCP", "get_node_property", nodeIds?.Count ?? 0);
                // GetNodePropertyInternal builds the per-node flags, including engineName for
                // Python nodes.
                var response = NodeOperationToolInternal.GetNodePropertyInternal(nodeIds);
                return response;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Reads the settings currently held by a batch of nodes. It is the only tool here that
        /// delegates to NodeValueToolInternal. includeAvailableValues and valueFilter pass through
        /// unchanged, and a null valueFilter reaches the helper as null.
        /// </summary>
        [McpServerTool(Name = "get_node_value", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false),
         Description(@"Read the CURRENT value of one or more existing nodes in the workspace -- a Number/String/Boolean value, a slider's value and range, a Code Block's code, a Python node's script, a Color Palette colour, or a dropdown/selection node's currently-selected item plus its valid options. Reports the value the node is SET TO, not a computed result.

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
            - This tool searches the CURRENT workspace only; the message names it. A 'Node not found' error means the node is gone or a different workspace is open -- re-locate it, never rebuild.")]
        public static string GetNodeValue(
            [MinLength(1), Description("List of node GUID strings to inspect (1-50). Batch every node you care about into one call.")] List<string> nodeIds,
            [Description("Optional, default true. When true, dropdown/selection nodes also report their valid option display names. Set false on large host dropdowns (Revit Categories) when you only need the current selection.")] bool includeAvailableValues = true,
            [Description("Optional case-insensitive substring. Restricts 'availableValues' to matching option names -- use it to test whether a specific option exists on a dropdown with hundreds of items in one call.")] string valueFilter = null)
        {
            // The lambda returns a GetNodeValueResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Reading values needs only StartedUIless, so it works without the Dynamo UI.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string error))
                    return new GetNodeValueResponse(false, error, null);

                // Analytics counts requested ids, even beyond any cap the helper applies.
                Analytics.TrackEvent(Actions.Click, "MCP", "get_node_value", nodeIds?.Count ?? 0);
                // The flag and filter only shape the dropdown option lists; how a null filter is
                // treated is decided by the helper.
                var response = NodeValueToolInternal.GetNodeValueInternal(nodeIds, includeAvailableValues, valueFilter);
                return response;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Writes UI flags for a batch of nodes. This wrapper performs none of the validation
        /// itself, and like the other property tools it attaches no run status.
        /// </summary>
        [McpServerTool(Name = "set_node_property", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false),
         Description("Set node UI/property flags (preview, freeze, labels, input/output, pin preview) with validation and no-op detection. engineName is not writable here: omit it, or echo the value from get_node_property (same name is a no-op). A different engineName is rejected — use set_python_engine to change a Python node's engine.")]
        public static string SetNodeProperty(
            [MinLength(1), Description(
            @"Batch of node property nodes.

            PREREQUISITES:
            - Call get_node_property first to understand current node property.
            - You may send back the get_node_property payload and change only the flags you need.
            engineName on a Python node is safe to echo (unchanged). Do not put a new engine name here.")] List<NodeProperty> nodes)
        {
            // The lambda returns a NodePropertyResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // StartedUIless is enough for writing flags, as it is for reading them.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string error))
                    return new NodePropertyResponse(false, error, null);

                // Analytics counts submitted node entries; a null list counts as 0.
                Analytics.TrackEvent(Actions.Click, "MCP", "set_node_property", nodes?.Count ?? 0);
                // Every entry is handed over at once; per-node checks and no-op handling belong to
                // SetNodePropertyInternal.
                var response = NodeOperationToolInternal.SetNodePropertyInternal(nodes);
                return response;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Sets one node's lacing. lacingMode arrives as free text and is passed unparsed, so
        /// matching it to a strategy is left to SetNodeLacingInternal.
        /// </summary>
        [McpServerTool(Name = "set_node_lacing", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false),
         Description("Set or change the lacing strategy for an existing node with validation.")]
        public static string SetNodeLacing(
            [Description("The GUID of the existing node to modify")] string nodeId,
            [Description("Lacing strategy: Auto, Shortest, Longest, CrossProduct")] string lacingMode)
        {
            // The lambda returns a NodeLacingResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Changing lacing requires StartedUI.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new NodeLacingResponse(false, error, null);

                // A fixed count of 1 is recorded for the single node.
                Analytics.TrackEvent(Actions.Click, "MCP", "set_node_lacing", 1);
                // Both strings go through unchanged; an unknown mode or id is reported by the
                // internal method.
                var internalRes = NodeOperationToolInternal.SetNodeLacingInternal(nodeId, lacingMode);
                return internalRes;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Gets the lacing strategy for an existing node.
        /// </summary>
        /// <param name="nodeId">The GUID of the existing node to query</param>
        [McpServerTool(Name = "get_node_lacing", ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false),
         Description("Get the current lacing strategy for an existing node.")]
        public static string GetNodeLacing(
            [Description("The GUID of the existing node to query")] string nodeId)
        {
            // Shares NodeLacingResponse with the setter and, though read-only, still requires
            // StartedUI.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // A failed state check returns the error with a null result.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new NodeLacingResponse(false, error, null);

                // A fixed count of 1 is recorded for the single node.
                Analytics.TrackEvent(Actions.Click, "MCP", "get_node_lacing", 1);
                // The lookup and the reading of the current strategy happen in
                // GetNodeLacingInternal.
                var internalRes = NodeOperationToolInternal.GetNodeLacingInternal(nodeId);
                return internalRes;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Renames an existing input node or Watch node with a new name.
        /// </summary>
        /// <param name="nodeId">The GUID of the node to rename. This should be a valid GUID string that identifies the specific node in the workspace.</param>
        /// <param name="newName">The new descriptive name for the node. This will be displayed in the UI and should clearly indicate the purpose of the input or Watch node (e.g., 'Building Height', 'Project Name', 'Final Result').</param>
        [McpServerTool(Name = "rename_node", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false),
         Description(@"Rename input nodes and Watch nodes in the Dynamo workspace to provide better context and readability.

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
            - Rename a Watch node to 'Final Result'")]
        public static string RenameNode(
            [Description("The GUID of the node to rename. This should be a valid GUID string that identifies the specific node in the workspace.")] string nodeId,
            [Description("The new descriptive name for the node. This will be displayed in the UI and should clearly indicate the purpose of the input or Watch node (e.g., 'Building Height', 'Project Name', 'Final Result').")] string newName)
        {
            // The lambda returns a RenameNodeResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Renaming requires StartedUI.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string error))
                    return new RenameNodeResponse(false, error, null);

                // A fixed count of 1 is recorded per call.
                Analytics.TrackEvent(Actions.Click, "MCP", "rename_node", 1);
                // Which node types may be renamed, and the error for the rest, are decided by
                // RenameNodeInternal, not here.
                var internalRes = NodeOperationToolInternal.RenameNodeInternal(nodeId, newName);
                return internalRes;
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Changes the Python engine on a batch of nodes. The wrapper only checks state and records
        /// analytics; any validation of engineName and the per-node read-back happen beyond it.
        /// </summary>
        [McpServerTool(Name = "set_python_engine", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false),
         Description(@"Set the Python engine on one or more existing Python nodes.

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
            error lists what this machine actually has.")]
        public static string SetPythonEngine(
            [MinLength(1), Description("List of Python node GUID strings.")] List<string> nodeIds,
            [Required, Description("Python engine name to apply (must exist on this runtime). Example: PythonNet3.")] string engineName)
        {
            // The lambda returns a SetPythonEngineResponse on both paths.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // On this early failure the response has a null result, so no list of available
                // engines comes back with it.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string error))
                    return new SetPythonEngineResponse(false, error, null);

                // Analytics counts the requested ids, not the nodes actually changed.
                Analytics.TrackEvent(Actions.Click, "MCP", "set_python_engine", nodeIds?.Count ?? 0);
                // The internal response is returned straight from the lambda, with no run status
                // attached.
                return NodeOperationToolInternal.SetPythonEngineInternal(nodeIds, engineName);
            }, false);
            // The response is converted to text for the client.
            return (string)result.Result;
        }

        /// <summary>
        /// Restores an earlier Python script only if the node still holds the expected text, then
        /// follows the same auto-run path as SetNodeValue. It differs in two ways: no run status is
        /// attached inside the host action, and a successful auto-run neither rewrites RunStatus
        /// nor records an analytics event.
        /// </summary>
        [McpServerTool(Name = "revert_python_script", ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false),
         Description(@"Reject an assistant edit to a Python Script node by writing the previous script back.
            Pass expectedCurrent = the newValue from the set_node_value response, and restoreTo = that response's oldValue.
            The node is changed only when its current script still equals expectedCurrent.
            Not idempotent: after a successful restore, a second call with the same expectedCurrent fails because the node no longer holds that text.
            Success means the script read back from the node equals restoreTo, character for character.
            This is a new write, so one Undo puts the assistant script back. Do not reject by pressing Undo.
            If this Dynamo refreshes an open Python editor, a clean editor is updated in place. Do not ask the user to close it.
            If the call fails because the editor has unsaved edits, errorCode is editorUnsavedChanges and Dynamo may show a review window. If the user Accepts there, Dynamo applies the restore; confirm with get_node_value and do not call again. If they Rejected or closed it without Accept, do not retry unless they ask. If they Save or Revert in the editor instead, then retry. Do not ask them to close the editor.
            If the call fails because this Dynamo build cannot refresh an open editor, errorCode is editorOpenLegacy. Ask the user to close that editor, then retry.")]
        public static string RevertPythonScript(
            [Description("GUID of the Python Script node.")] string nodeId,
            [Description("Script currently on the node. Must match exactly or the call does nothing.")] string expectedCurrent,
            [Description("Script to restore. Usually oldValue from the set_node_value that made the edit.")] string restoreTo)
        {
            // Taking .Result at once makes result the NodeUpdateResponse that the auto-run step
            // below can write to.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Reverting needs the same StartedUIless state as set_node_value.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string error))
                    return new NodeUpdateResponse(false, error, null);

                // A fixed count of 1 is recorded for the single node.
                Analytics.TrackEvent(Actions.Click, "MCP", "revert_python_script", 1);
                // Both the comparison against expectedCurrent and the write of restoreTo are left
                // to RevertPythonScriptInternal.
                return NodeOperationToolInternal.RevertPythonScriptInternal(nodeId, expectedCurrent, restoreTo);
            }, false).Result;
            // Everything after this reads or writes members of result, so it only runs for a
            // non-null response.
            if (result is not null)
            {
                // Same rule as in SetNodeValue: at least one entry must report RunRequired as
                // true, and a null Result list gives false.
                bool editApplied = result.Result?.Any(n => n.RunRequired ?? false) == true;
                if (editApplied
                    && DynamoToolHelper.PlayerHost is not null)
                {
                    // Runs being blocked is checked in its own host action after the restore has
                    // finished; if they are blocked, nothing is posted.
                    bool runBlocked = DynamoToolHelper.PlayerHost.RunAction(
                        DynamoToolHelper.IsRunBlocked, false).Result;
                    // When blocked, the response goes back without a WorkspaceRun.
                    if (!runBlocked)
                    {
                        try
                        {
                            // The run request is the same as in SetNodeValue: the whole current
                            // graph, inputs ignored, with issues, status and outputs requested.
                            var runGraph = new RunGraph
                            {
                                Target = new CurrentGraphTarget(),
                                IgnoreInputs = true,
                                ResultData = new GraphInfoOptions
                                {
                                    Issues = true,
                                    Status = true,
                                    Outputs = true
                                }
                            };
                            // The run result becomes WorkspaceRun. RunStatus is left as the
                            // internal method set it.
                            result.WorkspaceRun = DynamoToolHelper.PlayerController.PostGraphRun(runGraph).Result;
                        }
                        catch (Exception ex)
                        {
                            // A failed run leaves the restored script on the node. The message is
                            // added to Errors and the response is still returned.
                            result.Errors.Add("Script restore succeeded but auto-run failed: " + ex.Message);
                        }
                    }
                }
            }
            // The response, with any WorkspaceRun attached, is converted to text for the client.
            return (string)result;
        }
    }
}
