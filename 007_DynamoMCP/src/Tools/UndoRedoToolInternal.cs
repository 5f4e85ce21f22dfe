using System;
using System.Linq;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.Models;
using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Internal implementation for undo_changes and redo_changes, kept separate from the [McpServerTool] methods for unit testing.
    /// </summary>
    internal static class UndoRedoToolInternal
    {
        /// <summary>
        /// Upper bound for the steps a single call may pass. Every step re-paints the canvas on the UI thread, so an unbounded call
        /// is both slow and a way to occupy the UI thread for tens of seconds.
        /// </summary>
        internal const int MaxSteps = 50;

        /// <summary>
        /// Undoes up to <paramref name="steps"/> changes, stopping early when the stack is empty.
        /// </summary>
        internal static UndoRedoResponse UndoInternal(int steps, string clientId = null)
        {
            return ApplyUndoRedo(isUndo: true, steps: steps, clientId: clientId);
        }

        /// <summary>
        /// Redoes up to <paramref name="steps"/> undone changes, stopping early when the stack is empty.
        /// </summary>
        internal static UndoRedoResponse RedoInternal(int steps, string clientId = null)
        {
            return ApplyUndoRedo(isUndo: false, steps: steps, clientId: clientId);
        }

        private static UndoRedoResponse ApplyUndoRedo(bool isUndo, int steps, string clientId)
        {
            string operation = isUndo ? "undo" : "redo";

            try
            {
                // Validation runs before the group and workspace checks, so a bad step count fails
                // the same way in any state.
                if (steps < 1)
                {
                    return new UndoRedoResponse(false, $"steps must be at least 1 (received {steps}).", null);
                }

                if (steps > MaxSteps)
                {
                    return new UndoRedoResponse(false,
                        $"steps must be {MaxSteps} or fewer (received {steps}). Walk back in smaller " +
                        "increments and re-read the graph with get_workspace_info between calls.",
                        null);
                }

                // A group owned by another client is closed first if its owner has gone inactive.
                if (UndoGroupScope.IsOpen && !UndoGroupScope.IsOwnedBy(clientId))
                {
                    // Closing a stale foreign group first means a client that stopped calling
                    // cannot keep undo blocked. If the owner is still active, the group stays open
                    // and the check below refuses.
                    UndoGroupScope.CloseIfOwnerInactive();
                }

                // An open group blocks undo and redo: Dynamo keeps one undo stack, so an undo issued mid-group would
                // tear into that group's commands.
                if (UndoGroupScope.IsOpen)
                {
                    if (!UndoGroupScope.IsOwnedBy(clientId))
                    {
                        return new UndoRedoResponse(false,
                            $"Cannot {operation} while another MCP client has an undo group open. Dynamo keeps " +
                            $"one undo stack for the whole workspace, so an {operation} now would tear into that " +
                            $"client's group. Retry after that client calls end_undo_group. " +
                            UndoGroupScope.InactiveOwnerHint,
                            null);
                    }
                    // Even the group's own client is refused: it must end the group before
                    // undoing, so the undo acts on the closed group as a whole.
                    return new UndoRedoResponse(false,
                        $"Cannot {operation} while an undo group is open (groupId {UndoGroupScope.CurrentGroupId}). " +
                        $"Call end_undo_group first, then {operation}.",
                        null);
                }

                WorkspaceModel workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new UndoRedoResponse(false, "No active workspace found", null);
                }

                // Counts are read as plain properties, so this call does not change the selection.
                WorkspaceElementCounts before = CaptureCounts(workspace);
                // Null means the stack state could not be read. Only a definite false ends the
                // call early; null falls through and the steps are attempted.
                bool? canUndo = isUndo ? UndoStackProbe.CanUndo() : UndoStackProbe.CanRedo();
                if (canUndo == false)
                {
                    return new UndoRedoResponse(false, $"Nothing to {operation}: Dynamo reports the {operation} stack is empty.", new UndoRedoResult
                    {
                        Operation = operation,
                        StepsRequested = steps,
                        StepsApplied = 0,
                        Before = before,
                        After = before,
                        ChangeDetected = false,
                        StackHadWork = false,
                        StackHasMoreWork = false
                    });
                }

                int applied = 0;
                for (int i = 0; i < steps; i++)
                {
                    // Re-check between steps so the loop stops once the stack is exhausted.
                    bool? stackHasWork = isUndo ? UndoStackProbe.CanUndo() : UndoStackProbe.CanRedo();
                    // A null probe does not stop the loop, so with an unreadable stack every
                    // requested step is issued. "applied" counts commands sent, not confirmed
                    // reversals.
                    if (stackHasWork == false)
                    {
                        break;
                    }

                    DynamoToolHelper.ExecuteCommand(BuildCommand(isUndo));
                    applied++;
                }

                WorkspaceElementCounts after = CaptureCounts(workspace);
                // Only node, connector, note and group counts are compared. A rename, value change
                // or move reverts without registering as a change.
                bool changeDetected = !after.Matches(before);
                bool? stillHasWork = isUndo ? UndoStackProbe.CanUndo() : UndoStackProbe.CanRedo();

                var result = new UndoRedoResult
                {
                    Operation = operation,
                    StepsRequested = steps,
                    StepsApplied = applied,
                    Before = before,
                    After = after,
                    ChangeDetected = changeDetected,
                    StackHadWork = canUndo,
                    StackHasMoreWork = stillHasWork
                };

                string message = BuildMessage(operation, applied, steps, changeDetected, canUndo);
                return new UndoRedoResponse(true, message, result);
            }
            catch (Exception ex)
            {
                return new UndoRedoResponse(false, "Failed to " + operation + ": " + ex.Message, null);
            }
        }

        private static string BuildMessage(string operation, int applied, int requested, bool changed, bool? stackHadWork)
        {
            if (changed)
            {
                return $"Applied {applied} {operation} step(s) of {requested} requested; the graph changed. " +
                       "Undo steps do not map 1:1 to tool calls — verify with get_workspace_info before continuing.";
            }

            // When the stack state could not be read, an unchanged count has two possible explanations, so both are given.
            if (stackHadWork == null)
            {
                return $"Applied {applied} {operation} step(s) of {requested} requested, but node, connector, " +
                       $"note and group counts are unchanged and the {operation} stack state could not be read. " +
                       $"This is either an exhausted {operation} stack or a reverted edit that changed no element " +
                       "counts (a rename, a value change, a move). Call get_workspace_info to see which.";
            }

            // The stack is known to have had work, so unchanged counts mean the reverted edit did not add or remove elements.
            return $"Applied {applied} {operation} step(s) of {requested} requested. Element counts are unchanged, " +
                   "which for this call means the reverted edit did not add or remove elements (a rename, a value change, a move) rather than that nothing happened.";
        }

        private static DynamoModel.UndoRedoCommand BuildCommand(bool isUndo)
        {
            return new DynamoModel.UndoRedoCommand(isUndo
                ? DynamoModel.UndoRedoCommand.Operation.Undo
                : DynamoModel.UndoRedoCommand.Operation.Redo);
        }

        /// <summary>
        /// A null collection counts as zero, so a partially populated workspace still yields
        /// comparable counts.
        /// </summary>
        private static WorkspaceElementCounts CaptureCounts(WorkspaceModel workspace)
        {
            return new WorkspaceElementCounts
            {
                Nodes = workspace.Nodes?.Count() ?? 0,
                Connectors = workspace.Connectors?.Count() ?? 0,
                Notes = workspace.Notes?.Count() ?? 0,
                Groups = workspace.Annotations?.Count() ?? 0
            };
        }

        /// <summary>
        /// Opens an undo group: every edit made until <see cref="EndUndoGroupInternal"/> collapses into one undoable command.
        /// </summary>
        /// <param name="promptId">
        /// When the client supplied one, the AI turn is not started from the group here.
        /// </param>
        internal static UndoGroupResponse BeginUndoGroupInternal(string label, string clientId = null, string promptId = null)
        {
            try
            {
                UndoGroupOpenResult opened = UndoGroupScope.TryOpen(label, clientId, out string error);
                if (opened == null)
                {
                    return new UndoGroupResponse(false, error ?? "Failed to open undo group.", null);
                }

                // Only when no client prompt id was supplied: then the open group is used as the turn.
                if (string.IsNullOrEmpty(promptId))
                {
                    // The group id doubles as the AI turn id. EndUndoGroupInternal summarises by
                    // that same group id only when no promptId is passed, so begin and end must
                    // agree on whether promptId is supplied.
                    AiChangeRecorder.TurnStarted(opened.GroupId);
                }

                var result = new UndoGroupResult
                {
                    GroupId = opened.GroupId,
                    Label = opened.Label,
                    State = "open",
                    CommandCount = 0,
                    GroupingSupported = opened.GroupingSupported,
                    GroupingUnsupportedReason = string.IsNullOrEmpty(opened.UnsupportedReason) ? null : opened.UnsupportedReason,
                    AutoClosedPreviousGroupId = opened.AutoClosedPrevious?.GroupId
                };

                string message = $"Opened undo group '{opened.Label}'. Call end_undo_group when this request's edits are complete.";
                // This matches the exact string "owner inactive"; any other close reason falls to
                // the force-closed warning.
                if (opened.AutoClosedPrevious?.ClosedBy == "owner inactive")
                {
                    // Not phrased as a warning: closing an inactive owner's group is the designed outcome.
                    message += $" NOTE: another MCP client's group ('{opened.AutoClosedPrevious.Label}', {opened.AutoClosedPrevious.CommandCount} command(s)) was still open, but that client " +
                               $"had gone {UndoGroupScope.OwnerInactivityLimit.TotalMinutes:0.#} minute(s) without a " +
                               "request, so its group was closed to open this one.";
                }
                else if (opened.AutoClosedPrevious != null)
                {
                    message += $" WARNING: a previous group ('{opened.AutoClosedPrevious.Label}', {opened.AutoClosedPrevious.CommandCount} command(s)) was still open and has been " +
                               "force-closed. That group was never closed by its caller, so its edits were still being collected.";
                }
                if (!opened.GroupingSupported)
                {
                    message += " NOTE: this Dynamo build does not support undo grouping, so the boundary is being tracked but " +
                               "the undo stack still records at its own granularity — reverting this group will take several " +
                               "undo calls, not one. Reason: " + opened.UnsupportedReason;
                }

                return new UndoGroupResponse(true, message, result);
            }
            catch (Exception ex)
            {
                return new UndoGroupResponse(false, "Failed to open undo group: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Closes the open undo group.
        /// </summary>
        internal static UndoGroupResponse EndUndoGroupInternal(string clientId = null, string promptId = null)
        {
            try
            {
                UndoGroupCloseResult closed = UndoGroupScope.TryClose(clientId, out string error);
                // The error is checked before the null result, because a close can be refused with
                // a reason rather than simply finding no open group.
                if (error != null)
                {
                    return new UndoGroupResponse(false, error, null);
                }
                if (closed == null)
                {
                    return new UndoGroupResponse(false, "No undo group is open. Call begin_undo_group before the first edit of a request.", null);
                }

                // The result is built before CloseSucceeded is checked, so a failed close still
                // returns the group's id, label and command count.
                var result = new UndoGroupResult
                {
                    GroupId = closed.GroupId,
                    Label = closed.Label,
                    State = "closed",
                    CommandCount = closed.CommandCount,
                    GroupingSupported = closed.GroupingSupported,
                    CloseSucceeded = closed.CloseSucceeded,
                    CloseFailureReason = closed.CloseFailureReason,
                    AiTurn = AiChangeRecorder.Summary(string.IsNullOrEmpty(promptId)
                        ? closed.GroupId
                        : AiChangeRecorder.PromptTurnId(promptId))
                };

                // A failed close is a failed request.
                if (!closed.CloseSucceeded)
                {
                    return new UndoGroupResponse(false,
                        "Failed to close undo group '" + closed.Label + "': " + closed.CloseFailureReason,
                        result);
                }

                string message = closed.GroupingSupported
                    ? $"Closed undo group '{closed.Label}' bracketing {closed.CommandCount} command(s); one undo call reverts it."
                    : $"Closed undo group '{closed.Label}' bracketing {closed.CommandCount} command(s). This Dynamo " +
                      "build does not support undo grouping, so reverting it takes several undo calls rather than one.";

                // A group with no edits still closes successfully; the note just tells the caller
                // nothing was bracketed.
                if (closed.CommandCount == 0)
                {
                    message += " The group bracketed no graph edits.";
                }

                return new UndoGroupResponse(true, message, result);
            }
            catch (Exception ex)
            {
                return new UndoGroupResponse(false, "Failed to close undo group: " + ex.Message, null);
            }
        }
    }
}
