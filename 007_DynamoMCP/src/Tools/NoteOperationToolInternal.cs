/*
 * Reads, creates, updates, deletes, and pins or unpins notes in the current Dynamo workspace, and
 * turns every outcome, including exceptions, into a response object. Each batch method handles its
 * items one at a time and records problems as "Item N: ..." strings. A batch counts as a success
 * only when it has no errors and at least one item went through. Creation and deletion run Dynamo
 * commands through DynamoToolHelper.ExecuteCommand inside a delayed graph execution scope, while
 * updates and pin changes set properties on the note models directly. Notes and nodes are found by
 * parsing id strings as GUIDs (rejecting Guid.Empty) and scanning workspace.Notes or
 * workspace.Nodes, and creation reuses the same pin helper that SetNoteStateInternal uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.Models;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// MCP tool for note operations in Dynamo workspaces
    /// </summary>
    internal static class NoteOperationToolInternal
    {
        /// <summary>
        /// Internal implementation for getting all notes from the workspace
        /// </summary>
        internal static NoteOperationResponse GetNotesInternal()
        {
            // The outer try turns any exception, including one thrown while looking up the
            // workspace, into a failed response that carries the exception message.
            try
            {
                var workspace = DynamoToolHelper.GetCurrentWorkspace();

                if (workspace == null)
                {
                    return new NoteOperationResponse(
                        success: false,
                        message: "No active workspace found"
                    );
                }

                // A null Notes collection is treated as empty, so a workspace with no notes
                // returns success with "Retrieved 0 note(s)" and an empty list.
                var notes = workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>();
                // Null text becomes an empty string, and IsPinned is derived from whether
                // PinnedNode is set, so PinnedNodeId is either that node's GUID string or null,
                // never out of step with IsPinned.
                var noteList = notes.Select(n => new NoteInfo
                {
                    NoteId = n.GUID.ToString(),
                    Text = n.Text ?? string.Empty,
                    Position = new Position
                    {
                        X = n.X,
                        Y = n.Y
                    },
                    PinnedNodeId = n.PinnedNode != null ? n.PinnedNode.GUID.ToString() : null,
                    IsPinned = n.PinnedNode != null
                }).ToList();

                return new NoteOperationResponse(
                    success: true,
                    message: $"Retrieved {noteList.Count} note(s)",
                    notes: noteList
                );
            }
            catch (Exception ex)
            {
                return new NoteOperationResponse(
                    success: false,
                    message: $"Failed to get notes: {ex.Message}"
                );
            }
        }

        /// <summary>
        /// Creates one note per argument and optionally pins it, returning the notes that were
        /// created plus per-item errors. An invalid item is skipped and the rest still go ahead:
        /// for three inputs where the second has blank text, two notes are created, Errors holds
        /// "Item 2: text cannot be empty", success is false and the message is "Created 2 note(s)
        /// with 1 error(s)".
        /// </summary>
        internal static NoteOperationResponse CreateNotesInternal(List<NoteCreationArgs> notes)
        {
            // Both lists are declared outside the try so the outer catch can still return the
            // notes created and errors gathered before a failure.
            var createdResults = new List<NoteInfo>();
            var errors = new List<string>();

            try
            {
                // A null or empty list fails at once, with no entries in Errors and nothing
                // created.
                if (notes == null || notes.Count == 0)
                {
                    return new NoteOperationResponse(
                        success: false,
                        message: "No notes provided"
                    );
                }

                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new NoteOperationResponse(
                        success: false,
                        message: "DynamoModel not available"
                    );
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new NoteOperationResponse(
                        success: false,
                        message: "No active workspace found"
                    );
                }

                // itemIndex is incremented before any validation, so error messages number items
                // from 1 in input order and skipped items still use up a number.
                int itemIndex = 0;
                // Creation commands run while graph execution is delayed, and requestRunOnDispose is false,
                // so adding notes alone never triggers a graph run.
                using (DynamoToolHelper.BeginDelayedGraphExecution(requestRunOnDispose: false))
                {
                    foreach (var input in notes)
                    {
                        itemIndex++;
                        // A per-item try keeps an exception in one item from stopping the rest; it
                        // is recorded as that item's error.
                        try
                        {
                            if (input == null)
                            {
                                errors.Add($"Item {itemIndex}: note cannot be null");
                                continue;
                            }
                            if (string.IsNullOrWhiteSpace(input.Text))
                            {
                                errors.Add($"Item {itemIndex}: text cannot be empty");
                                continue;
                            }

                            // The GUID is generated here and passed to the command, so the new
                            // note can be found again afterwards by this id.
                            var noteId = Guid.NewGuid();
                            var command = new DynamoModel.CreateNoteCommand(noteId, input.Text, input.X, input.Y, false);
                            DynamoToolHelper.ExecuteCommand(command);

                            // Looking the note up again confirms that the command really added it;
                            // if it cannot be found, the item is reported as an error and nothing
                            // is added to the results.
                            var created = (workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>()).FirstOrDefault(n => n.GUID == noteId);
                            if (created == null)
                            {
                                errors.Add($"Item {itemIndex}: note creation failed (note not found after command execution)");
                                continue;
                            }

                            // Text and position are read back from the created model rather than
                            // copied from the input, and the pin fields start cleared, changing
                            // only if pinning succeeds below.
                            var noteInfo = new NoteInfo
                            {
                                NoteId = noteId.ToString(),
                                Text = created.Text ?? string.Empty,
                                Position = new Position
                                {
                                    X = created.X,
                                    Y = created.Y
                                },
                                PinnedNodeId = null,
                                IsPinned = false
                            };

                            // A failed pin still leaves the note in the results as created but
                            // unpinned and adds an error, so the overall result is false even
                            // though the note now exists in the workspace.
                            if (!string.IsNullOrWhiteSpace(input.PinnedNodeId))
                            {
                                var pinResult = PinNoteInternalHelper(workspace, noteId.ToString(), input.PinnedNodeId);
                                if (!pinResult.Success)
                                {
                                    errors.Add($"Item {itemIndex}: failed to pin note '{noteId}' to node '{input.PinnedNodeId}': {pinResult.Message}");
                                }
                                else if (pinResult.Result != null)
                                {
                                    noteInfo.PinnedNodeId = pinResult.Result.PinnedNodeId;
                                    noteInfo.IsPinned = pinResult.Result.IsPinned;
                                }
                                else
                                {
                                    // If pinning reports success without a result, the requested
                                    // node id from the input is used as the pinned node.
                                    noteInfo.PinnedNodeId = input.PinnedNodeId;
                                    noteInfo.IsPinned = true;
                                }
                            }

                            createdResults.Add(noteInfo);
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Item {itemIndex}: exception: {ex.Message}");
                        }
                    }
                }

                // Success needs both no errors and at least one created note, so a list whose
                // items all fail returns false with "Failed to create notes. N error(s) occurred".
                var overallSuccess = errors.Count == 0 && createdResults.Count > 0;
                var message = errors.Count == 0 ? $"Created {createdResults.Count} note(s)" : createdResults.Count > 0 ? $"Created {createdResults.Count} note(s) with {errors.Count} error(s)" : $"Failed to create notes. {errors.Count} error(s) occurred";

                // The per-item messages are copied into the response's Errors so callers can see
                // which items failed and why.
                var response = new NoteOperationResponse(overallSuccess, message, createdResults);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                // The outer catch still returns the notes created so far and the errors already
                // recorded, so partial work is reported.
                var response = new NoteOperationResponse(
                    success: false,
                    message: $"Failed to create notes: {ex.Message}",
                    notes: createdResults
                );
                response.Errors.AddRange(errors);
                return response;
            }
        }

        /// <summary>
        /// Applies text and position changes by setting properties on the note models directly,
        /// with no command and no delayed execution scope. A null Text leaves the text unchanged,
        /// and a null X or Y keeps that coordinate; pin state is not touched here.
        /// </summary>
        internal static NoteOperationResponse UpdateNotesInternal(List<NoteUpdateArgs> updates)
        {
            var updated = new List<NoteInfo>();
            var errors = new List<string>();

            try
            {
                // A null or empty list fails at once, before the model or workspace is checked.
                if (updates == null || updates.Count == 0)
                {
                    return new NoteOperationResponse(success: false, message: "No updates provided");
                }

                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new NoteOperationResponse(success: false, message: "DynamoModel not available");
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new NoteOperationResponse(success: false, message: "No active workspace found");
                }

                int itemIndex = 0;

                foreach (var input in updates)
                {
                    itemIndex++;
                    try
                    {
                        if (input == null)
                        {
                            errors.Add($"Item {itemIndex}: update cannot be null");
                            continue;
                        }

                        // Malformed ids and the all-zero GUID are both rejected before the
                        // workspace is searched.
                        if (!Guid.TryParse(input.NoteId, out var noteGuid) || noteGuid == Guid.Empty)
                        {
                            errors.Add($"Item {itemIndex}: invalid noteId '{input.NoteId}'");
                            continue;
                        }

                        var note = (workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>()).FirstOrDefault(n => n.GUID == noteGuid);
                        if (note == null)
                        {
                            errors.Add($"Item {itemIndex}: note not found: {input.NoteId}");
                            continue;
                        }

                        // Null means leave the text as it is, but text that is present and blank
                        // is an error; the item is then skipped before the position step, so new
                        // coordinates sent with blank text are not applied.
                        if (input.Text != null)
                        {
                            if (string.IsNullOrWhiteSpace(input.Text))
                            {
                                errors.Add($"Item {itemIndex}: text cannot be empty when provided");
                                continue;
                            }
                            note.Text = input.Text;
                        }

                        // For example, with X = 100 and Y = null, the note moves to X 100 and
                        // keeps its current Y.
                        note.X = input.X ?? note.X;
                        note.Y = input.Y ?? note.Y;

                        // The note is looked up again after the change and falls back to the same
                        // object if it is no longer found, so the response reflects the values now
                        // on the model.
                        var updatedNote = (workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>()).FirstOrDefault(n => n.GUID == noteGuid) ?? note;

                        // This NoteInfo leaves PinnedNodeId and IsPinned at their defaults, so the
                        // update response does not report the note's pin state.
                        updated.Add(new NoteInfo
                        {
                            NoteId = noteGuid.ToString(),
                            Text = updatedNote.Text ?? string.Empty,
                            Position = new Position
                            {
                                X = updatedNote.X,
                                Y = updatedNote.Y
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Item {itemIndex}: exception: {ex.Message}");
                    }
                }

                // Uses the same success and message rules as creation: no errors and at least one
                // updated note.
                var overallSuccess = errors.Count == 0 && updated.Count > 0;
                var message = errors.Count == 0 ? $"Updated {updated.Count} note(s)" : updated.Count > 0 ? $"Updated {updated.Count} note(s) with {errors.Count} error(s)" : $"Failed to update notes. {errors.Count} error(s) occurred";

                var response = new NoteOperationResponse(overallSuccess, message, updated);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                // Notes updated before an unexpected exception are still returned, together with
                // the errors gathered so far.
                var response = new NoteOperationResponse(success: false, message: $"Failed to update notes: {ex.Message}", notes: updated);
                response.Errors.AddRange(errors);
                return response;
            }
        }

        /// <summary>
        /// Deletes notes by id string through DeleteModelCommand and returns the ids it deleted
        /// plus per-item errors. Invalid ids and ids not found in the workspace are reported as
        /// item errors, and the other ids are still processed.
        /// </summary>
        internal static DeletionResponse DeleteNotesInternal(List<string> noteIds)
        {
            var deleted = new List<string>();
            var errors = new List<string>();

            try
            {
                if (noteIds == null || noteIds.Count == 0)
                {
                    // The early failures pass a null deleted list, unlike the later responses,
                    // which always pass the list built here.
                    return new DeletionResponse(false, "No note IDs provided", null);
                }

                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new DeletionResponse(false, "DynamoModel not available", null);
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new DeletionResponse(false, "No active workspace found", null);
                }

                int itemIndex = 0;
                // Deletions are grouped under delayed execution with requestRunOnDispose false, and one run
                // is requested afterwards below, rather than once per deleted note.
                using (DynamoToolHelper.BeginDelayedGraphExecution(requestRunOnDispose: false))
                {
                    foreach (var id in noteIds)
                    {
                        itemIndex++;
                        try
                        {
                            // The same GUID checks as in update: malformed ids and Guid.Empty
                            // count as invalid.
                            if (!Guid.TryParse(id, out var guid) || guid == Guid.Empty)
                            {
                                errors.Add($"Item {itemIndex}: invalid noteId '{id}'");
                                continue;
                            }

                            // Existence is checked before the command runs, so an unknown id gives
                            // a clear "not found" error.
                            var note = (workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>()).FirstOrDefault(n => n.GUID == guid);
                            if (note == null)
                            {
                                errors.Add($"Item {itemIndex}: note with id '{id}' not found in the current workspace");
                                continue;
                            }

                            // Use the Dynamo command to delete the note
                            var command = new DynamoModel.DeleteModelCommand(guid);
                            DynamoToolHelper.ExecuteCommand(command);

                            // The id is recorded exactly as the caller sent it, not in the GUID's
                            // normalized string form.
                            deleted.Add(id);
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Item {itemIndex}: exception: {ex.Message}");
                        }
                    }
                }

                // Request graph execution once after all deletions
                if (deleted.Count > 0)
                {
                    // The run is requested only if something was actually deleted, so a batch
                    // where every id fails leaves the graph alone.
                    DynamoToolHelper.RequestGraphRun();
                }

                // Success follows the same rule as the other batches: no errors and at least one
                // deletion.
                var overallSuccess = errors.Count == 0 && deleted.Count > 0;
                var message = errors.Count == 0 ? $"Deleted {deleted.Count} note(s)" : deleted.Count > 0 ? $"Deleted {deleted.Count} note(s) with {errors.Count} error(s)" : $"Failed to delete notes. {errors.Count} error(s) occurred";

                var response = new DeletionResponse(overallSuccess, message, deleted);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                // Ids deleted before the exception are still reported, so callers know which notes
                // are already gone.
                var response = new DeletionResponse(false, $"Failed to delete notes: {ex.Message}", deleted);
                response.Errors.AddRange(errors);
                return response;
            }
        }

        /// <summary>
        /// Unified method to pin or unpin a note to/from a node
        /// </summary>
        internal static NotePinResponse SetNoteStateInternal(string noteId, string pinnedNodeId)
        {
            // Any blank pinnedNodeId, including an empty string, means unpin. The noteId is
            // validated inside the helpers, so a bad noteId comes back as their "Invalid noteId"
            // or "Note not found" message.
            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new NotePinResponse(false, "DynamoModel not available");
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new NotePinResponse(false, "No active workspace found");
                }

                if (string.IsNullOrWhiteSpace(pinnedNodeId))
                {
                    // Unpin if pinnedNodeId is null or whitespace
                    return UnpinNoteInternalHelper(workspace, noteId);
                }
                else
                {
                    // Pin if pinnedNodeId is provided
                    return PinNoteInternalHelper(workspace, noteId, pinnedNodeId);
                }
            }
            catch (Exception ex)
            {
                return new NotePinResponse(
                    success: false,
                    message: $"Failed to set note state: {ex.Message}"
                );
            }
        }

        /// <summary>
        /// Helper method to pin a note to a node
        /// </summary>
        private static NotePinResponse PinNoteInternalHelper(global::Dynamo.Graph.Workspaces.WorkspaceModel workspace, string noteId, string nodeId)
        {
            // Checks run in a fixed order (note id, note exists, node id, node exists, note not
            // yet pinned, node not yet pinned by any note), and the first check that fails
            // returns. This keeps pins one-to-one: each note has at most one node and each node at
            // most one note.
            try
            {
                // Resolve note
                if (!Guid.TryParse(noteId, out var noteGuid) || noteGuid == Guid.Empty)
                {
                    return new NotePinResponse(false, $"Invalid noteId '{noteId}'");
                }
                var note = (workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>()).FirstOrDefault(n => n.GUID == noteGuid);
                if (note == null)
                {
                    return new NotePinResponse(false, $"Note not found: {noteId}");
                }

                // Resolve node
                if (!Guid.TryParse(nodeId, out var nodeGuid) || nodeGuid == Guid.Empty)
                {
                    return new NotePinResponse(false, $"Invalid nodeId '{nodeId}'");
                }
                var node = (workspace.Nodes ?? Enumerable.Empty<global::Dynamo.Graph.Nodes.NodeModel>()).FirstOrDefault(n => n.GUID == nodeGuid);
                if (node == null)
                {
                    return new NotePinResponse(false, $"Node not found: {nodeId}");
                }

                // Check if note is already pinned to a node
                if (note.PinnedNode != null)
                {
                    // Even a request to pin to the node the note is already pinned to fails, so
                    // moving a pin requires unpinning first.
                    return new NotePinResponse(false, $"Note '{noteId}' is already pinned to node '{note.PinnedNode.GUID}'");
                }

                // Check if the node is already pinned by another note
                var existingPinnedNote = (workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>()).Where(n => n.PinnedNode != null).FirstOrDefault(n => n.PinnedNode.GUID == nodeGuid);
                // Notes without a pinned node are filtered out before the GUID comparison, so the
                // scan never reads the GUID of a null node.
                if (existingPinnedNote != null)
                {
                    return new NotePinResponse(false, $"Node '{nodeId}' already has a pinned note");
                }

                // Pin the note to the node
                note.PinnedNode = node;

                // The result echoes the noteId and nodeId strings as they were passed in, which
                // CreateNotesInternal copies into its NoteInfo.
                return new NotePinResponse(
                    success: true,
                    message: $"Pinned note '{noteId}' to node '{nodeId}'",
                    result: new NoteInfo
                    {
                        NoteId = noteId,
                        Text = note.Text ?? string.Empty,
                        Position = new Position
                        {
                            X = note.X,
                            Y = note.Y
                        },
                        PinnedNodeId = nodeId,
                        IsPinned = true
                    }
                );
            }
            catch (Exception ex)
            {
                // Exceptions, such as one raised while setting PinnedNode, are returned as a
                // failed pin response instead of being thrown to the caller.
                return new NotePinResponse(
                    success: false,
                    message: $"Failed to pin note to node: {ex.Message}"
                );
            }
        }

        /// <summary>
        /// Helper method to unpin a note from its node
        /// </summary>
        private static NotePinResponse UnpinNoteInternalHelper(global::Dynamo.Graph.Workspaces.WorkspaceModel workspace, string noteId)
        {
            // Resolve note
            if (!Guid.TryParse(noteId, out var noteGuid) || noteGuid == Guid.Empty)
            {
                // This helper has no try of its own, so any exception goes to the catch in
                // SetNoteStateInternal and its "Failed to set note state" message.
                return new NotePinResponse(false, $"Invalid noteId '{noteId}'");
            }
            var note = (workspace.Notes ?? Enumerable.Empty<global::Dynamo.Graph.Notes.NoteModel>()).FirstOrDefault(n => n.GUID == noteGuid);
            if (note == null)
            {
                return new NotePinResponse(false, $"Note not found: {noteId}");
            }

            // Unpinning a note that has no pinned node counts as success, so repeated unpin
            // requests do not produce errors.
            if (note.PinnedNode == null)
            {
                return new NotePinResponse(
                    success: true,
                    message: $"Note '{noteId}' is already unpinned",
                    result: new NoteInfo
                    {
                        NoteId = noteId,
                        Text = note.Text ?? string.Empty,
                        Position = new Position
                        {
                            X = note.X,
                            Y = note.Y
                        },
                        PinnedNodeId = null,
                        IsPinned = false
                    }
                );
            }

            // The node id is read before PinnedNode is cleared, so the message can still name the
            // node the note was pinned to.
            var nodeId = note.PinnedNode.GUID.ToString();
            note.PinnedNode = null;

            return new NotePinResponse(
                success: true,
                message: $"Unpinned note '{noteId}' from node '{nodeId}'",
                result: new NoteInfo
                {
                    NoteId = noteId,
                    Text = note.Text ?? string.Empty,
                    Position = new Position
                    {
                        X = note.X,
                        Y = note.Y
                    },
                    PinnedNodeId = null,
                    IsPinned = false
                }
            );
        }
    }
}
