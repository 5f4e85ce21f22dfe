/*
 * Builds the data models that describe the current Dynamo workspace, and separately searches the
 * visible node library for a get-nodes request. BuildWorkspaceDetails turns option flags into
 * sections, and each section builder filters its items by id before projecting only the requested
 * fields. NormalizeFields, IncludesField and FilterByIds give every section the same rules: a null
 * field list means all fields, a null id list means all items, and an empty id list means none.
 * BuildAvailableNodesResult normalizes search terms, ranks the matches, keeps the top twenty and
 * builds each entry, collecting per-node errors in a list instead of throwing.
 */
namespace Dynamo.MCP.Server.Tools
{
    using Dynamo.MCP.Data.InputModels;
    using Dynamo.MCP.Data.OutputModels;
    
    using Dynamo.Models;
    using Dynamo.Search.SearchElements;

    using ModelContextProtocol.Server;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Text.Json.Serialization;
    using static Dynamo.MCP.Server.Common.DynamoToolHelper;
    using Dynamo.Graph.Workspaces;
    using Dynamo.Graph.Nodes;
    using Dynamo.Graph.Connectors;
    using Dynamo.Graph.Annotations;
    using Dynamo.Graph.Notes;
    using Dynamo.MCP.Server.Common;
    using Dynamo.MCP.Server.Data;
    using Dynamo.MCP.Server.Resources;
    using Dynamo.MCP.Tools;

    internal static class WorkspaceInfoSectionBuilder
    {
        /// <summary>
        /// With null options only the summary is produced. Every other section stays null unless
        /// its Include flag is explicitly true. The summary can be turned off with Summary.Include
        /// = false.
        /// </summary>
        internal static WorkspaceDetails BuildWorkspaceDetails(WorkspaceModel currentWorkspace, GetWorkspaceInfoArgs? options = null)
        {
            // A null or whitespace FileName marks the workspace as never saved. This flag makes
            // the summary report the name "Home" and makes the description return empty strings.
            bool isNewUnsavedWorkspace = string.IsNullOrWhiteSpace(currentWorkspace.FileName ?? "");

            bool includeSummary = options?.Summary?.Include ?? true;
            bool includeDescriptions = options?.Descriptions?.Include ?? false;
            bool includeNodesSection = options?.Nodes?.Include ?? false;
            bool includeConnectorsSection = options?.Connectors?.Include ?? false;
            bool includeGroupsSection = options?.Groups?.Include ?? false;
            bool includeNotesSection = options?.Notes?.Include ?? false;

            var summary = includeSummary ? GetWorkspaceSummary(isNewUnsavedWorkspace, currentWorkspace) : null;
            var description = includeDescriptions ? GetWorkspaceDescription(isNewUnsavedWorkspace, currentWorkspace) : null;
            // The collections are snapshotted with ToList. If a workspace collection is null, the
            // section's list is null, and FilterByIds turns a null source into an empty result
            // rather than throwing.
            var allNodes = includeNodesSection ? currentWorkspace.Nodes?.ToList() : null;
            var allConnectors = includeConnectorsSection ? currentWorkspace.Connectors?.ToList() : null;
            var allGroups = includeGroupsSection ? currentWorkspace.Annotations?.ToList() : null;
            var allNotes = includeNotesSection ? currentWorkspace.Notes?.ToList() : null;

            // Each section builder receives its own optional id filter and field list from the
            // matching options entry, so the sections are filtered independently.
            var nodes = includeNodesSection
                ? GetWorkspaceNodes(allNodes!, options?.Nodes?.Ids, options?.Nodes?.Fields)
                : null;
            var connectors = includeConnectorsSection
                ? GetWorkspaceConnectors(allConnectors!, options?.Connectors?.Ids, options?.Connectors?.Fields)
                : null;
            var groups = includeGroupsSection
                ? GetWorkspaceGroups(allGroups!, options?.Groups?.Ids, options?.Groups?.Fields)
                : null;
            var notes = includeNotesSection
                ? GetWorkspaceNotes(allNotes!, options?.Notes?.Ids, options?.Notes?.Fields)
                : null;

            return new WorkspaceDetails
            {
                Summary = summary,
                Description = description,
                Nodes = nodes,
                Connectors = connectors,
                Groups = groups,
                Notes = notes
            };
        }

