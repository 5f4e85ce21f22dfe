/*
 * Exposes two MCP tools: create_notes adds notes to the current workspace and update_notes changes
 * the text or position of existing ones. Each runs its body through DynamoToolHelper.RunAction,
 * blocks on Result and casts the outcome to the string sent back to the client. Both follow the
 * same order: check the model state, record an analytics event with the item count, then pass the
 * whole list to NoteOperationToolInternal. A failed state check therefore returns early and
 * records no analytics.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using Dynamo.Models;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// MCP tools that create and edit notes on the current workspace.
    /// </summary>
    [McpServerToolType]
    public sealed class NoteOperationTool
    {
        /// <summary>
        /// Not idempotent: calling it twice with the same list creates a second set of notes.
        /// </summary>
        [McpServerTool(Name = "create_notes", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Create notes on the current workspace at the given X/Y, each optionally pinned to a node (pinnedNodeId). " +
            "Requires an open workspace. Returns the created notes with their noteId; items that fail are listed in errors while the rest are still created.")]
        public static string CreateNotes(
            [Description("Notes to create: text, x, y and an optional pinnedNodeId.")] List<NoteCreationArgs> notes)
            => (string)DynamoToolHelper.RunAction<NoteOperationResponse>(() =>
            {
                // On failure, stateError becomes the message of an unsuccessful
                // NoteOperationResponse and no note is touched.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out var stateError))
                    return new NoteOperationResponse(false, stateError);

                // The null-conditional count reports a null list as 0 instead of throwing; the
                // list is still passed on unchanged.
                Analytics.TrackEvent(Actions.Create, "MCP", "create_notes", notes?.Count ?? 0);
                return NoteOperationToolInternal.CreateNotesInternal(notes);
            }).Result;

        /// <summary>
        /// Idempotent: the same updates applied again leave the notes as they already are.
        /// </summary>
        [McpServerTool(Name = "update_notes", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Update existing notes by noteId: their text and/or X/Y position. Fields left out keep their value. " +
            "Requires an open workspace. Returns the updated notes; ids that fail are listed in errors while the rest are still updated.")]
        public static string UpdateNotes(
            [Description("Updates: noteId plus the fields to change (text, x, y).")] List<NoteUpdateArgs> updates)
            => (string)DynamoToolHelper.RunAction<NoteOperationResponse>(() =>
            {
                // This is the same state gate as in create_notes, so both tools refuse in the same
                // conditions.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out var stateError))
                    return new NoteOperationResponse(false, stateError);

                Analytics.TrackEvent(Actions.Changed, "MCP", "update_notes", updates?.Count ?? 0);
                // Handling of per-item failures and of a null list is left to UpdateNotesInternal.
                return NoteOperationToolInternal.UpdateNotesInternal(updates);
            }).Result;
    }
}
