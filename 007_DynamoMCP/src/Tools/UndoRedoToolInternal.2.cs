/*
 * Runs Dynamo undo and redo commands for a requested number of steps and opens or closes undo
 * groups, always answering with a response object instead of letting an exception escape. Undo and
 * redo share one path: check that steps is between 1 and 50, refuse while UndoGroupScope reports
 * an open group, snapshot the workspace element counts, probe the stack, issue one UndoRedoCommand
 * per step until the probe reports the stack empty, then compare the counts again. The count
 * comparison and the probe results decide the wording of the message. The group methods go through
 * UndoGroupScope, whose open state is what ApplyUndoRedo checks, so a caller must end a group
 * before undoing or redoing.
 */
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using System;
using System.Linq;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Undo/redo and undo-group logic behind the undo/redo tools.
    /// </summary>
    internal static class UndoRedoToolInternal
    {
        /// <summary>Largest accepted run per call.</summary>
        internal const int MaxSteps = 50;

        /// <summary>Undo <paramref name="steps"/> edits, stopping early once the
        /// undo stack is exhausted.</summary>
        internal static UndoRedoResponse UndoInternal(int steps)
        {
            return ApplyUndoRedo(true, steps);
        }

        /// <summary>Redo <paramref name="steps"/> reverted edits, stopping early
        /// once the redo stack is exhausted.</summary>
        internal static UndoRedoResponse RedoInternal(int steps)
        {
            return ApplyUndoRedo(false, steps);
        }

        /// <summary>
        /// isUndo picks both the stack probe and the command operation. Every failure, including a
        /// thrown exception, comes back as a response with success false and, apart from the
        /// empty-stack case, a null result.
        /// </summary>
        private static UndoRedoResponse ApplyUndoRedo(bool isUndo, int steps)
        {
            string operation = isUndo ? "undo" : "redo";

            try
            {
                // Example: steps 0 is rejected here, 50 passes, and 51 is rejected by the next
                // check.
                if (steps < 1)
                {
                    return new UndoRedoResponse(false,
                        $"steps must be at least 1 (received {steps}).", null);
                }

                if (steps > MaxSteps)
                {
                    return new UndoRedoResponse(false,
                        $"steps must be {MaxSteps} or fewer (received {steps}). Walk back " +
                        "in smaller increments and re-read the graph with get_workspace_info " +
                        "between calls.", null);
                }

                // This check runs before the workspace is read, so an open group blocks the call
                // even when no workspace is active.
                if (UndoGroupScope.IsOpen)
                {
                    return new UndoRedoResponse(false,
                        $"Cannot {operation} while an undo group is open (groupId " +
                        $"{UndoGroupScope.CurrentGroupId}). Call end_undo_group first, then " +
                        $"{operation}.", null);
                }

                WorkspaceModel workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                    return new UndoRedoResponse(false, "No active workspace found", null);

                // The snapshot is taken before any command runs, so the later comparison covers
                // the whole run rather than the last step.
                var before = CaptureCounts(workspace);

                // A null means the stack state could not be read.
                bool? stackHadWork = isUndo
                    ? UndoStackProbe.CanUndo()
                    : UndoStackProbe.CanRedo();

                // Only an explicit false stops here. A null probe falls through to the loop.
                // Before and After are the same snapshot because nothing was executed.
                if (stackHadWork == false)
                {
                    return new UndoRedoResponse(false,
                        $"Nothing to {operation}: Dynamo reports the {operation} stack is empty.",
                        new UndoRedoResult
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
                // The probe is read again before every step, so applied counts only the commands
                // actually issued. Example: steps 5 with two undoable edits gives a false probe on
                // the third pass and applied 2. With a null probe all five commands are issued.
                for (int i = 0; i < steps; i++)
                {
                    bool? moreWork = isUndo
                        ? UndoStackProbe.CanUndo()
                        : UndoStackProbe.CanRedo();

                    // Stop at the end of the stack; a null probe steps as asked.
                    if (moreWork == false)
                        break;

                    DynamoToolHelper.ExecuteCommand(BuildCommand(isUndo));
                    applied++;
                }

                var after = CaptureCounts(workspace);
                // Only the four captured counts are compared, so an edit that renames, moves or
                // changes a value leaves changed false.
                bool changed = !after.Matches(before);

                // Probed after the run so the result shows whether more steps remain; null when
                // the state could not be read.
                bool? stackHasMoreWork = isUndo
                    ? UndoStackProbe.CanUndo()
                    : UndoStackProbe.CanRedo();

                var result = new UndoRedoResult
                {
                    Operation = operation,
                    StepsRequested = steps,
                    StepsApplied = applied,
                    Before = before,
                    After = after,
                    ChangeDetected = changed,
                    StackHadWork = stackHadWork,
                    StackHasMoreWork = stackHasMoreWork
                };

                string message = BuildMessage(
                    operation, applied, steps, changed, stackHadWork);

                return new UndoRedoResponse(true, message, result);
            }
            catch (Exception e)
            {
                return new UndoRedoResponse(false, "Failed to " + operation + ": " + e.Message, null);
            }
        }

        /// <summary>
        /// The checks run in order: changed counts first, then unknown stack state, then the case
        /// where the stack had work. A false stackHadWork never reaches this method because
        /// ApplyUndoRedo returns earlier.
        /// </summary>
        private static string BuildMessage(string operation, int applied, int requested, bool changed,
            bool? stackHadWork)
        {
            if (changed)
            {
                return $"Applied {applied} {operation} step(s) of {requested} requested; the " +
                    "graph changed. Undo steps do not map 1:1 to tool calls — verify with " +
                    "get_workspace_info before continuing.";
            }

            // Counts unchanged and the stack state unknown: either the stack was
            // exhausted or the reverted edit changed no counted elements.
            if (!stackHadWork.HasValue)
            {
                return $"Applied {applied} {operation} step(s) of {requested} requested, but node, " +
                    "connector, note and group counts are unchanged and the " + operation +
                    " stack state could not be read. This is either an exhausted " + operation + " " +
                    "stack or a reverted edit that changed no element counts (a rename, a value " +
                    "change, a move). Call get_workspace_info to see which.";
            }

            // The stack had work, so unchanged counts mean a non-structural edit.
            return $"Applied {applied} {operation} step(s) of {requested} requested. Element counts " +
                "are unchanged, which for this call means the reverted edit did not add or remove " +
                "elements (a rename, a value change, a move) rather than that nothing happened.";
        }

        /// <summary>
        /// The same command type serves both directions; only the Operation value differs.
        /// </summary>
        private static DynamoModel.UndoRedoCommand BuildCommand(bool isUndo)
        {
            return new DynamoModel.UndoRedoCommand(
                isUndo ? DynamoModel.UndoRedoCommand.Operation.Undo : DynamoModel.UndoRedoCommand.Operation.Redo);
        }

        /// <summary>
        /// A null collection counts as zero. The workspace's annotations are reported as Groups.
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
        /// Opens a group through UndoGroupScope.Open and describes it. The message gets a warning
        /// when an earlier group had to be force-closed and a note when grouping is unsupported;
        /// both can apply at once.
        /// </summary>
        internal static UndoGroupResponse BeginUndoGroupInternal(string label)
        {
            try
            {
                var result = UndoGroupScope.Open(label);

                // CommandCount is 0 because no edits have been collected yet. An empty unsupported
                // reason becomes null so the field does not hold an empty string.
                var response = new UndoGroupResult
                {
                    GroupId = result.GroupId,
                    Label = result.Label,
                    State = "open",
                    CommandCount = 0,
                    GroupingSupported = result.GroupingSupported,
                    GroupingUnsupportedReason = string.IsNullOrEmpty(result.UnsupportedReason)
                        ? null
                        : result.UnsupportedReason,
                    AutoClosedPreviousGroupId = result.AutoClosedPrevious?.GroupId
                };

                string message = $"Opened undo group '{result.Label}'. Call end_undo_group when " +
                                  "this request's edits are complete.";

                // AutoClosedPrevious is set by Open when a group was still open, and its label and
                // command count are repeated here.
                if (result.AutoClosedPrevious != null)
                {
                    message += $" WARNING: a previous group " +
                               $"('{result.AutoClosedPrevious.Label}', " +
                               $"{result.AutoClosedPrevious.CommandCount} command(s)) was still " +
                               "open and has been force-closed. That group was never closed by " +
                               "its caller, so its edits were still being collected.";
                }

                // The group is still opened and success stays true; only the message explains that
                // undo will not collapse the group into one step.
                if (!result.GroupingSupported)
                {
                    message += " NOTE: this Dynamo build does not support undo grouping, so the " +
                               "boundary is being tracked but the undo stack still records at its " +
                               "own granularity — reverting this group will take several undo " +
                               "calls, not one. Reason: " + result.UnsupportedReason;
                }

                return new UndoGroupResponse(true, message, response);
            }
            catch (Exception e)
            {
                return new UndoGroupResponse(false, "Failed to open undo group: " + e.Message, null);
            }
        }

        /// <summary>
        /// Closes the open group and reports how many commands it bracketed and whether the close
        /// worked.
        /// </summary>
        internal static UndoGroupResponse EndUndoGroupInternal()
        {
            try
            {
                // A null result means no group was open, which is reported as a failure rather
                // than ignored.
                var result = UndoGroupScope.Close("caller");
                if (result == null)
                {
                    return new UndoGroupResponse(false,
                        "No undo group is open. Call begin_undo_group before the first edit of a request.", null);
                }

                var response = new UndoGroupResult
                {
                    GroupId = result.GroupId,
                    Label = result.Label,
                    State = "closed",
                    CommandCount = result.CommandCount,
                    GroupingSupported = result.GroupingSupported,
                    CloseSucceeded = result.CloseSucceeded,
                    CloseFailureReason = result.CloseFailureReason
                };

                // A failed close is reported along with the group's details.
                if (!result.CloseSucceeded)
                {
                    // success is false, but the group details, including CloseFailureReason, are
                    // still returned.
                    return new UndoGroupResponse(false,
                        $"Failed to close undo group '{result.Label}': {result.CloseFailureReason}",
                        response);
                }

                // GroupingSupported decides whether the message promises a single undo call for
                // the whole group or several.
                string message = result.GroupingSupported
                    ? $"Closed undo group '{result.Label}' bracketing {result.CommandCount} " +
                      "command(s); one undo call reverts it."
                    : $"Closed undo group '{result.Label}' bracketing {result.CommandCount} " +
                      "command(s). This Dynamo build does not support undo grouping, so " +
                      "reverting it takes several undo calls rather than one.";

                // This note is added after either wording, so an empty group is reported even when
                // grouping is supported.
                if (result.CommandCount == 0)
                    message += " The group bracketed no graph edits.";

                return new UndoGroupResponse(true, message, response);
            }
            catch (Exception e)
            {
                return new UndoGroupResponse(false, "Failed to close undo group: " + e.Message, null);
            }
        }
    }
}