        /// <summary>
        /// Each total falls back to 0 when the workspace collection is null. WorkspaceType is "dyf"
        /// only for a CustomNodeWorkspaceModel and "dyn" for any other workspace type.
        /// </summary>
        private static WorkspaceSummary GetWorkspaceSummary(bool isNewUnsavedWorkspace, WorkspaceModel currentWorkspace)
        {
            var workspaceName = currentWorkspace.Name;

            if (isNewUnsavedWorkspace)
            {
                // An unsaved workspace is always reported as "Home", whatever its Name property
                // holds.
                workspaceName = "Home";
            }

            var totalNodes = (currentWorkspace.Nodes?.Count()) ?? 0;
            var totalConnectors = (currentWorkspace.Connectors?.Count()) ?? 0;
            var totalGroups = (currentWorkspace.Annotations?.Count()) ?? 0;
            var totalNotes = (currentWorkspace.Notes?.Count()) ?? 0;

            var summary = new WorkspaceSummary()
            {
                HostName = DynamoToolHelper.HostName,
                WorkspaceName = workspaceName ?? "",
                WorkspaceType = currentWorkspace is CustomNodeWorkspaceModel ? "dyf" : "dyn",
                WorkspaceGuid = currentWorkspace.Guid.ToString() ?? "",
                TotalNodes = totalNodes,
                TotalConnectors = totalConnectors,
                TotalGroups = totalGroups,
                TotalNotes = totalNotes,
                ModelInitialized = (DynamoToolHelper.GetDynamoModel()?.State != Dynamo.Models.DynamoModel.LifecycleState.Uninitialized),
                FilePath = currentWorkspace.FileName ?? ""
            };

            return summary;
        }

        /// <summary>
        /// Four cases. An unsaved workspace gets empty strings for both descriptions. A home
        /// workspace gets its Description plus an optional tool description. A custom node
        /// workspace gets only its Description, with ToolDescription left null. Any other workspace
        /// type gets both values null.
        /// </summary>
        private static WorkspaceDescription GetWorkspaceDescription(bool isNewUnsavedWorkspace, WorkspaceModel currentWorkspace)
        {
            string? toolDescription = null;
            string? graphDescription = null;

            if (isNewUnsavedWorkspace)
            {
                toolDescription = "";
                graphDescription = "";
            }
            else if (currentWorkspace is HomeWorkspaceModel homeWorkspace)
            {
                graphDescription = homeWorkspace.Description ?? "";
                // This constant is the key passed to TryGetMatchingWorkspaceData to find the extra
                // data stored with the home workspace.
                const string DynamoWorkspaceConverterPluginGuid = "7B8E9F2A-4C1D-4E3F-9A2B-5D6E7F8A9B0C";

                // If no matching data entry exists, or it lacks a "Tool Description" key,
                // toolDescription stays null rather than becoming an empty string.
                if (homeWorkspace.TryGetMatchingWorkspaceData(DynamoWorkspaceConverterPluginGuid, out var dataDict))
                {
                    if (dataDict != null && dataDict.TryGetValue("Tool Description", out var value))
                    {
                        toolDescription = value;
                    }
                }
            }
            else if (currentWorkspace is CustomNodeWorkspaceModel customNodeWorkspace)
            {
                // Custom nodes workspace has a description
                graphDescription = customNodeWorkspace.Description ?? "";
            }

            var description = new WorkspaceDescription()
            {
                ToolDescription = toolDescription,
                GraphDescription = graphDescription
            };

            return description;
        }

        // === Node Helpers ===

