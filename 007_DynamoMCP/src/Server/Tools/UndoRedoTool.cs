/*
 * Exposes Dynamo's single undo stack to MCP clients as four tools: undo, redo, begin undo group
 * and end undo group. Each tool method first reads the calling client's id on the handler thread,
 * and the group tools also read the current prompt id there. It then passes a lambda to
 * DynamoToolHelper.RunAction and blocks on the task's Result. The lambda checks Dynamo's state and
 * workspace, returns a failure response carrying the reason if that check fails, and otherwise
 * logs an analytics event before delegating to UndoRedoToolInternal with the ids it captured
 * earlier.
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
    /// The ModelContextProtocol server uses this attribute to find the static tool methods below.
    /// The class holds no state, so any state that the tools share is kept outside it.
    /// </summary>
    [McpServerToolType]
    public sealed class UndoRedoTool
    {
        // Tool names as the MCP client sees them.
        internal const string UndoToolName = "undo";
        /// <summary>
        /// These constants serve as the attribute tool names, the analytics action names and the
        /// inputs to the ownership check below, so renaming one changes all three uses together.
        /// </summary>
        internal const string RedoToolName = "redo";
        internal const string BeginUndoGroupToolName = "begin_undo_group";
        internal const string EndUndoGroupToolName = "end_undo_group";

        /// <summary>
        /// Returns true only when toolName exactly matches one of the four constants, compared
        /// case-sensitively with string equality. For example, "undo" gives true, while "Undo" or
        /// null gives false.
        /// </summary>
        internal static bool EnforcesUndoGroupOwnership(string toolName)
        {
            return toolName == UndoToolName
                || toolName == RedoToolName
                || toolName == BeginUndoGroupToolName
                || toolName == EndUndoGroupToolName;
        }

        /// <summary>
        /// The attribute hints mark undo as destructive and not idempotent, because each call moves
        /// further down the stack. The Description text is the only guidance the client model gets
        /// about step granularity.
        /// </summary>
        [McpServerTool(Name = UndoToolName, ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
        Description(@"Revert recent edits in the current Dynamo workspace.

                    CRITICAL — UNDO STEPS DO NOT MAP 1:1 TO TOOL CALLS:
                    - One tool call can occupy several undo steps. Adding nodes to a group occupies roughly
                      five; creating a group annotation occupies one; selecting nodes and clearing the
                      selection occupy none at all, because selection is not on the undo stack.
                    - Therefore 'steps=1' does NOT mean 'undo my last tool call'. Assuming it does will
                      leave the graph half-reverted and structurally inconsistent.
                    - The only safe procedure is: undo a small number of steps, then call
                      'get_workspace_info' to see the actual state, and repeat until the graph is where you
                      want it. Do not chain undo calls without re-reading the graph in between.

                    THE RELIABLE ALTERNATIVE:
                    - To make one undo revert one whole request, bracket that request's edits with
                      'begin_undo_group' and 'end_undo_group'. A closed group is reverted by a single undo
                      call when the running Dynamo build supports grouping (the group response's
                      'groupingSupported' field says whether it does).

                    REPORTING LIMITS:
                    - Dynamo does not always expose whether its undo stack still has work, so the response
                      reports node/connector/note/group counts before and after. 'changeDetected: false'
                      does NOT prove the stack was exhausted — reverting a rename, a value change or a move
                      leaves every count identical. Read 'stackHadWork': false means the stack was
                      confirmed empty, null means Dynamo could not tell us.

                    PREREQUISITES:
                    - Requires an open workspace.
                    - Fails while any undo group is open, including one opened by another MCP client.
                      If the group is yours, call 'end_undo_group' first.")]

        public static string Undo([Description("Number of undo steps to apply (1-50). NOT a number of tool calls — see the tool description.")] int steps = 1)
        {
            // Captured here, on the MCP handler's thread: the move onto Dynamo's UI thread below
            // would otherwise mean the bracket is checked against whichever client happens to be
            // executing when the dispatcher schedules the work, not the client that asked for it.
            var clientId = McpClientContext.CurrentClientId;
            // Blocking on Result makes the MCP call wait until the action has run, and the
            // action's response becomes this tool's string result.
            return DynamoToolHelper.RunAction(() =>
            {
                // The state check runs inside the action, so it reflects Dynamo's state when the
                // work executes rather than when the request arrived.
                bool isWorkspaceOpen = DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string reason);
                // On failure the method returns early with null data, so no analytics event is
                // logged and UndoRedoToolInternal is never reached.
                if (!isWorkspaceOpen)
                {
                    return new UndoRedoResponse(false, reason, null);
                }

                // The step count is logged as the event value, so a call with steps = 3 records 3.
                // The two group tools always record 1.
                Analytics.TrackEvent(Dynamo.Logging.Actions.Run, "MCP", UndoToolName, steps);
                // steps reaches this point unchanged; this method does not check the 1–50 range
                // given in the parameter description. clientId is the value captured before
                // dispatch, not one read inside the lambda.
                return UndoRedoToolInternal.UndoInternal(steps, clientId);
            }).Result;
        }

        /// <summary>
        /// Redo carries Destructive = false, unlike undo, even though both move through the same
        /// stack and share the same state check and delegation shape.
        /// </summary>
        [McpServerTool(Name = RedoToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
        Description(@"Re-apply edits that were reverted by 'undo' in the current Dynamo workspace.

                    CRITICAL — REDO STEPS DO NOT MAP 1:1 TO TOOL CALLS:
                    - Redo mirrors undo exactly, so the same warning applies: one tool call can occupy
                      several redo steps, and 'steps=1' does not mean 'redo my last tool call'.
                    - Redo a small number of steps, then call 'get_workspace_info' to confirm the state.

                    BEHAVIOUR:
                    - The redo stack is discarded as soon as a new edit is made after an undo. If a redo
                      reports nothing to do, an edit has already overwritten the redo history.

                    REPORTING LIMITS:
                    - As with 'undo', 'changeDetected: false' does not prove the stack was exhausted; read
                      'stackHadWork' alongside it.

                    PREREQUISITES:
                    - Requires an open workspace.
                    - Fails while any undo group is open, including one opened by another MCP client.
                      If the group is yours, call 'end_undo_group' first.")]

        public static string Redo([Description("Number of redo steps to apply (1-50). NOT a number of tool calls — see the tool description.")] int steps = 1)
        {
            // This read follows the same rule as in Undo: it must happen before RunAction so that
            // the request is credited to the client that sent it.
            var clientId = McpClientContext.CurrentClientId;
            return DynamoToolHelper.RunAction(() =>
            {
                // This is the same state and workspace check as in Undo, and a failure likewise
                // returns the reason with null data.
                bool isWorkspaceOpen = DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string reason);
                if (!isWorkspaceOpen)
                {
                    return new UndoRedoResponse(false, reason, null);
                }

                Analytics.TrackEvent(Dynamo.Logging.Actions.Run, "MCP", RedoToolName, steps);
                // The captured clientId and the raw step count go to the redo path of
                // UndoRedoToolInternal.
                return UndoRedoToolInternal.RedoInternal(steps, clientId);
            }).Result;
        }

        /// <summary>
        /// The tool is marked not idempotent because, as its description says, a second call while
        /// the caller's own group is open force-closes that group rather than doing nothing.
        /// </summary>
        [McpServerTool(Name = BeginUndoGroupToolName, ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
        Description(@"Mark the START of a batch of edits that should be reverted together by a single undo.

                    WHY THIS EXISTS:
                    - Dynamo records undo steps at its own granularity, which is not 1:1 with tool calls, so
                      without a declared boundary a user pressing undo once gets a partial revert.
                    - The server cannot infer where one request's edits end and the next begins — that
                      boundary exists only in your conversation with the user, so you must state it.

                    HOW TO USE IT:
                    - Call this ONCE, before the first edit you make in response to a user's request.
                    - Make all the edits for that request.
                    - Call 'end_undo_group' once, after the last edit, before reporting back to the user.
                    - Do not open a group for a read-only request that makes no edits.
                    - Do not nest groups. Calling this while your own group is open force-closes it and
                      reports it in 'autoClosedPreviousGroupId' — that indicates a missing
                      'end_undo_group' in your previous request.

                    OTHER MCP CLIENTS:
                    - Dynamo has one undo stack, so only one group can be open at a time. If another MCP
                      client has a group open, this call fails and leaves that group alone; retry once that
                      client has closed it.
                    - While your group is open, other clients' edits are refused so they cannot end up in
                      your undo step.

                    RESULT:
                    - 'groupingSupported: false' means the running Dynamo build cannot collapse the group
                      yet, so the boundary is recorded but undo still works step by step. Everything else
                      about your usage stays the same.")]

        public static string BeginUndoGroup([Description("Short description of what this batch of edits does, e.g. 'add sphere array'. Shown when reporting the group.")] string label = "")
        {
            // See <see cref="Undo"/> for why the clientId must be read here rather than in the lambda.
            var clientId = McpClientContext.CurrentClientId;
            // Read before any dispatcher wait as well, for the same reason as the clientId.
            var promptId = AiChangeRecorder.PromptId;
            // The label, which defaults to an empty string, is passed on unchanged together with
            // both ids captured before this dispatch.
            return DynamoToolHelper.RunAction(() =>
            {
                // A failed check here returns an UndoGroupResponse rather than an
                // UndoRedoResponse, so group tools report errors in their own response shape.
                bool isWorkspaceOpen = DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string reason);
                if (!isWorkspaceOpen)
                {
                    return new UndoGroupResponse(false, reason, null);
                }

                // The analytics value is fixed at 1 because beginning a group takes no count
                // argument.
                Analytics.TrackEvent(Dynamo.Logging.Actions.Run, "MCP", BeginUndoGroupToolName, 1);
                // This call passes promptId as well as clientId, which ties the group to the
                // prompt that was current when the request arrived.
                return UndoRedoToolInternal.BeginUndoGroupInternal(label, clientId, promptId);
            }).Result;
        }

        /// <summary>
        /// End takes no arguments, so the only inputs to closing a group are the captured client
        /// and prompt ids.
        /// </summary>
        [McpServerTool(Name = EndUndoGroupToolName, ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false),
        Description(@"Mark the END of a batch of edits opened with 'begin_undo_group'.

                    HOW TO USE IT:
                    - Call this once, after the last edit for the current user request and before you
                      report back to the user.
                    - Always close a group you opened. A group left open keeps collecting the next
                      request's edits into the same undo step.
                    - Calling this with no group open returns an error, not a silent success.
                    - Only the MCP client that opened a group can close it. Calling this while another
                      client's group is open returns an error and leaves that group open.

                    RESULT:
                    - 'commandCount' reports how many graph-mutating commands the group bracketed. Zero
                      means no edits were made inside it.
                    - 'groupingSupported' reports whether Dynamo actually collapsed the group into one
                      undo step.")]

        public static string EndUndoGroup()
        {
            var clientId = McpClientContext.CurrentClientId;
            // The prompt id is read here, before dispatch, for the same reason as in
            // BeginUndoGroup, so both ends of a group see values from their own request threads.
            var promptId = AiChangeRecorder.PromptId;
            return DynamoToolHelper.RunAction(() =>
            {
                // An end call that fails this check returns the reason without reaching
                // UndoRedoToolInternal, so any open group remains as it was.
                bool isWorkspaceOpen = DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string reason);
                if (!isWorkspaceOpen)
                {
                    return new UndoGroupResponse(false, reason, null);
                }

                Analytics.TrackEvent(Dynamo.Logging.Actions.Run, "MCP", EndUndoGroupToolName, 1);
                // Closing is delegated together with the ids, and the returned response is what
                // reports the command count and whether grouping is supported.
                return UndoRedoToolInternal.EndUndoGroupInternal(clientId, promptId);
            }).Result;
        }
    }
}
