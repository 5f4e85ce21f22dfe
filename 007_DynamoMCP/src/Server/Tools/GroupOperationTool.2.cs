/*
 * Exposes Dynamo group editing as MCP tools: creating one or many groups, ungrouping by GUID or
 * title, adding nodes or nested groups to an existing group, querying or setting collapse state,
 * and listing and assigning group styles. Each public static method follows the same path. Batch
 * tools first reject a null or empty list, and then a lambda goes to
 * DynamoToolHelper.PlayerHost.RunAction. Inside it, Dynamo's model state is checked, an analytics
 * event is recorded, and the matching GroupOperationToolInternal method is called. The method
 * waits on Result and returns that response. The class holds no state, and the state check must
 * come before tracking and delegation.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// MCP tool class for group operations including creation, style assignment, and ungrouping in Dynamo workspace routine.
    /// Provides tools for managing groups, assigning styles, and organizing groups in the visual programming environment.
    /// </summary>
    [McpServerToolType]
    public sealed class GroupOperationTool
    {
        /// <summary>
        /// Create a new group in the Dynamo workspace routine.
        /// </summary>
        /// <param name="nodeIds">The GUIDs of the nodes that to put inside the new created group.</param>
        /// <param name="title">The title of the group.</param>
        /// <param name="description">The description of the group.</param>
        /// <returns>JSON response with the created group details, including its ID and title.</returns>
        [McpServerTool(
            Name = "create_group",
            ReadOnly = false,
            Destructive = false,
            Idempotent = false,
            OpenWorld = false
        )]
        [Description("Creates a new group (annotation) in the Dynamo workspace around the requested nodes.\r\n" +
                     "\r\n" +
                     "                       Behavior:\r\n" +
                     "                       - The set of group members is determined exclusively by \"nodeIds\"; the workspace's existing selection is preserved across the call.\r\n" +
                     "                       - On success the group's members are guaranteed to match \"nodeIds\" exactly; on mismatch the group is rolled back and a structured error is returned.\r\n" +
                     "                       - This tool is NOT idempotent: a second call with the same nodeIds will fail because the nodes are already grouped.\r\n" +
                     "\r\n" +
                     "                       Group Style:\r\n" +
                     "                       Dynamo assigns a default style (\"Inputs\", \"Actions\", \"Outputs\", \"Review\") based on node types and connections. Use \"get_available_group_styles\" and \"assign_group_styles\" to apply a custom style after creation.\r\n" +
                     "\r\n" +
                     "                       Parameters:\r\n" +
                     "                       nodeIds (required): Non-empty list of node GUIDs that are not already members of another group.\r\n" +
                     "                       title (optional): Group title; defaults to an empty string.\r\n" +
                     "                       description (optional): Group description; defaults to an empty string.")]
        public static string CreateGroup(
            [Description("List of string node GUIDs (required)")]List<string> nodeIds,
            [Description("Optional title of the group")] string title = null,
            [Description("Optional description of the group")] string description = null)
        {
            // All workspace access sits inside the lambda given to PlayerHost.RunAction, and the
            // method then waits on Result, so the tool call only returns once that action has
            // produced its response object.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // A failed state check returns a failure response with the helper's message
                    // and a null payload; analytics is skipped and CreateGroupInternal is never
                    // called, so this call creates no group.
                    return new Data.OutputResponses.GroupCreationResponse(false, errorMessage, null);

                }
                // Tracked only after the state check passes, so rejected calls are not counted;
                // the value is fixed at 1 because this tool makes a single group however many node
                // ids are supplied.
                Analytics.TrackEvent(Actions.Add, "MCP", "create_group", 1);
                // Arguments go in the order title, description, nodeIds, which differs from this
                // method's parameter order; title and description are both strings, so swapping
                // them would still compile but exchange the two fields. No null or empty check is
                // made on nodeIds at this level, unlike create_groups, so such input reaches
                // CreateGroupInternal as given, as do null title and description.
                return GroupOperationToolInternal.CreateGroupInternal(title, description, nodeIds);
            }).Result;
            // res is whatever the lambda produced, a GroupCreationResponse on either branch, and
            // it is returned as the tool's string result.
            return res;
        }


        /// <summary>
        /// Create multiple groups in a single batch operation, mirroring the
        /// response shape of <see cref="AssignGroupStyles"/>.
        /// </summary>
        /// <param name="groups">List of group creation specifications.</param>
        /// <returns>JSON response with created groups and any per-item failures.</returns>
        [McpServerTool(
            Name = "create_groups",
            ReadOnly = false,
            Destructive = false,
            Idempotent = false,
            OpenWorld = false
        )]
        [Description("Creates multiple groups (annotations) in a single batch operation. Mirrors the response shape of \"assign_group_styles\": successful groups are returned in \"result.groups\" and per-item failures in \"result.failed\" with offending node ids and existing group ids when applicable.\r\n" +
                     "\r\n" +
                     "                       Behavior:\r\n" +
                     "                       - Each item is independent and atomic; a failure on one item does not affect the others.\r\n" +
                     "                       - The workspace selection is preserved across the call.\r\n" +
                     "                       - This tool is NOT idempotent: repeated calls with the same nodeIds fail because those nodes are already grouped.\r\n" +
                     "\r\n" +
                     "                       Parameters:\r\n" +
                     "                       groups (required): list of group creation specifications, each containing:\r\n" +
                     "                         - nodeIds (required): list of node GUIDs\r\n" +
                     "                         - title (optional): group title\r\n" +
                     "                         - description (optional): group description\r\n" +
                     "                         - styleName (optional): style name to apply; defaults to Dynamo's auto-detected style")]
        public static string CreateGroups(
            [Description("List of group creation specifications")] List<GroupCreationArgs> groups)
        {
            // Null or empty batches are rejected before anything is dispatched to the host, so no
            // state check, analytics event or internal call happens; an empty list returns this
            // failure at once.
            if (groups == null || groups.Count == 0)
            {
                // The response is returned straight from this string-returning method, which
                // relies on the response type converting implicitly to string.
                return new Data.OutputResponses.BatchGroupCreationResponse(
                    false,
                    "groups must be a non-empty array",
                    null);
            }

            // From here on the batch is known to be non-null and non-empty, which is why the
            // lambda reads groups.Count without a null guard.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Same RunReady check as create_group, placed inside the action so it is evaluated
                // when the host runs it rather than when the tool is first called.
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // On an invalid state the whole batch fails as one response with a null
                    // payload; no item is attempted, so no partial results exist.
                    return new Data.OutputResponses.BatchGroupCreationResponse(false, errorMessage, null);
                }

                // The tracked value is the number of requested specifications, so three entries
                // give 3 whether or not each one later succeeds.
                Analytics.TrackEvent(Actions.Add, "MCP", "create_groups", groups.Count);
                // The whole list goes to CreateGroupsInternal in one call; per-item success,
                // failure and the failed-item details are decided there, not in this wrapper.
                return GroupOperationToolInternal.CreateGroupsInternal(groups);
            }).Result;
            // Returns the batch response from the action unchanged; this wrapper adds no run
            // status or extra fields.
            return res;
        }

        /// <summary>
        /// Ungroup groups by their GUIDs. This removes the visual group containers while preserving all nodes within the groups.
        /// </summary>
        /// <param name="groupIds">The list of group GUIDs to ungroup.</param>
        /// <returns>JSON response confirming the ungrouping operation and listing the ungrouped group GUIDs.</returns>
        [McpServerTool(
            Name = "ungroup_by_guid",
            ReadOnly = false,
            Destructive = true,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Removes one or more groups (annotations) from the Dynamo workspace.\r\n" +
                     "               Ungrouping removes the visual container but preserves all nodes within the group.\r\n" +
                     "               \r\n" +
                     "               Purpose:\r\n" +
                     "               Remove unnecessary group organization from the workspace\r\n" +
                     "               Clean up workspace by removing empty or obsolete groups\r\n" +
                     "               Restructure workspace organization by removing specific groups\r\n" +
                     "\r\n" +
                     "                PREREQUISITES: \r\n" +
                     "               - Call 'get_workspace_info' first to understand current workspace state and available groups (use options to include only groups when needed)\r\n" +
                     "\r\n" +
                     "               Parameters:\r\n" +
                     "               groupIds (required): List of group GUID's to ungroup. The nodes within these groups will be preserved.")]
        public static string UngroupByGuid(
            [Description("List of string group GUIDs to ungroup")] List<string> groupIds)
        {
            // There is no up-front empty check here, unlike create_groups, so a null or empty
            // groupIds list still enters the action and passes the state check before reaching the
            // internal call.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // State failures return an UngroupResponse built from only the success flag
                    // and the helper's message.
                    return new Data.OutputResponses.UngroupResponse(
                        false, errorMessage);
                }

                // The null-conditional count keeps tracking from throwing on a null list: null
                // counts as 0, and a list of two ids counts as 2. Duplicate ids are counted as
                // given.
                Analytics.TrackEvent(Actions.Add, "MCP", "ungroup_by_guid", groupIds?.Count ?? 0);
                // The list, null included, is passed on unchanged; matching ids to groups and
                // reporting unknown ones happens in UngroupByGuidInternal.
                return GroupOperationToolInternal.UngroupByGuidInternal(groupIds);
            }).Result;
            // Returns the ungroup response exactly as the internal method built it.
            return res;
        }

        /// <summary>
        /// Ungroup groups by their titles. This removes the visual group containers while preserving all nodes within the groups.
        /// The tool will find groups matching the provided titles (case-insensitive) and ungroup them.
        /// </summary>
        /// <param name="groupTitles">The list of group titles to ungroup.</param>
        /// <returns>JSON response confirming the ungrouping operation and listing the ungrouped group titles and GUIDs.</returns>
        [McpServerTool(
            Name = "ungroup_by_title",
            ReadOnly = false,
            Destructive = true,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Removes one or more groups (annotations) from the Dynamo workspace by matching their titles.\r\n" +
                     "                Ungrouping removes the visual container but preserves all nodes within the group.\r\n" +
                     "                \r\n" +
                     "                Purpose:\r\n" +
                     "                Remove groups when you know their titles but not their GUIDs\r\n" +
                     "                Clean up workspace by removing groups with specific names\r\n" +
                     "                Restructure workspace organization by removing groups by title\r\n" +
                     "\r\n" +
                     "                PREREQUISITES: \r\n" +
                     "               - Call 'get_workspace_info' first to understand current workspace state and available groups (use options to include only groups when needed)\r\n" +
                     "                \r\n" +
                     "                Parameters:\r\n" +
                     "                groupTitles (required): List of group titles to ungroup. The tool will find groups matching these titles (case-insensitive) and remove them. The nodes within these groups will be preserved.")]
        public static string UngroupByTitle(
            [Description("List of group titles to ungroup")] List<string> groupTitles)
        {
            // Same flow as ungroup_by_guid, differing only in that titles are passed on instead of
            // GUIDs and a different analytics label is used.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // The failure response mirrors ungroup_by_guid, so callers of either tool can
                    // handle state errors the same way.
                    return new Data.OutputResponses.UngroupResponse(
                        false, errorMessage);
                }

                // Counts requested titles, not matched groups: one title counts as 1 however many
                // groups it later matches, and a null list counts as 0.
                Analytics.TrackEvent(Actions.Add, "MCP", "ungroup_by_title", groupTitles?.Count ?? 0);
                // Title lookup, including case handling, is done entirely by
                // UngroupByTitleInternal; this wrapper does no trimming or normalising of the
                // titles.
                return GroupOperationToolInternal.UngroupByTitleInternal(groupTitles);
            }).Result;
            // Returns the response from the title-based ungroup unchanged.
            return res;
        }

        /// <summary>
        /// Add nodes, and optionally groups, to an existing group without creating a new group.
        /// </summary>
        /// <param name="groupId">The GUID of the existing group that should receive the items.</param>
        /// <param name="nodeIds">Optional node GUIDs to add to the group.</param>
        /// <param name="nestedGroupIds">Optional group GUIDs to nest inside the host group.</param>
        /// <returns>JSON response with the adds and per-item failures.</returns>
        [McpServerTool(
            Name = "add_nodes_to_group",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Adds existing nodes, and optionally existing groups, to an existing group without creating a new group.\r\n" +
                     "\r\n" +
                     "                       Behavior:\r\n" +
                     "                       - The destination is \"groupId\". When Dynamo accepts a host group id, selection is left unchanged.\r\n" +
                     "                        On older Dynamo that cannot name the host, the tool temporarily selects the host and the nodes, then restores the previous selection.\r\n" +
                     "                       - The set of added members is determined exclusively by \"nodeIds\" and \"nestedGroupIds\". The tool does not sweep nodes by name, by type, or by geometric containment in the host group's rectangle. When the user's request is ambiguous (e.g. two nodes share the same name), disambiguate at your end and pass exactly one GUID — do not batch every match \"just in case\".\r\n" +
                     "                       - Nodes that are already members of the target group are skipped with a per-item result.\r\n" +
                     "                       - Nodes that belong to a different group are not moved; they fail with that group's id.\r\n" +
                     "                       - Nesting a group is one level only (same as Dynamo). You cannot nest into a group that is already nested,\r\n" +
                     "                        and you cannot nest a group that already contains a group. Several groups side by side in the same host is allowed. Adding nodes into a nested group is still allowed.\r\n" +
                     "                       - A collapsed host group fails; expand it in Dynamo before calling this tool.\r\n" +
                     "                       - Membership is re-read after the command. A success flag alone is not treated as proof. If Dynamo adds a member that was not in the caller's request, that member is reported in \"result.failed\" rather than silently included. Notes pinned to a requested node are added with it (Dynamo behavior) and are not reported.\r\n" +
                     "                       - Undo: this command occupies several undo steps (about five), not one. Bracket with begin_undo_group / end_undo_group if a single undo should reverse the whole call.\r\n" +
                     "\r\n" +
                     "                       Parameters:\r\n" +
                     "                       groupId (required): GUID of the existing group.\r\n" +
                     "                       nodeIds (optional): Node GUIDs to add. At least one of nodeIds or nestedGroupIds is required.\r\n" +
                     "                       nestedGroupIds (optional): Group GUIDs to nest inside the host group.\r\n" +
                     "\r\n" +
                     "                       PREREQUISITES:\r\n" +
                     "                       - Call get_workspace_info to obtain group and node GUIDs.\r\n" +
                     "                       - Use create_group when you need a new group, not this tool.")]
        public static string AddNodesToGroup(
            [Description("GUID of the existing group that should receive the items")] string groupId,
            [Description("Node GUIDs to add to the group")] List<string> nodeIds = null,
            [Description("Group GUIDs to nest inside the host group")] List<string> nestedGroupIds = null)
        {
            // The at-least-one-list requirement in the tool description is not enforced in this
            // wrapper; groupId and both lists reach AddNodesToGroupInternal as given, null
            // included.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // AddToGroupResponse is built from just the flag and message when the state
                    // check fails.
                    return new Data.OutputResponses.AddToGroupResponse(false, errorMessage);
                }

                // Each optional list contributes its count, or 0 when null. For example, 2 node
                // ids and no nested groups give 2, and one of each also gives 2.
                int itemCount = (nodeIds?.Count ?? 0) + (nestedGroupIds?.Count ?? 0);
                // Tracked after the state check, using the combined item count rather than a fixed
                // 1, so the number reflects how many members were requested.
                Analytics.TrackEvent(Actions.Add, "MCP", "add_nodes_to_group", itemCount);
                // Argument order matches the parameters: host group id, then node ids, then groups
                // to nest. Both lists are List of string, so swapping them would compile but treat
                // node ids as group ids.
                return GroupOperationToolInternal.AddNodesToGroupInternal(groupId, nodeIds, nestedGroupIds);
            }).Result;
            // Returns the add response, with its per-item failures, as produced by the internal
            // method.
            return res;
        }

        /// <summary>
        /// Queries or sets whether a group (annotation) is collapsed/expanded in the current workspace.
        /// Omit <paramref name="collapsed"/> to read the current state.
        /// </summary>
        [McpServerTool(
            Name = "collapse_group",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Queries or sets a group's expanded/collapsed state (AnnotationModel.IsExpanded) in the current workspace. Use this tool both to collapse groups and to expand them.\r\n" +
                     "\r\n" +
                     "               Purpose:\r\n" +
                     "               Declutter the graph by collapsing groups. Inspect current state before expanding a group that needs to be edited.\r\n" +
                     "               The tool reports and persists the model flag. The canvas view follows that flag when Dynamo raises PropertyChanged for IsExpanded (DynamoDS/Dynamo#17326); older 4.2.0 builds used by this package pin may keep the drawing expanded.\r\n" +
                     "\r\n" +
                     "               Modes:\r\n" +
                     "               - Query (omit \"collapsed\"): returns the current model state without mutating.\r\n" +
                     "               - Set (collapsed true/false): collapse or expand the group. The call is idempotent —\r\n" +
                     "                 requesting the state the group already has is a no-op (success, changed=false)\r\n" +
                     "                 and does not record an undo step, except that expand on a nested group fails\r\n" +
                     "                 while its parent is still collapsed.\r\n" +
                     "\r\n" +
                     "               Nested groups:\r\n" +
                     "               Querying a nested group is always allowed and reports that child's own\r\n" +
                     "               AnnotationModel.IsExpanded (independent of the parent). Collapsing a parent\r\n" +
                     "               hides nested groups on the canvas (on hosts that refresh the view) but does not\r\n" +
                     "               change the child's IsExpanded.\r\n" +
                     "               Collapsing a nested group by GUID is allowed while a parent is collapsed.\r\n" +
                     "               Expanding a nested group is rejected until its parent is expanded first\r\n" +
                     "               (matches Dynamo UI — the child is not on the canvas while the parent is collapsed).\r\n" +
                     "\r\n" +
                     "               Graph evaluation:\r\n" +
                     "               Collapsing or expanding a group does not request a graph run and does not\r\n" +
                     "               interact with run mode (Manual / Automatic / Periodic).\r\n" +
                     "\r\n" +
                     "               PREREQUISITES:\r\n" +
                     "               - An open workspace (UI or headless). Collapse state is stored on AnnotationModel\r\n" +
                     "                 and is written to the .dyn.\r\n" +
                     "               - groupId must be a GUID of an annotation currently in the workspace; stale ids (group\r\n" +
                     "                 deleted since the last listing) return a structured error rather than throwing.\r\n" +
                     "\r\n" +
                     "               Parameters:\r\n" +
                     "               groupId (required): GUID of the group.\r\n" +
                     "               collapsed (optional): true to collapse, false to expand. Omit to query only.")]
        public static string CollapseGroup(
            [Description("GUID of the group (annotation) in the current workspace")] string groupId,
            [Description("When omitted, query current state. true collapses the group; false expands it.")] bool? collapsed = null)
        {
            // collapse_group is the only group tool here checked against StartPageShown rather
            // than RunReady, so the states it accepts differ from the other group tools; keep that
            // argument when editing this check.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Collapse/expand is workspace UI state, not a run edit — do not attach RunStatus
                // or request a graph evaluation.
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.StartPageShown,
                    true,
                    out string errorMessage))
                {
                    // A state failure returns a CollapseGroupResponse built from the flag and
                    // message only.
                    return new Data.OutputResponses.CollapseGroupResponse(false, errorMessage);
                }

                // Counted as one operation in both query and set modes, since collapsed is not
                // inspected in this wrapper.
                Analytics.TrackEvent(Actions.Add, "MCP", "collapse_group", 1);
                // collapsed stays a nullable bool: null selects query, true collapse and false
                // expand. CollapseGroupInternal decides which branch runs and whether anything
                // changes.
                return GroupOperationToolInternal.CollapseGroupInternal(groupId, collapsed);
            }).Result;
            // Returns the collapse response, including its changed or current state, as the
            // internal method built it.
            return res;
        }

        /// <summary>
        /// Retrieves all available group styles in the current Dynamo workspace routine.
        /// </summary>
        /// <returns>JSON response with list of all available group styles including default and custom styles.</returns>
        [McpServerTool(
            Name = "get_available_group_styles",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Retrieves a comprehensive list of all available group styles in Dynamo, including both default styles and custom styles defined in user preferences.\r\n" +
                     "               \r\n" +
                     "               Purpose:\r\n" +
                     "               Discover available group styles before assigning them to groups\r\n" +
                     "               See both default Dynamo styles and user-defined custom styles\r\n" +
                     "               Get style details including names, IDs, colors, and whether they are default or custom\r\n" +
                     "               \r\n" +
                     "               Returns:\r\n" +
                     "               - Default styles: Actions, Inputs, Outputs, Review (always available)\r\n" +
                     "               - Custom styles: User-defined styles from preferences (if any)\r\n" +
                     "               \r\n" +
                     "               Use this tool before calling assign_group_styles to see what styles are available.")]
        public static string GetAvailableGroupStyles()
        {
            // This read-only tool still goes through the same RunReady check as the editing tools,
            // so style listing is refused in any state that check rejects.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // On a state failure the payload is null, so no style list is returned at all
                    // rather than a partial one.
                    return new Data.OutputResponses.GroupStyleResponse(false, errorMessage, null);
                }

                // The count is always 1 because the tool takes no inputs to count.
                Analytics.TrackEvent(Actions.Add, "MCP", "get_available_group_styles", 1);
                // The style list is built entirely by GetAvailableGroupStylesInternal; nothing is
                // passed in from here.
                return GroupOperationToolInternal.GetAvailableGroupStylesInternal();
            }).Result;
            // Returns the style list response unchanged.
            return res;
        }

        /// <summary>
        /// Assigns styles to multiple groups in the current Dynamo workspace routine.
        /// </summary>
        /// <param name="assignments">List of group style assignments, each containing group ID and style name.</param>
        /// <returns>JSON response with the result of style assignments.</returns>
        [McpServerTool(
            Name = "assign_group_styles",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Assigns styles to multiple groups (annotations) in the Dynamo workspace in a single batch operation.\r\n" +
                     "               This applies predefined group styles to organize and categorize groups visually through colored backgrounds and consistent formatting.\r\n" +
                     "               It is better to batch style assignments in a single call to avoid multiple round trips. So, analyze what groups need styling and send them all in one request.\r\n" +
                     "\r\n" +
                     "               Purpose:\r\n" +
                     "               Apply predefined group styles to multiple groups efficiently in one operation\r\n" +
                     "               Standardize group styling across the workspace\r\n" +
                     "               Change group appearance for multiple groups simultaneously\r\n" +
                     "               Organize workspace visually by categorizing groups with consistent styles\r\n" +
                     "\r\n" +
                     "               Available default styles:\r\n" +
                     "               - \"Actions\": For processing/transformation nodes (default green)\r\n" +
                     "               - \"Inputs\": For input parameter nodes (default pink)\r\n" +
                     "               - \"Outputs\": For output/result nodes (default orange)\r\n" +
                     "               - \"Review\": For review/notes groups (default blue)\r\n" +
                     "               \r\n" +
                     "               Custom styles defined in user preferences are also supported.\r\n" +
                     "\r\n" +
                     "               PREREQUISITES: \r\n" +
                     "               - Call 'get_workspace_info' first to understand current workspace state and available groups (use options to include only groups when needed)\r\n" +
                     "               - Use 'get_available_group_styles' to see all available styles (default and custom)\r\n" +
                     "               - Ensure group IDs are valid GUIDs from the current workspace\r\n" +
                     "\r\n" +
                     "               BEST PRACTICES:\r\n" +
                     "               - Batch all style assignments in a single call to improve performance\r\n" +
                     "               - Verify group IDs exist in the workspace before assigning styles\r\n" +
                     "               - Use consistent style names across related groups for visual organization\r\n" +
                     "               - Check available styles with 'get_available_group_styles' before assigning custom styles\r\n" +
                     "\r\n" +
                     "               Parameters:\r\n" +
                     "               assignments (required): List of group style assignments, each containing:\r\n" +
                     "                 - groupId: The GUID string of the group to style\r\n" +
                     "                 - styleName: The name of the group style to apply (case-insensitive)")]
        public static string AssignGroupStyles(
            [Description("List of group style assignments, each containing groupId and styleName")] List<GroupStyleAssignmentArgs> assignments)
        {
            // Null or empty assignment lists fail before dispatch, without a state check or an
            // analytics event.
            if (assignments == null || assignments.Count == 0)
            {
                // Returned directly from the string-typed method through the response's implicit
                // conversion; the message is fixed text, not built from the input.
                return new Data.OutputResponses.GroupStyleResponse(
                        false, "Invalid parameter format...");
            }

            // From here on assignments is non-null and has at least one entry.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // A state failure rejects every assignment at once with a null payload; no
                    // group is restyled.
                    return new Data.OutputResponses.GroupStyleResponse(false, errorMessage, null);
                }

                // Tracks the number of requested assignments, so four entries give 4 even if
                // several target the same group.
                Analytics.TrackEvent(Actions.Add, "MCP", "assign_group_styles", assignments?.Count ?? 0);
                // All assignments are applied in one AssignGroupStylesInternal call; style-name
                // matching and per-group results are handled there.
                return GroupOperationToolInternal.AssignGroupStylesInternal(assignments);
            }).Result;
            // Returns the style assignment response exactly as built, with no run status attached.
            return res;
        }
    }
}