        private static List<NodeInfo> GetWorkspaceNodes(
            List<NodeModel> allNodes,
            List<string>? ids = null,
            List<NodeField>? fields = null)
        {
            // Filtering by id happens before any field is read, so unrequested nodes are never
            // inspected.
            var fieldsSet = NormalizeFields(fields);
            var nodeSet = FilterByIds(allNodes, ids, n => n.GUID.ToString());

            bool includeId = IncludesField(fieldsSet, NodeField.id);
            bool includeIdentifier = IncludesField(fieldsSet, NodeField.identifier);
            // Unlike the other flags, engineName and nodeValue use Contains directly. They are
            // therefore omitted when no field list is given and appear only when explicitly named.
            bool includeEngineName = fieldsSet != null && fieldsSet.Contains(NodeField.engineName);
            bool includeNodeProperty = IncludesField(fieldsSet, NodeField.nodeProperty);
            bool includePosition = IncludesField(fieldsSet, NodeField.position);
            bool includeNodeState = IncludesField(fieldsSet, NodeField.nodeState);
            bool includeInputPorts = IncludesField(fieldsSet, NodeField.inputPorts);
            bool includeOutputPorts = IncludesField(fieldsSet, NodeField.outputPorts);
            bool includeLacing = IncludesField(fieldsSet, NodeField.currentLacingStrategy);
            bool includeScriptContent = IncludesField(fieldsSet, NodeField.scriptContent);
            bool includeNodeValue = fieldsSet != null && fieldsSet.Contains(NodeField.nodeValue);

            return nodeSet.Select(n =>
            {
                // Asking only for id gives a NodeIdentifier with just NodeId set. Asking for
                // identifier also fills the name (with "Unnamed" as a fallback), the runtime type
                // name and the CreationName.
                var identifier = (includeId || includeIdentifier)
                    ? new NodeIdentifier
                    {
                        NodeId = n.GUID.ToString(),
                        NodeName = includeIdentifier ? (n.Name ?? "Unnamed") : null,
                        NodeType = includeIdentifier ? n.GetType().Name : null,
                        CreationName = includeIdentifier ? n.CreationName : null
                    }
                    : null;

                var engineName = includeEngineName
                    ? NodeOperationToolInternal.GetNodeEngineName(n)
                    : null;

                NodeProperty? nodeProperty = null;
                if (includeNodeProperty)
                {
                    // The node property object gets the same engineName value. That value is null
                    // unless engineName was explicitly requested, so under default fields
                    // NodeProperty.EngineName is null.
                    nodeProperty = NodeOperationToolInternal.GetNodePropertyInternalHelper(n);
                    nodeProperty.EngineName = engineName;
                }

                var info = new NodeInfo
                {
                    NodeIdentifier = identifier,
                    Position = includePosition
                        ? new Position { X = n.X, Y = n.Y }
                        : null,
                    NodeProperty = nodeProperty,
                    NodeState = includeNodeState
                        ? new NodeState { State = Conversions.GetNodeExecutionState(n) }
                        : null,
                    InputPorts = includeInputPorts ? Conversions.ToInputPortInfos(n) : null,
                    OutputPorts = includeOutputPorts ? Conversions.ToOutputPortInfos(n) : null,
                    CurrentLacingStrategy = includeLacing ? n.ArgumentLacing.ToString() : null,
                    ScriptContent = includeScriptContent ? GetNodeScriptContent(n) : null,
                    EngineName = engineName
                };

                // The display value and its kind are read only on explicit request.
                if (includeNodeValue)
                {
                    info.NodeValue = NodeValueReader.ReadDisplayValue(n, out bool nodeValueTruncated);
                    info.NodeValueType = NodeValueReader.ClassifyKind(n);
                }

                return info;
            }).ToList();
        }

        /// <summary>
        /// Python nodes are recognized by a runtime type name containing "PythonNode" and read
        /// through reflection, trying the Script property first and then ScriptContent. Code block
        /// nodes return their Code. Any other node returns null.
        /// </summary>
        private static string? GetNodeScriptContent(NodeModel node)
        {
            if (node.GetType().Name.Contains("PythonNode"))
            {
                var scriptProp = node.GetType().GetProperty("Script")
                                 ?? node.GetType().GetProperty("ScriptContent");

                if (scriptProp == null)
                {
                    DynamoConsoleLog(
                        $"GetNodeScriptContent: neither 'Script' nor 'ScriptContent' found on '{node.GetType().Name}'. Returning null.");
                    return null;
                }

                // A property that exists but holds null yields null rather than an empty string.
                return scriptProp.GetValue(node)?.ToString();
            }
            else if (node is CodeBlockNodeModel cbn)
            {
                return cbn.Code;
            }

            return null;
        }

