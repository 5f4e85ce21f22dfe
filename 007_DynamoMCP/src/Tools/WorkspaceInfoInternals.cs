/*
 * Implements the read side of the MCP workspace tools and the one write, the workspace
 * description. Each method fetches the running Dynamo model or the open workspace through
 * DynamoToolHelper, gathers data, and returns a typed response. The data comes from search
 * entries, node help, matching nodes, the selection, graph files on disk, trusted folders or
 * version probes. Most methods turn the response into its JSON string with an explicit cast and
 * catch every exception into a response with success false. Graph files on disk are parsed with
 * System.Text.Json by ReadGraphFileInfo and its Extract helpers, without opening them in Dynamo.
 * SetWorkspaceDescriptionInternal writes the tool description into extension data under
 * graphMetadataExtensionGuid and assistantDescriptionPropertyName, and ExtractAssistantDescription
 * reads saved files with the same two constants, so the two paths must stay in step.
 */
using Autodesk.DesignScript.Interfaces;
using DynamoUtilities;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.IO;
using BigGustave;
using Dynamo.Configuration;
using Dynamo.Engine.CodeGeneration;
using Dynamo.Engine.NodeToCode;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Data;
using Dynamo.MCP.Server.Resources;
using Dynamo.MCP.Server.Tools;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.PackageManager;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dynamo.Selection;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Notes;
using Dynamo.Graph.Workspaces;
using Dynamo.Utilities;
using Dynamo.Exceptions;
using ProtoCore.Exceptions;



namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Contains implementation methods for workspace information retrieval
    /// </summary>
    internal static class WorkspaceInfoInternals
    {
        /// <summary>
        /// Key of the extension data entry that holds the tool description. The write path finds
        /// the entry by comparing ExtensionGuid to this value, and ExtractAssistantDescription
        /// compares the saved ExtensionGuid string to it with exact, case-sensitive equality.
        /// Changing the value would make descriptions in already saved files unreadable here.
        /// </summary>
        internal const string graphMetadataExtensionGuid = "7B8E9F2A-4C1D-4E3F-9A2B-5D6E7F8A9B0C";
        /// <summary>
        /// Display name given to the extension entry only when SetWorkspaceDescriptionInternal
        /// creates it; lookups never use it.
        /// </summary>
        internal const string assistantExtensionName = "Dynamo Assistant";
        /// <summary>
        /// Key inside the extension entry's Data dictionary under which the tool description is
        /// written and later read back.
        /// </summary>
        internal const string assistantDescriptionPropertyName = "Tool Description";
        /// <summary>
        /// Used by GetNodeHelpInternal when the help lookup fails but missingData is false, so the
        /// caller retries instead of concluding the node has no help.
        /// </summary>
        internal const string NodeHelpBusyError =
            "Dynamo is busy (a graph run or another task is in progress), so its node help docs could not be read. " +
            "Retry get_node_help after the run completes; this does not mean the node has no help.";

        /// <summary>
        /// Added to a response's Errors by AddExampleGraphIndexWarning when the node help index was
        /// not warm, so an absent exampleGraphPath is not read as proof that no example exists.
        /// </summary>
        internal const string ExampleGraphsUnavailableWarning =
            "Example graph paths could not be resolved because Dynamo was busy (a graph run or another task was in progress); " +
            "a missing exampleGraphPath does not mean the node has no example. Call get_node_help for the node after the run completes.";

        /// <summary>
        /// Passed unchanged into ReleaseInfo.ReleaseNotesUrl by GetInstallationInfoInternal.
        /// </summary>
        private const string releaseNotesUrl = "https://github.com/DynamoDS/Dynamo/releases";

        /// <summary>
        /// Implementation logic for getting available node types
        /// </summary>
        public static string GetNodesInfoInternal(
            GetNodesInfoArgs options,
            bool nodeHelpIndexWarm = true)
        {
            // Every step sits inside this try, so a failure in the search model or the section
            // builder becomes an error JSON string instead of reaching the tool caller.
            try
            {
                var model = DynamoToolHelper.GetDynamoModel();
                // The search model is required because every node entry below comes from it.
                if (model == null || model.SearchModel == null)
                {
                    return (string)new AvailableNodesResponse(false,
                        "DynamoModel not available"); // Return error JSON
                }

                // Only entries visible in search are passed on. A null Entries collection becomes
                // an empty list, so the builder still runs and reports zero nodes.
                var entries = model.SearchModel.Entries?
                    .Where(entry => entry.IsVisibleInSearch)
                    .ToList() ?? [];

                // The builder returns the result together with its failure messages, so partial
                // failures keep whatever nodes were gathered.
                var (result, failureMessages) = WorkspaceInfoSectionBuilder.BuildAvailableNodesResult(model, entries, options);

                // Success requires zero failure messages, even when nodes were returned. For
                // example, 12 nodes with 2 failures gives success false and the message "Retrieved
                // 12 node(s) with 2 error(s)".
                bool success = failureMessages.Count == 0;
                // Null-conditional chains turn a missing result, node list or summary into a count
                // of 0 rather than an exception.
                string message = failureMessages.Count > 0
                    ? $"Retrieved {result?.AvailableNodeInfo?.Count ?? 0} node(s) with {failureMessages.Count} error(s)"
                    : $"Retrieved {result?.AvailableNodeInfo?.Count ?? 0} node(s) from {result?.Summary?.TotalMatches ?? 0} match(es)";

                var response = new AvailableNodesResponse(success, message, result);

                // Each failure is listed separately in Errors, next to the partial result.
                if (failureMessages.Count > 0)
                {
                    response.Errors.AddRange(failureMessages);
                }

                // Runs after the failures are copied, so the cold-index warning always comes last
                // in Errors.
                AddExampleGraphIndexWarning(response, nodeHelpIndexWarm);

                // The explicit string cast serialises the response to the JSON text the tool
                // returns.
                return (string)response;
            }
            catch (Exception ex)
            {
                // Also used when no model exists, so every path returns the same response shape.
                return (string)new AvailableNodesResponse(false,
                    $"Error getting available node types: {ex.Message}"); // Return error JSON
            }
        }

        /// <summary>
        /// Mentions node-help unavailability in responses that depend on node help when a resolver is waiting.
        /// </summary>
        internal static void AddExampleGraphIndexWarning(BaseResponse response, bool nodeHelpIndexWarm)
        {
            // The warning is only added when the index is cold; a null response is ignored without
            // error.
            if (!nodeHelpIndexWarm && response != null)
            {
                response.Errors.Add(ExampleGraphsUnavailableWarning);
            }
        }


        /// <summary>
        /// Implementation logic for getting node help and documentation
        /// </summary>
        internal static NodeHelpResponse GetNodeHelpInternal(string nodeName)
        {
            // Besides the help data, the provider reports through missingData whether a failure
            // means no help exists, as opposed to help that could not be read.
            var (success, documentation, exampleGraphPath) = NodeHelpResourceProvider.GetNodeHelp(nodeName, out var missingData);
            if (!success)
            {
                // A missingData failure gets a hint to pass a creationName without its @signature
                // part. Any other failure gets the busy message asking the caller to retry.
                return new NodeHelpResponse(false, missingData
                    ? $"No node help found for '{nodeName}'. Use a creationName from get_nodes_info without the @signature part."
                    : NodeHelpBusyError); // Return error JSON
            }

            // The requested name is echoed back as CreationName; ExampleGraphPath stays null when
            // no example exists.
            var result = new NodeHelpResult
            {
                CreationName = nodeName,
                Documentation = documentation,
                ExampleGraphPath = exampleGraphPath
            };

            // When an example graph exists, the message points the caller to
            // insert_graph_from_path.
            string message = exampleGraphPath != null
                ? "Node help retrieved. An authored example graph is available -- prefer inserting it with insert_graph_from_path and adapting it over building by hand."
                : "Node help retrieved.";

            // Unlike most methods here, it returns the response object rather than its JSON string
            // and has no exception handler, so provider exceptions reach the caller.
            return new NodeHelpResponse(true, message, result);
        }

        /// <summary>Finds nodes in the open workspace by creationName, type, name, state, inside-group membership, or X/Y bounds.</summary>
        internal static string FindNodesInternal(FindNodesArgs filters)
        {
            try
            {
                // The search runs only over the currently open workspace.
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                    return (string)new FindNodesResponse(false, "No workspace is currently open");

                // TryValidate checks the filters and supplies the regex for name matching. The
                // regex is null when no pattern was given, which also turns off the time budget
                // check in the loop.
                if (!FindNodesMatcher.TryValidate(filters, out var regex, out var validationError))
                    return (string)new FindNodesResponse(false, validationError ?? "Invalid nameRegex");

                // Ids of nodes inside any group are gathered once, so each node's group membership
                // is a set lookup. A null Annotations collection counts as no groups.
                var groupedNodeIds = new HashSet<Guid>(
                    (workspace.Annotations ?? Enumerable.Empty<AnnotationModel>())
                        .SelectMany(group => group.Nodes.OfType<NodeModel>())
                        .Select(node => node.GUID));
                // Selected node ids are read once from the global selection singleton for the same
                // reason.
                var selectedIds = new HashSet<Guid>(
                    DynamoSelection.Instance.Selection.OfType<NodeModel>().Select(node => node.GUID));
                // One stopwatch covers the whole loop, so the budget limits total regex time, not
                // the time spent on one node.
                var matchStopwatch = Stopwatch.StartNew();
                var matches = new List<NodeInfo>();

                foreach (var node in workspace.Nodes ?? Enumerable.Empty<NodeModel>())
                {
                    // Checked before each node, and only when a regex is present. Once the budget
                    // is exceeded the search fails with no partial matches.
                    if (regex != null && FindNodesMatcher.IsMatchBudgetExceeded(matchStopwatch))
                        return (string)new FindNodesResponse(false, "nameRegex evaluation timed out");

                    // Each node is flattened to a Candidate and tested against all filters.
                    // Matches are converted to NodeInfo in workspace order.
                    if (FindNodesMatcher.Matches(ToFindNodesCandidate(node, groupedNodeIds, selectedIds), filters, regex))
                        matches.Add(Conversions.ToNodeInfo(node));
                }

                // Zero matches still counts as success; only the message changes.
                string message = matches.Count == 0
                    ? "No nodes matched the given filters"
                    : $"Found {matches.Count} node(s)";

                return (string)new FindNodesResponse(true, message, matches);
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                // A single regex match that hits its own timeout gets the same message as the
                // exceeded overall budget.
                return (string)new FindNodesResponse(false, "nameRegex evaluation timed out");
            }
            catch (Exception ex)
            {
                return (string)new FindNodesResponse(false, $"Failed to find nodes: {ex.Message}");
            }
        }

        /// <summary>
        /// Snapshot of one node for FindNodesMatcher. Type is the runtime class name without its
        /// namespace, a null Name becomes an empty string, and selection and group membership come
        /// from the precomputed id sets.
        /// </summary>
        private static FindNodesMatcher.Candidate ToFindNodesCandidate(
            NodeModel node,
            HashSet<Guid> groupedNodeIds,
            HashSet<Guid> selectedIds)
        {
            return new FindNodesMatcher.Candidate(
                Name: node.Name ?? string.Empty,
                Type: node.GetType().Name,
                CreationName: node.CreationName,
                HasWarning: Conversions.NodeHasWarning(node),
                HasError: Conversions.NodeHasError(node),
                IsFrozen: node.IsFrozen,
                IsSelected: selectedIds.Contains(node.GUID),
                IsMemberOfGroup: groupedNodeIds.Contains(node.GUID),
                X: node.X,
                Y: node.Y);
        }

        /// <summary>
        /// Implementation logic for getting current workspace information
        /// </summary>
        /// <param name="options">Optional filtering options for workspace information</param>
        internal static string GetWorkspaceInfoInternal(GetWorkspaceInfoArgs? options = null)
        {
            try
            {
                // Without an open workspace there is nothing to describe, so the call fails early.
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return (string)new WorkspaceInfoResponse(false, "No workspace is currently open");
                }
                // Which sections are included, and how they are filtered, is left to the builder;
                // options may be null.
                var workspaceInfo = WorkspaceInfoSectionBuilder.BuildWorkspaceDetails(workspace, options);
                var response = new WorkspaceInfoResponse(true, "Retrieved workspace info", workspaceInfo);
                return (string)response;
            }
            catch (Exception ex)
            {
                return (string)new WorkspaceInfoResponse(false, $"Failed to get workspace info: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Returns the current selection as WorkspaceDetails: selected nodes, groups and notes,
        /// plus each connector with a selected node at either end. For example, selecting only A in
        /// A-&gt;B-&gt;C returns connector A-&gt;B, while selecting only B returns both connectors.
        /// </summary>
        internal static string GetSelectionInternal()
        {
            try
            {
                // The selection is global, so only node ids are used to tie it to the open
                // workspace's connectors.
                var selectables = DynamoSelection.Instance.Selection;
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return (string)new WorkspaceInfoResponse(false, "No workspace is currently open");
                }
                
                // Items in the selection that are not of the requested type are dropped by each
                // OfType filter.
                var selectedNodes = selectables.OfType<NodeModel>().ToList();
                // Set of selected node ids used to test both ends of every connector.
                var nodeGuids = selectedNodes.Select(x => x.GUID).ToHashSet();
                // Connectors are taken from the workspace rather than from the selection, by
                // checking the owner of each connector's start and end ports.
                var selectedConnectors = DynamoToolHelper.GetCurrentWorkspace()?.Connectors?.ToList()?
                                               .Where(x => nodeGuids.Contains(x.Start.Owner.GUID) || nodeGuids.Contains(x.End.Owner.GUID))
                                               .ToList();
                var selectedNotes = selectables.OfType<NoteModel>().ToList();
                var selectedAnnotations = selectables.OfType<AnnotationModel>().ToList();
                
                // Each selected item is converted to the same info shape that the full workspace
                // listing uses.
                var nodes = selectedNodes?
                    .Select(n => Conversions.ToNodeInfo(n))
                    .ToList();
                var connectors = selectedConnectors?
                    .Select(c => Conversions.ToConnectorInfo(c))
                    .ToList();
                var groups = selectedAnnotations?
                    .Select(a => Conversions.ToGroupInfo(a))
                    .ToList();
                var notes = selectedNotes?
                    .Select(g => Conversions.ToNoteInfo(g))
                    .ToList();
                
                // Null lists become empty lists, so the serialised details contain all four
                // arrays.
                var workspaceInfo = new WorkspaceDetails
                {
                    Nodes = nodes ?? [],
                    Connectors = connectors ?? [],
                    Groups = groups ?? [],
                    Notes = notes ?? []
                };
                
                // The message counts nodes, connectors and groups; notes appear in the details but
                // not in the count.
                var response = new WorkspaceInfoResponse(true,
                    $"Retrieved current selection: {selectedNodes.Count} nodes, {selectedConnectors.Count} connectors, and {selectedAnnotations.Count} annotation", workspaceInfo);
                return (string)response;
            }
            catch (Exception ex)
            {
                return (string)new WorkspaceInfoResponse(false, $"Failed to get workspace info: {ex.Message}");
            }
        }


        /// <summary>
        /// Implementation logic for setting workspace description from assistant
        /// </summary>
        internal static string SetWorkspaceDescriptionInternal(string? toolDescription, string? graphDescription, bool isUserRequest)
        {
            try
            {
                // The description is always written to the currently open workspace.
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return (string)new SetWorkspaceDescriptionResponse(false, "No workspace is currently open");
                }
                
                // Check the workspace type and set description accordingly
                if (workspace is HomeWorkspaceModel homeWorkspace)
                {
                    // Update the saved graph metadata extension:
                    // - an existing entry is updated in-place;
                    // - a new entry is added when none exists.
                    var existing = homeWorkspace.ExtensionData?.FirstOrDefault(x => x.ExtensionGuid == graphMetadataExtensionGuid);
                    // The entry was found by the same GUID constant that
                    // ExtractAssistantDescription looks for in saved files.
                    if (existing != null)
                    {
                        // A saved entry may carry null Data, so a dictionary is created before the
                        // indexer writes into it.
                        existing.Data ??= new Dictionary<string, string>();
                        // A null tool description is stored as an empty string. Only this key is
                        // overwritten; other keys in the entry stay.
                        existing.Data[assistantDescriptionPropertyName] = toolDescription ?? string.Empty;
                        // The changed dictionary is handed back to UpdateExtensionData after the
                        // in-place change.
                        homeWorkspace.UpdateExtensionData(graphMetadataExtensionGuid, existing.Data);
                    }
                    else
                    {
                        // A new entry holds only the tool description key.
                        var graphMetadataData = new Dictionary<string, string>
                        {
                            [assistantDescriptionPropertyName] = toolDescription ?? string.Empty
                        };
                        // The new entry is tagged with the assistant extension name and the server
                        // version read from its package json.
                        homeWorkspace.CreateNewExtensionData(
                            graphMetadataExtensionGuid,
                            assistantExtensionName,
                            DynamoMcpServer.GetVersionFromPkgJson(),
                            graphMetadataData);
                    }

                    // Graph Description stays as the native Dynamo Description property.
                    if (isUserRequest)
                    {
                        // Only user requests change the native Description; automatic calls leave
                        // it as it was.
                        homeWorkspace.Description = graphDescription ?? string.Empty;
                    }

                    string message = isUserRequest
                        ? "Successfully updated both Tool Description and Graph Description"
                        : "Successfully updated Tool Description (internal use)";
                    
                    // In the automatic case GraphDescription reports the workspace's current
                    // Description, so the response shows what is stored rather than the ignored
                    // argument.
                    var response = new SetWorkspaceDescriptionResponse(true,
                        $"{message} for workspace '{workspace.Name}'",
                        new WorkspaceDescription
                        {
                            ToolDescription = toolDescription ?? string.Empty,
                            GraphDescription = isUserRequest ? graphDescription ?? string.Empty : homeWorkspace.Description
                        });

                    return (string)response;
                }
                else if (workspace is CustomNodeWorkspaceModel customWorkspace)
                {
                    // For custom nodes, only allow Graph Description (Description property) update
                    if (isUserRequest)
                    {
                        // Custom node workspaces get only the native Description; no extension
                        // data is written for them.
                        customWorkspace.Description = graphDescription ?? string.Empty;
                        
                        var response = new SetWorkspaceDescriptionResponse(true,
                            $"Successfully updated Graph Description for custom node '{workspace.Name}', (Tool Description not supported for .dyf files)",
                            new WorkspaceDescription
                            {
                                ToolDescription = null,
                                GraphDescription = graphDescription ?? string.Empty
                            });

                        return (string)response;
                    }
                    else
                    {
                        // An automatic call on a custom node changes nothing but still reports
                        // success, with ToolDescription null and the current Description.
                        var response = new SetWorkspaceDescriptionResponse(true,
                            $"Skipped automatic update for custom node '{workspace.Name}' (Tool Description not supported for .dyf files)",
                            new WorkspaceDescription
                            {
                                ToolDescription = null,
                                GraphDescription = customWorkspace.Description ?? string.Empty
                            });

                        return (string)response;
                    }
                }
                else
                {
                    // Any workspace that is neither a home nor a custom node workspace is
                    // rejected.
                    return (string)new SetWorkspaceDescriptionResponse(false, "Unknown workspace type");
                }
            }
            catch (Exception ex)
            {
                return (string)new SetWorkspaceDescriptionResponse(false, $"Failed to set workspace description: {ex.Message}");
            }
        }


        /// <summary>
        /// Implementation logic for getting information about .dyn/.dyf files from file paths
        /// </summary>
        internal static string GetGraphsInfoFromPathInternal(
            string path,
            bool includeSubdirectories,
            bool detailedInfo = true)
        {
            try
            {
                // An empty path is rejected before any filesystem check.
                if (string.IsNullOrEmpty(path))
                {
                    return (string)new GraphsInfoFromPathResponse(false, "Path cannot be null or empty");
                }

                // Paths to parse. A file path wins over a folder because File.Exists is tested
                // first.
                var filesToProcess = new List<string>();

                // Check if path is a file or folder
                if (File.Exists(path))
                {
                    // Single file case
                    if (!path.EndsWith(".dyn", StringComparison.OrdinalIgnoreCase) &&
                        !path.EndsWith(".dyf", StringComparison.OrdinalIgnoreCase))
                    {
                        // The extension check ignores case, so "Plan.DYN" is accepted.
                        return (string)new GraphsInfoFromPathResponse(false, $"File is not a .dyn or .dyf file: {path}");
                    }
                    filesToProcess.Add(path);
                }
                else if (Directory.Exists(path))
                {
                    // Folder case - get all .dyn and .dyf files
                    var searchOption = includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    
                    // All .dyn files are added before any .dyf files, so the results are grouped
                    // by extension rather than by folder.
                    var dynFiles = Directory.GetFiles(path, "*.dyn", searchOption);
                    filesToProcess.AddRange(dynFiles);
                    
                    var dyfFiles = Directory.GetFiles(path, "*.dyf", searchOption);
                    filesToProcess.AddRange(dyfFiles);
                }
                else
                {
                    return (string)new GraphsInfoFromPathResponse(false, $"Path does not exist (neither file nor folder): {path}");
                }

                // An existing folder with no graph files counts as success with an empty list,
                // unlike a path that does not exist.
                if (filesToProcess.Count == 0)
                {
                    return (string)new GraphsInfoFromPathResponse(true, "No .dyn or .dyf files found", []);
                }

                var graphFileInfos = new List<GraphFileInfo>();
                var errors = new List<string>();

                // Each file has its own try, so one bad file only adds an error and the loop
                // continues.
                foreach (var filePath in filesToProcess)
                {
                    try
                    {
                        // When detailedInfo is false, only the path and file name are returned and
                        // the file is never opened.
                        if (!detailedInfo)
                        {
                            // Only return basic file information without parsing content
                            graphFileInfos.Add(new GraphFileInfo
                            {
                                GraphPath = filePath,
                                FileName = Path.GetFileName(filePath)
                            });
                        }
                        else
                        {
                            // A null result means the file was unreadable, empty or not valid
                            // JSON; see ReadGraphFileInfo.
                            var graphInfo = ReadGraphFileInfo(filePath);
                            if (graphInfo != null)
                            {
                                graphFileInfos.Add(graphInfo);
                            }
                            else
                            {
                                errors.Add($"Failed to read graph file: {filePath}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Error reading file {filePath}: {ex.Message}");
                    }
                }

                string message;
                // The message depends on how many files were read: one gives the file name,
                // several add an error count, none joins all error texts.
                if (graphFileInfos.Count == 1)
                {
                    message = $"Successfully read graph file: {Path.GetFileName(path)}";
                }
                else if (graphFileInfos.Count > 1)
                {
                    message = $"Found {graphFileInfos.Count} graph file(s)";
                    if (errors.Count > 0)
                    {
                        message += $" ({errors.Count} error(s) encountered)";
                    }
                }
                else
                {
                    message = "No graph files could be read";
                    if (errors.Count > 0)
                    {
                        // Errors are joined with "; ", so two failures read "No graph files could
                        // be read: <first>; <second>".
                        message += $": {string.Join("; ", errors)}";
                    }
                }

                // Success is true when at least one file was read, even if others failed; every
                // error is also listed in Errors.
                var response = new GraphsInfoFromPathResponse(graphFileInfos.Count > 0, message, graphFileInfos);
                if (errors.Count > 0)
                {
                    response.Errors.AddRange(errors);
                }

                return (string)response;
            }
            catch (Exception ex)
            {
                return (string)new GraphsInfoFromPathResponse(false, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Implementation logic for getting available graph folders from preferences
        /// </summary>
        internal static string GetAvailableGraphFoldersInternal()
        {
            try
            {
                // The folders are the preference settings' TrustedLocations, reached through the
                // player host. A null anywhere in that chain yields zero folders with success
                // true.
                var historyFilePath = DynamoToolHelper.PlayerHost?.DynamoModel?.PreferenceSettings?.TrustedLocations;
                
                int count = historyFilePath?.Count ?? 0;
                var resultObj = new AvailableGraphFoldersResult
                {
                    Folders = historyFilePath ?? []
                };
                
                // The count in the message and the folder list come from the same collection.
                return (string)new AvailableGraphFoldersResponse(true, $"Retrieved {count} folder(s)", resultObj);
            }
            catch (Exception ex)
            {
                return (string)new AvailableGraphFoldersResponse(false, $"Error getting available graph folders: {ex.Message}"); // Return error JSON
            }
        }

        /// <summary>
        /// Gets Dynamo host/runtime installation/environment information for this MCP server instance.
        /// </summary>
        internal static string GetInstallationInfoInternal()
        {
            try
            {
                // Only the model's existence is required; the version probes below may fail on
                // their own.
                var model = DynamoToolHelper.GetDynamoModel();
                if (model == null)
                {
                    return (string)new InstallationInfoResponse(false, "DynamoModel not available");
                }

                // Best-effort version probing (may fail depending on host/runtime).
                var probeErrors = new List<string>();

                // The probes report failure in their tuple instead of throwing, so a failed probe
                // only adds a warning. A blank error text is not recorded.
                var (coreOk, coreVersion, coreErr) = GetCoreVersion();
                if (!coreOk && !string.IsNullOrWhiteSpace(coreErr)) probeErrors.Add(coreErr);

                var hostName = DynamoToolHelper.HostName;
                var (hostOk, hostVersion, hostErr) = GetHostVersion();
                if (!hostOk && !string.IsNullOrWhiteSpace(hostErr)) probeErrors.Add(hostErr);

                // The release version prefers the core version and falls back to the host
                // executable's version; both may be null.
                var releaseVersion = coreVersion ?? hostVersion;

                // DynamoState is the name of the model's State value at the time of the call.
                var result = new InstallationInfoResult
                {
                    HostName = hostName,
                    CoreVersion = coreVersion,
                    HostVersion = hostVersion,
                    DynamoState = model.State.ToString(),
                    ReleaseInfo = new ReleaseInfo
                    {
                        Version = releaseVersion,
                        ReleaseNotesUrl = releaseNotesUrl
                    }
                };

                var response = new InstallationInfoResponse(true, "Retrieved Dynamo installation/environment information", result);
                // Probe warnings keep success true but are listed in Errors and noted in the
                // message, e.g. " Note: 1 version probe warning(s); see errors.".
                if (probeErrors.Count > 0)
                {
                    response.Errors.AddRange(probeErrors);
                    response.Message += $" Note: {probeErrors.Count} version probe warning(s); see errors.";
                }

                return (string)response;
            }
            catch (Exception ex)
            {
                return (string)new InstallationInfoResponse(false, $"Error getting installation info: {ex.Message}");
            }
        }


        /// <summary>
        /// Reads information from a single .dyn or .dyf file
        /// </summary>
        private static GraphFileInfo ReadGraphFileInfo(string filePath)
        {
            // Each nested try turns a specific failure into null. This outer one also catches
            // errors thrown while reading properties, such as GetBoolean or GetString on a value
            // of the wrong kind.
            try
            {
                string content;
                try
                {
                    // The whole file is read into memory; empty or whitespace-only content returns
                    // null without parsing.
                    content = File.ReadAllText(filePath);
                    if (string.IsNullOrWhiteSpace(content))
                        return null;
                }
                catch (Exception)
                {
                    // Any read failure, such as a missing file or denied access, returns null, and
                    // the caller records a generic read error.
                    return null;
                }

                JsonDocument doc;
                try
                {
                    // Only JSON syntax errors are caught here; any other failure reaches the outer
                    // handler, which also returns null.
                    doc = JsonDocument.Parse(content);
                }
                catch (JsonException)
                {
                    return null;
                }

                // The using block disposes the JsonDocument, which returns its pooled buffers.
                using (doc)
                {
                    var root = doc.RootElement;
                    
                    // Check if it's a custom node
                    bool isCustomNode = false;
                    // A missing IsCustomNode means false. A non-boolean value makes GetBoolean
                    // throw, and the outer catch turns the whole file into null.
                    if (root.TryGetProperty("IsCustomNode", out var isCustomNodeProp))
                    {
                        isCustomNode = isCustomNodeProp.GetBoolean();
                    }

                    // Get description (Graph Description)
                    string description = root.TryGetProperty("Description", out var descProp) ? descProp.GetString() ?? string.Empty : string.Empty;

                    // Get node library dependencies
                    var dependencies = ExtractNodeLibraryDependencies(root);

                    // Get Tool Description from our saved extension data
                    string assistantDescription = ExtractAssistantDescription(root);

                    // Description and ToolDescription default to empty strings when absent, and
                    // dependencies default to an empty list, so a minimal JSON object still yields
                    // a full record.
                    var fileInfo = new GraphFileInfo
                    {
                        GraphPath = filePath,
                        FileName = Path.GetFileName(filePath),
                        IsCustomNode = isCustomNode,
                        NodeLibraryDependencies = dependencies,
                        GraphDescription = description,
                        ToolDescription = assistantDescription
                    };

                    return fileInfo;
                }
            }
            catch (Exception)
            {
                // The caller reports a null here as "Failed to read graph file".
                return null;
            }
        }

        /// <summary>
        /// Extracts node library dependencies from the workspace JSON
        /// </summary>
        private static List<NodeLibraryDependencyInfo> ExtractNodeLibraryDependencies(JsonElement root)
        {
            // A missing or non-array NodeLibraryDependencies gives an empty list, never null.
            var dependencies = new List<NodeLibraryDependencyInfo>();

            if (!root.TryGetProperty("NodeLibraryDependencies", out var depsProp) || 
                depsProp.ValueKind != JsonValueKind.Array)
            {
                return dependencies;
            }

            foreach (var depElement in depsProp.EnumerateArray())
            {
                // Entries that are not objects are skipped without an error.
                if (depElement.ValueKind == JsonValueKind.Object)
                {
                    var dependencyInfo = ExtractDependencyInfo(depElement);
                    if (dependencyInfo != null)
                    {
                        dependencies.Add(dependencyInfo);
                    }
                }
            }

            return dependencies;
        }

        /// <summary>
        /// Extracts detailed dependency information from a single dependency object
        /// </summary>
        private static NodeLibraryDependencyInfo ExtractDependencyInfo(JsonElement depElement)
        {
            // Name, Version and ReferenceType each become an empty string when absent or JSON
            // null. GetString throws on other kinds, such as a numeric Version, and
            // ReadGraphFileInfo's outer catch then drops the whole file.
            var dependency = new NodeLibraryDependencyInfo
            {
                Name = depElement.TryGetProperty("Name", out var nameProp) ? nameProp.GetString() ?? string.Empty : string.Empty,
                Version = depElement.TryGetProperty("Version", out var versionProp) ? versionProp.GetString() ?? string.Empty : string.Empty,
                ReferenceType = depElement.TryGetProperty("ReferenceType", out var refTypeProp) ? refTypeProp.GetString() ?? string.Empty : string.Empty,
                Nodes = ExtractDependencyNodeIds(depElement)
            };

            return dependency;
        }

        /// <summary>
        /// Extracts node IDs from a dependency's Nodes array
        /// </summary>
        private static List<string> ExtractDependencyNodeIds(JsonElement depElement)
        {
            // Only non-empty string entries are kept, in their original order; numbers, objects
            // and empty strings are skipped.
            var nodeIds = new List<string>();

            if (depElement.TryGetProperty("Nodes", out var nodesProp) && 
                nodesProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var nodeElement in nodesProp.EnumerateArray())
                {
                    if (nodeElement.ValueKind == JsonValueKind.String)
                    {
                        var nodeId = nodeElement.GetString();
                        if (!string.IsNullOrEmpty(nodeId))
                        {
                            nodeIds.Add(nodeId);
                        }
                    }
                }
            }

            return nodeIds;
        }

        /// <summary>
        /// Extracts the Dynamo Assistant Tool Description value from saved graph data if present
        /// </summary>
        private static string ExtractAssistantDescription(JsonElement root)
        {
            // ExtensionWorkspaceData is scanned for the first object whose ExtensionGuid string
            // equals the constant exactly.
            if (root.TryGetProperty("ExtensionWorkspaceData", out var extensionDataProp) && 
                extensionDataProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var extensionData in extensionDataProp.EnumerateArray())
                {
                    if (extensionData.ValueKind == JsonValueKind.Object && 
                        extensionData.TryGetProperty("ExtensionGuid", out var guidProp) && 
                        guidProp.GetString() == graphMetadataExtensionGuid)
                    {
                        // The description is read only when Data is an object that holds the
                        // description key.
                        if (extensionData.TryGetProperty("Data", out var dataProp) && 
                            dataProp.ValueKind == JsonValueKind.Object &&
                            dataProp.TryGetProperty(assistantDescriptionPropertyName, out var descProp))
                        {
                            return descProp.GetString() ?? string.Empty;
                        }
                        // The scan stops at the first matching GUID even if that entry has no
                        // description, so later entries with the same GUID are never checked.
                        break;
                    }
                }
            }

            // Not found returns the same empty string as an empty stored description, so callers
            // cannot tell the two apart.
            return string.Empty;
        }

        /// <summary>
        /// The core version comes from the loaded assembly named DynamoCore, matched ignoring case,
        /// or else from the assembly that contains DynamoModel.
        /// </summary>
        private static (bool ok, string? version, string? error) GetCoreVersion()
        {
            try
            {
                // Prefer DynamoCore assembly metadata when available
                var coreAsm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "DynamoCore", StringComparison.OrdinalIgnoreCase));

                coreAsm ??= typeof(DynamoModel).Assembly;

                string? location = null;
                // Reading Location can throw, for example for dynamic assemblies; that leaves
                // location null and falls through to the assembly version.
                try
                {
                    location = coreAsm.Location;
                }
                catch
                {
                }

                if (!string.IsNullOrWhiteSpace(location) && File.Exists(location))
                {
                    // The file's product version is preferred over its file version. Both can be
                    // null, which returns ok true with a null version.
                    var fvi = FileVersionInfo.GetVersionInfo(location);
                    return (true, fvi.ProductVersion ?? fvi.FileVersion, "");
                }

                // Fallback when no file on disk is available: the four-part assembly version, or
                // null if it has none.
                var asmVersion = coreAsm.GetName().Version?.ToString();
                return (true, asmVersion, "");
            }
            catch (Exception ex)
            {
                // The exception type name and message become the warning text that
                // GetInstallationInfoInternal adds to Errors.
                return (false, null, $"GetCoreVersion failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// The host version is read from the executable of the current process, so it reflects
        /// whatever application is hosting Dynamo.
        /// </summary>
        private static (bool ok, string? version, string? error) GetHostVersion()
        {
            try
            {
                // Best-effort host version resolution
                using var proc = Process.GetCurrentProcess();
                // MainModule can be null or can throw; the throw is caught below and reported as a
                // warning.
                var exePath = proc.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                {
                    var fvi = FileVersionInfo.GetVersionInfo(exePath);
                    return (true, fvi.ProductVersion ?? fvi.FileVersion, "");
                }

                // No executable path gives ok true with a null version, so no warning is added.
                return (true, null, "");
            }
            catch (Win32Exception ex)
            {
                // Both handlers build the same message shape; the Win32Exception handler covers
                // process access failures before the general one.
                return (false, null, $"GetHostVersion failed: {ex.GetType().Name}: {ex.Message}");
            }
            catch (Exception ex)
            {
                return (false, null, $"GetHostVersion failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

    }
}
