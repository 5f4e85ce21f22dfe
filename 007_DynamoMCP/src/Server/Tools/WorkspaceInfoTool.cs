/*
 * Exposes Dynamo workspace queries, node-catalog search, .dyn file scanning, installation details
 * and one description writer as MCP tools. Each static method follows the same path. It checks
 * Dynamo state, validates its arguments, records an analytics event and then delegates to
 * WorkspaceInfoInternals, returning the reply as a string. Failures are not thrown; they are
 * returned as response objects with success false, converted to a string. All tools but one run
 * inside DynamoToolHelper.RunAction and wait on its Result. The class holds no state, and nothing
 * here enforces the call order that tool descriptions suggest.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// Tool provider for workspace information operations
    /// </summary>
    [McpServerToolType]
    public sealed class WorkspaceInfoTool
    {
        /// <summary>
        /// Get detailed information about the current Dynamo workspace including nodes, connections, and workspace metadata
        /// </summary>
        [McpServerTool(
            Name = "get_workspace_info",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Get detailed information about the current Dynamo workspace including nodes, connections, and workspace metadata. " +
            "Returns comprehensive workspace information including node count, connector count, " +
            "workspace name, GUID, and detailed node and connector information. " +
            "Use this when you need to understand the current workspace structure, analyze the graph, " +
            "or get an overview of the current Dynamo workspace state. " +
            "Use options to include/filter sections to reduce payload when only partial information is needed. " +
            "Python node engine is the opt-in nodes.fields value engineName: omitting fields does not include it, " +
            "and it is not filled inside nodeProperty unless engineName is named (null for non-Python nodes). " +
            "Script body is scriptContent. " +
            "Node IDs (GUIDs) are for tool calls only: never show a nodeId to the user, in full or shortened. " +
            "Refer to nodes by nodeName, and tell same-named nodes apart by position, by what they connect to, or with a numbered list.")]
        public static string GetWorkspaceInfo(
            [Description("Optional request options to include/filter sections. " +
                "If omitted, defaults to full workspace info (backward compatible). " +
                "Each section supports include + optional ids/fields.")]
            GetWorkspaceInfoArgs? options = null)
            => DynamoToolHelper.RunAction(() =>
            {
                // Passes ready: true, as do find_nodes, get_selection, set_workspace_description
                // and get_graphs_info_from_path. get_nodes_info, get_node_help,
                // get_available_graphs_folders and get_installation_info call the check without
                // it.
                if (!DynamoToolHelper.IsDynamoStateValid(ready: true, out var stateMessage))
                {
                    // A failed check is reported rather than thrown. The response is built with
                    // success false and the check's message, then turned into reply text through
                    // the response type's explicit string conversion.
                    return (string)new Data.OutputResponses.WorkspaceInfoResponse(false, stateMessage);
                }

                // Analytics is recorded only after the state check passes, so rejected calls are
                // not counted. The trailing 1 is the event value; get_nodes_info reports its term
                // count there instead.
                Analytics.TrackEvent(Actions.MCP, "MCP", "get_workspace_info", 1);
                // A null options is forwarded unchanged; this wrapper applies no defaults or
                // section filtering of its own.
                return WorkspaceInfoInternals.GetWorkspaceInfoInternal(options);
            }).Result;

        /// <summary>
        /// Find nodes on the current workspace by filters (name, category, warnings, errors, state, bounding box)
        /// </summary>
        [McpServerTool(
            Name = "find_nodes",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Find nodes on the current Dynamo workspace. Requires an open workspace. " +
            "Optional filters (AND together): name (substring), nameRegex, nodeType (class name or creationName substring), " +
            "hasWarning, hasError, isFrozen, isSelected, isInGroup, boundingBox (inclusive minX/minY/maxX/maxY on the node origin). " +
            "No matches returns success with an empty result list. " +
            "Invalid nameRegex, a nameRegex that times out, or a boundingBox with min greater than max, returns an error. " +
            "Node IDs (GUIDs) are for tool calls only: never show a nodeId to the user, in full or shortened. " +
            "Refer to nodes by nodeName, and tell same-named nodes apart by position, by what they connect to, or with a numbered list.")]
        public static string FindNodes(
            [Description("Optional filters. Omit or pass {} to return every node.")]
            FindNodesArgs? filters = null)
            => DynamoToolHelper.RunAction(() =>
            {
                // Same gate as get_workspace_info, using ready: true like the other tools that
                // read the open workspace.
                if (!DynamoToolHelper.IsDynamoStateValid(ready: true, out var stateMessage))
                {
                    // The state failure is wrapped in FindNodesResponse rather than
                    // WorkspaceInfoResponse, matching this tool's own reply type.
                    return (string)new Data.OutputResponses.FindNodesResponse(false, stateMessage);
                }

                Analytics.TrackEvent(Actions.MCP, "MCP", "find_nodes", 1);
                // filters is forwarded without inspection, and a null filters reaches
                // FindNodesInternal as null. nameRegex validity, regex timeouts and bounding-box
                // min/max ordering are not examined in this wrapper.
                return WorkspaceInfoInternals.FindNodesInternal(filters);
            }).Result;

        /// <summary>
        /// Get information about currently selected nodes in the workspace
        /// </summary>
        [McpServerTool(
            Name = "get_selection",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Get currently selected nodes, connectors, and annotations")]
        public static string GetSelection()
            => DynamoToolHelper.RunAction(() =>
            {
                // get_selection takes no arguments, so the state check is its only gate before the
                // internal call.
                if (!DynamoToolHelper.IsDynamoStateValid(ready: true, out var stateMessage))
                {
                    // This failure reuses WorkspaceInfoResponse, the same reply type
                    // get_workspace_info uses for its state error, not a selection-specific type.
                    return (string)new Data.OutputResponses.WorkspaceInfoResponse(false, stateMessage);
                }

                Analytics.TrackEvent(Actions.MCP, "MCP", "get_selection", 1);
                return WorkspaceInfoInternals.GetSelectionInternal();
            }).Result;

        /// <summary>
        /// Set workspace descriptions in ExtensionWorkspaceData (Tool Description) and Workspace.Description (Graph Description)
        /// </summary>
        [McpServerTool(
            Name = "set_workspace_description",
            ReadOnly = false,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Write AI-generated descriptions to workspace metadata.\r\n                    " +
            "Updates two descriptions:\r\n                    " +
            "1. Tool Description: ExtensionWorkspaceData (MCP/LLM processing)\r\n                    " +
            "2. Graph Description: workspace Description property (user-visible)\r\n        \r\n                   " +
            " PREREQUISITES:\r\n                    " +
            "- Call 'get_workspace_info' first to understand existing workspace state\r\n        \r\n                    " +
            "BEHAVIOR:\r\n                    " +
            "- Provide both Tool Description and Graph Description\r\n                    " +
            "- Set isUserRequest to false when calling before save\r\n        \r\n                    " +
            "USE CASES:\r\n                    " +
            "- User request: Call with isUserRequest=true (default)\r\n                    " +
            "- Before save: Call with isUserRequest=false")]
        public static string SetWorkspaceDescription(
            [Description("The AI-generated description optimized for MCP/LLM processing. \r\n                        " +
                "Detailed, technical description including graph structure, node types, data flow, and purpose. \r\n                        " +
                "Stored in ExtensionWorkspaceData and not visible to end users.")]
            string toolDescription,
            [Description("The human-readable description for workspace Description property. \r\n                        " +
                "Concise and readable for end users. Required when isUserRequest is true.")]
            string? graphDescription = null,
            [Description("If true, updates the user-visible workspace Description property. Default is true.\r\n                        " +
                "Set to false when calling before save.")]
            bool isUserRequest = true)
            => DynamoToolHelper.RunAction(() =>
            {
                // The checks run in a fixed order: Dynamo state, then toolDescription, then
                // graphDescription. An invalid state therefore hides any argument error, and a
                // blank toolDescription is reported before a missing graphDescription.
                if (!DynamoToolHelper.IsDynamoStateValid(ready: true, out var stateMessage))
                {
                    return (string)new Data.OutputResponses.SetWorkspaceDescriptionResponse(false, stateMessage);
                }

                // Validate toolDescription
                if (string.IsNullOrWhiteSpace(toolDescription))
                {
                    // Whitespace-only text counts as empty here, so "   " is rejected just like
                    // null or "".
                    return (string)new Data.OutputResponses.SetWorkspaceDescriptionResponse(
                        false,
                        "Tool description cannot be null or empty");
                }

                // Validate graphDescription when isUserRequest is true
                if (isUserRequest && string.IsNullOrWhiteSpace(graphDescription))
                {
                    // graphDescription is mandatory only when isUserRequest is true. With
                    // isUserRequest false, a null or blank graphDescription passes. For example,
                    // ("graph builds a grid", null, false) reaches the internal call with
                    // graphDescription still null.
                    return (string)new Data.OutputResponses.SetWorkspaceDescriptionResponse(
                        false,
                        "graphDescription is required when isUserRequest is true");
                }

                // Tracked only after all three checks pass, so rejected description writes are not
                // counted.
                Analytics.TrackEvent(Actions.MCP, "MCP", "set_workspace_description", 1);
                // This is the only tool in the class whose attribute sets ReadOnly = false. All
                // three values reach SetWorkspaceDescriptionInternal unchanged, and the effect of
                // isUserRequest on the write is decided there.
                return WorkspaceInfoInternals.SetWorkspaceDescriptionInternal(toolDescription, graphDescription, isUserRequest);
            }).Result;

        /// <summary>
        /// Scan a folder or read a .dyn file to extract descriptions, assistant descriptions and other metadata from Dynamo graphs
        /// </summary>
        [McpServerTool(
            Name = "get_graphs_info_from_path",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Read a single .dyn file or scan a folder for .dyn files and extract their metadata including descriptions, assistant descriptions, dependencies, and other graph information. Automatically detects whether the path is a file or folder. " +
            "Returns at most 100 graphs (maxFiles, default 100). Larger maxFiles values are capped to 100. " +
            "totalCount is every match. skip (default 0) is how many matches to pass over before this page. " +
            "When more matches remain, nextSkip is the skip value for the next call. Files outside this page are not opened. " +
            "Use this to discover and analyze Dynamo graphs without opening them individually. " +
            "Set detailedInfo to false for faster scanning when only file paths are needed.")]
        public static string GetGraphsInfoFromPath(
            [Description("The file path to a .dyn file, or a folder path to scan for .dyn files. The tool automatically detects whether it's a file or folder.")]
            string path,
            [Description("Whether to scan subdirectories recursively when path is a folder (default: false)")]
            bool includeSubdirectories = false,
            [Description("Whether to extract detailed metadata from each graph file (default: true). If false, only returns file paths for faster scanning.")]
            bool detailedInfo = true,
            [Description("Maximum number of graphs to return in this call. Default 100. Hard maximum is 100; larger values " +
                "are capped to 100 rather than rejected.")]
            int maxFiles = 100,
            [Description("Number of matching graphs to skip before this page. Default 0. Use nextSkip from the previous response. " +
                "Files before skip are not opened.")]
            int skip = 0)
            => DynamoToolHelper.RunAction(() =>
            {
                // The ready: true check is applied even though the work that follows reads .dyn
                // files from the given path rather than the open workspace.
                if (!DynamoToolHelper.IsDynamoStateValid(ready: true, out var stateMessage))
                {
                    return (string)new Data.OutputResponses.GraphsInfoFromPathResponse(false, stateMessage);
                }

                Analytics.TrackEvent(Actions.MCP, "MCP", "get_graphs_info_from_path", 1);
                // All five arguments reach the internal method exactly as received. This wrapper
                // performs no path existence check, no capping of maxFiles and no range check on
                // skip, so values such as maxFiles 500 and skip -1 arrive unchanged.
                return WorkspaceInfoInternals.GetGraphsInfoFromPathInternal(path, includeSubdirectories, detailedInfo, maxFiles, skip);
            }).Result;

        /// <summary>
        /// Search for available Dynamo nodes by terms and return creation names
        /// </summary>
        [McpServerTool(
            Name = "get_nodes_info",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Discover Dynamo node types by search terms and return creation names for create_nodes. " +
            "Required: searchTerms. Optional: fields to request extra metadata. Use 1–2 specific terms per call (e.g. Point.ByCoordinates, DoubleInput); avoid many broad terms. " +
            "Terms are matched against the creation name, the node name, its category, and author keywords, and results are returned best-match first -- " +
            "so a node contributed by an installed package is discoverable by the name it shows in the library, not only by its creation name. " +
            "By default only creationName is returned; request fields (description, parameters, ports, category, fullName, searchKeywords, " +
            "source) only when needed. " +
            "Port details are more expensive. " +
            "For custom nodes shipped by packages (.dyf), creationName is an opaque function GUID and a separate name field carries the user-facing name; pass the GUID verbatim to create_nodes and use name when describing the node to the user. " +
            "A package's name is NOT part of its nodes' names or categories, so searching for one finds nothing by default -- when the user names a package, set matchPackageNames=true. " +
            "IMPORTANT: before create_nodes, call get_node_help with the chosen creationName for task-driven requests (user describes an outcome) and for host-specific nodes (Revit.*, Floor.*, Wall.*, Column.*, PanelSurface.*, Civil3D.*, Forma.*) -- it returns the authored documentation and example graph. " +
            "When a result includes an exampleGraphPath, that node has an authored example graph: prefer inserting it into the current workspace with insert_graph_from_path and adapting it over building the graph by hand.")]
        public static string GetNodesInfo(
            [Description("Required. Non-empty array of search terms (1–10). Multiple terms are OR'd; matching is case-insensitive substring across creationName, node name, category, and author keywords, ranked best-match first.")]
            [MinLength(1)]
            List<string> searchTerms,
            [Description("Optional. Extra fields per node: description, parameters, ports, category, fullName, searchKeywords, source. If omitted, only creationName is returned.")]
            List<NodeCatalogField>? fields = null,
            [Description("Optional, default false. When true, a term may also match the name of the package that contributed the node -- " +
                "set this when the user names a package (e.g. \"the DynamoATF nodes\", \"Clockwork\"), because a package name does not " +
                "appear in any of a node's own fields. Leave false otherwise; package names are broad and match widely.")]
            bool matchPackageNames = false)
        {
            // Warm the node-help (exampleGraphPath) index so the
            // get_nodes_info response can carry exampleGraphPath per node.
            bool nodeHelpIndexWarm = Resources.NodeHelpResourceProvider.WarmIndex();

            // The WarmIndex call above runs outside RunAction and before any state or argument
            // check. It therefore happens even for calls that are then rejected, and its boolean
            // result is captured by the lambda for later use.
            return DynamoToolHelper.RunAction(() =>
            {
                // This check omits ready: true; what follows searches the node catalog rather than
                // reading the open workspace.
                if (!DynamoToolHelper.IsDynamoStateValid(out var stateMessage))
                {
                    return (string)new Data.OutputResponses.AvailableNodesResponse(false, stateMessage);
                }

                // Validate searchTerms is provided and not empty
                if (searchTerms == null || searchTerms.Count == 0)
                {
                    // This method does not rely on the [MinLength(1)] attribute. A null list or an
                    // empty list is rejected here explicitly, after the state check.
                    return (string)new Data.OutputResponses.AvailableNodesResponse(
                        false,
                        "searchTerms is required and must contain at least one search term.");
                }

                // Validate maximum of 10 search terms
                if (searchTerms.Count > 10)
                {
                    // The upper bound is inclusive: 10 terms pass and 11 are rejected. Individual
                    // terms are not examined, so blank or duplicate strings in the list still pass
                    // both checks.
                    return (string)new Data.OutputResponses.AvailableNodesResponse(
                        false,
                        "Too many search terms. Please provide 10 or fewer search terms.");
                }

                // The validated parameters are packed into one GetNodesInfoArgs, so the internal
                // search receives terms, requested fields and the package-name switch together.
                // Fields stays null when the caller omits it.
                var args = new GetNodesInfoArgs
                {
                    SearchTerms = searchTerms,
                    Fields = fields,
                    MatchPackageNames = matchPackageNames
                };

                // The event value is the number of search terms. For example, ["Point", "Line",
                // "Circle"] records 3, unlike the other tools, which always record 1.
                Analytics.TrackEvent(Actions.MCP, "MCP", "get_nodes_info", searchTerms.Count);
                // The warm-up outcome is passed through rather than re-checked inside the action,
                // so the internal search sees the result of the single WarmIndex call made for
                // this request.
                return WorkspaceInfoInternals.GetNodesInfoInternal(args, nodeHelpIndexWarm);
            }).Result;
        }

        /// <summary>
        /// Get authored help documentation for a node by creationName, including any attached Example Graph path.
        /// </summary>
        [McpServerTool(
            Name = "get_node_help",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Get the authored help documentation for a Dynamo node by its creationName (without the @signature). " +
            "Returns the human-written description/usage and -- when available -- the path to an authored Example Graph (.dyn) " +
            "that demonstrates how to feed and wire the node. Call this BEFORE create_nodes for task-driven requests (the user " +
            "describes an OUTCOME, e.g. \"create a Revit floor\", \"make a CrossSplitSquares panel surface\") and for host-specific " +
            "nodes (Revit.*, Floor.*, Wall.*, Column.*, PanelSurface.*, Civil3D.*, Forma.*). " +
            "If an exampleGraphPath is returned, that authored graph is the canonical reference: prefer inserting it with " +
            "insert_graph_from_path and adapting it over reconstructing an equivalent graph by hand.")]
        public static string GetNodeHelp(
            [Description("The node creationName without the @signature part, e.g. \"PanelSurface.ByCrossSplitSquares\" (use a creationName from get_nodes_info).")]
            string nodeName)
        {
            // get_node_help is the only tool here not wrapped in DynamoToolHelper.RunAction. Its
            // state check, validation and lookup all run directly on the calling thread, with no
            // Result wait.
            if (!DynamoToolHelper.IsDynamoStateValid(out var stateMessage))
            {
                return (string)new Data.OutputResponses.NodeHelpResponse(false, stateMessage);
            }
            // Whitespace-only names are rejected along with null or empty ones. Because this runs
            // after the state check, an invalid state is reported first.
            if (string.IsNullOrWhiteSpace(nodeName))
            {
                return (string)new Data.OutputResponses.NodeHelpResponse(false, "nodeName is required.");
            }

            Analytics.TrackEvent(Actions.MCP, "MCP", "get_node_help", 1);
            // nodeName is passed without trimming and without removing any @signature suffix. The
            // parameter description asks callers to leave the suffix off, but this method does not
            // enforce that.
            return (string)WorkspaceInfoInternals.GetNodeHelpInternal(nodeName);
        }

        /// <summary>
        /// Get files and folders where Dynamo graphs are located
        /// </summary>
        [McpServerTool(
            Name = "get_available_graphs_folders",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Get folder paths where Dynamo graphs are located.\r\n                        " +
            "Returns a list of folder paths known to Dynamo that may contain .dyn or .dyf files.\r\n                        " +
            "\r\n                        USE CASES:\r\n                        " +
            "- Discover folder locations where graphs are stored\r\n                        " +
            "- Use folder paths with get_graphs_info_from_path tool (with detailedInfo=false for fast scanning) to list graphs")]
        public static string GetAvailableGraphsFolders()
            => DynamoToolHelper.RunAction(() =>
            {
                // Uses the same check without ready: true as get_nodes_info, get_node_help and
                // get_installation_info.
                if (!DynamoToolHelper.IsDynamoStateValid(out var stateMessage))
                {
                    return (string)new Data.OutputResponses.AvailableGraphFoldersResponse(false, stateMessage);
                }

                Analytics.TrackEvent(Actions.MCP, "MCP", "get_available_graphs_folders", 1);
                // No arguments are taken, so which folders appear in the reply is decided entirely
                // by GetAvailableGraphFoldersInternal.
                return WorkspaceInfoInternals.GetAvailableGraphFoldersInternal();
            }).Result;

        /// <summary>
        /// Get Dynamo installation info: Dynamo version, host info, state, release notes URL, etc.
        /// </summary>
        [McpServerTool(
            Name = "get_installation_info",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description("Return information about the current Dynamo installation/environment.\r\n\r\n" +
            "                    - Dynamo Core version\r\n" +
            "                    - Host information (host name + host version)\r\n" +
            "                    - Current Dynamo state\r\n" +
            "                    - Release information (release notes URL + version reference)\r\n\r\n" +
            "                    Use this when users ask what Dynamo version/build they are running or what's new in their version.")]
        public static string GetInstallationInfo()
            => DynamoToolHelper.RunAction(() =>
            {
                // Installation details are gated on Dynamo state too, so even a version query
                // returns the state message when this check fails.
                if (!DynamoToolHelper.IsDynamoStateValid(out var stateMessage))
                {
                    return (string)new Data.OutputResponses.InstallationInfoResponse(false, stateMessage);
                }

                Analytics.TrackEvent(Actions.MCP, "MCP", "get_installation_info", 1);
                // Analytics is recorded before the internal call, so an installation query counts
                // even if the internal method then reports a problem in its reply.
                return WorkspaceInfoInternals.GetInstallationInfoInternal();
            }).Result;
    }
}