        // === Connector Helpers ===

        private static List<ConnectorInfo> GetWorkspaceConnectors(
            List<ConnectorModel> allConnectors,
            List<string>? ids = null,
            List<ConnectorField>? fields = null)
        {
            // The same filter-then-project pattern as the node section, keyed on the connector
            // GUID.
            var fieldsSet = NormalizeFields(fields);
            var connectorSet = FilterByIds(allConnectors, ids, c => c.GUID.ToString());

            bool includeId = IncludesField(fieldsSet, ConnectorField.id);
            bool includeEndpoints = IncludesField(fieldsSet, ConnectorField.endpoints);
            bool includeEndpointIdentifiers = IncludesField(fieldsSet, ConnectorField.endpointIdentifiers);

            return connectorSet.Select(c =>
            {
                NodeIdentifier? src = null;
                NodeIdentifier? dst = null;

                // Requesting either endpoints or endpointIdentifiers fills both end node ids and
                // both port indexes. Only endpointIdentifiers adds names, types and creation
                // names. For example, fields [endpoints] gives NodeId and index only, with
                // NodeName null.
                if (includeEndpoints || includeEndpointIdentifiers)
                {
                    // Each end's node is taken from the Owner of the connector's Start and End
                    // ports, and the port Index becomes the source or target port index.
                    src = new NodeIdentifier { NodeId = c.Start.Owner.GUID.ToString() };
                    dst = new NodeIdentifier { NodeId = c.End.Owner.GUID.ToString() };

                    if (includeEndpointIdentifiers)
                    {
                        src.NodeName = c.Start.Owner.Name ?? "Unnamed";
                        src.NodeType = c.Start.Owner.GetType().Name;
                        src.CreationName = c.Start.Owner.CreationName;

                        dst.NodeName = c.End.Owner.Name ?? "Unnamed";
                        dst.NodeType = c.End.Owner.GetType().Name;
                        dst.CreationName = c.End.Owner.CreationName;
                    }
                }

                return new ConnectorInfo
                {
                    ConnectorId = includeId ? c.GUID.ToString() : null,
                    SourceNodeIdentifier = src,
                    TargetNodeIdentifier = dst,
                    SourcePortIndex = (includeEndpoints || includeEndpointIdentifiers)
                        ? c.Start.Index
                        : null,
                    TargetPortIndex = (includeEndpoints || includeEndpointIdentifiers)
                        ? c.End.Index
                        : null
                };
            }).ToList();
        }

        // === Group Helpers ===

        private static List<GroupInfo> GetWorkspaceGroups(
            List<AnnotationModel> allGroups,
            List<string>? ids = null,
            List<GroupField>? fields = null)
        {
            // Group names come from AnnotationText with "Unnamed" as a fallback. The style and
            // collapsed state are looked up through GroupOperationToolInternal only when
            // requested.
            var fieldsSet = NormalizeFields(fields);
            var groupSet = FilterByIds(allGroups, ids, g => g.GUID.ToString());

            bool includeId = IncludesField(fieldsSet, GroupField.id);
            bool includeName = IncludesField(fieldsSet, GroupField.name);
            bool includeStyle = IncludesField(fieldsSet, GroupField.style);
            bool includeNodeCount = IncludesField(fieldsSet, GroupField.nodeCount);
            bool includePosition = IncludesField(fieldsSet, GroupField.position);
            bool includeCollapsed = IncludesField(fieldsSet, GroupField.collapsed);

            return groupSet.Select(g => new GroupInfo
            {
                Id = includeId ? g.GUID.ToString() : null,
                GroupName = includeName ? (g.AnnotationText ?? "Unnamed") : null,
                GroupStyleName = includeStyle
                    ? GroupOperationToolInternal.FindGroupStyleByGroupInternal(g)
                    : null,
                NodeCount = includeNodeCount ? g.Nodes.Count() : null,
                Position = includePosition
                    ? new Position { X = g.X, Y = g.Y }
                    : null,
                Collapsed = includeCollapsed
                    ? GroupOperationToolInternal.ReadCollapsedState(g)
                    : null
            }).ToList();
        }

        // === Note Helpers ===

