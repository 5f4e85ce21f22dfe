/*
 * Exposes Dynamo workspace inspection and editing operations as MCP server tools: reading
 * workspace contents and selection, searching nodes, writing workspace descriptions, scanning .dyn
 * files, querying the node catalog and help, and reporting graph folders and installation details.
 * Every tool except GetNodeHelp runs its body through DynamoToolHelper.PlayerHost.RunAction and
 * blocks on the result. Inside that body it checks the Dynamo state, validates arguments, records
 * an analytics event, and delegates the real work to WorkspaceInfoInternals. Failures at any check
 * return a tool-specific response built with false and a message, converted to a string, so
 * callers always get a string rather than an exception from these guards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Resources;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools;

/// <summary>
/// McpServerToolType lets the ModelContextProtocol server find the static methods below that carry
/// McpServerTool, and register them as callable tools.
/// </summary>
[McpServerToolType]
public sealed class WorkspaceInfoTool
{
    /// <summary>
    /// The ReadOnly, Destructive, Idempotent and OpenWorld values are hints published to MCP
    /// clients with the tool. The Description text is what the model reads when it picks a tool and
    /// its arguments. Editing either changes how clients use the tool, not what the method does.
    /// </summary>
    [McpServerTool(
        Name = "get_workspace_info",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        "Get detailed information about the current Dynamo workspace including nodes, connections, and workspace metadata. " +
        "Returns comprehensive workspace information including node count, connector count, " +
        "workspace name, GUID, and detailed node and connector information. Use this when you need to understand the current workspace structure, analyze the graph, or get an overview of the current Dynamo workspace state. " +
        "Use options to include/filter sections to reduce payload when only partial information is needed. " +
        "Python node engine is the opt-in nodes.fields value engineName: omitting fields does not include it, and it is not filled inside nodeProperty unless engineName is named (null for non-Python nodes). Script body is scriptContent."
    )]
    public static string GetWorkspaceInfo(
        [Description("Optional request options to include/filter sections. If omitted, defaults to full workspace info (backward compatible). Each section supports include + optional ids/fields.")]
        GetWorkspaceInfoArgs? options = null
    )
    {
        // RunAction runs the lambda through the player host, and .Result makes the MCP request
        // wait synchronously for it; whatever the lambda returned is then turned into the tool's
        // string reply with ToString.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
        {
            // The state check compares against IsEditing with the second flag set to true; the
            // same pair is used by find_nodes and get_graphs_info_from_path, while the catalog,
            // folder and installation tools pass false.
            bool isStateValid = DynamoToolHelper.IsDynamoStateValid(Models.DynamoModel.DynamoModelState.IsEditing, true, out string stateMessage);
            // A failed state check returns before the analytics event, so only calls that reach
            // the internals are counted.
            if (!isStateValid)
                return new WorkspaceInfoResponse(false, stateMessage).ToString();

            Analytics.TrackEvent(Actions.Run, "MCP", "get_workspace_info", 1);
            // options may be null and is forwarded unchanged; the full-information default that
            // the parameter description promises is left to GetWorkspaceInfoInternal.
            return WorkspaceInfoInternals.GetWorkspaceInfoInternal(options);
        }).Result.ToString();
    }

    [McpServerTool(
        Name = "find_nodes",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        "Find nodes on the current Dynamo workspace. Requires an open workspace. " +
        "Optional filters (AND together): name (substring), nameRegex, nodeType (class name or creationName substring), " +
        "hasWarning, hasError, isFrozen, isSelected, isInGroup, boundingBox (inclusive minX/minY/maxX/maxY on the node origin). " +
        "No matches returns success with an empty result list. Invalid nameRegex, a nameRegex that times out, or a boundingBox with min greater than max, returns an error."
    )]
    public static string FindNodes(
        [Description("Optional filters. Omit or pass {} to return every node.")]
        FindNodesArgs? filters = null
    )
    {
        // The same RunAction and blocking pattern as get_workspace_info, with filter handling
        // delegated to FindNodesInternal.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
        {
            // A state failure is reported as a FindNodesResponse, so the error keeps the reply
            // type this tool uses for its own results.
            bool isStateValid = DynamoToolHelper.IsDynamoStateValid(Models.DynamoModel.DynamoModelState.IsEditing, true, out string stateMessage);
            if (!isStateValid)
                return new FindNodesResponse(false, stateMessage).ToString();

            Analytics.TrackEvent(Actions.Run, "MCP", "find_nodes", 1);
            // filters may be null and is passed through as is. Regex validation, timeouts and
            // bounding-box checks named in the tool description are not done here.
            return WorkspaceInfoInternals.FindNodesInternal(filters);
        }).Result.ToString();
    }

    [McpServerTool(
        Name = "get_selection",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        "Get currently selected nodes, connectors, and annotations"
    )]
    public static string GetSelection()
    {
        // Runs on the player host and waits for the result, like the other workspace tools.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
        {
            // This check uses the Playing state rather than IsEditing, the same state that
            // set_workspace_description checks.
            bool isStateValid = DynamoToolHelper.IsDynamoStateValid(Models.DynamoModel.DynamoModelState.Playing, true, out string stateMessage);
            // A state failure here is reported with WorkspaceInfoResponse, not with a
            // selection-specific response type.
            if (!isStateValid)
                return new WorkspaceInfoResponse(false, stateMessage).ToString();

            Analytics.TrackEvent(Actions.Run, "MCP", "get_selection", 1);
            return WorkspaceInfoInternals.GetSelectionInternal();
        }).Result.ToString();
    }

    [McpServerTool(
        Name = "set_workspace_description",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        @"Write AI-generated descriptions to workspace metadata.
                    Updates two descriptions:
                    1. Tool Description: ExtensionWorkspaceData (MCP/LLM processing)
                    2. Graph Description: workspace Description property (user-visible)
        
                    PREREQUISITES:
                    - Call 'get_workspace_info' first to understand existing workspace state
        
                    BEHAVIOR:
                    - Provide both Tool Description and Graph Description
                    - Set isUserRequest to false when calling before save
        
                    USE CASES:
                    - User request: Call with isUserRequest=true (default)
                    - Before save: Call with isUserRequest=false"
    )]
    public static string SetWorkspaceDescription(
        [Description(@"The AI-generated description optimized for MCP/LLM processing. 
                        Detailed, technical description including graph structure, node types, data flow, and purpose. 
                        Stored in ExtensionWorkspaceData and not visible to end users.")]
        string toolDescription,
        
        [Description(@"The human-readable description for workspace Description property. 
                        Concise and readable for end users. Required when isUserRequest is true.")]
        string? graphDescription = null,
        
        [Description(@"If true, updates the user-visible workspace Description property. Default is true.
                        Set to false when calling before save.")]
        bool isUserRequest = true)
    {
        // All input validation happens inside the host action, after the state check, so a bad
        // state is reported before any argument problem.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
        {
            // Checked against the Playing state with the second flag true, the same pair that
            // get_selection uses.
            bool isStateValid = DynamoToolHelper.IsDynamoStateValid(Models.DynamoModel.DynamoModelState.Playing, true, out string stateMessage);
            if (!isStateValid)
                return new SetWorkspaceDescriptionResponse(false, stateMessage).ToString();

            // Validate inputs
            if (string.IsNullOrWhiteSpace(toolDescription))
                return new SetWorkspaceDescriptionResponse(false, "Tool description cannot be null or empty").ToString();

            // graphDescription is only required when isUserRequest is true. For example,
            // isUserRequest=false with graphDescription=null passes, while isUserRequest=true with
            // graphDescription="   " is rejected as whitespace.
            if (isUserRequest && string.IsNullOrWhiteSpace(graphDescription))
                return new SetWorkspaceDescriptionResponse(false, "graphDescription is required when isUserRequest is true").ToString();

            // Tracked only after every check has passed, so rejected requests are not counted.
            Analytics.TrackEvent(Actions.Run, "MCP", "set_workspace_description", 1);
            // graphDescription can still be null here when isUserRequest is false; the internal
            // method receives the flag and decides which descriptions to write.
            return WorkspaceInfoInternals.SetWorkspaceDescriptionInternal(toolDescription, graphDescription, isUserRequest);
        }).Result.ToString();
    }

    [McpServerTool(
        Name = "get_graphs_info_from_path",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        @"Read a single .dyn file or scan a folder for .dyn files and extract their metadata including descriptions, assistant descriptions, dependencies, and other graph information. Automatically detects whether the path is a file or folder. Returns a list of graph information for each .dyn file found. Use this to discover and analyze Dynamo graphs without opening them individually. Set detailedInfo to false for faster scanning when only file paths are needed."
    )]
    public static string GetGraphsInfoFromPath(
        [Description("The file path to a .dyn file, or a folder path to scan for .dyn files. The tool automatically detects whether it's a file or folder.")]
        string path,
        
        [Description("Whether to scan subdirectories recursively when path is a folder (default: false)")]
        bool includeSubdirectories = false,
        
        [Description("Whether to extract detailed metadata from each graph file (default: true). If false, only returns file paths for faster scanning.")]
        bool detailedInfo = true
    )
    {
        // The path is not checked in this method; missing, empty or non-.dyn paths are left to
        // GetGraphsInfoFromPathInternal.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
        {
            // Uses the IsEditing state with the flag true, even though this tool reads files from
            // disk rather than the open workspace.
            bool isStateValid = DynamoToolHelper.IsDynamoStateValid(Models.DynamoModel.DynamoModelState.IsEditing, true, out string stateMessage);
            if (!isStateValid)
                return new GraphsInfoFromPathResponse(false, stateMessage).ToString();

            Analytics.TrackEvent(Actions.Run, "MCP", "get_graphs_info_from_path", 1);
            // includeSubdirectories and detailedInfo are forwarded unchanged, with their defaults
            // of false and true.
            return WorkspaceInfoInternals.GetGraphsInfoFromPathInternal(path, includeSubdirectories, detailedInfo);
        }).Result.ToString();
    }

    [McpServerTool(
        Name = "get_nodes_info",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        @"Discover Dynamo node types by search terms and return creation names for create_nodes. Required: searchTerms. Optional: fields to request extra metadata. Use 1–2 specific terms per call (e.g. Point.ByCoordinates, DoubleInput); avoid many broad terms. Terms are matched against the creation name, the node name, its category, and author keywords, and results are returned best-match first -- so a node contributed by an installed package is discoverable by the name it shows in the library, not only by its creation name. By default only creationName is returned; request fields (description, parameters, ports, category, fullName, searchKeywords, source) only when needed. Port details are more expensive. For custom nodes shipped by packages (.dyf), creationName is an opaque function GUID and a separate name field carries the user-facing name; pass the GUID verbatim to create_nodes and use name when describing the node to the user. A package's name is NOT part of its nodes' names or categories, so searching for one finds nothing by default -- when the user names a package, set matchPackageNames=true. IMPORTANT: before create_nodes, call get_node_help with the chosen creationName for task-driven requests (user describes an outcome) and for host-specific nodes (Revit.*, Floor.*, Wall.*, Column.*, PanelSurface.*, Civil3D.*, Forma.*) -- it returns the authored documentation and example graph. When a result includes an exampleGraphPath, that node has an authored example graph: prefer inserting it into the current workspace with insert_graph_from_path and adapting it over building the graph by hand.")]
    public static string GetNodesInfo(
        [Description(
            "Required. Non-empty array of search terms (1–10). Multiple terms are OR'd; matching is case-insensitive substring across creationName, node name, category, and author keywords, ranked best-match first.")]
        [MinLength(1)]
        List<string> searchTerms,
        [Description(
            "Optional. Extra fields per node: description, parameters, ports, category, fullName, searchKeywords, source. If omitted, only creationName is returned.")]
        List<NodeCatalogField>? fields = null,
        [Description(
            "Optional, default false. When true, a term may also match the name of the package that contributed the node -- set this when the user names a package (e.g. \"the DynamoATF nodes\", \"Clockwork\"), because a package name does not appear in any of a node's own fields. Leave false otherwise; package names are broad and match widely.")]
        bool matchPackageNames = false)
    {
        // Warm the node help index before switching to the Dynamo thread.
        bool nodeHelpIndexWarm = NodeHelpResourceProvider.WarmIndex();

        // WarmIndex is called before this point, on the calling thread. Its boolean result is
        // captured by the lambda, so the internal lookup knows whether the help index is ready
        // without warming it on the host.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // The second flag is false here, unlike the workspace-content tools, which pass
                // true.
                bool isStateValid = DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.IsEditing,
                    false,
                    out string stateMessage);

                // A failed state check returns before the search-term checks, so a bad state takes
                // priority over bad arguments.
                if (!isStateValid)
                    return new AvailableNodesResponse(false, stateMessage).ToString();

                // Input validation
                if (searchTerms == null || searchTerms.Count == 0)
                    return new AvailableNodesResponse(false, "searchTerms is required and must contain at least one search term.").ToString();

                // The upper limit is inclusive: 10 terms are accepted and 11 are rejected. The
                // lower bound is enforced by the check above, not only by the MinLength attribute.
                if (searchTerms.Count > 10)
                    return new AvailableNodesResponse(false, "Too many search terms. Please provide 10 or fewer search terms.").ToString();

                // The arguments are bundled into one object for the internal search; fields stays
                // null when omitted, which the tool description says means only creationName is
                // returned.
                var args = new GetNodesInfoArgs
                {
                    SearchTerms = searchTerms,
                    Fields = fields,
                    MatchPackageNames = matchPackageNames
                };

                // Unlike the other tools, which always report 1, this event's value is the number
                // of search terms in the request.
                Analytics.TrackEvent(Actions.Run, "MCP", "get_nodes_info", searchTerms.Count);
                // The warm-index flag captured before RunAction travels with the arguments into
                // the search.
                return WorkspaceInfoInternals.GetNodesInfoInternal(args, nodeHelpIndexWarm);

            })
            .Result.ToString();
    }

    [McpServerTool(
        Name = "get_node_help",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        @"Get the authored help documentation for a Dynamo node by its creationName (without the @signature). Returns the human-written description/usage and -- when available -- the path to an authored Example Graph (.dyn) that demonstrates how to feed and wire the node. Call this BEFORE create_nodes for task-driven requests (the user describes an OUTCOME, e.g. ""create a Revit floor"", ""make a CrossSplitSquares panel surface"") and for host-specific nodes (Revit.*, Floor.*, Wall.*, Column.*, PanelSurface.*, Civil3D.*, Forma.*). If an exampleGraphPath is returned, that authored graph is the canonical reference: prefer inserting it with insert_graph_from_path and adapting it over reconstructing an equivalent graph by hand."
    )]
    public static string GetNodeHelp(
        [Description(
            "The node creationName without the @signature part, e.g. \"PanelSurface.ByCrossSplitSquares\" (use a creationName from get_nodes_info).")]
        string nodeName)
    {
        // This tool does not use PlayerHost.RunAction: the state check, validation and help lookup
        // all run directly on the thread that handles the MCP call.
        bool isStateValid = DynamoToolHelper.IsDynamoStateValid(
            Models.DynamoModel.DynamoModelState.IsEditing,
            false,
            out string stateMessage);

        // State is checked before nodeName, so an invalid state is reported even when nodeName is
        // also missing.
        if (!isStateValid)
            return new NodeHelpResponse(false, stateMessage).ToString();

        // Empty or whitespace-only names are rejected; any other text, including a name with an
        // @signature, is passed through as given.
        if (string.IsNullOrWhiteSpace(nodeName))
            return new NodeHelpResponse(false, "nodeName is required.").ToString();

        Analytics.TrackEvent(Actions.Run, "MCP", "get_node_help", 1);

        // The string from GetNodeHelpInternal is returned directly, with no wait on a host task.
        return WorkspaceInfoInternals.GetNodeHelpInternal(nodeName);
    }

    [McpServerTool(
        Name = "get_available_graphs_folders",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        @"Get folder paths where Dynamo graphs are located.
                        Returns a list of folder paths known to Dynamo that may contain .dyn or .dyf files.
                        
                        USE CASES:
                        - Discover folder locations where graphs are stored
                        - Use folder paths with get_graphs_info_from_path tool (with detailedInfo=false for fast scanning) to list graphs"
    )]
    public static string GetAvailableGraphsFolders()
    {
        // Runs on the player host and waits synchronously, like the other tools that do not need
        // an open workspace.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
        {
            // Checked with IsEditing and the flag false, as in get_nodes_info and
            // get_installation_info.
            bool isStateValid = DynamoToolHelper.IsDynamoStateValid(Models.DynamoModel.DynamoModelState.IsEditing, false, out string stateMessage);
            if (!isStateValid)
                return new AvailableGraphFoldersResponse(false, stateMessage).ToString();

            Analytics.TrackEvent(Actions.Run, "MCP", "get_available_graphs_folders", 1);
            // Takes no arguments; gathering the folder paths is left to
            // GetAvailableGraphFoldersInternal.
            return WorkspaceInfoInternals.GetAvailableGraphFoldersInternal();
        }).Result.ToString();
    }

    [McpServerTool(
        Name = "get_installation_info",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false
    ), Description(
        @"Return information about the current Dynamo installation/environment.

                    - Dynamo Core version
                    - Host information (host name + host version)
                    - Current Dynamo state
                    - Release information (release notes URL + version reference)

                    Use this when users ask what Dynamo version/build they are running or what's new in their version."
    )]
    public static string GetInstallationInfo()
    {
        // Version, host and release details are gathered on the player host, and the request waits
        // for them.
        return DynamoToolHelper.PlayerHost.RunAction(() =>
        {
            // Uses the same IsEditing state and false flag as the node-catalog and folder tools.
            bool isStateValid = DynamoToolHelper.IsDynamoStateValid(
                Models.DynamoModel.DynamoModelState.IsEditing,
                false,
                out string stateMessage);

            // A failed check is reported as an InstallationInfoResponse carrying the state
            // message.
            if (!isStateValid)
                return new InstallationInfoResponse(false, stateMessage).ToString();

            Analytics.TrackEvent(Actions.Run, "MCP", "get_installation_info", 1);
            // The reply is whatever string GetInstallationInfoInternal builds; this method adds
            // nothing to it.
            return WorkspaceInfoInternals.GetInstallationInfoInternal();
        }).Result.ToString();
    }
}
