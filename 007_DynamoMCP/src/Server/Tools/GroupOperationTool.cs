/*
 * Exposes group (annotation) operations as MCP tools: creating one or many groups, ungrouping by
 * id or title, adding nodes or nested groups to a group, collapsing or expanding a group, and
 * listing or assigning group styles. Every tool takes the same path: an optional argument check,
 * then a lambda run through DynamoToolHelper.RunAction that validates Dynamo's state, records an
 * analytics event and hands the work to GroupOperationToolInternal. The method reads the action's
 * Result and casts the typed response to a string for the client. The only state shared across the
 * tools is the constant analytics action; the workspace itself is read and changed in the internal
 * helpers.
 */
using System;
using System.Collections.Generic;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using Dynamo.Models;
using ModelContextProtocol.Server;
using System.ComponentModel;


namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// Holds no instance state; each public static method is one MCP tool. The attribute hints
    /// (read-only, destructive, idempotent, open-world) are what MCP clients see, so changing them
    /// changes how clients may retry or confirm a call.
    /// </summary>
    [McpServerToolType]
    public sealed class GroupOperationTool
    {
        /// <summary>
        /// Integer-cast action passed to every TrackEvent call here; GraphJsonTool uses the same
        /// value.
        /// </summary>
        private const Actions ToolCallAction = (Actions)64;

        /// <summary>
        /// Flagged non-idempotent because, as its description tells the client, a repeat call with
        /// the same nodes fails once they are grouped.
        /// </summary>
        [McpServerTool(Name = "create_group", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description(@"Creates a new group (annotation) in the Dynamo workspace around the requested nodes.

                       Behavior:
                       - The set of node members is determined exclusively by ""nodeIds""; the workspace's existing selection is preserved across the call.
                       - Notes pinned to those nodes are included in the group. A pinned note that already belongs to another group fails the call, because Dynamo allows a model in only one group. Unpinned notes are left out.
                       - Unconnected input nodes are moved to a shared left X. An input has no input ports and no incoming wire. Inputs that would overlap are stacked. Every other node stays put. Nodes already in a group keep their position. Adding nodes to an existing group does not move them.
                       - On success the group's nodes match ""nodeIds"" exactly and its notes are the notes pinned to those nodes; on mismatch the group is rolled back and a structured error is returned.
                       - This tool is NOT idempotent: a second call with the same nodeIds will fail because the nodes are already grouped.

                       Group Style:
                       Dynamo assigns a default style (""Inputs"", ""Actions"", ""Outputs"", ""Review"") based on node types and connections. Use ""get_available_group_styles"" and ""assign_group_styles"" to apply a custom style after creation.

                       Parameters:
                       nodeIds (required): Non-empty list of node GUIDs that are not already members of another group.
                       title (optional): Group title; defaults to an empty string.
                       description (optional): Group description; defaults to an empty string.")]
        public static string CreateGroup(
            [Description("List of string node GUIDs (required)")] List<string> nodeIds,
            [Description("Optional title of the group")] string title = null,
            [Description("Optional description of the group")] string description = null)
        {
            // No argument check precedes the lambda, so a null or empty nodeIds reaches
            // CreateGroupInternal unchanged, and any rejection of it comes from there.
            return (string)DynamoToolHelper.RunAction<GroupCreationResponse>(() =>
            {
                // Every tool in this class passes StartedUIless and true here. A failed check
                // returns the error response before analytics is recorded, so rejected calls are
                // not counted.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    // The failure response has the same type the tool returns on success, so the
                    // string cast after .Result works on either path.
                    return new GroupCreationResponse(false, errorMessage);
                }

                // Count is 1 however many nodes the group receives.
                Analytics.TrackEvent(ToolCallAction, "MCP", "create_group", 1);
                // Title and description come before nodeIds in the internal call, the reverse of
                // this method's parameter order.
                return GroupOperationToolInternal.CreateGroupInternal(title, description, nodeIds);
            }).Result;
        }

        /// <summary>
        /// Unlike create_group, this batch tool takes GroupCreationArgs items, which also carry an
        /// optional style name, and checks the list itself before doing any work.
        /// </summary>
        [McpServerTool(Name = "create_groups", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description(@"Creates multiple groups (annotations) in a single batch operation. Mirrors the response shape of ""assign_group_styles"": successful groups are returned in ""result.groups"" and per-item failures in ""result.failed"" with offending node ids and existing group ids when applicable.

                       Behavior:
                       - Each item is independent and atomic; a failure on one item does not affect the others.
                       - The workspace selection is preserved across the call.
                       - Notes pinned to a group's nodeIds are included in that group. A pinned note that already belongs to another group fails that item. Unpinned notes are left out.
                       - Unconnected input nodes in each new group are moved to a shared left X. An input has no input ports and no incoming wire. Inputs that would overlap are stacked. Other nodes stay put.
                       - This tool is NOT idempotent: repeated calls with the same nodeIds fail because those nodes are already grouped.

                       Parameters:
                       groups (required): list of group creation specifications, each containing:
                         - nodeIds (required): list of node GUIDs
                         - title (optional): group title
                         - description (optional): group description
                         - styleName (optional): style name to apply; defaults to Dynamo's auto-detected style")]
        public static string CreateGroups(
            [Description("List of group creation specifications")] List<GroupCreationArgs> groups)
        {
            // Null or empty batches are rejected before RunAction, so they get no state check and
            // are not counted by analytics.
            if (groups == null || groups.Count == 0)
            {
                // Built directly rather than inside the action, and cast to string the same way as
                // the action's result.
                return (string)new BatchGroupCreationResponse(false, "groups must be a non-empty array");
            }

            return (string)DynamoToolHelper.RunAction<BatchGroupCreationResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new BatchGroupCreationResponse(false, errorMessage);
                }

                // Counted per requested group: a batch of 3 specs records a count of 3, whether or
                // not each item later succeeds.
                Analytics.TrackEvent(ToolCallAction, "MCP", "create_groups", groups.Count);
                // Items succeed or fail independently inside the internal helper. The failures
                // this wrapper returns itself are whole-call ones: an empty batch or an invalid
                // Dynamo state.
                return GroupOperationToolInternal.CreateGroupsInternal(groups);
            }).Result;
        }

        /// <summary>
        /// Id-based ungroup; it carries destructive and idempotent hints, and its list argument
        /// gets no up-front check.
        /// </summary>
        [McpServerTool(Name = "ungroup_by_guid", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description(@"Removes one or more groups (annotations) from the Dynamo workspace.
               Ungrouping removes the visual container but preserves all nodes within the group.
               
               Purpose:
               Remove unnecessary group organization from the workspace
               Clean up workspace by removing empty or obsolete groups
               Restructure workspace organization by removing specific groups

                PREREQUISITES: 
               - Call 'get_workspace_info' first to understand current workspace state and available groups (use options to include only groups when needed)

               Parameters:
               groupIds (required): List of group GUID's to ungroup. The nodes within these groups will be preserved.")]
        public static string UngroupByGuid(
            [Description("List of string group GUIDs to ungroup")] List<string> groupIds)
        {
            // groupIds is not checked before the action, unlike in create_groups and
            // assign_group_styles, so null and empty lists are left to UngroupByGuidInternal.
            return (string)DynamoToolHelper.RunAction<UngroupResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new UngroupResponse(false, errorMessage);
                }

                // The null-conditional makes a null list count as 0 instead of throwing; two ids
                // record 2.
                Analytics.TrackEvent(ToolCallAction, "MCP", "ungroup_by_guid", groupIds?.Count ?? 0);
                return GroupOperationToolInternal.UngroupByGuidInternal(groupIds);
            }).Result;
        }

        /// <summary>
        /// Title-based counterpart of ungroup_by_guid, with the same destructive and idempotent
        /// hints, so clients treat both ungroup paths alike.
        /// </summary>
        [McpServerTool(Name = "ungroup_by_title", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description(@"Removes one or more groups (annotations) from the Dynamo workspace by matching their titles.
                Ungrouping removes the visual container but preserves all nodes within the group.
                
                Purpose:
                Remove groups when you know their titles but not their GUIDs
                Clean up workspace by removing groups with specific names
                Restructure workspace organization by removing groups by title

                PREREQUISITES: 
               - Call 'get_workspace_info' first to understand current workspace state and available groups (use options to include only groups when needed)
                
                Parameters:
                groupTitles (required): List of group titles to ungroup. The tool will find groups matching these titles (case-insensitive) and remove them. The nodes within these groups will be preserved.")]
        public static string UngroupByTitle(
            [Description("List of group titles to ungroup")] List<string> groupTitles)
        {
            // Same shape as ungroup_by_guid, but the titles are forwarded for matching inside
            // UngroupByTitleInternal.
            return (string)DynamoToolHelper.RunAction<UngroupResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new UngroupResponse(false, errorMessage);
                }

                // Counts requested titles, not groups removed: one title that matches several
                // groups still records 1.
                Analytics.TrackEvent(ToolCallAction, "MCP", "ungroup_by_title", groupTitles?.Count ?? 0);
                return GroupOperationToolInternal.UngroupByTitleInternal(groupTitles);
            }).Result;
        }

        /// <summary>
        /// Adds to an existing host group rather than creating one; the analytics count covers both
        /// nodes and nested groups.
        /// </summary>
        [McpServerTool(Name = "add_nodes_to_group", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description(@"Adds existing nodes, and optionally existing groups, to an existing group without creating a new group.

                       Behavior:
                       - The destination is ""groupId"". When Dynamo accepts a host group id, selection is left unchanged.
                        On older Dynamo that cannot name the host, the tool temporarily selects the host and the nodes, then restores the previous selection.
                       - The set of added members is determined exclusively by ""nodeIds"" and ""nestedGroupIds"". The tool does not sweep nodes by name, by type, or by geometric containment in the host group's rectangle. When the user's request is ambiguous (e.g. two nodes share the same name), disambiguate at your end and pass exactly one GUID — do not batch every match ""just in case"".
                       - Nodes that are already members of the target group are skipped with a per-item result.
                       - Nodes that belong to a different group are not moved; they fail with that group's id.
                       - Nesting a group is one level only (same as Dynamo). You cannot nest into a group that is already nested,
                        and you cannot nest a group that already contains a group. Several groups side by side in the same host is allowed. Adding nodes into a nested group is still allowed.
                       - A collapsed host group fails; expand it in Dynamo before calling this tool.
                       - Membership is re-read after the command. A success flag alone is not treated as proof. If Dynamo adds a member that was not in the caller's request, that member is reported in ""result.failed"" rather than silently included. Notes pinned to a requested node are added with it (Dynamo behavior) and are not reported.
                       - Undo: this command occupies several undo steps (about five), not one. Bracket with begin_undo_group / end_undo_group if a single undo should reverse the whole call.

                       Parameters:
                       groupId (required): GUID of the existing group.
                       nodeIds (optional): Node GUIDs to add. At least one of nodeIds or nestedGroupIds is required.
                       nestedGroupIds (optional): Group GUIDs to nest inside the host group.

                       PREREQUISITES:
                       - Call get_workspace_info to obtain group and node GUIDs.
                       - Use create_group when you need a new group, not this tool.")]
        public static string AddNodesToGroup(
            [Description("GUID of the existing group that should receive the items")] string groupId,
            [Description("Node GUIDs to add to the group")] List<string> nodeIds = null,
            [Description("Group GUIDs to nest inside the host group")] List<string> nestedGroupIds = null)
        {
            // Neither list is required in this method, and nothing here checks that at least one
            // is given, so a call with both lists null still reaches the internal helper.
            return (string)DynamoToolHelper.RunAction<AddToGroupResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new AddToGroupResponse(false, errorMessage);
                }

                // Each list adds its size and a null list adds 0: 3 nodeIds and 1 nestedGroupId
                // give 4, and two null lists give 0.
                int requestedItemCount = (nodeIds?.Count ?? 0) + (nestedGroupIds?.Count ?? 0);
                Analytics.TrackEvent(ToolCallAction, "MCP", "add_nodes_to_group", requestedItemCount);
                // groupId is not parsed or checked here; the string goes to the internal helper as
                // received.
                return GroupOperationToolInternal.AddNodesToGroupInternal(groupId, nodeIds, nestedGroupIds);
            }).Result;
        }

        /// <summary>
        /// One tool serves both directions; the nullable collapsed argument selects query, collapse
        /// or expand.
        /// </summary>
        [McpServerTool(Name = "collapse_group", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description(@"Queries or sets a group's expanded/collapsed state (AnnotationModel.IsExpanded) in the current workspace. Use this tool both to collapse groups and to expand them.

               Purpose:
               Declutter the graph by collapsing groups. Inspect current state before expanding a group that needs to be edited.
               The tool reports and persists the model flag. The canvas view follows that flag when Dynamo raises PropertyChanged for IsExpanded (DynamoDS/Dynamo#17326); older 4.2.0 builds used by this package pin may keep the drawing expanded.

               Modes:
               - Query (omit ""collapsed""): returns the current model state without mutating.
               - Set (collapsed true/false): collapse or expand the group. The call is idempotent —
                 requesting the state the group already has is a no-op (success, changed=false)
                 and does not record an undo step, except that expand on a nested group fails
                 while its parent is still collapsed.

               Nested groups:
               Querying a nested group is always allowed and reports that child's own
               AnnotationModel.IsExpanded (independent of the parent). Collapsing a parent
               hides nested groups on the canvas (on hosts that refresh the view) but does not
               change the child's IsExpanded.
               Collapsing a nested group by GUID is allowed while a parent is collapsed.
               Expanding a nested group is rejected until its parent is expanded first
               (matches Dynamo UI — the child is not on the canvas while the parent is collapsed).

               Graph evaluation:
               Collapsing or expanding a group does not request a graph run and does not
               interact with run mode (Manual / Automatic / Periodic).

               PREREQUISITES:
               - An open workspace (UI or headless). Collapse state is stored on AnnotationModel
                 and is written to the .dyn.
               - groupId must be a GUID of an annotation currently in the workspace; stale ids (group
                 deleted since the last listing) return a structured error rather than throwing.

               Parameters:
               groupId (required): GUID of the group.
               collapsed (optional): true to collapse, false to expand. Omit to query only.")]
        public static string CollapseGroup(
            [Description("GUID of the group (annotation) in the current workspace")] string groupId,
            [Description("When omitted, query current state. true collapses the group; false expands it.")] bool? collapsed = null)
        {
            // The lambda runs the same state check as every other tool before the flag is looked
            // at, so even a pure query needs a valid Dynamo state.
            return (string)DynamoToolHelper.RunAction<CollapseGroupResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new CollapseGroupResponse(false, errorMessage);
                }

                // Query calls are tracked the same way as collapse or expand calls, with a count
                // of 1.
                Analytics.TrackEvent(ToolCallAction, "MCP", "collapse_group", 1);

                // The null versus true/false distinction is forwarded unchanged, so
                // CollapseGroupInternal decides between reading and changing the group's state.
                return GroupOperationToolInternal.CollapseGroupInternal(groupId, collapsed);
            }).Result;
        }

        /// <summary>
        /// The only group tool here marked read-only, yet it still goes through RunAction and the
        /// same state check as the tools that change the workspace.
        /// </summary>
        [McpServerTool(Name = "get_available_group_styles", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description(@"Retrieves a comprehensive list of all available group styles in Dynamo, including both default styles and custom styles defined in user preferences.
               
               Purpose:
               Discover available group styles before assigning them to groups
               See both default Dynamo styles and user-defined custom styles
               Get style details including names, IDs, colors, and whether they are default or custom
               
               Returns:
               - Default styles: Actions, Inputs, Outputs, Review (always available)
               - Custom styles: User-defined styles from preferences (if any)
               
               Use this tool before calling assign_group_styles to see what styles are available.")]
        public static string GetAvailableGroupStyles()
        {
            return (string)DynamoToolHelper.RunAction<GroupStyleResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new GroupStyleResponse(false, errorMessage);
                }

                Analytics.TrackEvent(ToolCallAction, "MCP", "get_available_group_styles", 1);
                return GroupOperationToolInternal.GetAvailableGroupStylesInternal();
            }).Result;
        }

        /// <summary>
        /// Batch tool: the assignments list is checked before RunAction, as in create_groups, and
        /// the whole list is handed on in one internal call.
        /// </summary>
        [McpServerTool(Name = "assign_group_styles", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description(@"Assigns styles to multiple groups (annotations) in the Dynamo workspace in a single batch operation.
               This applies predefined group styles to organize and categorize groups visually through colored backgrounds and consistent formatting.
               It is better to batch style assignments in a single call to avoid multiple round trips. So, analyze what groups need styling and send them all in one request.

               Purpose:
               Apply predefined group styles to multiple groups efficiently in one operation
               Standardize group styling across the workspace
               Change group appearance for multiple groups simultaneously
               Organize workspace visually by categorizing groups with consistent styles

               Available default styles:
               - ""Actions"": For processing/transformation nodes (default green)
               - ""Inputs"": For input parameter nodes (default pink)
               - ""Outputs"": For output/result nodes (default orange)
               - ""Review"": For review/notes groups (default blue)
               
               Custom styles defined in user preferences are also supported.

               PREREQUISITES: 
               - Call 'get_workspace_info' first to understand current workspace state and available groups (use options to include only groups when needed)
               - Use 'get_available_group_styles' to see all available styles (default and custom)
               - Ensure group IDs are valid GUIDs from the current workspace

               BEST PRACTICES:
               - Batch all style assignments in a single call to improve performance
               - Verify group IDs exist in the workspace before assigning styles
               - Use consistent style names across related groups for visual organization
               - Check available styles with 'get_available_group_styles' before assigning custom styles

               Parameters:
               assignments (required): List of group style assignments, each containing:
                 - groupId: The GUID string of the group to style
                 - styleName: The name of the group style to apply (case-insensitive)")]
        public static string AssignGroupStyles(
            [Description("List of group style assignments, each containing groupId and styleName")]
            List<GroupStyleAssignmentArgs> assignments)
        {
            // Same up-front guard as create_groups: null or empty input never reaches RunAction,
            // so it is neither state-checked nor counted.
            if (assignments == null || assignments.Count == 0)
            {
                // This message is the text the client receives; it is the only error here that
                // comes from neither the state check nor the internal helper.
                return (string)new GroupStyleResponse(false, "Invalid parameter format...");
            }

            return (string)DynamoToolHelper.RunAction<GroupStyleResponse>(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless,
                    true, out var errorMessage))
                {
                    return new GroupStyleResponse(false, errorMessage);
                }

                // The guard above means assignments is non-null and non-empty here, so the count
                // is the number of assignments, for example 5 for five pairs.
                Analytics.TrackEvent(ToolCallAction, "MCP", "assign_group_styles", assignments?.Count ?? 0);

                // This method never reads groupId or styleName; resolving each pair against the
                // available styles happens inside AssignGroupStylesInternal.
                return GroupOperationToolInternal.AssignGroupStylesInternal(assignments);
            }).Result;
        }
    }
}