        private static List<NoteInfo> GetWorkspaceNotes(
            List<NoteModel> allNotes,
            List<string>? ids = null,
            List<NoteField>? fields = null)
        {
            // Notes follow the same filter-then-project pattern, keyed on the note GUID.
            var fieldsSet = NormalizeFields(fields);
            var noteSet = FilterByIds(allNotes, ids, n => n.GUID.ToString());

            bool includeId = IncludesField(fieldsSet, NoteField.id);
            bool includeText = IncludesField(fieldsSet, NoteField.text);
            bool includePosition = IncludesField(fieldsSet, NoteField.position);
            bool includePin = IncludesField(fieldsSet, NoteField.pin);

            return noteSet.Select(n =>
            {
                // PinnedNodeId is set only when pin is requested and the note is actually pinned.
                string? pinnedNodeId = includePin && n.PinnedNode != null
                    ? n.PinnedNode.GUID.ToString()
                    : null;

                // When pin is requested, IsPinned is always true or false. When it is not
                // requested, IsPinned is null, so a null means "not asked", not "unpinned".
                return new NoteInfo
                {
                    NoteId = includeId ? n.GUID.ToString() : null,
                    Text = includeText ? n.Text ?? string.Empty : null,
                    Position = includePosition
                        ? new Position { X = n.X, Y = n.Y }
                        : null,
                    PinnedNodeId = pinnedNodeId,
                    IsPinned = includePin ? n.PinnedNode != null : null
                };
            }).ToList();
        }

