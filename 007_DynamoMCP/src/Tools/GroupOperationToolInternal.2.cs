/*
 * Runs the group operations that MCP tools expose on the open Dynamo workspace: creating groups
 * singly or in batches, ungrouping by id or title, collapsing and expanding, listing and assigning
 * styles, and adding nodes or nested groups to an existing group. Each entry method validates its
 * input, sends DynamoModel commands through DynamoToolHelper, and then reads the workspace again
 * to check what Dynamo actually did. Results come back as response objects with a message and an
 * error list instead of as exceptions. Group creation and the fallback add path act on the current
 * selection, so they replace it for a moment and restore it in a finally block. Multi-step changes
 * run inside BeginDelayedGraphExecution with runWhenComplete set to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.Graph;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Notes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.Configuration;
using Dynamo.Properties;
using Dynamo.Selection;
using Dynamo.Utilities;


namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Has no fields. Every method reads the current workspace, model and selection at call time,
    /// so no state carries over between calls.
    /// </summary>
    internal static class GroupOperationToolInternal
    {
        // ----------------------
        // MCP TOOL ENTRY METHODS
        // ----------------------

        internal static GroupCreationResponse CreateGroupInternal(string title, string description, List<string> nodeIds)
        {
            // A null nodeIds becomes an empty list, so the call returns the "non-empty list"
            // failure instead of throwing. The null style name means the style is inferred from
            // the new group's contents, and the workspace is resolved inside the core method.
            var args = new GroupCreationArgs(title, description, nodeIds ?? new List<string>(), null);
            return CreateSingleGroupInternal(args);
        }

        internal static BatchGroupCreationResponse CreateGroupsInternal(List<GroupCreationArgs> groups)
        {
            // A null or empty batch is rejected before any workspace lookup, so nothing is
            // touched.
            if (groups == null || groups.Count == 0)
            {
                return new BatchGroupCreationResponse(false, "No group specifications provided.");
            }

            // The workspace is resolved once and passed to every item, so all groups in one batch
            // go into the same workspace even if the active one changes during the loop.
            var workspace = DynamoToolHelper.GetCurrentWorkspace();
            if (workspace == null)
            {
                return new BatchGroupCreationResponse(false, "No active workspace found");
            }

            var createdGroups = new List<GroupInfo>();
            var failures = new List<GroupCreationFailureInfo>();
            var allErrors = new List<string>();

            // Every creation in the batch runs inside one delayed-execution scope. The commands
            // issued per item are grouped under it instead of each triggering execution on its
            // own.
            using (DynamoToolHelper.BeginDelayedGraphExecution(runWhenComplete: false))
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    // A null entry is replaced by a default args object. It then goes through the
                    // normal validation path, and a failure is recorded at its index instead of
                    // aborting the whole loop.
                    var arg = groups[i] ?? new GroupCreationArgs();
                    var result = CreateSingleGroupInternal(arg, workspace);
                    // A group counts as created only when the response is successful and carries a
                    // GroupInfo. Groups created earlier in the batch stay in place even when later
                    // items fail; nothing is rolled back across items.
                    if (result.Success && result.Result != null)
                    {
                        createdGroups.Add(result.Result);
                        continue;
                    }

                    var failure = new GroupCreationFailureInfo
                    {
                        Index = i,
                        Title = arg.Title,
                        Reason = result.Message,
                        OffendingNodeIds = result.OffendingNodeIds ?? new List<string>(),
                        ExistingGroupIds = result.ExistingGroupIds ?? new List<string>()
                    };

                    failures.Add(failure);
                    // Each failure adds one index-prefixed summary line, such as "[2] Invalid node
                    // GUID: 'x'", followed by that item's own error lines without a prefix.
                    allErrors.Add($"[{i}] {result.Message}");
                    allErrors.AddRange(result.Errors ?? new List<string>());
                }
            }

            var batchResult = new BatchGroupCreationResult
            {
                Groups = createdGroups,
                Failed = failures
            };

            string message;
            bool success;
            // Success is reported only when no item failed. Example: 3 created and 1 failed gives
            // "Created 3 group(s) with 1 failure(s)" with success false. If all fail, the message
            // counts only the errors.
            if (failures.Count == 0)
            {
                message = $"Created {createdGroups.Count} group(s) successfully";
                success = true;
            }
            else if (createdGroups.Count == 0)
            {
                message = $"Failed to create groups; {failures.Count} error(s)";
                success = false;
            }
            else
            {
                message = $"Created {createdGroups.Count} group(s) with {failures.Count} failure(s)";
                success = false;
            }

            var response = new BatchGroupCreationResponse(success, message, batchResult);
            response.Errors.AddRange(allErrors);
            return response;
        }

        // -------------------------------
        // CORE GROUP CREATION LOGIC
        // -------------------------------

        private static GroupCreationResponseInternal CreateSingleGroupInternal(GroupCreationArgs args, WorkspaceModel? workspace = null)
        {
            // The workspace parameter is optional. Batch creation passes a shared one, while a
            // single call resolves it later, after GUID parsing, so malformed ids are rejected
            // before any workspace lookup.
            if (args == null)
            {
                return GroupCreationResponseInternal.Fail("Group creation args must not be null.");
            }

            var title = args.Title ?? string.Empty;
            var description = args.Description ?? string.Empty;
            var nodeIds = args.NodeIds ?? new List<string>();

            // An empty id list is rejected here. Otherwise the selection and annotation commands
            // would run with nothing to group.
            if (nodeIds.Count == 0)
            {
                return GroupCreationResponseInternal.Fail("nodeIds must be a non-empty list of node GUIDs.");
            }

            // 1. Parse GUIDs
            var parsedNodeGuids = new List<Guid>(nodeIds.Count);
            // Parsing stops at the first bad id, and the whole request fails with that raw string
            // in the message. Guid.Empty counts as invalid. Duplicate ids are kept in the list,
            // but they collapse into one entry in the expected-member set further down.
            foreach (var rawId in nodeIds)
            {
                if (!Guid.TryParse(rawId, out var nodeGuid) || nodeGuid == Guid.Empty)
                {
                    return GroupCreationResponseInternal.Fail($"Invalid node GUID: '{rawId}'");
                }
                parsedNodeGuids.Add(nodeGuid);
            }

            // The workspace is resolved only when no caller supplied one, and a missing workspace
            // still fails cleanly.
            if (workspace == null)
            {
                workspace = DynamoToolHelper.GetCurrentWorkspace();
            }

            if (workspace == null)
            {
                return GroupCreationResponseInternal.Fail("No active workspace found");
            }

            // 2. Pre-validate: every requested node must exist and must not already be
            //    part of a group. Fail fast with a clear reason.
            var validation = ValidateNodesForGroupCreation(workspace, parsedNodeGuids);
            // Validation failures carry the offending node ids and, for already-grouped nodes, the
            // groups that hold them. Batch creation copies both into its failure records.
            if (!validation.Success)
            {
                return GroupCreationResponseInternal.Fail(validation.Reason, validation.OffendingNodeIds, validation.ExistingGroupIds);
            }

            // 3. Snapshot the user's original selection so we can restore it after the
            //    underlying commands run.
            var selectionSnapshot = (DynamoSelection.Instance?.Selection ?? Enumerable.Empty<ISelectable>())
                .OfType<ModelBase>()
                .Select(m => m.GUID)
                .ToList();

            // The flag turns true only after the selection is cleared. The finally block therefore
            // restores the selection only when this method actually changed it; every early return
            // above leaves the user's selection alone.
            bool selectionPerturbed = false;
            // Holds the id of a group that exists and might need deleting if an exception follows.
            // It is cleared again after a membership rollback so that the catch block does not
            // delete the same group twice.
            Guid? createdGroupId = null;
            // Only the requested node ids are expected. Duplicates in the request collapse here,
            // so requesting A, A, B expects exactly {A, B}.
            var expectedGroupMembers = new HashSet<Guid>(parsedNodeGuids);

            try
            {
                // 4. Select exactly the requested nodes so that
                //    CreateAnnotationCommand(selectedModels: true) groups them.
                DynamoSelection.Instance?.ClearSelection();
                selectionPerturbed = true;

                // Selects exactly the parsed ids with no modifier keys, replacing whatever the
                // clear above left behind.
                var selectCommand = new DynamoModel.SelectModelCommand(parsedNodeGuids, ModifierKeys.None);
                DynamoToolHelper.ExecuteCommand(selectCommand);

                // Only NodeModel entries in the resulting selection are compared. Any other
                // selected item, such as a note, is ignored by this check.
                var selectedAfterSelect = (DynamoSelection.Instance?.Selection ?? Enumerable.Empty<ISelectable>())
                    .OfType<NodeModel>()
                    .Select(n => n.GUID)
                    .ToHashSet();

                // Aborts before any annotation is created if Dynamo's selection differs from the
                // request. Example: requested {A, B} but only A selected gives missing = [B]. The
                // finally block still restores the original selection.
                if (!selectedAfterSelect.SetEquals(expectedGroupMembers))
                {
                    var missing = expectedGroupMembers.Except(selectedAfterSelect).Select(g => g.ToString()).ToList();
                    return GroupCreationResponseInternal.Fail(
                        "Group creation aborted: Dynamo selection did not match the requested nodeIds.",
                        missing);
                }

                // 5. Create the annotation around the current selection.
                var groupId = Guid.NewGuid();
                // The group id is generated here rather than by Dynamo, so the new annotation can
                // be found by that exact id afterwards. The final true argument makes the command
                // wrap the current selection, which the steps above set to exactly the requested
                // nodes.
                var createCommand = new DynamoModel.CreateAnnotationCommand(
                    groupId,
                    title,
                    description,
                    0.0,
                    0.0,
                    true); // selectedModels: true

                DynamoToolHelper.ExecuteCommand(createCommand);

                // Finds the annotation by the id chosen above. A null result means the command ran
                // but no group was produced.
                var annotation = workspace.Annotations.FirstOrDefault(a => a.GUID == groupId);
                if (annotation == null)
                {
                    // Re-run the validation to report why no annotation was produced.
                    var recheck = ValidateNodesForGroupCreation(workspace, parsedNodeGuids);
                    // When validation now fails, for example because a node was deleted or grouped
                    // in the meantime, that specific reason is reported. Otherwise the generic
                    // message below is used.
                    if (!recheck.Success)
                    {
                        return GroupCreationResponseInternal.Fail(
                            $"Group creation failed: {recheck.Reason}",
                            recheck.OffendingNodeIds,
                            recheck.ExistingGroupIds);
                    }
                    return GroupCreationResponseInternal.Fail(
                        "Group creation failed: Dynamo did not produce a new annotation for the requested nodes. " +
                        "This typically indicates the workspace rejected the requested set (e.g. zero eligible models).");
                }

                // The id is recorded only after the annotation is confirmed to exist, so the catch
                // block rolls back only a group that was really created.
                createdGroupId = groupId;

                // 6. The resulting membership must match the requested nodes exactly;
                //    otherwise the group is rolled back.
                var actualGroupMembers = annotation.Nodes
                    .OfType<NodeModel>()
                    .Select(n => n.GUID)
                    .ToHashSet();

                // Membership must match exactly, counting only NodeModel members. Example:
                // requested {A, B} and resulting {A, B, C} gives unexpected = [C]. The group is
                // deleted and both lists are reported, combined as offending ids and split in the
                // error lines.
                if (!actualGroupMembers.SetEquals(expectedGroupMembers))
                {
                    var missing = expectedGroupMembers.Except(actualGroupMembers).Select(g => g.ToString()).ToList();
                    var unexpected = actualGroupMembers.Except(expectedGroupMembers).Select(g => g.ToString()).ToList();
                    // Deletion is best-effort. Clearing createdGroupId right after keeps the catch
                    // block from issuing a second delete if anything below throws.
                    SafeRollbackGroup(groupId);
                    createdGroupId = null;

                    var membershipFailure = GroupCreationResponseInternal.Fail(
                        "Group creation aborted: resulting membership did not match requested nodeIds. Group rolled back.",
                        missing.Concat(unexpected).ToList());
                    if (missing.Count > 0)
                    {
                        membershipFailure.Errors.Add("Missing from group: " + string.Join(", ", missing));
                    }
                    if (unexpected.Count > 0)
                    {
                        membershipFailure.Errors.Add("Unexpected in group: " + string.Join(", ", unexpected));
                    }
                    return membershipFailure;
                }

                // 7. Apply the requested style, or one inferred from the group's contents.
                var stylingResult = ApplyGroupStyle(annotation, args.StyleName);

                // NodeCount is the number of NodeModel members that were checked above. The style
                // name comes from the styling step, so it is empty when styling failed before a
                // name was settled.
                var groupInfo = new GroupInfo
                {
                    Id = annotation.GUID.ToString(),
                    GroupName = annotation.AnnotationText ?? string.Empty,
                    GroupStyleGuid = annotation.GroupStyleId,
                    GroupStyleName = stylingResult.StyleName,
                    NodeCount = actualGroupMembers.Count,
                    Position = new Position(annotation.X, annotation.Y)
                };

                // A styling failure does not undo the group. The response stays successful, and
                // only a non-empty styling error is added to Errors.
                var response = GroupCreationResponseInternal.Ok("Group created successfully", groupInfo);
                // Surface styling failure (if any) as a non-fatal warning so that
                // callers can see it. Group was still created successfully.
                if (!stylingResult.StyleApplied && !string.IsNullOrEmpty(stylingResult.Error))
                {
                    response.Errors.Add(stylingResult.Error);
                }
                return response;
            }
            catch (Exception ex)
            {
                // Any exception after the annotation exists deletes it, so a failed call leaves no
                // half-finished group behind.
                if (createdGroupId.HasValue)
                {
                    SafeRollbackGroup(createdGroupId.Value);
                }
                return GroupCreationResponseInternal.Fail($"Error creating group: {ex.Message}");
            }
            finally
            {
                // Restores the user's selection and sweeps leftover manipulator gizmos for the
                // requested nodes. This runs on success, on failure and on exception alike.
                if (selectionPerturbed)
                {
                    RestoreSelection(selectionSnapshot, parsedNodeGuids);
                }
            }
        }

        // -------------------------------
        // UNGROUP
        // -------------------------------

        internal static UngroupResponse UngroupByGuidInternal(List<string> groupIds)
        {
            try
            {
                // The checks run in order: ids, then model, then workspace. Each one fails with
                // its own message before any parsing happens.
                if (groupIds == null || groupIds.Count == 0)
                {
                    return new UngroupResponse(false, "No group IDs provided", null);
                }

                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new UngroupResponse(false, "DynamoModel not available", null);
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new UngroupResponse(false, "No workspace is currently open", null);
                }

                var groupGuids = new List<Guid>();
                // Unparseable ids are skipped without being reported. The call fails only when
                // none of them parse, and duplicates and Guid.Empty pass through to the helper.
                foreach (var rawId in groupIds)
                {
                    if (Guid.TryParse(rawId, out var groupGuid))
                    {
                        groupGuids.Add(groupGuid);
                    }
                }

                if (groupGuids.Count == 0)
                {
                    return new UngroupResponse(false, "No valid group IDs provided", null);
                }

                // Batching, the lookup against existing groups and deletion all happen in the
                // shared helper, so removal by id and by title behave the same.
                return UngroupInternalHelper(dynamoModel, workspace, groupGuids);
            }
            catch (Exception ex)
            {
                return new UngroupResponse(false, "Failed to ungroup groups: " + ex.Message, null);
            }
        }

        internal static UngroupResponse UngroupByTitleInternal(List<string> groupTitles)
        {
            try
            {
                // Uses the same model and workspace checks as ungrouping by id. The difference
                // lies in how titles are turned into group ids below.
                if (groupTitles == null || groupTitles.Count == 0)
                {
                    return new UngroupResponse(false, "No group titles provided", null);
                }

                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new UngroupResponse(false, "DynamoModel not available", null);
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new UngroupResponse(false, "No workspace is currently open", null);
                }

                var groupGuids = new List<Guid>();
                var notFoundTitles = new List<string>();

                foreach (var title in groupTitles)
                {
                    // Blank titles are skipped. They are neither matched nor listed as not found.
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }

                    // Titles are compared case-insensitively with whitespace collapsed.
                    var normalizedTitle = Regex.Replace(title.Trim(), @"\s+", " ");
                    // Every annotation whose normalized text matches is collected, so one title
                    // can remove several groups. Example: " My   Group " normalizes to "My Group"
                    // and matches a group titled "my group". Groups with null text never match,
                    // and a group matched by two titles is added twice.
                    var matches = workspace.Annotations
                        .Where(a => a.AnnotationText != null)
                        .Select(a => new
                        {
                            Annotation = a,
                            NormalizedText = Regex.Replace(a.AnnotationText.Trim(), @"\s+", " ")
                        })
                        .Where(x => x.NormalizedText.Equals(normalizedTitle, StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Annotation)
                        .ToList();

                    // Titles with no matches are remembered so they can be reported in the failure
                    // message or appended as a note after a success.
                    if (matches.Count == 0)
                    {
                        notFoundTitles.Add(title);
                    }
                    else
                    {
                        foreach (var match in matches)
                        {
                            groupGuids.Add(match.GUID);
                        }
                    }
                }

                // When no title matched any group, the call fails and lists every title that was
                // not found.
                if (groupGuids.Count == 0)
                {
                    var message = "No groups were found with the provided titles";
                    if (notFoundTitles.Count > 0)
                    {
                        message = message + ". Groups not found: " + string.Join(", ", notFoundTitles);
                    }
                    return new UngroupResponse(false, message, null);
                }

                // The note about missing titles is appended only when the helper succeeded. A
                // failure message is returned as the helper produced it.
                var response = UngroupInternalHelper(dynamoModel, workspace, groupGuids);
                if (notFoundTitles.Count > 0 && response.Success)
                {
                    response.Message = response.Message + ". Note: Some groups were not found: " + string.Join(", ", notFoundTitles);
                }
                return response;
            }
            catch (Exception ex)
            {
                return new UngroupResponse(false, "Failed to ungroup groups by title: " + ex.Message, null);
            }
        }

        // -------------------------------
        // COLLAPSE / EXPAND
        // -------------------------------

        internal static CollapseGroupResponse CollapseGroupInternal(string groupId, bool? collapsed)
        {
            try
            {
                // A null collapsed value makes this a read-only query. The group is found and its
                // state reported, but no command is sent.
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    return new CollapseGroupResponse(false, "groupId is required.", null);
                }

                // Guid.Empty is rejected along with unparseable text, in the same way as group
                // creation.
                if (!Guid.TryParse(groupId, out var groupGuid) || groupGuid == Guid.Empty)
                {
                    return new CollapseGroupResponse(false, $"Invalid group GUID: '{groupId}'", null);
                }

                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new CollapseGroupResponse(false, "No active workspace found", null);
                }

                // The group must be in the current workspace. Ids from other workspaces are
                // reported as not found.
                var annotation = workspace.Annotations.FirstOrDefault(a => a.GUID == groupGuid);
                if (annotation == null)
                {
                    return new CollapseGroupResponse(false, $"No group found with id '{groupId}' in the current workspace.", null);
                }

                // A nested group cannot be expanded while its parent is collapsed.
                if (collapsed.HasValue && !collapsed.Value)
                {
                    // Only expand requests check the parent. Collapsing a nested group under a
                    // collapsed parent is passed through to ApplyCollapsedState unchanged.
                    var parent = FindParentGroup(workspace, annotation);
                    if (parent != null && ReadCollapsedState(parent))
                    {
                        // The parent's title is added to the message only when it is not blank, so
                        // an untitled parent shows only its GUID.
                        var parentLabel = string.IsNullOrWhiteSpace(parent.AnnotationText)
                            ? string.Empty
                            : $" ('{parent.AnnotationText}')";
                        return new CollapseGroupResponse(
                            false,
                            $"Cannot expand nested group '{annotation.GUID}' while parent group '{parent.GUID}'{parentLabel} is collapsed. Expand the parent group first.",
                            null);
                    }
                }

                var changed = false;
                if (collapsed.HasValue)
                {
                    // Returns false without sending a command when the group is already in the
                    // requested state. That result picks the "already" message below.
                    changed = ApplyCollapsedState(workspace, annotation, collapsed.Value);
                }

                // The state is read again after the command, so the reply reflects what Dynamo
                // actually did rather than what was requested.
                var isCollapsed = ReadCollapsedState(annotation);
                var stateName = isCollapsed ? "collapsed" : "expanded";

                // If the command ran but the state did not change, the call fails and reports the
                // current state, with Changed forced to false.
                if (collapsed.HasValue && isCollapsed != collapsed.Value)
                {
                    return new CollapseGroupResponse(
                        false,
                        $"Failed to {(collapsed.Value ? "collapse" : "expand")} group '{annotation.GUID}': it is still {stateName}.",
                        new CollapseGroupInfo
                        {
                            GroupId = annotation.GUID.ToString(),
                            Collapsed = isCollapsed,
                            Changed = false
                        });
                }

                string message;
                // There are three success messages: a query gives "Group is collapsed", a real
                // change gives "Group collapsed", and a no-op gives "Group is already collapsed;
                // no change applied."
                if (!collapsed.HasValue)
                {
                    message = "Group is " + stateName;
                }
                else if (changed)
                {
                    message = "Group " + stateName;
                }
                else
                {
                    message = "Group is already " + stateName + "; no change applied.";
                }

                return new CollapseGroupResponse(
                    true,
                    message,
                    new CollapseGroupInfo
                    {
                        GroupId = annotation.GUID.ToString(),
                        Collapsed = isCollapsed,
                        Changed = changed
                    });
            }
            catch (Exception ex)
            {
                return new CollapseGroupResponse(false, "Failed to collapse group: " + ex.Message, null);
            }
        }

        // -------------------------------
        // GROUP STYLES
        // -------------------------------

        internal static GroupStyleResponse GetAvailableGroupStylesInternal()
        {
            // Only the DynamoModel is required here. Styles come from the built-in list and from
            // preferences, not from any workspace.
            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new GroupStyleResponse(false, "DynamoModel not available", null);
                }

                var styles = new List<GroupInfo>();
                // Built-in styles are listed first, in their defined order. Only the name and
                // style GUID fields of each GroupInfo are filled.
                foreach (var defaultStyle in GroupStyleItem.DefaultGroupStyleItems)
                {
                    styles.Add(new GroupInfo
                    {
                        GroupStyleName = defaultStyle.Name,
                        GroupStyleGuid = defaultStyle.GroupStyleId
                    });
                }

                var preferences = dynamoModel.PreferenceSettings;
                if (preferences?.GroupStyleItemsList != null)
                {
                    // Preference entries marked IsDefault are skipped so the built-in styles,
                    // already added above, do not appear twice.
                    var customStyles = preferences.GroupStyleItemsList
                        .Where(style => !style.IsDefault)
                        .Select(style => new GroupInfo
                        {
                            GroupStyleName = style.Name,
                            GroupStyleGuid = style.GroupStyleId
                        });
                    styles.AddRange(customStyles);
                }

                var result = new GroupStyleResult { Styles = styles };
                // The message reports the total count, covering built-in and custom styles
                // together.
                return new GroupStyleResponse(true, $"Retrieved {styles.Count} available group styles", result);
            }
            catch (Exception ex)
            {
                return new GroupStyleResponse(false, "Error getting available group styles: " + ex.Message, null);
            }
        }

        internal static GroupStyleResponse AssignGroupStylesInternal(List<GroupStyleAssignmentArgs> assignments)
        {
            // Successes and errors are gathered across all assignments. One bad entry never stops
            // the rest from being processed.
            var styledGroups = new List<GroupInfo>();
            var errors = new List<string>();

            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new GroupStyleResponse(false, "DynamoModel not available", null);
                }

                var workspace = dynamoModel.CurrentWorkspace;
                if (workspace == null)
                {
                    return new GroupStyleResponse(false, "No active workspace found", null);
                }

                // The index is incremented before use, so errors are numbered from 1. Batch group
                // creation numbers failures from 0.
                int index = 0;
                using (DynamoToolHelper.BeginDelayedGraphExecution(runWhenComplete: false))
                {
                    foreach (var assignment in assignments)
                    {
                        index++;
                        // The per-assignment try turns any exception from one entry, including a
                        // null entry, into an indexed error line so the loop goes on to the next
                        // entry.
                        try
                        {
                            // The checks run in a fixed order: empty id, empty style name,
                            // unparseable GUID, missing group, unknown style. Each reports the
                            // first problem it finds and skips the entry.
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

                            var annotation = workspace.Annotations.FirstOrDefault(a => a.GUID == groupGuid);
                            if (annotation == null)
                            {
                                errors.Add($"Assignment at index {index}: Group with GUID {assignment.GroupId} not found");
                                continue;
                            }

                            // Style lookup ignores case and checks built-in styles before custom
                            // ones.
                            var groupStyle = FindGroupStyleByName(dynamoModel, assignment.StyleName);
                            if (groupStyle == null)
                            {
                                errors.Add($"Assignment at index {index}: Group style '{assignment.StyleName}' not found");
                                continue;
                            }

                            // A false return means one of the update commands threw. The group may
                            // still have received the style id if only the background update
                            // failed.
                            if (!ApplyGroupStyleToAnnotation(annotation, groupStyle))
                            {
                                errors.Add($"Assignment at index {index}: Error applying group style '{assignment.StyleName}' to group {assignment.GroupId}");
                                continue;
                            }

                            styledGroups.Add(new GroupInfo
                            {
                                Id = assignment.GroupId,
                                GroupStyleName = assignment.StyleName,
                                GroupStyleGuid = groupStyle.GroupStyleId,
                                GroupName = annotation.AnnotationText
                            });
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Assignment at index {index}: Exception - {ex.Message}");
                        }
                    }
                }

                var result = new GroupStyleResult { Styles = styledGroups };

                string message;
                if (errors.Count == 0)
                {
                    message = $"Successfully assigned styles to {styledGroups.Count} group(s)";
                }
                else if (styledGroups.Count > 0)
                {
                    message = $"Assigned styles to {styledGroups.Count} group(s) with {errors.Count} error(s)";
                }
                else
                {
                    message = $"Failed to assign styles to any groups. {errors.Count} error(s) occurred";
                }

                // Success needs zero errors and at least one styled group. An empty assignment
                // list gives "Successfully assigned styles to 0 group(s)" with success false.
                var response = new GroupStyleResponse(errors.Count == 0 && styledGroups.Count > 0, message, result);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                return new GroupStyleResponse(false, "Failed to assign group styles: " + ex.Message, null);
            }
        }

        // -------------------------------
        // ADD TO EXISTING GROUP
        // -------------------------------

        internal static AddToGroupResponse AddNodesToGroupInternal(string groupId, List<string> nodeIds, List<string> nestedGroupIds)
        {
            try
            {
                // The host id must be a non-blank, parseable, non-empty GUID before anything else
                // is checked.
                if (string.IsNullOrWhiteSpace(groupId) || !Guid.TryParse(groupId, out var hostGuid) || hostGuid == Guid.Empty)
                {
                    return new AddToGroupResponse(false, "groupId must be a valid, non-empty GUID.", null);
                }

                // Null lists are treated as empty, and the request fails only when both lists are
                // empty.
                if (nodeIds == null)
                {
                    nodeIds = new List<string>();
                }

                if (nestedGroupIds == null)
                {
                    nestedGroupIds = new List<string>();
                }

                if (nodeIds.Count == 0 && nestedGroupIds.Count == 0)
                {
                    return new AddToGroupResponse(false, "At least one of nodeIds or nestedGroupIds is required.", null);
                }

                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new AddToGroupResponse(false, "No active workspace found", null);
                }

                var hostGroup = workspace.Annotations.FirstOrDefault(a => a.GUID == hostGuid);
                if (hostGroup == null)
                {
                    return new AddToGroupResponse(false, $"Group not found: '{groupId}'", null);
                }

                // A collapsed host is rejected outright. The fallback path below also depends on
                // the host being expanded.
                if (!hostGroup.IsExpanded)
                {
                    return new AddToGroupResponse(false, "Cannot add to group: the host group is collapsed.", null);
                }

                // These snapshots are taken before any command runs, so every requested id is
                // classified against the workspace as it stood at the start of the call.
                var workspaceNodeIds = workspace.Nodes.Select(n => n.GUID).ToHashSet();
                var workspaceGroupIds = workspace.Annotations.Select(a => a.GUID).ToHashSet();
                var memberToGroup = BuildMemberToGroupMap(workspace);
                // Groups that already contain a nested group are collected so that such a group
                // cannot itself be nested. Only one level of nesting is allowed.
                var groupsWithNestedGroups = workspace.Annotations
                    .Where(a => a.HasNestedGroups)
                    .Select(a => a.GUID)
                    .ToHashSet();

                var added = new List<AddToGroupItemInfo>();
                var skipped = new List<AddToGroupItemInfo>();
                var failed = new List<AddToGroupItemInfo>();
                var nodesToAdd = new List<Guid>();
                var groupsToAdd = new List<Guid>();
                var errors = new List<string>();
                // The seen set is shared by both lists. An id that appears twice, even once as a
                // node and once as a group, is classified only the first time, and later copies
                // are skipped as duplicates.
                var seen = new HashSet<Guid>();

                // The local function writes into the added, skipped, failed and queue lists
                // declared above. Invalid GUIDs fail, duplicates are skipped, and every other id
                // is sorted by ClassifyAddToGroupItem.
                void ClassifyRequestedIds(IEnumerable<string> ids, AddToGroupItemKind kind)
                {
                    foreach (var rawId in ids)
                    {
                        if (string.IsNullOrWhiteSpace(rawId) || !Guid.TryParse(rawId, out var itemGuid) || itemGuid == Guid.Empty)
                        {
                            failed.Add(new AddToGroupItemInfo
                            {
                                Id = rawId ?? string.Empty,
                                Kind = KindName(kind),
                                Reason = "Invalid GUID."
                            });
                            errors.Add($"Invalid GUID: '{rawId}'");
                            continue;
                        }

                        if (!seen.Add(itemGuid))
                        {
                            skipped.Add(new AddToGroupItemInfo
                            {
                                Id = itemGuid.ToString(),
                                Kind = KindName(kind),
                                Reason = "Duplicate id in this request."
                            });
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

                        var info = new AddToGroupItemInfo
                        {
                            Id = itemGuid.ToString(),
                            Kind = KindName(kind),
                            Reason = classification.Reason,
                            ExistingGroupId = classification.ExistingGroupId?.ToString()
                        };

                        // Only ReadyToAdd ids are queued for the commands. AlreadyInTarget ids
                        // count as skipped, which is not a failure, and every other status fails
                        // with its reason copied into errors.
                        switch (classification.Status)
                        {
                            case AddToGroupItemStatus.ReadyToAdd:
                                if (kind == AddToGroupItemKind.Node)
                                {
                                    nodesToAdd.Add(itemGuid);
                                }
                                else
                                {
                                    groupsToAdd.Add(itemGuid);
                                }
                                break;
                            case AddToGroupItemStatus.AlreadyInTarget:
                                skipped.Add(info);
                                break;
                            default:
                                failed.Add(info);
                                errors.Add($"{itemGuid}: {classification.Reason}");
                                break;
                        }
                    }
                }

                // Nodes are classified before nested groups. For an id given in both lists, the
                // node entry is the one classified.
                ClassifyRequestedIds(nodeIds, AddToGroupItemKind.Node);
                ClassifyRequestedIds(nestedGroupIds, AddToGroupItemKind.NestedGroup);

                // Membership before the commands is recorded, so extra members Dynamo adds on its
                // own can be found afterwards.
                var membersBefore = hostGroup.Nodes.Select(m => m.GUID).ToHashSet();

                // Notes pinned to added nodes are expected to follow them into the group.
                var expectedAdditions = new HashSet<Guid>(nodesToAdd);
                expectedAdditions.UnionWith(groupsToAdd);
                // Notes pinned to the nodes being added are counted as expected. Members that join
                // alongside their node are therefore not reported as unrequested.
                expectedAdditions.UnionWith(workspace.Notes
                    .Where(n => n.PinnedNode != null && nodesToAdd.Contains(n.PinnedNode.GUID))
                    .Select(n => n.GUID));

                using (DynamoToolHelper.BeginDelayedGraphExecution(runWhenComplete: false))
                {
                    if (nodesToAdd.Count > 0)
                    {
                        try
                        {
                            // The command that targets the host directly is preferred. The
                            // selection fallback is used only when that command cannot be given a
                            // host group.
                            if (TryCreateAddModelToGroupCommandWithHost(nodesToAdd, hostGuid, out var addCommand))
                            {
                                DynamoToolHelper.ExecuteCommand(addCommand);
                            }
                            else
                            {
                                AddNodesToGroupViaSelectionFallback(hostGuid, nodesToAdd);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed node command is recorded, and execution carries on so the
                            // group command still runs. The membership check below then marks each
                            // node that did not arrive.
                            errors.Add("Add nodes command failed: " + ex.Message);
                        }
                    }

                    if (groupsToAdd.Count > 0)
                    {
                        try
                        {
                            // Nested groups are added with a single command that takes the whole
                            // queued list and the host id.
                            var addGroupsCommand = new DynamoModel.AddGroupToGroupCommand(groupsToAdd, hostGuid);
                            DynamoToolHelper.ExecuteCommand(addGroupsCommand);
                        }
                        catch (Exception ex)
                        {
                            errors.Add("Add groups command failed: " + ex.Message);
                        }
                    }
                }

                // Verify against the host group's actual membership.
                var membersAfter = hostGroup.Nodes.Select(m => m.GUID).ToHashSet();

                // Each queued item counts as added only when it really appears in the host's
                // members afterwards. A command that ran without error but had no effect is still
                // reported as a failure.
                foreach (var nodeGuid in nodesToAdd)
                {
                    if (membersAfter.Contains(nodeGuid))
                    {
                        added.Add(new AddToGroupItemInfo
                        {
                            Id = nodeGuid.ToString(),
                            Kind = KindName(AddToGroupItemKind.Node)
                        });
                    }
                    else
                    {
                        failed.Add(new AddToGroupItemInfo
                        {
                            Id = nodeGuid.ToString(),
                            Kind = KindName(AddToGroupItemKind.Node),
                            Reason = "Dynamo did not add this node to the host group."
                        });
                        errors.Add($"{nodeGuid}: Dynamo did not add this node to the host group.");
                    }
                }

                foreach (var nestedGuid in groupsToAdd)
                {
                    if (membersAfter.Contains(nestedGuid))
                    {
                        added.Add(new AddToGroupItemInfo
                        {
                            Id = nestedGuid.ToString(),
                            Kind = KindName(AddToGroupItemKind.NestedGroup)
                        });
                    }
                    else
                    {
                        failed.Add(new AddToGroupItemInfo
                        {
                            Id = nestedGuid.ToString(),
                            Kind = KindName(AddToGroupItemKind.NestedGroup),
                            Reason = "Dynamo did not nest this group in the host group."
                        });
                        errors.Add($"{nestedGuid}: Dynamo did not nest this group in the host group.");
                    }
                }

                // Any member that appeared but was neither present before nor expected is reported
                // as a failure. Its kind is taken from the starting set of group ids.
                var unrequested = FindUnrequestedAdditions(membersBefore, membersAfter, expectedAdditions);
                if (unrequested.Count > 0)
                {
                    foreach (var memberGuid in unrequested)
                    {
                        failed.Add(new AddToGroupItemInfo
                        {
                            Id = memberGuid.ToString(),
                            Kind = KindName(workspaceGroupIds.Contains(memberGuid) ? AddToGroupItemKind.NestedGroup : AddToGroupItemKind.Node),
                            Reason = "Dynamo added this member alongside the requested add; it was not in the caller's nodeIds/nestedGroupIds."
                        });
                    }
                    errors.Add($"Dynamo added {unrequested.Count} unrequested member(s) alongside the requested add: " +
                        string.Join(", ", unrequested.Select(g => g.ToString())));
                }

                var result = new AddToGroupResult
                {
                    GroupId = hostGroup.GUID.ToString(),
                    GroupName = hostGroup.AnnotationText ?? string.Empty,
                    NodeCount = hostGroup.Nodes.Count(),
                    Added = added,
                    Skipped = skipped,
                    Failed = failed
                };

                // Success needs no failures and at least one item added or skipped. For example, a
                // request whose ids are all already in the host succeeds with "No new members
                // added".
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
                return new AddToGroupResponse(false, "Failed to add items to group: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Members present after the call that were neither there before nor requested.
        /// </summary>
        internal static List<Guid> FindUnrequestedAdditions(
            IReadOnlySet<Guid> preCallMembers,
            IEnumerable<Guid> postCallMembers,
            IReadOnlySet<Guid> expectedAdditions)
        {
            // Example: before {A}, after {A, B, N, X}, expected {B, N} gives [X]. Distinct keeps
            // repeated ids in the after list from being reported twice.
            return postCallMembers
                .Where(m => !preCallMembers.Contains(m) && !expectedAdditions.Contains(m))
                .Distinct()
                .ToList();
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
            // The checks run in order: self-reference, existence for the given kind, existing
            // membership, then the nesting rules for groups. The first match decides the status.
            if (itemId == hostGroupId)
            {
                return new AddToGroupItemClassification(AddToGroupItemStatus.IsHost, "Cannot add a group to itself.", null);
            }

            if (kind == AddToGroupItemKind.Node)
            {
                if (!workspaceNodeIds.Contains(itemId))
                {
                    // When an id is given as the wrong kind, the reason tells the caller which
                    // list to use, instead of only saying it was not found.
                    var reason = workspaceGroupIds.Contains(itemId)
                        ? "This id is a group. Pass it in nestedGroupIds."
                        : "Node not found in the workspace.";
                    return new AddToGroupItemClassification(AddToGroupItemStatus.NotFound, reason, null);
                }
            }
            else if (!workspaceGroupIds.Contains(itemId))
            {
                var reason = workspaceNodeIds.Contains(itemId)
                    ? "This id is a node. Pass it in nodeIds."
                    : "Group not found in the workspace.";
                return new AddToGroupItemClassification(AddToGroupItemStatus.NotFound, reason, null);
            }

            // The map covers every group member, nested groups included. Being in the host already
            // is a skip, while being in any other group is a failure that carries that group's id.
            if (memberToGroup.TryGetValue(itemId, out var existingGroupId))
            {
                if (existingGroupId == hostGroupId)
                {
                    return new AddToGroupItemClassification(AddToGroupItemStatus.AlreadyInTarget, "Already a member of the target group.", existingGroupId);
                }
                return new AddToGroupItemClassification(AddToGroupItemStatus.InOtherGroup, "Already a member of a different group.", existingGroupId);
            }

            if (kind == AddToGroupItemKind.NestedGroup)
            {
                // Dynamo supports only one level of group nesting.
                if (memberToGroup.ContainsKey(hostGroupId))
                {
                    // A host that is itself a member of another group cannot take a nested group.
                    // The reply names the host's parent group.
                    return new AddToGroupItemClassification(
                        AddToGroupItemStatus.HostAlreadyNested,
                        "Cannot nest a group here: the target group is already inside another group. Dynamo allows only one level of nested groups.",
                        memberToGroup[hostGroupId]);
                }

                // A group that already holds nested groups cannot itself be nested, since that
                // would create a second level.
                if (groupsWithNestedGroups.Contains(itemId))
                {
                    return new AddToGroupItemClassification(
                        AddToGroupItemStatus.ChildHasNestedGroups,
                        "Cannot nest this group: it already contains a nested group. Dynamo allows only one level of nested groups.",
                        null);
                }
            }

            // Only ids that pass every check reach this point. The empty reason is what ends up in
            // the info record.
            return new AddToGroupItemClassification(AddToGroupItemStatus.ReadyToAdd, string.Empty, null);
        }

        private static string KindName(AddToGroupItemKind kind)
        {
            // Produces the "node" and "group" labels used in every AddToGroupItemInfo Kind field.
            return kind == AddToGroupItemKind.Node ? "node" : "group";
        }

        /// <summary>
        /// Builds an AddModelToGroupCommand that targets the given host group, either via a
        /// (models, host group) constructor or a writable HostGroupGuid property, both
        /// resolved reflectively. Returns false when the installed Dynamo offers neither.
        /// </summary>
        private static bool TryCreateAddModelToGroupCommandWithHost(
            IEnumerable<Guid> modelGuids,
            Guid hostGroupGuid,
            out DynamoModel.AddModelToGroupCommand? command)
        {
            command = null;
            var commandType = typeof(DynamoModel.AddModelToGroupCommand);
            // The ids are turned into a list once, so the same sequence goes to whichever
            // constructor is used and is not enumerated twice.
            var models = modelGuids as IList<Guid> ?? modelGuids.ToList();

            // Looks for a public constructor taking (IEnumerable<Guid>, Guid) exactly. Any other
            // overload shape falls through to the property path.
            var ctor = commandType.GetConstructor(new[] { typeof(IEnumerable<Guid>), typeof(Guid) });
            if (ctor != null)
            {
                command = (DynamoModel.AddModelToGroupCommand)ctor.Invoke(new object?[] { models, hostGroupGuid });
                return true;
            }

            // Without that constructor, the plain command is built and the host is set through a
            // writable HostGroupGuid property if one exists.
            command = new DynamoModel.AddModelToGroupCommand(models);

            var hostProperty = commandType.GetProperty("HostGroupGuid");
            if (hostProperty != null && hostProperty.CanWrite)
            {
                hostProperty.SetValue(command, hostGroupGuid);
                return true;
            }

            // The command is reset, so a false return always comes with a null out value.
            command = null;
            return false;
        }

        /// <summary>
        /// Fallback for AddModelToGroupCommand without host group support: selects the
        /// host group together with the nodes so the command acts on that selection,
        /// then restores the user's original selection.
        /// </summary>
        private static void AddNodesToGroupViaSelectionFallback(Guid hostGroupGuid, List<Guid> nodeGuids)
        {
            // Records the current selection as GUIDs. When there is no selection instance, the
            // snapshot is an empty list.
            var snapshot = DynamoSelection.Instance?.Selection
                .OfType<ModelBase>()
                .Select(m => m.GUID)
                .ToList() ?? new List<Guid>();
            bool selectionPerturbed = false;

            try
            {
                DynamoSelection.Instance?.ClearSelection();
                selectionPerturbed = true;

                // The host group is selected together with the nodes, listed first, because the
                // plain add command works out its target from the selection.
                var selectionGuids = new List<Guid>(nodeGuids.Count + 1) { hostGroupGuid };
                selectionGuids.AddRange(nodeGuids);

                var selectCommand = new DynamoModel.SelectModelCommand(selectionGuids, 0);
                DynamoToolHelper.ExecuteCommand(selectCommand);

                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                var host = workspace?.Annotations.FirstOrDefault(a => a.GUID == hostGroupGuid);
                // If the host is missing, collapsed or not selected after the select command, this
                // throws instead of sending a command that would do nothing. The caller records
                // the exception as a failed node command.
                if (host == null || !host.IsExpanded || !host.IsSelected)
                {
                    throw new InvalidOperationException(
                        "Selection fallback failed: the host group was not selected " +
                        "and expanded after SelectModelCommand, so AddModelToGroupCommand " +
                        "would no-op.");
                }

                var addCommand = new DynamoModel.AddModelToGroupCommand(nodeGuids);
                DynamoToolHelper.ExecuteCommand(addCommand);
            }
            finally
            {
                // The selection is restored and gizmos for the nodes are swept whether the add
                // succeeded or threw.
                if (selectionPerturbed)
                {
                    RestoreSelection(snapshot, nodeGuids);
                }
            }
        }

        /// <summary>
        /// Maps each group member's GUID to the GUID of the group that contains it.
        /// </summary>
        private static Dictionary<Guid, Guid> BuildMemberToGroupMap(WorkspaceModel workspace)
        {
            // Any non-null member counts, whether a node, note or nested group. If a member
            // appears in several annotations, the annotation enumerated last wins.
            var map = new Dictionary<Guid, Guid>();
            foreach (var annotation in workspace.Annotations)
            {
                foreach (var model in annotation.Nodes)
                {
                    if (model != null)
                    {
                        map[model.GUID] = annotation.GUID;
                    }
                }
            }
            return map;
        }

        private static ValidationResult ValidateNodesForGroupCreation(WorkspaceModel workspace, List<Guid> nodeGuids)
        {
            try
            {
                // An empty list is rejected here too, so the validator can be called safely on its
                // own.
                if (nodeGuids == null || nodeGuids.Count == 0)
                {
                    return ValidationResult.Fail("No node GUIDs provided for validation");
                }

                // Unlike the add-to-group map, only NodeModel members are mapped. Notes and nested
                // groups inside existing groups do not block group creation.
                var nodeToGroup = new Dictionary<Guid, Guid>();
                foreach (var annotation in workspace.Annotations)
                {
                    foreach (var model in annotation.Nodes)
                    {
                        if (model is NodeModel node)
                        {
                            nodeToGroup[node.GUID] = annotation.GUID;
                        }
                    }
                }

                var notFound = new List<string>();
                var alreadyGrouped = new List<string>();
                var existingGroups = new HashSet<string>();

                // Each id is checked against the workspace nodes. Missing nodes and
                // already-grouped nodes are collected separately so that all offenders can be
                // reported together.
                foreach (var guid in nodeGuids)
                {
                    var node = workspace.Nodes.FirstOrDefault(n => n.GUID == guid);
                    if (node == null)
                    {
                        notFound.Add(guid.ToString());
                    }
                    else if (nodeToGroup.TryGetValue(guid, out var groupGuid))
                    {
                        alreadyGrouped.Add(guid.ToString());
                        existingGroups.Add(groupGuid.ToString());
                    }
                }

                // Missing nodes are reported ahead of grouping conflicts. A request with both
                // kinds of problem names only the missing ones.
                if (notFound.Count > 0)
                {
                    return ValidationResult.Fail($"Cannot create group: {notFound.Count} node(s) were not found in the workspace.", notFound);
                }

                if (alreadyGrouped.Count > 0)
                {
                    return ValidationResult.Fail(
                        "Cannot create group: one or more nodes are already part of an existing group. Dynamo does not allow nesting nodes into multiple groups; ungroup them first.",
                        alreadyGrouped,
                        existingGroups.ToList());
                }

                return ValidationResult.Ok();
            }
            catch (Exception ex)
            {
                return ValidationResult.Fail("Error validating nodes for group creation: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the requested style, or when none is requested a style inferred from
        /// the group's contents (falling back to the default actions style).
        /// </summary>
        private static (bool StyleApplied, string StyleName, string Error) ApplyGroupStyle(AnnotationModel annotation, string requestedStyleName)
        {
            try
            {
                // Every failure is returned as a tuple with an error message instead of being
                // thrown, so creating a group never fails because of styling.
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return (false, string.Empty, "DynamoModel not available");
                }

                GroupStyleItem? groupStyle;
                string styleName;
                // A style named explicitly must exist. There is no fallback for it, and its name
                // is echoed back exactly as given.
                if (!string.IsNullOrWhiteSpace(requestedStyleName))
                {
                    groupStyle = FindGroupStyleByName(dynamoModel, requestedStyleName);
                    if (groupStyle == null)
                    {
                        return (false, string.Empty, $"Group style '{requestedStyleName}' not found");
                    }
                    styleName = requestedStyleName;
                }
                else
                {
                    // With no name given, the style is inferred from the group's contents. If the
                    // inferred name cannot be resolved, the default actions style is tried before
                    // giving up.
                    styleName = GetGroupStyle(annotation);
                    groupStyle = FindGroupStyleByName(dynamoModel, styleName)
                        ?? FindGroupStyleByName(dynamoModel, Resources.GroupStyleDefaultActions);
                    if (groupStyle == null)
                    {
                        return (false, string.Empty, $"Group style '{styleName}' not found, and fallback style also not found");
                    }
                }

                // When applying fails, the chosen name is still returned so the caller can see
                // which style was attempted.
                if (!ApplyGroupStyleToAnnotation(annotation, groupStyle))
                {
                    return (false, styleName, "Failed to apply group style");
                }

                return (true, styleName, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, string.Empty, "Error applying group style: " + ex.Message);
            }
        }

        private static void SafeRollbackGroup(Guid groupId)
        {
            // Deletes the group by id. Exceptions are swallowed, so a failed rollback never hides
            // the error that triggered it.
            try
            {
                var deleteCommand = new DynamoModel.DeleteModelCommand(groupId);
                DynamoToolHelper.ExecuteCommand(deleteCommand);
            }
            catch
            {
                // Rollback is best-effort.
            }
        }

        private static void RestoreSelection(List<Guid> snapshotGuids, IEnumerable<Guid> transientNodeGuids)
        {
            try
            {
                // The selection is always cleared, so nodes selected on a temporary basis end up
                // deselected even when the snapshot was empty and nothing is reselected.
                DynamoSelection.Instance?.ClearSelection();
                if (snapshotGuids != null && snapshotGuids.Count > 0)
                {
                    var restoreCommand = new DynamoModel.SelectModelCommand(snapshotGuids, ModifierKeys.None);
                    DynamoToolHelper.ExecuteCommand(restoreCommand);
                }
            }
            catch
            {
                // Restoring the selection is best-effort.
            }

            // The gizmo sweep sits outside the try block, so it runs even when restoring the
            // selection threw. It covers only the temporary nodes that still exist in the
            // workspace.
            var transientSet = transientNodeGuids.ToHashSet();
            var workspace = DynamoToolHelper.GetCurrentWorkspace();
            var transientNodes = workspace?.Nodes.Where(n => transientSet.Contains(n.GUID));
            if (transientNodes != null)
            {
                DynamoToolHelper.SweepOrphanManipulatorGizmos(transientNodes);
            }
        }

        /// <summary>
        /// Deletes up to ten groups per call; any remaining ids are reported back so the
        /// caller can continue with another call.
        /// </summary>
        private static UngroupResponse UngroupInternalHelper(DynamoModel dynamoModel, WorkspaceModel workspace, List<Guid> groupGuids)
        {
            // Example: 23 ids give a batch of the first 10 and 13 remaining. The remaining ids are
            // returned so the caller can make another call with them.
            const int maxGroupsPerCall = 10;
            var ungrouped = new List<string>();
            bool anyUngrouped = false;

            try
            {
                if (groupGuids == null || groupGuids.Count == 0)
                {
                    return new UngroupResponse(false, "No group GUIDs provided", null);
                }

                var batch = groupGuids.Count > maxGroupsPerCall
                    ? groupGuids.Take(maxGroupsPerCall).ToList()
                    : groupGuids;
                var remaining = groupGuids.Count > maxGroupsPerCall
                    ? groupGuids.Skip(maxGroupsPerCall).ToList()
                    : new List<Guid>();

                // The batch is turned into a set for lookup. Duplicate ids and ids that match no
                // group drop out here without being reported.
                var batchSet = batch.ToHashSet();
                // Only ids in the batch that match a group in the workspace are deleted. If none
                // match, the call fails.
                var groupsToUngroup = workspace.Annotations.Where(a => batchSet.Contains(a.GUID)).ToList();
                if (groupsToUngroup.Count == 0)
                {
                    return new UngroupResponse(false, "No groups were found to ungroup", null);
                }

                string? failureMessage = null;
                // The deletions share one delayed-execution scope. A single graph run is requested
                // afterwards instead of one per deletion.
                using (DynamoToolHelper.BeginDelayedGraphExecution(runWhenComplete: false))
                {
                    foreach (var groupGuid in groupsToUngroup.Select(a => a.GUID))
                    {
                        try
                        {
                            var deleteCommand = new DynamoModel.DeleteModelCommand(groupGuid);
                            DynamoToolHelper.ExecuteCommand(deleteCommand);
                            ungrouped.Add(groupGuid.ToString());
                            anyUngrouped = true;
                        }
                        catch (Exception ex)
                        {
                            // Stops at the first failed delete. Groups already deleted stay
                            // deleted, yet the response carries only the failure message and no
                            // list of them.
                            failureMessage = $"Failed to ungroup group {groupGuid}: {ex.Message}";
                            break;
                        }
                    }
                }

                // A graph run is requested whenever at least one group was deleted, including the
                // case where a later delete failed.
                if (ungrouped.Count > 0)
                {
                    DynamoToolHelper.RequestGraphRun();
                }

                if (failureMessage != null)
                {
                    return new UngroupResponse(false, failureMessage, null);
                }

                if (ungrouped.Count == 0)
                {
                    return new UngroupResponse(false, "No groups were found or ungrouped", null);
                }

                string message;
                // When ids remain, the message tells the caller to repeat the call with the
                // remaining ids listed in the result.
                if (remaining.Count > 0)
                {
                    message = $"Successfully ungrouped {ungrouped.Count} group(s). {remaining.Count} group(s) remaining. Please call ungroup again with the remaining group IDs.";
                }
                else
                {
                    message = $"Successfully ungrouped {ungrouped.Count} group(s)";
                }

                return new UngroupResponse(anyUngrouped, message, new UngroupInfo
                {
                    UngroupedGroupId = groupsToUngroup.Select(a => a.GUID).ToList(),
                    RemainingGroupId = remaining
                });
            }
            catch (Exception ex)
            {
                return new UngroupResponse(false, "Failed to ungroup groups: " + ex.Message, null);
            }
        }

        private static AnnotationModel? FindParentGroup(WorkspaceModel workspace, AnnotationModel target)
        {
            // The parent is the first other annotation that reports containing the target. The
            // target is excluded so a group never counts as its own parent.
            return workspace.Annotations.FirstOrDefault(a => a.GUID != target.GUID && a.ContainsModel(target));
        }

        internal static bool ReadCollapsedState(AnnotationModel annotation)
        {
            // Collapsed is simply the inverse of IsExpanded. Every collapse check in this class
            // goes through this method.
            return !annotation.IsExpanded;
        }

        private static bool ApplyCollapsedState(WorkspaceModel workspace, AnnotationModel annotation, bool collapsed)
        {
            // Returns false without sending a command when the state already matches. The caller
            // uses this to report "already collapsed" or "already expanded".
            if (ReadCollapsedState(annotation) == collapsed)
            {
                return false;
            }

            bool expanded = !collapsed;
            // The IsExpanded property is updated by name with the bool's string form, "True" or
            // "False", through an undoable model command.
            var updateCommand = new DynamoModel.UpdateModelValueCommand(workspace.Guid, annotation.GUID, "IsExpanded", expanded.ToString());
            DynamoToolHelper.ExecuteCommand(updateCommand);
            return true;
        }

        /// <summary>
        /// Infers a default style name from the group's contents and how its nodes are
        /// connected to nodes outside the group.
        /// </summary>
        private static string GetGroupStyle(AnnotationModel annotation)
        {
            // A group containing nested groups gets the review style. This is checked before the
            // null check because the null-conditional makes it false for a null annotation.
            if (annotation?.HasNestedGroups == true)
            {
                return Resources.GroupStyleDefaultReview;
            }

            if (annotation == null)
            {
                return Resources.GroupStyleDefaultActions;
            }

            var nodes = annotation.Nodes?.OfType<NodeModel>().ToList();
            if (nodes == null || nodes.Count == 0)
            {
                // A group with no nodes gets the review style when it holds notes, and the actions
                // style otherwise.
                var hasNotes = annotation.Nodes?.OfType<NoteModel>().Any() == true;
                return hasNotes ? Resources.GroupStyleDefaultReview : Resources.GroupStyleDefaultActions;
            }

            // Every member counts as internal, notes and nested groups included, so connections to
            // them do not count as external.
            var groupModels = annotation.Nodes.ToHashSet();

            // A single input node or code block gets the inputs style and a single watch node gets
            // the outputs style. Any other single node goes through the connection analysis.
            if (nodes.Count == 1)
            {
                var singleNode = nodes[0];
                if (singleNode.IsInputNode || singleNode.Name == "CodeBlock")
                {
                    return Resources.GroupStyleDefaultInputs;
                }
                if (singleNode.Name == "Watch")
                {
                    return Resources.GroupStyleDefaultOutputs;
                }
            }

            bool hasExternalInputAndOutput = false;
            bool hasExternalInputOnly = false;
            bool hasExternalOutputOnly = false;

            foreach (var node in nodes)
            {
                // A node has external input when a connector on an input port starts at a model
                // outside the group. External output works the same way, using connectors that end
                // outside the group.
                bool hasExternalInput = node.InPorts.Any(p => p.Connectors.Any(c =>
                    c.Start?.Owner != null && !groupModels.Contains(c.Start.Owner)));
                bool hasExternalOutput = node.OutPorts.Any(p => p.Connectors.Any(c =>
                    c.End?.Owner != null && !groupModels.Contains(c.End.Owner)));

                // Any node connected outside on both sides ends the scan and gives the actions
                // style.
                if (hasExternalInput && hasExternalOutput)
                {
                    hasExternalInputAndOutput = true;
                    break;
                }
                if (hasExternalInput && !hasExternalOutput)
                {
                    hasExternalInputOnly = true;
                }
                if (hasExternalOutput && !hasExternalInput)
                {
                    hasExternalOutputOnly = true;
                }
            }

            // The checks have a fixed priority. If one node has only external input and another
            // only external output, the input-only flag wins and the group gets the outputs style.
            // A group with no outside connections gets the actions style.
            if (hasExternalInputAndOutput)
            {
                return Resources.GroupStyleDefaultActions;
            }
            if (hasExternalInputOnly)
            {
                return Resources.GroupStyleDefaultOutputs;
            }
            if (hasExternalOutputOnly)
            {
                return Resources.GroupStyleDefaultInputs;
            }
            return Resources.GroupStyleDefaultActions;
        }

        private static GroupStyleItem? FindGroupStyleByName(DynamoModel dynamoModel, string styleName)
        {
            // Blank names return null at once, so callers can treat a missing name as "not found".
            if (string.IsNullOrWhiteSpace(styleName))
            {
                return null;
            }

            // Names are compared ignoring case, and built-in styles are searched first. A custom
            // style with the same name as a built-in one is never returned.
            var groupStyle = GroupStyleItem.DefaultGroupStyleItems
                .FirstOrDefault(gs => string.Equals(gs.Name, styleName, StringComparison.OrdinalIgnoreCase));

            if (groupStyle == null)
            {
                var preferences = dynamoModel.PreferenceSettings;
                if (preferences?.GroupStyleItemsList != null)
                {
                    groupStyle = preferences.GroupStyleItemsList
                        .FirstOrDefault(gs => string.Equals(gs.Name, styleName, StringComparison.OrdinalIgnoreCase));
                }
            }

            return groupStyle;
        }

        private static bool ApplyGroupStyleToAnnotation(AnnotationModel annotation, GroupStyleItem groupStyle)
        {
            try
            {
                // The style id is set first, then the background color. Both are applied by
                // property name through update commands.
                var styleCommand = new DynamoModel.UpdateModelValueCommand(Guid.Empty, annotation.GUID, "GroupStyleId", groupStyle.GroupStyleId.ToString());
                DynamoToolHelper.ExecuteCommand(styleCommand);

                // The background is updated only when the style has a hex color, and a "#" is
                // added in front of it.
                if (!string.IsNullOrEmpty(groupStyle.HexColorString))
                {
                    var backgroundCommand = new DynamoModel.UpdateModelValueCommand(Guid.Empty, annotation.GUID, "Background", "#" + groupStyle.HexColorString);
                    DynamoToolHelper.ExecuteCommand(backgroundCommand);
                }

                return true;
            }
            catch
            {
                // Any exception from either command turns into false. The style id may already
                // have been applied when only the background update threw.
                return false;
            }
        }

        internal static string FindGroupStyleByGroupInternal(AnnotationModel annotation)
        {
            // Returns an empty string, not null, when the group or model is missing, or when no
            // known style has the group's style id.
            if (annotation == null)
            {
                return string.Empty;
            }

            var dynamoModel = DynamoToolHelper.GetDynamoModel();
            if (dynamoModel == null)
            {
                return string.Empty;
            }

            // Matches on the style id rather than the name, checking built-in styles before custom
            // ones, the same order as the name lookup.
            var groupStyleId = annotation.GroupStyleId;
            var groupStyle = GroupStyleItem.DefaultGroupStyleItems
                .FirstOrDefault(gs => gs.GroupStyleId == groupStyleId);

            if (groupStyle == null)
            {
                var preferences = dynamoModel.PreferenceSettings;
                if (preferences?.GroupStyleItemsList != null)
                {
                    groupStyle = preferences.GroupStyleItemsList
                        .FirstOrDefault(gs => gs.GroupStyleId == groupStyleId);
                }
            }

            return groupStyle?.Name ?? string.Empty;
        }

        // -------------------------------
        // SUPPORTING TYPES
        // -------------------------------

        internal readonly record struct AddToGroupItemClassification(
            AddToGroupItemStatus Status,
            string Reason,
            Guid? ExistingGroupId);

        /// <summary>
        /// Extends the public creation response with offending node ids and existing group ids.
        /// Batch creation copies these into its per-item failure records.
        /// </summary>
        private sealed class GroupCreationResponseInternal : GroupCreationResponse
        {
            /// <summary>
            /// Both lists start empty, so readers never see null even on success.
            /// </summary>
            public List<string> OffendingNodeIds { get; set; } = new List<string>();

            public List<string> ExistingGroupIds { get; set; } = new List<string>();

            private GroupCreationResponseInternal(bool success, string message, GroupInfo? group = null)
                : base(success, message, group)
            {
            }

            /// <summary>
            /// Success responses always carry the GroupInfo and never set the offending or existing
            /// id lists.
            /// </summary>
            public static GroupCreationResponseInternal Ok(string message, GroupInfo group)
            {
                return new GroupCreationResponseInternal(true, message, group);
            }

            /// <summary>
            /// Each id list is attached, with a matching "Offending node ids" or "Existing group
            /// ids" error line, only when it is non-empty. Empty lists leave the defaults in place.
            /// </summary>
            public static GroupCreationResponseInternal Fail(string message, List<string>? offendingNodeIds = null, List<string>? existingGroupIds = null)
            {
                var response = new GroupCreationResponseInternal(false, message, null);
                if (offendingNodeIds != null && offendingNodeIds.Count > 0)
                {
                    response.OffendingNodeIds = offendingNodeIds;
                    response.Errors.Add("Offending node ids: " + string.Join(", ", offendingNodeIds));
                }
                if (existingGroupIds != null && existingGroupIds.Count > 0)
                {
                    response.ExistingGroupIds = existingGroupIds;
                    response.Errors.Add("Existing group ids: " + string.Join(", ", existingGroupIds));
                }
                return response;
            }
        }

        /// <summary>
        /// The validator's result. Success carries an empty reason, and both id lists are replaced
        /// with empty lists when null is passed.
        /// </summary>
        private readonly struct ValidationResult
        {
            public bool Success { get; }
            public string Reason { get; }
            public List<string> OffendingNodeIds { get; }
            public List<string> ExistingGroupIds { get; }

            private ValidationResult(bool success, string reason, List<string>? offending, List<string>? existing)
            {
                Success = success;
                Reason = reason;
                OffendingNodeIds = offending ?? new List<string>();
                ExistingGroupIds = existing ?? new List<string>();
            }

            public static ValidationResult Ok()
            {
                return new ValidationResult(true, string.Empty, null, null);
            }

            public static ValidationResult Fail(string reason, List<string>? offending = null, List<string>? existing = null)
            {
                return new ValidationResult(false, reason, offending, existing);
            }
        }

        /// <summary>
        /// Tells the classifier which workspace collection an id should be found in, and sets the
        /// Kind label on reported items.
        /// </summary>
        internal enum AddToGroupItemKind
        {
            Node = 0,
            NestedGroup = 1,
        }

        /// <summary>
        /// Only ReadyToAdd leads to a command, and AlreadyInTarget is a skip. Every other status is
        /// reported as a failed item.
        /// </summary>
        internal enum AddToGroupItemStatus
        {
            ReadyToAdd = 0,
            AlreadyInTarget = 1,
            InOtherGroup = 2,
            NotFound = 3,
            IsHost = 4,
            HostAlreadyNested = 5,
            ChildHasNestedGroups = 6,
        }
    }
}
