using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Dynamo.Configuration;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Notes;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.Models;
using Dynamo.Selection;
using Dynamo.Utilities;
using Node = Dynamo.Graph.Nodes.NodeModel;
using Dynamo.Graph;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Group tools for the MCP server. Every operation runs against the current workspace through
    /// Dynamo commands and reports failures in its response instead of throwing.
    /// </summary>
    internal static class GroupOperationToolInternal
    {
        // Vertical gap left between reserved cells when left-justifying inputs.
        internal const double InputColumnGap = 24d;
        // A newly created group can report zero size for inputs added without relayout, so use
        // these sizes as the estimated footprint when no real bounds exist.
        internal const double MinimumInputWidth = 120d;
        internal const double MinimumInputHeight = 60d;

        /// <summary>
        /// Internal method to create a group containing the specified nodes.
        /// Selects the nodes (and the notes pinned to them) and creates the group annotation
        /// with DynamoModel.CreateAnnotationCommand.
        /// </summary>
        /// <param name="title">The title/caption for the group.</param>
        /// <param name="description">The description for the group.</param>
        /// <param name="nodeIds">List of node GUIDs to include in the group.</param>
        /// <returns>GroupCreationResponse with created group information.</returns>
        internal static GroupCreationResponse CreateGroupInternal(
            string title,
            string description,
            List<string> nodeIds)
        {
            // Delegate to CreateSingleGroupInternal so the same checks run for
            // single-group creation as for each entry in a CreateGroupsInternal batch.
            var args = new GroupCreationArgs(title, description, nodeIds ?? new List<string>(), null);
            return CreateSingleGroupInternal(args);
        }

        /// <summary>
        /// Creates multiple groups sequentially in a single delayed-execution bracket so
        /// graph execution is deferred until all groups are placed. Per-group failures
        /// do not abort the rest of the batch — callers receive partial success plus a list
        /// of failures with the indices and offending node ids.
        /// </summary>
        internal static BatchGroupCreationResponse CreateGroupsInternal(
            List<GroupCreationArgs> groups)
        {
            if (groups == null || groups.Count == 0)
            {
                return new BatchGroupCreationResponse(
                    false,
                    "No group specifications provided.");
            }

            var workspace = DynamoToolHelper.GetCurrentWorkspace();
            if (workspace == null)
            {
                return new BatchGroupCreationResponse(false, "No active workspace found");
            }

            var created = new List<GroupInfo>();
            var failures = new List<GroupCreationFailureInfo>();
            var aggregateErrors = new List<string>();

            // The using bracket ends the deferral even if an entry throws, so the graph runs once
            // after the whole batch instead of once per group.
            using (DynamoToolHelper.BeginDelayedGraphExecution())
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    // A null entry is replaced by default args. It goes through the same checks
                    // and is reported as a failure at its own index instead of throwing.
                    var spec = groups[i] ?? new GroupCreationArgs();
                    // All entries share the workspace resolved once above. Groups created earlier
                    // in the batch are therefore visible to later entries' "already in a group"
                    // checks, and a later entry reusing the same nodes fails.
                    var result = CreateSingleGroupInternal(spec, workspace);
                    if (result.Success && result.Result != null)
                    {
                        created.Add(result.Result);
                    }
                    else
                    {
                        var failure = new GroupCreationFailureInfo
                        {
                            Index = i,
                            Title = spec.Title,
                            Reason = result.Message,
                            OffendingNodeIds = result.OffendingNodeIds ?? new List<string>(),
                            ExistingGroupIds = result.ExistingGroupIds ?? new List<string>()
                        };
                        failures.Add(failure);
                        aggregateErrors.Add($"[{i}] {result.Message}");
                        aggregateErrors.AddRange(result.Errors ?? new List<string>());
                    }
                }
            }

            var batchResult = new BatchGroupCreationResult
            {
                Groups = created,
                Failed = failures
            };

            string message;
            bool overallSuccess;
            // The batch reports success only when no entry failed. A partial batch returns false
            // together with the created groups.
            if (failures.Count == 0)
            {
                message = $"Created {created.Count} group(s) successfully";
                overallSuccess = true;
            }
            else if (created.Count == 0)
            {
                message = $"Failed to create groups; {failures.Count} error(s)";
                overallSuccess = false;
            }
            else
            {
                message = $"Created {created.Count} group(s) with {failures.Count} failure(s)";
                overallSuccess = false;
            }

            var response = new BatchGroupCreationResponse(overallSuccess, message, batchResult);
            response.Errors.AddRange(aggregateErrors);
            return response;
        }

        /// <summary>
        /// Create a single group from a specification.
        /// </summary>
        private static GroupCreationResponseInternal CreateSingleGroupInternal(
            GroupCreationArgs args,
            WorkspaceModel workspace = null)
        {
            if (args == null)
            {
                return GroupCreationResponseInternal.Fail("Group creation args must not be null.");
            }

            // A null title or description becomes an empty string before the annotation command
            // receives it.
            var title = args.Title ?? string.Empty;
            var description = args.Description ?? string.Empty;
            var nodeIds = args.NodeIds ?? new List<string>();

            if (nodeIds.Count == 0)
            {
                return GroupCreationResponseInternal.Fail("nodeIds must be a non-empty list of node GUIDs.");
            }

            var nodeGuids = new List<Guid>(nodeIds.Count);
            foreach (var idStr in nodeIds)
            {
                // Guid.Empty is rejected together with unparseable ids. The first bad id stops the
                // whole request before the workspace is touched.
                if (!Guid.TryParse(idStr, out var g) || g == Guid.Empty)
                {
                    return GroupCreationResponseInternal.Fail($"Invalid node GUID: '{idStr}'");
                }
                nodeGuids.Add(g);
            }

            // Batch calls pass their workspace in, while single calls resolve it here.
            workspace ??= DynamoToolHelper.GetCurrentWorkspace();
            if (workspace == null)
            {
                return GroupCreationResponseInternal.Fail("No active workspace found");
            }

            // Pre-flight: refuse if any requested node is missing or already in a group.
            var validation = ValidateNodesForGroupCreation(workspace, nodeGuids);
            if (!validation.Success)
            {
                return GroupCreationResponseInternal.Fail(validation.Reason, validation.OffendingNodeIds, validation.ExistingGroupIds);
            }

            // Snapshot current selection so transient node selection used inside Dynamo
            // group creation does not leak into the caller's UI selection state.
            var selectionSnapshot = DynamoSelection.Instance?.Selection;
            var originalSelectedGuids = (selectionSnapshot ?? Enumerable.Empty<ISelectable>())
                .OfType<ModelBase>()
                .Select(m => m.GUID)
                .ToList();
            bool selectionChanged = false;
            Guid? createdGroupId = null;
            // Pinned notes must travel with their node so the new group holds them too.
            var requestedSet = new HashSet<Guid>(nodeGuids);
            // Ownership check: a note pinned to a requested node may already belong to another group.
            // Detect this before the create command runs so the caller can refuse rather than silently
            // relocate the note's existing membership.
            var noteToGroup = new Dictionary<Guid, Guid>();
            // Note-to-group index used only to detect pinned notes that already belong to some
            // group. If a note appears in several groups, the last one listed wins.
            foreach (var group in workspace.Annotations)
            {
                foreach (var member in group.Nodes)
                {
                    if (member is NoteModel)
                    {
                        noteToGroup[member.GUID] = group.GUID;
                    }
                }
            }
            // A note without a pinned node becomes a null pinned id and is never counted.
            var pinnedNotes = FindNotesPinnedToRequestedNodes(
                (workspace.Notes ?? Enumerable.Empty<NoteModel>())
                    .Select(n => (n.GUID, n.PinnedNode == null ? (Guid?)null : n.PinnedNode.GUID)),
                requestedSet,
                noteToGroup);
            var conflictingNotes = pinnedNotes.Where(n => n.ExistingGroupId.HasValue).ToList();
            // Refuses before anything is selected, so a conflicting note leaves both the workspace
            // and the selection unchanged.
            if (conflictingNotes.Count > 0)
            {
                return GroupCreationResponseInternal.Fail(
                    "Group creation aborted: a note pinned to a requested node already belongs to another group.",
                    offendingNodeIds: conflictingNotes.Select(n => n.NoteId.ToString()).ToList(),
                    existingGroupIds: conflictingNotes.Select(n => n.ExistingGroupId!.Value.ToString()).Distinct().ToList());
            }
            var pinnedNoteGuids = pinnedNotes.Select(n => n.NoteId).ToList();
            var pinnedNoteGuidSet = new HashSet<Guid>(pinnedNoteGuids);
            // The selection holds the requested nodes plus their pinned notes. It may hold a node
            // id twice if the request repeats it.
            var selectionGuids = new List<Guid>(nodeGuids.Count + pinnedNoteGuids.Count);
            selectionGuids.AddRange(nodeGuids);
            selectionGuids.AddRange(pinnedNoteGuids);

            try
            {
                // Select exactly the node set so the create command captures them deterministically.
                DynamoSelection.Instance?.ClearSelection();
                selectionChanged = true;

                var selectCmd = new DynamoModel.SelectModelCommand(selectionGuids, Dynamo.Utilities.ModifierKeys.None);
                DynamoToolHelper.ExecuteCommand(selectCmd);

                // Verify the selection before creating the group so a mismatch never reaches the graph.
                var postSelection = DynamoSelection.Instance?.Selection ?? Enumerable.Empty<ISelectable>();
                var postSelectionNodeIds = postSelection.OfType<Node>().Select(n => n.GUID).ToHashSet();
                // Compares Node items only, so other selected model types do not affect this
                // check. Notes are verified separately below.
                if (!postSelectionNodeIds.SetEquals(requestedSet))
                {
                    var missingInSelection = requestedSet.Except(postSelectionNodeIds).ToList();
                    return GroupCreationResponseInternal.Fail(
                        "Group creation aborted: Dynamo selection did not match the requested nodeIds.",
                        missingInSelection.Select(g => g.ToString()).ToList());
                }

                // Verify the notes pinned to the requested nodes are selected too, and nothing else;
                // refuse before creating the group rather than ship a corrupt membership.
                var postSelectionNoteIds = postSelection.OfType<NoteModel>().Select(n => n.GUID).ToHashSet();
                // Compares exactly, so both a pinned note that was not selected and an unrelated
                // selected note abort the creation.
                if (!postSelectionNoteIds.SetEquals(pinnedNoteGuidSet))
                {
                    var missing = pinnedNoteGuidSet.Except(postSelectionNoteIds).ToList();
                    var extra = postSelectionNoteIds.Except(pinnedNoteGuidSet).ToList();
                    return GroupCreationResponseInternal.Fail(
                        "Group creation aborted: Dynamo selection did not include the notes pinned to the requested nodes.",
                        missing.Concat(extra).Select(g => g.ToString()).ToList());
                }

                // Generate a guid for the new group and create it via CreateAnnotationCommand.
                var groupId = Guid.NewGuid();
                var addAnnotationCommand = new DynamoModel.CreateAnnotationCommand(
                    groupId,
                    title,
                    description,
                    0.0,
                    0.0,
                    true
                );

                DynamoToolHelper.ExecuteCommand(addAnnotationCommand);

                // Retrieve the created group model by its GUID.
                var group = workspace.Annotations.FirstOrDefault(a => a.GUID == groupId);
                // When no annotation with the new id appears, validation runs again. A node
                // removed or grouped in the meantime is then reported with its id instead of a
                // generic failure.
                if (group == null)
                {
                    // Revalidation uses the same list of node GUIDs as the pre-flight check, so
                    // its reason and ids have the same shape.
                    var revalidation = ValidateNodesForGroupCreation(workspace, nodeGuids);
                    if (!revalidation.Success)
                    {
                        return GroupCreationResponseInternal.Fail(
                            $"Group creation failed: {revalidation.Reason}",
                            revalidation.OffendingNodeIds,
                            revalidation.ExistingGroupIds);
                    }

                    return GroupCreationResponseInternal.Fail(
                        "Group creation failed: Dynamo did not produce a new annotation for the requested nodes. " +
                        "This typically indicates the workspace rejected the requested set (e.g. zero eligible models).");
                }

                // The group now exists; any later step that fails must roll it back so the caller
                // never finds a partial group in the graph after a failure response.
                createdGroupId = groupId;

                // Fence check: the new group's node members must be exactly the requested nodes.
                var actualMemberIds = group.Nodes.OfType<Node>().Select(n => n.GUID).ToHashSet();
                // Only NodeModel members are compared here; notes are checked separately below.
                // requestedSet has already collapsed duplicate ids, so a request naming one node
                // twice still matches a single member.
                if (!actualMemberIds.SetEquals(requestedSet))
                {
                    var missingFromGroup = requestedSet.Except(actualMemberIds).ToList();
                    var extraInGroup = actualMemberIds.Except(requestedSet).ToList();
                    SafeRollbackGroup(groupId);
                    createdGroupId = null;
                    var failure = GroupCreationResponseInternal.Fail(
                        "Group creation aborted: resulting membership did not match requested nodeIds. Group rolled back.",
                        missingFromGroup.Concat(extraInGroup).Select(g => g.ToString()).ToList());
                    if (missingFromGroup.Count > 0) failure.Errors.Add($"Missing from group: {string.Join(", ", missingFromGroup)}");
                    if (extraInGroup.Count > 0)    failure.Errors.Add($"Unexpected in group: {string.Join(", ", extraInGroup)}");
                    return failure;
                }

                // Re-verify pinned-note membership after the create. Compare exactly so dropped or
                // extra notes trigger a rollback rather than shipping a corrupt group.
                var actualNoteIds = group.Nodes.OfType<NoteModel>().Select(n => n.GUID).ToHashSet();
                if (!actualNoteIds.SetEquals(pinnedNoteGuidSet))
                {
                    var missingNotes = pinnedNoteGuidSet.Except(actualNoteIds).ToList();
                    var extraNotes = actualNoteIds.Except(pinnedNoteGuidSet).ToList();
                    SafeRollbackGroup(groupId);
                    createdGroupId = null;
                    var failure = GroupCreationResponseInternal.Fail(
                        "Group creation aborted: resulting notes did not match the notes pinned to the requested nodes. Group rolled back.",
                        missingNotes.Concat(extraNotes).Select(g => g.ToString()).ToList());
                    if (missingNotes.Count > 0) failure.Errors.Add($"Missing notes from group: {string.Join(", ", missingNotes)}");
                    if (extraNotes.Count > 0)   failure.Errors.Add($"Unexpected notes in group: {string.Join(", ", extraNotes)}");
                    return failure;
                }

                // Left-justify the unconnected inputs down the new group's left edge so they do not
                // render scattered and overlapping. Only the newly created group is adjusted.
                var memberNodes = workspace.Nodes.Where(n => requestedSet.Contains(n.GUID)).ToList();
                // Layout runs only after both membership checks pass. A layout failure deletes the
                // group as well, so a failure response never leaves a group behind.
                var layoutError = LeftJustifyFreshGroup(workspace, memberNodes);
                if (layoutError != null)
                {
                    SafeRollbackGroup(groupId);
                    createdGroupId = null;
                    return GroupCreationResponseInternal.Fail(layoutError);
                }

                // Apply the requested style, or a heuristic style when none was requested.
                var styleResult = ApplyGroupStyle(group, args.StyleName);

                var info = new GroupInfo
                {
                    Id = group.GUID.ToString(),
                    GroupName = group.AnnotationText ?? string.Empty,
                    GroupStyleGuid = group.GroupStyleId,
                    GroupStyleName = styleResult.AppliedStyleName,
                    NodeCount = actualMemberIds.Count,
                    Position = new Position(group.X, group.Y)
                };

                var response = GroupCreationResponseInternal.Ok("Group created successfully", info);
                if (!styleResult.Success && !string.IsNullOrEmpty(styleResult.ErrorMessage))
                {
                    response.Errors.Add(styleResult.ErrorMessage);
                }

                return response;
            }
            catch (Exception ex)
            {
                // Reached for exceptions from the select, create or later steps. The group is
                // deleted only if it was confirmed to exist.
                if (createdGroupId.HasValue)
                {
                    SafeRollbackGroup(createdGroupId.Value);
                }
                return GroupCreationResponseInternal.Fail($"Error creating group: {ex.Message}");
            }
            finally
            {
                // The selection is restored only if it was cleared. An early return before the try
                // leaves the caller's selection untouched.
                if (selectionChanged)
                {
                    // The requested node ids are passed as the transient set, so gizmos left by
                    // the temporary selection of those nodes are swept.
                    RestoreSelection(originalSelectedGuids, nodeGuids);
                }
            }
        }

        /// <summary>
        /// Pre-flight and post-flight result. <see cref="OffendingNodeIds"/> lists the specific
        /// node GUIDs that caused the failure so callers can recover without re-querying.
        /// </summary>
        private readonly struct ValidationResult
        {
            public bool Success { get; }
            public string Reason { get; }
            public List<string> OffendingNodeIds { get; }
            public List<string> ExistingGroupIds { get; }

            private ValidationResult(bool success, string reason, List<string> offending, List<string> existing)
            {
                Success = success;
                Reason = reason;
                OffendingNodeIds = offending ?? new List<string>();
                ExistingGroupIds = existing ?? new List<string>();
            }

            public static ValidationResult Ok() => new ValidationResult(true, string.Empty, null, null);

            public static ValidationResult Fail(string reason, List<string> offending = null, List<string> existing = null) =>
                new ValidationResult(false, reason, offending, existing);
        }

        /// <summary>
        /// Extends the common <see cref="GroupCreationResponse"/> shape with the offending node and
        /// existing group ids that triggered the failure, so structured callers can recover the ids
        /// without re-querying.
        /// </summary>
        private sealed class GroupCreationResponseInternal : GroupCreationResponse
        {
            public List<string> OffendingNodeIds { get; set; } = new List<string>();
            public List<string> ExistingGroupIds { get; set; } = new List<string>();

            private GroupCreationResponseInternal(bool success, string message, GroupInfo group = null)
                : base(success, message, group)
            {
            }

            public static GroupCreationResponseInternal Ok(string message, GroupInfo group) =>
                new GroupCreationResponseInternal(true, message, group);

            /// <summary>
            /// The id lists and their Errors lines are set only when non-empty. Otherwise the
            /// properties keep their empty initial lists.
            /// </summary>
            public static GroupCreationResponseInternal Fail(
                string message,
                List<string> offendingNodeIds = null,
                List<string> existingGroupIds = null)
            {
                var response = new GroupCreationResponseInternal(false, message);
                if (offendingNodeIds != null && offendingNodeIds.Count > 0)
                {
                    response.OffendingNodeIds = offendingNodeIds;
                    response.Errors.Add($"Offending node ids: {string.Join(", ", offendingNodeIds)}");
                }
                if (existingGroupIds != null && existingGroupIds.Count > 0)
                {
                    response.ExistingGroupIds = existingGroupIds;
                    response.Errors.Add($"Existing group ids: {string.Join(", ", existingGroupIds)}");
                }
                return response;
            }
        }

        /// <summary>
        /// Verifies that every supplied node GUID refers to a node in the workspace and that none
        /// of them are already members of another group. Dynamo does not allow nesting a node into
        /// multiple groups, so silent merging is disallowed — callers must ungroup first.
        /// </summary>
        private static ValidationResult ValidateNodesForGroupCreation(WorkspaceModel workspace, List<Guid> nodeGuids)
        {
            try
            {
                if (nodeGuids == null || nodeGuids.Count == 0)
                {
                    return ValidationResult.Fail("No node GUIDs provided for validation");
                }

                // Build a node→group index from existing annotations.
                var nodeToGroup = new Dictionary<Guid, Guid>();
                // Only NodeModel members are indexed. A note or nested group being in a group does
                // not block grouping its node.
                foreach (var annotation in workspace.Annotations)
                {
                    foreach (var member in annotation.Nodes)
                    {
                        if (member is NodeModel node)
                        {
                            nodeToGroup[node.GUID] = annotation.GUID;
                        }
                    }
                }

                var missing = new List<string>();
                var conflicting = new List<string>();
                var groupsInvolved = new HashSet<string>();

                foreach (var nodeGuid in nodeGuids)
                {
                    var node = workspace.Nodes.FirstOrDefault(n => n.GUID == nodeGuid);
                    if (node == null)
                    {
                        missing.Add(nodeGuid.ToString());
                        continue;
                    }

                    // Duplicate ids in the request produce duplicate entries in the conflicting
                    // list, while the group ids are deduplicated by the set.
                    if (nodeToGroup.TryGetValue(nodeGuid, out var existingGroupId))
                    {
                        conflicting.Add(nodeGuid.ToString());
                        groupsInvolved.Add(existingGroupId.ToString());
                    }
                }

                // Missing ids are reported before conflicts. When both occur, only the missing ids
                // come back.
                if (missing.Count > 0)
                {
                    return ValidationResult.Fail($"Cannot create group: {missing.Count} node(s) were not found in the workspace.", missing);
                }

                if (conflicting.Count > 0)
                {
                    return ValidationResult.Fail(
                        $"Cannot create group: one or more nodes are already part of an existing group. " +
                        $"Dynamo does not allow nesting nodes into multiple groups; ungroup them first.",
                        conflicting,
                        groupsInvolved.ToList());
                }

                return ValidationResult.Ok();
            }
            catch (Exception ex)
            {
                return ValidationResult.Fail($"Error validating nodes for group creation: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies a group style to the group, either by name or based on content heuristics.
        /// Returns the applied style name for response reporting.
        /// </summary>
        private static (bool Success, string AppliedStyleName, string ErrorMessage) ApplyGroupStyle(

            Dynamo.Graph.Annotations.AnnotationModel annotation,
            string? requestedStyleName)
        {
            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return (false, string.Empty, "DynamoModel not available");
                }

                GroupStyleItem? groupStyle;
                string appliedStyleName;

                // If a specific style name was requested, use that
                if (!string.IsNullOrWhiteSpace(requestedStyleName))
                {
                    groupStyle = FindGroupStyleByName(dynamoModel, requestedStyleName);
                    if (groupStyle == null)
                    {
                        return (false, string.Empty, $"Group style '{requestedStyleName}' not found");
                    }
                    appliedStyleName = requestedStyleName;
                }
                else
                {
                    // Use heuristic-based style selection
                    appliedStyleName = GetGroupStyle(annotation);
                    groupStyle = FindGroupStyleByName(dynamoModel, appliedStyleName);

                    if (groupStyle == null)
                    {
                        // Fallback to default style if the heuristic style is not found
                        groupStyle = FindGroupStyleByName(dynamoModel, Dynamo.Properties.Resources.GroupStyleDefaultActions);
                        if (groupStyle == null)
                        {
                            return (false, string.Empty, $"Group style '{appliedStyleName}' not found, and fallback style also not found");
                        }
                    }
                }

                // Apply the style
                if (!ApplyGroupStyleToAnnotation(annotation, groupStyle))
                {
                    return (false, appliedStyleName, "Failed to apply group style");
                }

                return (true, appliedStyleName, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, string.Empty, $"Error applying group style: {ex.Message}");
            }
        }

        /// <summary>
        /// Best-effort rollback of a partially-constructed group when a fence check fails.
        /// </summary>
        private static void SafeRollbackGroup(Guid groupId)
        {
            try
            {
                // The rollback deletes the annotation by id. Any exception is swallowed so it
                // cannot replace the error already being returned.
                var revert = new DynamoModel.DeleteModelCommand(groupId);
                DynamoToolHelper.ExecuteCommand(revert);
            }
            catch
            {
                // No safe way to surface a secondary failure; the caller already has the primary error.
            }
        }

        /// <summary>
        /// Restores the caller's pre-call selection after group creation and sweeps any
        /// orphan manipulator gizmos left behind by the transient node selection.
        /// </summary>
        private static void RestoreSelection(List<Guid> snapshotGuids, IEnumerable<Guid> transientNodeGuids)
        {
            try
            {
                // The selection is cleared even when the snapshot was empty, so the tool never
                // leaves its temporary selection behind.
                DynamoSelection.Instance?.ClearSelection();

                if (snapshotGuids != null && snapshotGuids.Count > 0)
                {
                    var restoreCmd = new DynamoModel.SelectModelCommand(snapshotGuids, Dynamo.Utilities.ModifierKeys.None);
                    DynamoToolHelper.ExecuteCommand(restoreCmd);
                }
            }
            catch
            {
                // Never block the outer flow on a selection-cleanup failure.
            }

            // The gizmo sweep sits outside the try, so it runs even when restoring the selection
            // failed.
            var transientSet = transientNodeGuids.ToHashSet();
            var transientNodes = DynamoToolHelper.GetCurrentWorkspace()?.Nodes
                .Where(n => transientSet.Contains(n.GUID));
            if (transientNodes != null)
            {
                DynamoToolHelper.SweepOrphanManipulatorGizmos(transientNodes);
            }
        }

        /// <summary>
        /// Ungroups the groups with the given GUIDs.
        /// </summary>
        internal static UngroupResponse UngroupByGuidInternal(List<string> groupIds)
        {
            try
            {
                if (groupIds == null || groupIds.Count == 0)
                {
                    return new UngroupResponse(false, "No group IDs provided");
                }

                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new UngroupResponse(false, "DynamoModel not available");
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new UngroupResponse(false, "No workspace is currently open");
                }

                var groupGuids = new List<Guid>();
                foreach (var groupId in groupIds)
                {
                    // Ids that do not parse are dropped silently. The call fails only if none
                    // parse.
                    if (Guid.TryParse(groupId, out var groupGuid))
                    {
                        groupGuids.Add(groupGuid);
                    }
                }

                if (groupGuids.Count == 0)
                {
                    return new UngroupResponse(false, "No valid group IDs provided");
                }

                return UngroupInternalHelper(dynamoModel, workspace, groupGuids);
            }
            catch (Exception ex)
            {
                return new UngroupResponse(false, $"Failed to ungroup groups: {ex.Message}");
            }
        }

        /// <summary>
        /// Ungroups the groups whose titles match the given titles, ignoring case and
        /// differences in whitespace.
        /// </summary>
        internal static UngroupResponse UngroupByTitleInternal(List<string> groupTitles)
        {
            try
            {
                if (groupTitles == null || groupTitles.Count == 0)
                {
                    return new UngroupResponse(false, "No group titles provided");
                }

                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new UngroupResponse(false, "DynamoModel not available");
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new UngroupResponse(false, "No workspace is currently open");
                }

                var groupGuids = new List<Guid>();
                var notFoundTitles = new List<string>();

                foreach (var title in groupTitles)
                {
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }

                    // Trims the title and collapses inner whitespace, and group texts get the same
                    // treatment before a case-insensitive compare. Example: "  My \t Group "
                    // matches a group titled "my group".
                    var normalizedTitle = Regex.Replace(title.Trim(), @"\s+", " ");
                    var matches = workspace.Annotations
                        .Where(a => a.AnnotationText != null)
                        .Select(a => new { Annotation = a, NormalizedText = Regex.Replace(a.AnnotationText.Trim(), @"\s+", " ") })
                        .Where(x => x.NormalizedText.Equals(normalizedTitle, StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Annotation)
                        .ToList();

                    if (matches.Count == 0)
                    {
                        notFoundTitles.Add(title);
                    }
                    else
                    {
                        // Every group whose title matches is ungrouped, so one title can select
                        // several groups.
                        foreach (var match in matches)
                        {
                            groupGuids.Add(match.GUID);
                        }
                    }
                }

                if (groupGuids.Count == 0)
                {
                    var notFoundMessage = "No groups were found with the provided titles";
                    if (notFoundTitles.Count > 0)
                    {
                        notFoundMessage += $". Groups not found: {string.Join(", ", notFoundTitles)}";
                    }
                    return new UngroupResponse(false, notFoundMessage);
                }

                var response = UngroupInternalHelper(dynamoModel, workspace, groupGuids);
                if (notFoundTitles.Count > 0 && response.Success)
                {
                    response.Message += $". Note: Some groups were not found: {string.Join(", ", notFoundTitles)}";
                }

                return response;
            }
            catch (Exception ex)
            {
                return new UngroupResponse(false, $"Failed to ungroup groups by title: {ex.Message}");
            }
        }

        /// <summary>
        /// Internal method to ungroup groups and restore their contained nodes.
        /// </summary>
        private static UngroupResponse UngroupInternalHelper(
            DynamoModel dynamoModel,
            WorkspaceModel workspace,
            List<Guid> groupGuids)
        {
            // Caps how many groups one call deletes. Example: 13 ids delete the first 10 and
            // return the last 3 as RemainingGroupId for a follow-up call.
            const int maxGroupsToUngroup = 10;
            var ungroupedGroups = new List<string>();
            var success = false;

            try
            {
                if (groupGuids == null || groupGuids.Count == 0)
                {
                    return new UngroupResponse(false, "No group GUIDs provided");
                }

                var limitedGroupGuids = groupGuids.Count > maxGroupsToUngroup
                    ? groupGuids.Take(maxGroupsToUngroup).ToList()
                    : groupGuids;
                var remainingGroupGuids = groupGuids.Count > maxGroupsToUngroup
                    ? groupGuids.Skip(maxGroupsToUngroup).ToList()
                    : new List<Guid>();

                var groupGuidSet = limitedGroupGuids.ToHashSet();
                var annotationsToUngroup = workspace.Annotations
                    .Where(a => groupGuidSet.Contains(a.GUID))
                    .ToList();

                // At least one of the first 10 ids must name an existing group before any delete
                // is issued.
                if (annotationsToUngroup.Count == 0)
                {
                    return new UngroupResponse(false, "No groups were found to ungroup");
                }

                // Ungroup each provided group up to the safety limit.
                string errorMessage = null;
                using (DynamoToolHelper.BeginDelayedGraphExecution())
                {
                    foreach (var groupGuid in annotationsToUngroup.Select(a => a.GUID))
                    {
                        try
                        {
                            var deleteCmd = new DynamoModel.DeleteModelCommand(groupGuid);
                            DynamoToolHelper.ExecuteCommand(deleteCmd);
                            ungroupedGroups.Add(groupGuid.ToString());
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            errorMessage = $"Failed to ungroup group {groupGuid}: {ex.Message}";
                            // Stops at the first failed delete. Groups already deleted stay
                            // deleted, and the response reports only the error.
                            break;
                        }
                    }
                }

                // A graph run is requested whenever something was deleted, including when a later
                // delete failed.
                if (ungroupedGroups.Count > 0)
                {
                    DynamoToolHelper.RequestGraphRun();
                }

                if (errorMessage != null)
                {
                    return new UngroupResponse(false, errorMessage);
                }

                if (ungroupedGroups.Count == 0)
                {
                    return new UngroupResponse(false, "No groups were found or ungrouped");
                }

                // Prepare response message
                string message;
                if (remainingGroupGuids.Count > 0)
                {
                    message = $"Successfully ungrouped {ungroupedGroups.Count} group(s). {remainingGroupGuids.Count} group(s) remaining. Please call ungroup again with the remaining group IDs.";
                }
                else
                {
                    message = $"Successfully ungrouped {ungroupedGroups.Count} group(s)";
                }

                // UngroupedGroupId lists only the ids in the capped batch that named an existing
                // group.
                var response = new UngroupResponse(success, message, new UngroupInfo
                {
                    UngroupedGroupId = annotationsToUngroup.Select(a => a.GUID).ToList(),
                    RemainingGroupId = remainingGroupGuids
                });

                return response;
            }
            catch (Exception ex)
            {
                return new UngroupResponse(false, $"Failed to ungroup groups: {ex.Message}");
            }
        }

        /// <summary>
        /// Collapses or expands a group, or only reports its state when <paramref name="collapsed"/>
        /// is null. A nested group cannot be expanded while its parent group is collapsed.
        /// </summary>
        internal static CollapseGroupResponse CollapseGroupInternal(string groupId, bool? collapsed)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    return new CollapseGroupResponse(false, "groupId is required.");
                }

                if (!Guid.TryParse(groupId, out var groupGuid) || groupGuid == Guid.Empty)
                {
                    return new CollapseGroupResponse(false, $"Invalid group GUID: '{groupId}'");
                }

                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new CollapseGroupResponse(false, "No active workspace found");
                }

                var group = workspace.Annotations.FirstOrDefault(a => a.GUID == groupGuid);
                if (group == null)
                {
                    return new CollapseGroupResponse(false, $"No group found with id '{groupId}' in the current workspace.");
                }

                // The parent check applies only to expanding. Collapsing a nested group or
                // querying its state is allowed under a collapsed parent.
                if (collapsed.HasValue && !collapsed.Value)
                {
                    var parent = FindParentGroup(workspace, group);
                    if (parent != null && ReadCollapsedState(parent))
                    {
                        var parentTitle = string.IsNullOrWhiteSpace(parent.AnnotationText)
                            ? string.Empty
                            : $" ('{parent.AnnotationText}')";
                        return new CollapseGroupResponse(
                            false,
                            $"Cannot expand nested group '{group.GUID}' while parent group '{parent.GUID}'{parentTitle} is collapsed. Expand the parent group first.");
                    }
                }

                var changed = false;
                if (collapsed.HasValue)
                {
                    changed = ApplyCollapsedState(workspace, group, collapsed.Value);
                }

                var isCollapsed = ReadCollapsedState(group);
                var state = isCollapsed ? "collapsed" : "expanded";

                // State is read back after the command, so a request the workspace ignored is
                // reported as a failure rather than claimed.
                if (collapsed.HasValue && isCollapsed != collapsed.Value)
                {
                    return new CollapseGroupResponse(
                        false,
                        $"Failed to {(collapsed.Value ? "collapse" : "expand")} group '{group.GUID}': it is still {state}.",
                        new CollapseGroupInfo
                        {
                            GroupId = group.GUID.ToString(),
                            Collapsed = isCollapsed,
                            Changed = false
                        });
                }

                string message;
                if (!collapsed.HasValue)
                {
                    message = $"Group is {state}";
                }
                else if (changed)
                {
                    message = $"Group {state}";
                }
                else
                {
                    message = $"Group is already {state}; no change applied.";
                }

                return new CollapseGroupResponse(true, message, new CollapseGroupInfo
                {
                    GroupId = group.GUID.ToString(),
                    Collapsed = isCollapsed,
                    Changed = changed
                });
            }
            catch (Exception ex)
            {
                return new CollapseGroupResponse(false, $"Failed to collapse group: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the parent group annotation that contains the specified annotation, if any.
        /// </summary>
        private static Dynamo.Graph.Annotations.AnnotationModel? FindParentGroup(
            WorkspaceModel workspace,
            Dynamo.Graph.Annotations.AnnotationModel target)
        {
            // Returns the first other annotation that contains the target. The single nesting
            // level enforced when adding groups leaves at most one such parent.
            return workspace.Annotations.FirstOrDefault(a =>
                a.GUID != target.GUID && a.ContainsModel(target));
        }

        internal static bool ReadCollapsedState(Dynamo.Graph.Annotations.AnnotationModel annotation)
        {
            // Collapsed is the inverse of IsExpanded; no separate collapsed flag is read.
            return !annotation.IsExpanded;
        }

        private static bool ApplyCollapsedState(
            WorkspaceModel workspace,
            Dynamo.Graph.Annotations.AnnotationModel annotation,
            bool collapsed)
        {
            // Only dispatch a command when the requested state differs from the current state, so
            // collapse/expand become idempotent and avoid spurious undo entries.
            if (ReadCollapsedState(annotation) == collapsed)
            {
                return false;
            }

            // The property is set by name with the value as a string, and bool.ToString() gives
            // "True" or "False".
            var command = new DynamoModel.UpdateModelValueCommand(
                workspace.Guid,
                annotation.GUID,
                nameof(Dynamo.Graph.Annotations.AnnotationModel.IsExpanded),
                (!collapsed).ToString());

            DynamoToolHelper.ExecuteCommand(command);
            return true;
        }

        /// <summary>
        /// Identifies the notes pinned to any of the requested node GUIDs. Pure function over
        /// (noteGuid, pinnedNodeGuid?) pairs so it can be unit tested without Dynamo's WorkspaceModel.
        ///
        /// A note counts as pinned only when its pinned-node GUID is in <paramref name="requestedNodeIds"/>;
        /// each note is reported at most once, together with the group it already belongs to, if any.
        /// </summary>
        internal static List<PinnedNoteForGroup> FindNotesPinnedToRequestedNodes(
            IEnumerable<(Guid NoteId, Guid? PinnedNodeId)> notes,
            IReadOnlySet<Guid> requestedNodeIds,
            IReadOnlyDictionary<Guid, Guid> noteToGroup)
        {
            var result = new List<PinnedNoteForGroup>();
            var seen = new HashSet<Guid>();
            // Input order is kept. The first occurrence of a repeated note id wins and later ones
            // are ignored.
            foreach (var (noteId, pinnedNodeId) in notes)
            {
                if (!pinnedNodeId.HasValue) continue;
                if (!requestedNodeIds.Contains(pinnedNodeId.Value)) continue;
                if (!seen.Add(noteId)) continue;
                // ExistingGroupId is null when the note is in no group. Callers treat a non-null
                // value as a conflict.
                result.Add(new PinnedNoteForGroup(noteId, noteToGroup.TryGetValue(noteId, out var g) ? g : (Guid?)null));
            }
            return result;
        }

        internal readonly record struct PinnedNoteForGroup(Guid NoteId, Guid? ExistingGroupId);

        /// <summary>
        /// Placement of one group member as input to the left-justify of a fresh group's
        /// unconnected input nodes, which sit down the group's left edge.
        ///
        /// Only input nodes with no incoming connection are repositioned; connected nodes keep their
        /// place. Each input moves to the leftmost incoming X while its Y is pushed clear of the nodes
        /// already placed above it, so no two inputs overlap and all share a uniform left edge.
        ///
        /// <see cref="HasUserDefinedLayout"/> is true when the node's own placement is authoritative
        /// and must not be overridden.
        /// </summary>
        internal readonly record struct GroupNodePlacement(
            Guid NodeId,
            double X,
            double Y,
            bool IsInput,
            bool HasIncomingConnection,
            bool HasUserDefinedLayout,
            double Width = 0d,
            double Height = 0d);

        /// <summary>New position for a node.</summary>
        internal readonly record struct NodeXUpdate(Guid NodeId, double X, double Y);

        /// <summary>
        /// Positions only unconnected input nodes, in a single column at the smallest X among them,
        /// each at the first Y from its own Y downward that overlaps nothing already placed.
        /// Example with no other content: input A at (100, 0) and input B at (40, 30), both with
        /// zero size so 120x60 is used. The column is at X 40. A is placed first because its Y is
        /// smaller and stays at Y 0. B would cover Y 30..90 and overlap A's 0..60, so it moves to
        /// 60 + 24 = 84. Result: A (40, 0) and B (40, 84).
        /// </summary>
        internal static List<NodeXUpdate> LeftJustifyUnconnectedInputs(IEnumerable<GroupNodePlacement> nodes)
        {
            // The input is enumerated once, so a lazy sequence is not re-evaluated by the passes
            // below.
            var placements = nodes.ToList();

            // Only unconnected input nodes are positioned; connected nodes keep their place.
            var inputs = new List<GroupNodePlacement>();
            var seenInputIds = new HashSet<Guid>();
            foreach (var n in placements)
            {
                // Connected inputs and non-input nodes are never moved. They still reserve space
                // in the pass below.
                if (!n.IsInput || n.HasIncomingConnection)
                {
                    continue;
                }

                // Tolerate a NodeId listed twice in the caller-supplied sequence; otherwise a duplicate
                // input would be placed twice and emitted as two NodeXUpdate entries for the same node.
                if (!seenInputIds.Add(n.NodeId))
                {
                    continue;
                }

                inputs.Add(n);
            }

            // With no unconnected inputs, no updates are produced and the caller returns success
            // without recording undo.
            if (inputs.Count == 0)
            {
                return new List<NodeXUpdate>();
            }

            // All inputs compete for the same left column, aligned to the leftmost incoming X.
            double leftX = inputs.Min(n => n.X);

            // Cells already claimed — by the group's remaining content, or by inputs placed earlier
            // in this pass — that the next input must clear.
            var reserved = new List<(double X, double Y, double Width, double Height)>();
            // Unconnected inputs without a user layout are left out here because they are about to
            // be re-placed. Every other node claims its current cell, so inputs flow around the
            // rest of the group's content.
            foreach (var n in placements)
            {
                if (seenInputIds.Contains(n.NodeId) && !n.HasUserDefinedLayout)
                {
                    continue;
                }

                // An input whose own layout counts still claims at least the 120x60 minimum. This
                // keeps a zero-size new input from reserving nothing and being stacked over.
                double width = seenInputIds.Contains(n.NodeId)
                    && n.HasUserDefinedLayout
                    ? InputExtent(n.Width, MinimumInputWidth)
                    : n.Width;
                double height = seenInputIds.Contains(n.NodeId)
                    && n.HasUserDefinedLayout
                    ? InputExtent(n.Height, MinimumInputHeight)
                    : n.Height;
                // Nodes that report zero or negative size reserve nothing. This typically happens
                // for content not yet measured, and such a node can be overlapped.
                if (width <= 0d || height <= 0d)
                {
                    continue;
                }

                reserved.Add((n.X, n.Y, width, height));
            }

            var updates = new List<NodeXUpdate>();
            // Inputs are placed top to bottom, with the node id breaking ties. Equal Y values then
            // always give the same stacking order.
            foreach (var n in inputs
                .Where(input => !input.HasUserDefinedLayout)
                .OrderBy(n => n.Y)
                .ThenBy(n => n.NodeId))
            {
                double width = InputExtent(n.Width, MinimumInputWidth);
                double height = InputExtent(n.Height, MinimumInputHeight);

                // Start as close to the incoming Y as possible, then walk down past overlaps.
                double y = ClearOfReserved(leftX, n.Y, width, height, reserved);
                // The cell is reserved at its placed position before the next input is handled, so
                // later inputs stack below it.
                reserved.Add((leftX, y, width, height));

                // An update is emitted only for a move larger than 0.01 in either axis. An input
                // already in the column at a clear Y produces no update and no undo entry.
                if (Math.Abs(n.X - leftX) > 0.01 || Math.Abs(n.Y - y) > 0.01)
                {
                    updates.Add(new NodeXUpdate(n.NodeId, leftX, y));
                }
            }

            return updates;
        }

        /// <summary>
        /// Uses the larger of the reported size and the minimum. Example: width 0 gives 120 and
        /// width 150 stays 150.
        /// </summary>
        private static double InputExtent(double size, double minimum)
        {
            return size > minimum ? size : minimum;
        }

        /// <summary>
        /// Smallest Y, at or below <paramref name="y"/>, where a box at (<paramref name="x"/>,
        /// <paramref name="width"/> x <paramref name="height"/>) does not overlap any reserved cell.
        /// Each overlap pushes the cursor just below it plus <see cref="InputColumnGap"/>.
        /// </summary>
        private static double ClearOfReserved(
            double x,
            double y,
            double width,
            double height,
            List<(double X, double Y, double Width, double Height)> reserved)
        {
            // Each overlap pushes below at least one reserved cell, so it terminates in
            // at most reserved.Count + 1 passes.
            for (int pass = 0; pass <= reserved.Count; pass++)
            {
                bool overlapped = false;
                foreach (var r in reserved)
                {
                    // Boxes count as apart when they only touch an edge, since the comparisons use
                    // >= and <=. Two stacked cells exactly one height apart therefore do not push
                    // each other.
                    bool apart = x >= r.X + r.Width || x + width <= r.X ||
                                 y >= r.Y + r.Height || y + height <= r.Y;
                    if (apart)
                    {
                        continue;
                    }

                    // Overlap means y is above the cell's bottom, so the cursor jumps to the
                    // bottom plus the gap. Example: cell at Y 0 with height 50 and cursor at 10
                    // gives 50 + 24 = 74.
                    double below = r.Y + r.Height + InputColumnGap;
                    y = below > y ? below : y + InputColumnGap;

                    overlapped = true;
                    break;
                }

                if (!overlapped)
                {
                    break;
                }
            }

            return y;
        }

        /// <summary>
        /// Left-justifies the unconnected input nodes of a newly created group and records the moves
        /// for undo. Returns <c>null</c> on success (including when there was nothing to move), or a
        /// failure message when the new position for any node could not be applied.
        ///
        /// Only the newly created group is adjusted — nodes already in a group keep the layout that
        /// group was built with.
        /// </summary>
        private static string? LeftJustifyFreshGroup(WorkspaceModel workspace, IEnumerable<Node> nodes)
        {
            // Positions are snapshotted before placements are built, so a restore uses the values
            // from before any move.
            var nodeList = nodes.ToList();
            // Snapshot each node's position before any move so a mid-loop failure can restore them.
            var originalPositions = nodeList.ToDictionary(node => node.GUID, node => (node.X, node.Y));

            // Only the connection state and the node's own position and size are consulted here.
            var placements = nodeList.Select(node => new GroupNodePlacement(
                node.GUID,
                node.X,
                node.Y,
                node.IsInputNode,
                node.InPorts.Any(port => port.Connectors.Any()),
                HasUserDefinedLayout: false,
                Width: node.Width,
                Height: node.Height)).ToList();

            var updates = LeftJustifyUnconnectedInputs(placements);
            if (updates.Count == 0)
            {
                return null;
            }

            var nodesById = nodeList.ToDictionary(node => node.GUID);
            // Every update refers to a node from this list, because placements were built from it.
            var toMove = updates.Select(u => nodesById[u.NodeId]).ToList();
            // The nodes are recorded for undo before any position changes, so the undo entry holds
            // the pre-move positions. Only nodes that actually get an update are recorded.
            bool undoOpened = RecordNodePositionsForUndo(workspace, toMove);

            try
            {
                foreach (var update in updates)
                {
                    var node = nodesById[update.NodeId];
                    node.X = update.X;
                    node.Y = update.Y;
                    node.ReportPosition();
                }
            }
            catch (Exception ex)
            {
                // Undo any nodes already moved so the workspace is not left half-repositioned.
                RestoreJustifiedPositions(toMove, originalPositions);
                // Pops the undo entry only if one was pushed. RecordNodePositionsForUndo returns
                // false when no recorder exists or recording failed.
                if (undoOpened)
                {
                    DiscardRecordedUndoGroup(workspace);
                }
                return $"Left-justify failed: {ex.Message}";
            }

            // Report each node that actually moved to the change recorder.
            foreach (var node in toMove)
            {
                var original = originalPositions[node.GUID];
                // The change recorder uses a coarser 0.1 threshold than the 0.01 used to emit
                // updates. A move between the two thresholds is applied but not reported.
                if (Math.Abs(original.Item1 - node.X) > 0.1 || Math.Abs(original.Item2 - node.Y) > 0.1)
                {
                    AiChangeRecorder.Moved(node, original.Item1, original.Item2);
                }
            }

            // Reached only after at least one update was applied, because the early return covers
            // the no-move case.
            workspace.HasUnsavedChanges = true;

            return null;
        }

        /// <summary>
        /// Records the nodes about to be repositioned on the workspace undo recorder, so a
        /// single undo reverses the left-justify. Returns whether anything was recorded —
        /// false when there is no recorder, so the caller must not attempt to discard a group nothing
        /// was added to. A failure here degrades to a logged, unrecorded move rather than aborting.
        /// </summary>
        private static bool RecordNodePositionsForUndo(WorkspaceModel workspace, IReadOnlyList<Node> nodes)
        {
            try
            {
                // No recorder or nothing to move means nothing was pushed, and the caller must not
                // pop.
                if (workspace.UndoRecorder == null || nodes.Count == 0)
                {
                    return false;
                }

                workspace.RecordModelsForModification(nodes.Cast<ModelBase>());
                return true;
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"create_group: could not record left-justify moves for undo: {ex.Message}", false);
                return false;
            }
        }

        /// <summary>
        /// Drops the undo entry just recorded for a move that then failed, so a later undo cannot
        /// reverse the wrong nodes.
        /// </summary>
        private static void DiscardRecordedUndoGroup(WorkspaceModel workspace)
        {
            // Best-effort: even a failed discard must not mask the original move error being reported.
            try
            {
                // Removes the entry just pushed by RecordNodePositionsForUndo, so a later undo
                // does not restore positions for a move that was already reversed by hand.
                workspace.UndoRecorder?.PopFromUndoGroup();
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"create_group: could not drop the left-justify undo entry after a failed move: {ex.Message}", false);
            }
        }

        private static void RestoreJustifiedPositions(
            IEnumerable<Node> moved,
            IReadOnlyDictionary<Guid, (double X, double Y)> originals)
        {
            foreach (var node in moved)
            {
                if (!originals.TryGetValue(node.GUID, out var original))
                {
                    continue;
                }

                node.X = original.X;
                node.Y = original.Y;
                node.ReportPosition();
            }
        }

        /// <summary>
        /// Member GUIDs that appeared in a group's collection between the pre-call snapshot and the
        /// post-call snapshot but were never on the caller's addNodesToGroup/addGroupsToGroup list.
        /// Used to surface a partial-failure summary to the caller.
        /// </summary>
        internal static List<Guid> FindUnrequestedAdditions(
            IReadOnlySet<Guid> preCallMembers,
            IEnumerable<Guid> postCallMembers,
            IReadOnlySet<Guid> expectedAdditions) =>
            postCallMembers
                .Where(m => !preCallMembers.Contains(m) && !expectedAdditions.Contains(m))
                .Distinct()
                .ToList();

        /// <summary>
        /// Result of deciding whether one child GUID can be moved into the host group. The decision
        /// (<see cref="ClassifyAddToGroupItem"/>) is a pure function over (id, host, role) plus the
        /// workspace membership indexes so add_to_group's per-entry validation is unit-testable
        /// without Dynamo's WorkspaceModel. Its guards keep the tool to a single nesting level.
        /// </summary>
        internal readonly record struct AddToGroupItemClassification(
            AddToGroupItemStatus Status,
            string Reason,
            Guid? ExistingGroupId);

        internal enum AddToGroupItemStatus
        {
            ReadyToAdd,
            AlreadyInTarget,
            InOtherGroup,
            NotFound,
            IsHost,
            HostAlreadyNested,
            ChildHasNestedGroups,
        }

        internal enum AddToGroupItemKind
        {
            Node,
            NestedGroup,
        }

        internal static AddToGroupItemClassification ClassifyAddToGroupItem(
            Guid itemId,
            Guid hostGroupId,
            AddToGroupItemKind kind,
            IReadOnlySet<Guid> workspaceNodeIds,
            IReadOnlySet<Guid> workspaceGroupIds,
            IReadOnlyDictionary<Guid, Guid> memberToGroup,
            IReadOnlySet<Guid> groupsWithNestedGroups)
        {
            // A group naming itself is rejected before any lookup, so the hint is the same
            // whichever list the id came from.
            if (itemId == hostGroupId)
            {
                return new AddToGroupItemClassification(AddToGroupItemStatus.IsHost, "Cannot add a group to itself.", null);
            }

            if (kind == AddToGroupItemKind.Node)
            {
                if (!workspaceNodeIds.Contains(itemId))
                {
                    // A group id passed as a node gets a hint pointing to the other list instead
                    // of a plain not-found message.
                    var hint = workspaceGroupIds.Contains(itemId)
                        ? "This id is a group. Pass it in nestedGroupIds."
                        : "Node not found in the workspace.";
                    return new AddToGroupItemClassification(AddToGroupItemStatus.NotFound, hint, null);
                }
            }
            else if (!workspaceGroupIds.Contains(itemId))
            {
                var hint = workspaceNodeIds.Contains(itemId)
                    ? "This id is a node. Pass it in nodeIds."
                    : "Group not found in the workspace.";
                return new AddToGroupItemClassification(AddToGroupItemStatus.NotFound, hint, null);
            }

            // Membership is checked before the nesting guards. An id already in the host is
            // skipped even when it would otherwise break a nesting rule.
            if (memberToGroup.TryGetValue(itemId, out var existingGroupId))
            {
                return existingGroupId == hostGroupId
                    ? new AddToGroupItemClassification(AddToGroupItemStatus.AlreadyInTarget, "Already a member of the target group.", existingGroupId)
                    : new AddToGroupItemClassification(AddToGroupItemStatus.InOtherGroup, "Already a member of a different group.", existingGroupId);
            }

            // All remaining guards reject operations that would create a second nesting level.
            // Only applicable when nesting a group into a host.
            if (kind == AddToGroupItemKind.NestedGroup)
            {
                // Refuses to nest into a host that is itself a member of a group. The message
                // reports that parent's id.
                if (memberToGroup.ContainsKey(hostGroupId))
                {
                    return new AddToGroupItemClassification(
                        AddToGroupItemStatus.HostAlreadyNested,
                        "Cannot nest a group here: the target group is already inside another group. " +
                        "Dynamo allows only one level of nested groups.",
                        memberToGroup[hostGroupId]);
                }

                // Refuses to nest a group that already holds nested groups, which would create a
                // second level below the host.
                if (groupsWithNestedGroups.Contains(itemId))
                {
                    return new AddToGroupItemClassification(
                        AddToGroupItemStatus.ChildHasNestedGroups,
                        "Cannot nest this group: it already contains a nested group. " +
                        "Dynamo allows only one level of nested groups.",
                        null);
                }
            }

            return new AddToGroupItemClassification(AddToGroupItemStatus.ReadyToAdd, string.Empty, null);
        }

        private static string KindName(AddToGroupItemKind kind) =>
            kind == AddToGroupItemKind.Node ? "node" : "group";

        /// <summary>
        /// Adds nodes (or nested groups) to an existing group in one call. Each requested id is
        /// classified up-front (<see cref="ClassifyAddToGroupItem"/>) so invalid entries surface
        /// alongside successful ones; the remaining valid ids are dispatched to
        /// <c>AddModelToGroupCommand</c> with the host (or a selection fallback) for nodes and
        /// <c>AddGroupToGroupCommand</c> for groups. Post-command verification diffs the group's
        /// member set so unrequested additions and Dynamo-rejected additions are reported, not claimed.
        /// </summary>
        internal static AddToGroupResponse AddNodesToGroupInternal(
            string groupId,
            List<string> nodeIds,
            List<string> nestedGroupIds)
        {
            try
            {
                // The short-circuit keeps hostGuid assigned whenever the request gets past this
                // check.
                if (string.IsNullOrWhiteSpace(groupId)
                    || !Guid.TryParse(groupId, out var hostGuid)
                    || hostGuid == Guid.Empty)
                {
                    return new AddToGroupResponse(false, "groupId must be a valid, non-empty GUID.");
                }

                nodeIds ??= new List<string>();
                nestedGroupIds ??= new List<string>();
                if (nodeIds.Count == 0 && nestedGroupIds.Count == 0)
                {
                    return new AddToGroupResponse(false, "At least one of nodeIds or nestedGroupIds is required.");
                }

                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new AddToGroupResponse(false, "No active workspace found");
                }

                var hostGroup = workspace.Annotations.FirstOrDefault(a => a.GUID == hostGuid);
                if (hostGroup == null)
                {
                    return new AddToGroupResponse(false, $"Group not found: '{groupId}'");
                }
                // A collapsed host is refused outright rather than expanded implicitly.
                if (!hostGroup.IsExpanded)
                {
                    return new AddToGroupResponse(false, "Cannot add to group: the host group is collapsed.");
                }

                var workspaceNodeIds = workspace.Nodes.Select(n => n.GUID).ToHashSet();
                var workspaceGroupIds = workspace.Annotations.Select(a => a.GUID).ToHashSet();
                // This map indexes every ModelBase member: nodes, notes and nested groups. A group
                // already nested elsewhere is therefore classified InOtherGroup.
                var memberToGroup = BuildMemberToGroupMap(workspace);
                var groupsWithNestedGroups = workspace.Annotations
                    .Where(a => a.HasNestedGroups)
                    .Select(a => a.GUID)
                    .ToHashSet();

                var added = new List<AddToGroupItemInfo>();
                var skipped = new List<AddToGroupItemInfo>();
                var failed = new List<AddToGroupItemInfo>();
                var errors = new List<string>();
                var seen = new HashSet<Guid>();
                var nodesToAdd = new List<Guid>();
                var groupsToAdd = new List<Guid>();

                // Both lists share one seen-set and node ids are routed first. An id given in both
                // lists is handled as a node, and its second appearance is skipped as a duplicate.
                void ClassifyAndRoute(IEnumerable<string> ids, AddToGroupItemKind kind)
                {
                    foreach (var raw in ids)
                    {
                        if (string.IsNullOrWhiteSpace(raw) || !Guid.TryParse(raw, out var itemGuid) || itemGuid == Guid.Empty)
                        {
                            // A null id is reported with an empty Id so the failed list never
                            // holds null.
                            failed.Add(new AddToGroupItemInfo { Id = raw ?? string.Empty, Kind = KindName(kind), Reason = "Invalid GUID." });
                            errors.Add($"Invalid GUID: '{raw}'");
                            continue;
                        }

                        if (!seen.Add(itemGuid))
                        {
                            skipped.Add(new AddToGroupItemInfo { Id = itemGuid.ToString(), Kind = KindName(kind), Reason = "Duplicate id in this request." });
                            continue;
                        }

                        var classification = ClassifyAddToGroupItem(
                            itemGuid,
                            hostGuid,
                            kind,
                            workspaceNodeIds,
                            workspaceGroupIds,
                            memberToGroup,
                            groupsWithNestedGroups);

                        var entry = new AddToGroupItemInfo
                        {
                            Id = itemGuid.ToString(),
                            Kind = KindName(kind),
                            Reason = classification.Reason,
                            ExistingGroupId = classification.ExistingGroupId?.ToString(),
                        };

                        switch (classification.Status)
                        {
                            case AddToGroupItemStatus.ReadyToAdd:
                                if (kind == AddToGroupItemKind.Node) nodesToAdd.Add(itemGuid);
                                else groupsToAdd.Add(itemGuid);
                                break;
                            case AddToGroupItemStatus.AlreadyInTarget:
                                skipped.Add(entry);
                                break;
                            // NotFound, InOtherGroup, IsHost and the nesting refusals all count as
                            // failures.
                            default:
                                failed.Add(entry);
                                errors.Add($"{itemGuid}: {classification.Reason}");
                                break;
                        }
                    }
                }

                ClassifyAndRoute(nodeIds, AddToGroupItemKind.Node);
                ClassifyAndRoute(nestedGroupIds, AddToGroupItemKind.NestedGroup);

                // Pre-call snapshots for the post-command verification diff. Pinned notes are
                // expected to travel with their nodes, so they count toward the expected additions
                // set; otherwise the diff misclassifies them as failures.
                var preCallMembers = hostGroup.Nodes.Select(m => m.GUID).ToHashSet();
                var expectedAdditions = new HashSet<Guid>(nodesToAdd);
                expectedAdditions.UnionWith(groupsToAdd);
                // Notes pinned to nodes being added are expected, so their arrival is not reported
                // as unrequested.
                expectedAdditions.UnionWith(workspace.Notes
                    .Where(n => n.PinnedNode != null && nodesToAdd.Contains(n.PinnedNode.GUID))
                    .Select(n => n.GUID));

                using (DynamoToolHelper.BeginDelayedGraphExecution())
                {
                    if (nodesToAdd.Count > 0)
                    {
                        try
                        {
                            // The host-aware command is preferred. Selection is changed only when
                            // no way to pass the host exists.
                            if (TryCreateAddModelToGroupCommandWithHost(nodesToAdd, hostGuid, out var addCmd))
                            {
                                DynamoToolHelper.ExecuteCommand(addCmd);
                            }
                            else
                            {
                                AddNodesToGroupViaSelectionFallback(hostGuid, nodesToAdd);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A command exception is recorded but does not stop verification, so
                            // each routed id is still reported as added or failed from the actual
                            // member set.
                            errors.Add($"Add nodes command failed: {ex.Message}");
                        }
                    }

                    if (groupsToAdd.Count > 0)
                    {
                        try
                        {
                            // Nest the requested groups into the host group.
                            var addGroupCmd = new DynamoModel.AddGroupToGroupCommand(groupsToAdd, hostGuid);
                            DynamoToolHelper.ExecuteCommand(addGroupCmd);
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Add groups command failed: {ex.Message}");
                        }
                    }
                }

                // Post-command verification: confirm each routed id actually appears in the
                // host's member set, then diff the post-call set against the expected additions
                // so unrequested members are also captured.
                var postCallMembers = hostGroup.Nodes.Select(m => m.GUID).ToHashSet();

                foreach (var requestedId in nodesToAdd)
                {
                    if (postCallMembers.Contains(requestedId))
                    {
                        added.Add(new AddToGroupItemInfo { Id = requestedId.ToString(), Kind = KindName(AddToGroupItemKind.Node) });
                    }
                    else
                    {
                        failed.Add(new AddToGroupItemInfo
                        {
                            Id = requestedId.ToString(),
                            Kind = KindName(AddToGroupItemKind.Node),
                            Reason = "Dynamo did not add this node to the host group.",
                        });
                        errors.Add($"{requestedId}: Dynamo did not add this node to the host group.");
                    }
                }

                foreach (var requestedId in groupsToAdd)
                {
                    if (postCallMembers.Contains(requestedId))
                    {
                        added.Add(new AddToGroupItemInfo { Id = requestedId.ToString(), Kind = KindName(AddToGroupItemKind.NestedGroup) });
                    }
                    else
                    {
                        failed.Add(new AddToGroupItemInfo
                        {
                            Id = requestedId.ToString(),
                            Kind = KindName(AddToGroupItemKind.NestedGroup),
                            Reason = "Dynamo did not nest this group in the host group.",
                        });
                        errors.Add($"{requestedId}: Dynamo did not nest this group in the host group.");
                    }
                }

                // Anything the commands pulled in beyond the request is reported as a failure, not
                // as added.
                var unrequestedReassignments = FindUnrequestedAdditions(preCallMembers, postCallMembers, expectedAdditions);
                if (unrequestedReassignments.Count > 0)
                {
                    foreach (var memberId in unrequestedReassignments)
                    {
                        failed.Add(new AddToGroupItemInfo
                        {
                            Id = memberId.ToString(),
                            Kind = KindName(workspaceGroupIds.Contains(memberId) ? AddToGroupItemKind.NestedGroup : AddToGroupItemKind.Node),
                            Reason = "Dynamo added this member alongside the requested add; it was not in the caller's nodeIds/nestedGroupIds.",
                        });
                    }
                    errors.Add(
                        $"Dynamo added {unrequestedReassignments.Count} unrequested member(s) alongside the requested add: " +
                        string.Join(", ", unrequestedReassignments.Select(g => g.ToString())));
                }

                var result = new AddToGroupResult
                {
                    GroupId = hostGroup.GUID.ToString(),
                    GroupName = hostGroup.AnnotationText ?? string.Empty,
                    NodeCount = hostGroup.Nodes.Count(),
                    Added = added,
                    Skipped = skipped,
                    Failed = failed,
                };

                // Success means nothing failed and at least one id was added or already present.
                // An all-skipped request succeeds with no change.
                var success = failed.Count == 0 && (added.Count > 0 || skipped.Count > 0);
                string message;
                if (failed.Count == 0 && added.Count > 0)
                {
                    message = $"Added {added.Count} item(s) to group '{result.GroupName}' ({result.NodeCount} member(s)).";
                }
                else if (failed.Count == 0)
                {
                    message = $"No new members added; {skipped.Count} item(s) already in the group.";
                }
                else if (added.Count > 0)
                {
                    message = $"Added {added.Count} item(s) with {failed.Count} failure(s).";
                }
                else
                {
                    message = $"Failed to add items to the group; {failed.Count} error(s).";
                }

                var response = new AddToGroupResponse(success, message, result);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                return new AddToGroupResponse(false, $"Failed to add items to group: {ex.Message}");
            }
        }

        /// <summary>
        /// Probes for an <c>AddModelToGroupCommand(IEnumerable&lt;Guid&gt;, Guid)</c> overload first so
        /// nodes can be routed to the right host without changing global selection state. Falls back
        /// to the no-host constructor plus a <c>HostGroupGuid</c> property assignment for builds that
        /// expose the host as a settable property instead. Returns <c>false</c> only when neither path
        /// is available, in which case the caller must fall back to selection.
        /// </summary>
        private static bool TryCreateAddModelToGroupCommandWithHost(
            IEnumerable<Guid> modelGuids,
            Guid hostGroupGuid,
            out DynamoModel.AddModelToGroupCommand command)
        {
            command = null;

            var commandType = typeof(DynamoModel.AddModelToGroupCommand);
            // An incoming IList is reused as is; any other sequence is enumerated once into a
            // list.
            var list = modelGuids as IList<Guid> ?? modelGuids.ToList();

            // GetConstructor matches exact parameter types, so only an overload declared with
            // IEnumerable<Guid> and Guid is found.
            var twoArgCtor = commandType.GetConstructor(new[] { typeof(IEnumerable<Guid>), typeof(Guid) });
            if (twoArgCtor != null)
            {
                command = (DynamoModel.AddModelToGroupCommand)twoArgCtor.Invoke(new object[] { list, hostGroupGuid });
                return true;
            }

            // This fallback path depends on a writable property named "HostGroupGuid". If it is
            // absent, the command built here is discarded.
            command = new DynamoModel.AddModelToGroupCommand(list);
            var property = commandType.GetProperty("HostGroupGuid");
            if (property != null && property.CanWrite)
            {
                property.SetValue(command, hostGroupGuid);
                return true;
            }

            command = null;
            return false;
        }

        /// <summary>
        /// Host+nodes selection fallback for Dynamo builds whose
        /// <c>AddModelToGroupCommand</c> has no <c>(IEnumerable&lt;Guid&gt;, Guid)</c> overload. Not
        /// concurrent-safe: the command resolves its host from the current selection. The host is
        /// placed first and co-selected with the nodes in one SelectModelCommand, and the
        /// expanded/selected guard keeps the command from silently no-opping.
        /// </summary>
        private static void AddNodesToGroupViaSelectionFallback(Guid hostGroupGuid, List<Guid> nodeGuids)
        {
            var snapshot = (DynamoSelection.Instance?.Selection ?? Enumerable.Empty<ISelectable>())
                .OfType<ModelBase>()
                .Select(m => m.GUID)
                .ToList();

            bool selectionChanged = false;
            try
            {
                DynamoSelection.Instance?.ClearSelection();
                selectionChanged = true;

                // Co-select the host (first) and the nodes in one select.
                var combinedSelection = new List<Guid>(nodeGuids.Count + 1) { hostGroupGuid };
                combinedSelection.AddRange(nodeGuids);
                var scopeCmd = new DynamoModel.SelectModelCommand(combinedSelection, Dynamo.Utilities.ModifierKeys.None);
                DynamoToolHelper.ExecuteCommand(scopeCmd);

                // Self-guard: assert host is expanded and selected before issuing the add, so a
                // selection problem surfaces as a clear precondition failure rather than Dynamo
                // silently dropping the command.
                var snapshotWorkspace = DynamoToolHelper.GetCurrentWorkspace();
                var hostAfterSelect = snapshotWorkspace?.Annotations.FirstOrDefault(a => a.GUID == hostGroupGuid);
                // Throws instead of issuing the add. The caller's catch turns this into an error,
                // and the post-call diff then reports each node as not added.
                if (hostAfterSelect == null
                    || !hostAfterSelect.IsExpanded
                    || !hostAfterSelect.IsSelected)
                {
                    throw new InvalidOperationException(
                        "Selection fallback failed: the host group was not selected and expanded after SelectModelCommand, so AddModelToGroupCommand would no-op.");
                }

                var addCmd = new DynamoModel.AddModelToGroupCommand(nodeGuids);
                DynamoToolHelper.ExecuteCommand(addCmd);
            }
            finally
            {
                // The finally block restores the caller's selection and sweeps gizmos even when
                // the guard throws.
                if (selectionChanged)
                {
                    RestoreSelection(snapshot, nodeGuids);
                }
            }
        }

        private static Dictionary<Guid, Guid> BuildMemberToGroupMap(WorkspaceModel workspace)
        {
            var map = new Dictionary<Guid, Guid>();
            foreach (var annotation in workspace.Annotations)
            {
                foreach (var member in annotation.Nodes)
                {
                    // If a member is listed in several annotations, the last annotation enumerated
                    // wins.
                    if (member is not ModelBase) continue;
                    map[member.GUID] = annotation.GUID;
                }
            }
            return map;
        }

        /// <summary>
        /// Retrieves all available group styles including both predefined and user-created styles.
        /// </summary>
        /// <returns>GroupStyleResponse with all available group styles.</returns>
        internal static GroupStyleResponse GetAvailableGroupStylesInternal()
        {
            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new GroupStyleResponse(false, "DynamoModel not available");
                }

                var availableStyles = new List<GroupInfo>();

                // Add predefined default styles
                foreach (var defaultStyle in GroupStyleItem.DefaultGroupStyleItems)
                {
                    availableStyles.Add(new GroupInfo
                    {
                        GroupStyleName = defaultStyle.Name,
                        GroupStyleGuid = defaultStyle.GroupStyleId,
                    });
                }

                // Add user-created styles from preferences
                var preferenceSettings = dynamoModel.PreferenceSettings;
                if (preferenceSettings?.GroupStyleItemsList != null)
                {
                    var userStyles = preferenceSettings.GroupStyleItemsList
                        .Where(style => !style.IsDefault)
                        .Select(style => new GroupInfo
                        {
                            GroupStyleName = style.Name,
                            GroupStyleGuid = style.GroupStyleId
                        });
                    availableStyles.AddRange(userStyles);
                }
                var styleResult = new GroupStyleResult();
                styleResult.Styles = availableStyles;
                var successMessage = $"Retrieved {availableStyles.Count} available group styles";

                return new GroupStyleResponse(true, successMessage, styleResult);
            }
            catch (Exception ex)
            {
                return new GroupStyleResponse(false, $"Error getting available group styles: {ex.Message}");
            }
        }

        /// <summary>
        /// Assigns group styles to existing groups in bulk.
        /// </summary>
        /// <param name="assignments">List of GroupStyleAssignmentArgs containing GroupId and StyleName pairs.</param>
        /// <returns>GroupStyleResponse with the list of updated groups.</returns>
        internal static GroupStyleResponse AssignGroupStylesInternal(List<GroupStyleAssignmentArgs> assignments)
        {
            var updated = new List<GroupInfo>();
            var errors = new List<string>();

            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new GroupStyleResponse(false, "DynamoModel not available");
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new GroupStyleResponse(false, "No active workspace found");
                }

                // The index is incremented before use, so error messages count assignments from 1.
                int index = 0;
                // Defer graph execution until the batch finishes.
                using (DynamoToolHelper.BeginDelayedGraphExecution())
                {
                    foreach (var assignment in assignments)
                    {
                        // A null assignment throws inside the per-entry try and is reported at its
                        // index. A null list throws before the loop and is caught by the outer
                        // handler.
                        index++;
                        try
                        {
                            if (string.IsNullOrWhiteSpace(assignment.GroupId))
                            {
                                errors.Add($"Assignment at index {index}: Group ID cannot be empty");
                                continue;
                            }

                            if (string.IsNullOrWhiteSpace(assignment.StyleName))
                            {
                                errors.Add($"Assignment at index {index}: Style name cannot be empty");
                                continue;
                            }

                            if (!Guid.TryParse(assignment.GroupId, out var groupGuid))
                            {
                                errors.Add($"Assignment at index {index}: Invalid group GUID format: {assignment.GroupId}");
                                continue;
                            }

                            // Find the group by GUID
                            var group = workspace.Annotations.FirstOrDefault(a => a.GUID == groupGuid);

                            if (group == null)
                            {
                                errors.Add($"Assignment at index {index}: Group with GUID {assignment.GroupId} not found");
                                continue;
                            }

                            var groupStyle = FindGroupStyleByName(dynamoModel, assignment.StyleName);
                            if (groupStyle == null)
                            {
                                errors.Add($"Assignment at index {index}: Group style '{assignment.StyleName}' not found");
                                continue;
                            }

                            // Apply the style
                            var applied = ApplyGroupStyleToAnnotation(group, groupStyle);
                            if (!applied)
                            {
                                errors.Add($"Assignment at index {index}: Error applying group style '{assignment.StyleName}' to group {assignment.GroupId}");
                                continue;
                            }

                            updated.Add(new GroupInfo
                            {
                                Id = assignment.GroupId,
                                GroupStyleName = assignment.StyleName,
                                GroupStyleGuid = groupStyle.GroupStyleId,
                                GroupName = group.AnnotationText
                            });
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Assignment at index {index}: Exception - {ex.Message}");
                        }
                    }
                }

                var updatedResult = new GroupStyleResult();
                updatedResult.Styles = updated;
                string message;
                if (errors.Count == 0)
                {
                    message = $"Successfully assigned styles to {updated.Count} group(s)";
                }
                else if (updated.Count > 0)
                {
                    message = $"Assigned styles to {updated.Count} group(s) with {errors.Count} error(s)";
                }
                else
                {
                    message = $"Failed to assign styles to any groups. {errors.Count} error(s) occurred";
                }

                // An empty assignment list reports failure, because at least one group must be
                // updated.
                var response = new GroupStyleResponse(errors.Count == 0 && updated.Count > 0, message, updatedResult);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                return new GroupStyleResponse(false, $"Failed to assign group styles: {ex.Message}");
            }
        }

        /// <summary>
        /// Determines the appropriate group style for an annotation based on its contents.
        /// </summary>
        /// <param name="annotation">The annotation to evaluate.</param>
        /// <returns>The group style string identifier.</returns>
        private static string GetGroupStyle(Dynamo.Graph.Annotations.AnnotationModel annotation)
        {
            // Groups holding nested groups get the Review style before any content is examined.
            // The null-conditional check lets a null annotation fall through to the next test.
            if (annotation?.HasNestedGroups == true)
                return Dynamo.Properties.Resources.GroupStyleDefaultReview;

            if (annotation == null)
                return Dynamo.Properties.Resources.GroupStyleDefaultActions;

            var nodes = annotation.Nodes?.OfType<NodeModel>().ToList();
            if (nodes == null || nodes.Count == 0)
            {
                // A group with no nodes gets Review when it holds notes and Actions otherwise.
                var hasNotes = annotation.Nodes?.Any(n => n is NoteModel) == true;
                return hasNotes
                    ? Dynamo.Properties.Resources.GroupStyleDefaultReview
                    : Dynamo.Properties.Resources.GroupStyleDefaultActions;
            }

            // This set includes notes and nested groups as well as nodes. A connector counts as
            // outside only when its far owner is not a direct member.
            var groupModels = annotation.Nodes.ToHashSet();

            if (nodes.Count == 1)
            {
                var singleNode = nodes[0];
                // Matches on the display names "CodeBlock" and "Watch" exactly, so a single
                // renamed node falls through to the connection heuristic.
                if (singleNode.IsInputNode || singleNode.Name == "CodeBlock")
                    return Dynamo.Properties.Resources.GroupStyleDefaultInputs;
                if (singleNode.Name == "Watch")
                    return Dynamo.Properties.Resources.GroupStyleDefaultOutputs;
            }

            // Classify the nodes by how they connect outside the group; the scan stops as soon as
            // a node is wired both ways, since no other node can change that verdict.
            bool anyBothWays = false;
            bool anyIncomingOnly = false;
            bool anyOutgoingOnly = false;
            foreach (var node in nodes)
            {
                bool hasIncomingFromOutside = node.InPorts.Any(p =>
                    p.Connectors.Any(c => c.Start?.Owner != null && !groupModels.Contains(c.Start.Owner)));
                bool hasOutgoingToOutside = node.OutPorts.Any(p =>
                    p.Connectors.Any(c => c.End?.Owner != null && !groupModels.Contains(c.End.Owner)));

                if (hasIncomingFromOutside && hasOutgoingToOutside)
                {
                    anyBothWays = true;
                    break;
                }
                if (hasIncomingFromOutside) anyIncomingOnly = true;
                if (hasOutgoingToOutside) anyOutgoingOnly = true;
            }

            if (anyBothWays)
                return Dynamo.Properties.Resources.GroupStyleDefaultActions;

            if (anyIncomingOnly)
                return Dynamo.Properties.Resources.GroupStyleDefaultOutputs;

            if (anyOutgoingOnly)
                return Dynamo.Properties.Resources.GroupStyleDefaultInputs;

            return Dynamo.Properties.Resources.GroupStyleDefaultActions;
        }

        /// <summary>
        /// Finds a group style by name (case-insensitive), checking predefined styles first and
        /// then user-created styles.
        /// </summary>
        /// <returns>The matching style, or null when none matches.</returns>
        private static GroupStyleItem? FindGroupStyleByName(DynamoModel dynamoModel, string styleName)
        {
            if (string.IsNullOrWhiteSpace(styleName))
            {
                return null;
            }

            // Built-in names are searched first, so a user style with the same name as a built-in
            // one is never matched by name.
            var defaultMatch = GroupStyleItem.DefaultGroupStyleItems
                .FirstOrDefault(gs => string.Equals(gs.Name, styleName, StringComparison.OrdinalIgnoreCase));

            if (defaultMatch != null)
            {
                return defaultMatch;
            }

            var preferences = dynamoModel.PreferenceSettings;
            return preferences?.GroupStyleItemsList?
                .FirstOrDefault(gs => string.Equals(gs.Name, styleName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Applies a group style to an annotation by updating its GroupStyleId and Background properties.
        /// </summary>
        /// <param name="annotation">The annotation to update.</param>
        /// <param name="groupStyle">The group style to apply.</param>
        /// <returns>True if the style was successfully applied; otherwise, false.</returns>
        private static bool ApplyGroupStyleToAnnotation(
            AnnotationModel annotation,
            GroupStyleItem groupStyle)
        {
            try
            {
                // Update the GroupStyleId property
                var updateGroupStyleIdCommand = new DynamoModel.UpdateModelValueCommand(
                    Guid.Empty,
                    annotation.GUID,
                    nameof(annotation.GroupStyleId),
                    groupStyle.GroupStyleId.ToString()
                );
                DynamoToolHelper.ExecuteCommand(updateGroupStyleIdCommand);

                // Update the Background property if the style has a hex color
                if (!string.IsNullOrEmpty(groupStyle.HexColorString))
                {
                    var updateBackgroundCommand = new DynamoModel.UpdateModelValueCommand(
                        Guid.Empty,
                        annotation.GUID,
                        nameof(annotation.Background),
                        "#" + groupStyle.HexColorString.ToString()
                    );
                    DynamoToolHelper.ExecuteCommand(updateBackgroundCommand);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the style name for a group by checking its GroupStyleId.
        /// </summary>
        /// <param name="annotation">The annotation to search for.</param>
        /// <returns>The style name if found; otherwise, empty string.</returns>
        internal static string FindGroupStyleByGroupInternal(AnnotationModel annotation)
        {
            if (annotation == null)
            {
                return string.Empty;
            }

            var dynamoModel = DynamoToolHelper.GetDynamoModel();
            if (dynamoModel == null)
            {
                return string.Empty;
            }

            var groupStyleId = annotation.GroupStyleId;

            // First check predefined styles
            GroupStyleItem? matchedStyle = GroupStyleItem.DefaultGroupStyleItems
                .FirstOrDefault(gs => gs.GroupStyleId == groupStyleId);

            // If not found in defaults, check user-created styles
            if (matchedStyle == null)
            {
                var preferences = dynamoModel.PreferenceSettings;
                if (preferences?.GroupStyleItemsList != null)
                {
                    matchedStyle = preferences.GroupStyleItemsList
                        .FirstOrDefault(gs => gs.GroupStyleId == groupStyleId);
                }
            }

            return matchedStyle?.Name ?? string.Empty;
        }
    }
}