        /// <summary>
        /// Returns the result and a list of per-node error messages. Nodes that fail are dropped
        /// from the result but still counted in TotalMatches.
        /// </summary>
        internal static (AvailableNodesResult Result, List<string> Errors) BuildAvailableNodesResult(
            DynamoModel dynamoModel,
            List<NodeSearchElement> allVisibleNodes,
            GetNodesInfoArgs? options = null)
        {
            var parsingErrors = new List<string>();
            var fieldsSet = NormalizeFields(options?.Fields);
            // Terms are stripped of blanks, trimmed and de-duplicated ignoring case, keeping the
            // first spelling. For example, ["  Point ", "point", ""] becomes ["Point"].
            var terms = (options?.SearchTerms ?? new List<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var matchPackageNames = options?.MatchPackageNames ?? false;
            // The package index is built only when package names take part in matching or the
            // source field is requested. Otherwise PackageNodeIndex.Empty is used and no index is
            // built.
            var needsPackageIndex = matchPackageNames
                || fieldsSet?.Contains(NodeCatalogField.source) == true;
            var packageIndex = needsPackageIndex
                ? PackageNodeIndex.Build(dynamoModel)
                : PackageNodeIndex.Empty;

            // No usable terms means no matches, so the result is empty with TotalMatches 0.
            // Otherwise each node is ranked, a rank of -1 excludes it, lower ranks come first, and
            // ties are ordered by CreationName ignoring case.
            List<NodeSearchElement> rankedMatches = terms.Count == 0
                ? new List<NodeSearchElement>()
                : allVisibleNodes
                    .Select(n =>
                    {
                        var candidate = ToSearchCandidate(n, packageIndex, matchPackageNames);
                        return (Node: n, Rank: NodeSearchRanker.Rank(candidate, terms, matchPackageNames));
                    })
                    .Where(x => x.Rank != -1)
                    .OrderBy(x => x.Rank)
                    .ThenBy(x => x.Node.CreationName, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.Node)
                    .ToList();

            int totalMatches = rankedMatches.Count;
            // At most twenty ranked matches are turned into details.
            var nodesToReturn = rankedMatches.Take(20).ToList();

            var availableNodeInfos = new List<AvailableNodeInfo>(nodesToReturn.Count);
            foreach (var nt in nodesToReturn)
            {
                var nodeDetails = BuildAvailableNodeInfo(dynamoModel, nt, fieldsSet, parsingErrors, packageIndex);
                if (nodeDetails != null)
                {
                    availableNodeInfos.Add(nodeDetails);
                }
            }

            // Truncated compares against the nodes actually returned, so a node dropped for an
            // error also sets it. For example, 5 matches with one failure gives ReturnedCount 4
            // and Truncated true.
            int returnedCount = availableNodeInfos.Count;

            var result = new AvailableNodesResult
            {
                AvailableNodeInfo = availableNodeInfos,
                Summary = new AvailableNodesSummary
                {
                    TotalMatches = totalMatches,
                    ReturnedCount = returnedCount,
                    Truncated = totalMatches > returnedCount,
                }
            };

            return (result, parsingErrors);
        }

        // Builds the requested details for one node. Nodes that fail are reported in errors
        // and skipped by returning null.
        private static AvailableNodeInfo? BuildAvailableNodeInfo(
            DynamoModel dynamoModel,
            NodeSearchElement nt,
            HashSet<NodeCatalogField>? fieldsSet,
            List<string> errors,
            PackageNodeIndex packageIndex)
        {
            // Unlike IncludesField, a null field list here includes none of the optional catalog
            // fields. CreationName and ExampleGraphPath are always set, and Name is set only for
            // custom nodes.
            bool Includes(NodeCatalogField field) => fieldsSet != null && fieldsSet.Contains(field);

            try
            {
                var includeCategory = Includes(NodeCatalogField.category);
                var includeDescription = Includes(NodeCatalogField.description);
                var includeParameters = Includes(NodeCatalogField.parameters);
                var includeFullName = Includes(NodeCatalogField.fullName);
                var includeSearchKeywords = Includes(NodeCatalogField.searchKeywords);
                var includeSource = Includes(NodeCatalogField.source);
                var includePorts = Includes(NodeCatalogField.ports);

                var isCustomNode = nt is CustomNodeSearchElement;
                var nodeDetails = new AvailableNodeInfo
                {
                    CreationName = nt.CreationName,
                    Name = isCustomNode ? nt.Name : null,
                    ExampleGraphPath = NodeHelpResourceProvider.ResolveExampleGraphPathForNode(nt.CreationName),
                    Description = includeDescription ? nt.Description : null,
                    Parameters = includeParameters ? nt.InputParameters.Select(x => x.Item1).ToList() : null,
                    Category = includeCategory ? nt.FullCategoryName : null,
                    FullName = includeFullName ? nt.FullName : null,
                    SearchKeywords = includeSearchKeywords ? nt.SearchKeywords?.ToList() : null,
                    Source = includeSource ? BuildNodeSource(nt, packageIndex) : null
                };

                if (includePorts)
                {
                    // Port details require building a real node instance under a fresh Guid from
                    // the trimmed creation name. If that fails, the error is recorded but the
                    // entry is still returned without NodeInfo.
                    var creationName = nt.CreationName?.Trim() ?? string.Empty;
                    var nodeInstance = DynamoToolHelper.CreateNodeInstance(dynamoModel, Guid.NewGuid(), creationName);
                    if (nodeInstance != null)
                    {
                        try
                        {
                            nodeDetails.NodeInfo = Conversions.ToPortInfo(nodeInstance);
                        }
                        finally
                        {
                            // Only custom node instances are disposed here. Exceptions from
                            // Dispose are swallowed, so cleanup cannot replace the port result or
                            // an exception already thrown by ToPortInfo.
                            if (isCustomNode)
                            {
                                try
                                {
                                    nodeInstance.Dispose();
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        errors.Add($"Node '{creationName}' could not be instantiated for port details.");
                    }
                }

                return nodeDetails;
            }
            catch (Exception ex)
            {
                // Any exception while reading this node becomes a message naming its creation
                // name. Returning null makes the caller skip the entry.
                errors.Add($"Error processing node '{nt.CreationName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The package name is looked up only when package names are being matched. Otherwise the
        /// candidate carries null.
        /// </summary>
        private static NodeSearchRanker.Candidate ToSearchCandidate(
            NodeSearchElement nt,
            PackageNodeIndex packageIndex,
            bool includePackageName) =>
            new(
                nt.CreationName,
                nt.Name,
                nt.FullName,
                nt.FullCategoryName,
                nt.SearchKeywords,
                includePackageName ? ResolvePackageName(nt, packageIndex) : null);

        /// <summary>
        /// Custom nodes are reported as "custom" with a package-relative path. All other nodes are
        /// reported as "assembly" with only the file name of their assembly, with the directory
        /// stripped.
        /// </summary>
        private static NodeSource BuildNodeSource(NodeSearchElement nt, PackageNodeIndex packageIndex)
        {
            var packageName = ResolvePackageName(nt, packageIndex);
            if (nt is CustomNodeSearchElement cse)
            {
                return new NodeSource
                {
                    SourceType = "custom",
                    CustomNodePath = ToPackageRelativeCustomNodePath(cse.Path),
                    PackageName = packageName
                };
            }

            return new NodeSource
            {
                SourceType = "assembly",
                Assembly = Path.GetFileName(nt.Assembly),
                PackageName = packageName
            };
        }

        /// <summary>
        /// Shortens a custom node path for display. For example, a path ending in MyPkg/dyf/Foo.dyf
        /// becomes "MyPkg/dyf/Foo.dyf" with forward slashes. If the parent folder is not named
        /// "dyf" (ignoring case), only "Foo.dyf" is returned. A bare file name returns itself. Null
        /// or blank input returns null.
        /// </summary>
        private static string? ToPackageRelativeCustomNodePath(string? customNodePath)
        {
            if (string.IsNullOrWhiteSpace(customNodePath))
            {
                return null;
            }

            try
            {
                var customNodeFileName = Path.GetFileName(customNodePath);
                var dyfDirectory = Path.GetDirectoryName(customNodePath);
                if (string.IsNullOrEmpty(dyfDirectory))
                {
                    return customNodeFileName;
                }

                var dyfDirectoryName = Path.GetFileName(dyfDirectory);
                var packageDirectory = Path.GetDirectoryName(dyfDirectory);
                if (!string.IsNullOrEmpty(packageDirectory)
                    && string.Equals(dyfDirectoryName, "dyf", StringComparison.OrdinalIgnoreCase))
                {
                    var packageName = Path.GetFileName(packageDirectory);
                    return $"{packageName}/{dyfDirectoryName}/{customNodeFileName}";
                }

                return customNodeFileName;
            }
            catch (ArgumentException)
            {
                // Path methods can throw ArgumentException for invalid path characters. Such a
                // path is reported as null instead of failing the node.
                return null;
            }
        }

        private static string? ResolvePackageName(NodeSearchElement nt, PackageNodeIndex packageIndex)
        {
            // Library nodes are matched by assembly, while custom nodes try their ID first and
            // fall back to their file path.
            if (nt is not CustomNodeSearchElement cse)
            {
                // Library nodes are resolved by their assembly.
                return packageIndex.ResolveForAssembly(nt.Assembly);
            }

            // Custom node: lookup by id, then fall back to a path match.
            return packageIndex.ResolveForCustomNode(cse.ID)
                ?? packageIndex.ResolveForCustomNodePath(cse.Path);
        }

        /// <summary>
        /// Null stays null, which callers read as "no field list given". A given list becomes a
        /// set, so duplicate fields collapse.
        /// </summary>
        private static HashSet<TField>? NormalizeFields<TField>(List<TField>? fields)
            where TField : struct, Enum =>
            fields is null ? null : new HashSet<TField>(fields);

        /// <summary>
        /// A null set means every field is included. An empty set includes nothing.
        /// </summary>
        private static bool IncludesField<TField>(HashSet<TField>? fields, TField field)
            where TField : struct, Enum =>
            fields == null || fields.Contains(field);

        /// <summary>
        /// An empty id list always returns nothing, even if items is null. A null id list returns
        /// every item.
        /// </summary>
        private static IEnumerable<T> FilterByIds<T>(IEnumerable<T> items, List<string>? ids, Func<T, string> idSelector)
        {
            if (ids != null && ids.Count == 0)
            {
                return Enumerable.Empty<T>();
            }

            var sourceItems = items ?? Enumerable.Empty<T>();
            if (ids == null)
            {
                return sourceItems;
            }

            // Ids are compared without regard to case against each item's GUID string.
            // Guid.ToString produces lowercase hex, so an id supplied in uppercase still matches.
            // The Where is lazy, and the callers materialize it with ToList.
            var idSet = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            return sourceItems.Where(item => idSet.Contains(idSelector(item)));
        }
    }
}
