using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CoreNodeModels;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Notes;
using Dynamo.Graph.Workspaces;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Data;
using Dynamo.Models;
using Dynamo.PythonServices;
using Dynamo.Search.SearchElements;
using Dynamo.Selection;
using Dynamo.Utilities;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Internal helper class for managing Dynamo nodes and their operations
    /// </summary>
    internal static class NodeOperationToolInternal
    {
        /// <summary>
        /// Creates a node in the current workspace using node searcher
        /// </summary>
        internal static NodeCreationResponse CreateNodesInternal(List<NodeCreationArgs> nodes, bool allowPythonNodes = false)
        {
            var nodeInfoList = new List<NodeInfo>();
            var errors = new List<string>();
            // Selection held before this call; restored after nodes were created — see RestoreSelection.
            List<ISelectable> priorSelection;

            try
            {
                if (nodes == null || nodes.Count == 0)
                {
                    return new NodeCreationResponse(false, $"Invalid parameter format. Provide a JSON array of node specifications, each containing CreationName, X, Y, and optionally InitialValue and CustomName", null);
                }

                // The selection is captured before any node is created, so it can be put back
                // afterwards (see RestoreSelection). If there is no selection singleton, an empty
                // list is used, and RestoreSelection then returns early.
                priorSelection = DynamoSelection.Instance?.Selection
                    .OfType<ISelectable>()
                    .ToList() ?? new List<ISelectable>();

                int specificationNumber = 0;

                // All creations share one delayed-execution scope, so the batch costs one graph
                // evaluation instead of one per node. The run itself is requested only after the
                // scope closes.
                using (DynamoToolHelper.BeginDelayedGraphExecution())
                {
                    foreach (var nodeData in nodes)
                    {
                        try
                        {
                            // The counter goes up before validation, so the numbers in error
                            // messages stay 1-based and match list positions, even for skipped
                            // entries.
                            specificationNumber++;
                            // Validate node data
                            if (nodeData == null || string.IsNullOrWhiteSpace(nodeData.CreationName))
                            {
                                errors.Add($"Invalid node specification at index {specificationNumber}: {System.Text.Json.JsonSerializer.Serialize(nodeData)}");
                                continue;
                            }

                            string creationName = nodeData.CreationName.Trim();
                            double x = nodeData.X;
                            double y = nodeData.Y;
                            string initialValue = nodeData.InitialValue?.Trim();
                            string customName = nodeData.CustomName?.Trim();

                            // Python nodes are explicit-user-intent only. Surface this to the AI client
                            // with a stable error message when allowPythonNodes is not enabled.
                            if (creationName.Contains("python", System.StringComparison.OrdinalIgnoreCase))
                            {
                                if (!allowPythonNodes)
                                {
                                    Analytics.TrackEvent(
                                        Actions.Search,
                                        "MCP",
                                        "create_nodes_python_blocked",
                                        1);
                                    DynamoToolHelper.DynamoConsoleLog(
                                        $"Python node creation blocked for '{creationName}': explicit user intent required.");
                                    errors.Add($"'{creationName}' is a Python node. Python nodes require explicit user intent. Set allowPythonNodes=true only when the user explicitly requests a Python node.");
                                    continue;
                                }

                                Analytics.TrackEvent(
                                    Actions.Search,
                                    "MCP",
                                    "create_nodes_python_allowed",
                                    1);
                                DynamoToolHelper.DynamoConsoleLog(
                                    $"Python node creation explicitly allowed for '{creationName}'.");
                            }

                            // If the initial value fails, the creation still counts as a success.
                            // The failure is reported separately through initialValueError, so the
                            // node is listed in nodeInfoList and also appears in errors.
                            var nodeResult = CreateNodeInternal(creationName, x, y, initialValue, out string initialValueError, customName);
                            DynamoToolHelper.DynamoConsoleLog($"CreateNodesInternal: Created node result for '{creationName}': Success={nodeResult.Success}, Error='{nodeResult.Message}'");
                            if (nodeResult.Success)
                            {
                                nodeInfoList.Add(nodeResult.NodeInfo);
                                if (!string.IsNullOrEmpty(initialValueError))
                                {
                                    // The node exists, but its requested initial value could not be applied.
                                    errors.Add($"Node '{creationName}' ({nodeResult.NodeInfo.NodeIdentifier.NodeId}) was created, but its initialValue could not be applied: {initialValueError} at specification {specificationNumber}");
                                }
                            }
                            else
                            {
                                errors.Add($"Failed to create node '{creationName}': {nodeResult.Message} at specification {specificationNumber}");
                                // Continue with other nodes instead of returning immediately
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Error creating node: {ex.Message} at specification {specificationNumber}");
                        }
                    }
                }

                // If nodes were added, restore the prior canvas selection and schedule a run asynchronously.
                if (nodeInfoList.Count > 0)
                {
                    RestoreSelection(priorSelection);
                    DynamoToolHelper.RequestGraphRun();
                }

                // Success means no errors at all. A partly successful batch reports false but
                // still returns the nodes it did create.
                var response = new NodeCreationResponse(errors.Count == 0,
                    errors.Count == 0 ? $"{nodeInfoList.Count} nodes created successfully" : $"Created {nodeInfoList.Count} nodes with {errors.Count} errors",
                    nodeInfoList);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                return new NodeCreationResponse(false, $"Error creating nodes: {ex.Message}", null);
            }
        }

        /// <summary>
        /// This caps the option names shown in a no-match message; the console log gets the full
        /// list.
        /// </summary>
        private const int MaxAvailableDropDownOptionsInMessage = 20;

        /// <summary>
        /// Updates the value of an existing node
        /// </summary>
        internal static NodeUpdateResponse SetNodeValueInternal(List<SetNodeValueArgs> updateData)
        {
            var nodeUpdateInfo = new List<NodeUpdateInfo>();
            var errors = new List<string>();
            // First blocking error code, surfaced top-level so an agent can
            // recover without parsing free text.
            string firstErrorCode = null;
            
            try
            {
                if (updateData == null || updateData.Count == 0)
                {
                    return new NodeUpdateResponse(false, $"Invalid parameter format. Provide a JSON array of node specifications, each containing nodeId and value", null);
                }

                int specificationNumber = 0;
                bool graphMutated = false;
                using (DynamoToolHelper.BeginDelayedGraphExecution())
                {
                    foreach (var nodeData in updateData)
                    {
                        try
                        {
                            specificationNumber++;
                            if (nodeData == null || string.IsNullOrWhiteSpace(nodeData.NodeId))
                            {
                                errors.Add($"Invalid node specification at index {specificationNumber}: {System.Text.Json.JsonSerializer.Serialize(nodeData)}");
                                continue;
                            }

                            string nodeId = nodeData.NodeId;
                            string nodeValue = nodeData.Value;
                            
                            // A failed write can still have changed the graph, for example through
                            // a dropdown restore. That is OR-ed in here so a run is requested even
                            // when nothing succeeded.
                            var setValueResult = SetNodeValueInternalHelper(nodeId, nodeValue);
                            graphMutated |= setValueResult.GraphMutatedOnFailure;
                            if (setValueResult.Success)
                            {
                                nodeUpdateInfo.Add(new NodeUpdateInfo
                                {
                                    NodeId = nodeId,
                                    OldValue = setValueResult.OldValue,
                                    NewValue = setValueResult.NodeValue,
                                    RunRequired = setValueResult.RunRequired ? true : null,
                                    DroppedConnectors = setValueResult.DroppedConnectors
                                });
                            }
                            else
                            {
                                errors.Add($"Failed to update node '{nodeId}': {setValueResult.Message} at specification {specificationNumber}");
                                // Only the first non-null code is kept. Later failures add
                                // messages to errors but never replace the top-level code.
                                if (firstErrorCode == null && setValueResult.ErrorCode != null)
                                    firstErrorCode = setValueResult.ErrorCode;
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Error updating node: {ex.Message} at specification {specificationNumber}");
                        }
                    }
                }

                // Request an asynchronous graph run when nodes have been updated
                // or when a failing write mutated the graph.
                if (nodeUpdateInfo.Count > 0 || graphMutated)
                {
                    DynamoToolHelper.RequestGraphRun();
                }

                var response = new NodeUpdateResponse(errors.Count == 0,
                    errors.Count == 0 ? "All nodes updated successfully" : $"Updated {nodeUpdateInfo.Count} nodes with {errors.Count} errors",
                    nodeUpdateInfo);
                response.Errors.AddRange(errors);
                response.ErrorCode = firstErrorCode;
                return response;
            }
            catch (Exception ex)
            {
                return new NodeUpdateResponse(false, $"Error setting node value: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Moves existing nodes on the canvas.
        /// </summary>
        internal static MoveNodesResponse MoveNodesInternal(List<MoveNodeArgs> nodes)
        {
            var movedNodes = new List<MoveNodeInfo>();
            var errors = new List<string>();

            try
            {
                if (nodes == null || nodes.Count == 0)
                {
                    return new MoveNodesResponse(false, $"Invalid parameter format. Provide a JSON array of node specifications, each containing nodeId, x, and y", null);
                }

                // Later list entries win for the same node; earlier duplicates are skipped.
                var finalPositionIndexes = new Dictionary<Guid, int>();
                // This first pass looks at every entry before any move runs, so the later
                // duplicate is known while the earlier one is being processed. Null entries and
                // entries that do not parse are left out here; the loop below reports them.
                for (int i = 0; i < nodes.Count; i++)
                {
                    var nodeSpec = nodes[i];
                    if (nodeSpec != null
                        && !string.IsNullOrWhiteSpace(nodeSpec.NodeId)
                        && Guid.TryParse(nodeSpec.NodeId, out var indexedNodeGuid))
                    {
                        finalPositionIndexes[indexedNodeGuid] = i;
                    }
                }

                int specificationNumber = 0;
                // Batch the moves into one delayed graph execution.
                using (DynamoToolHelper.BeginDelayedGraphExecution())
                {
                    foreach (var nodeSpec in nodes)
                    {
                        try
                        {
                            specificationNumber++;
                            if (nodeSpec == null || string.IsNullOrWhiteSpace(nodeSpec.NodeId))
                            {
                                errors.Add($"Invalid node specification at index {specificationNumber}: {System.Text.Json.JsonSerializer.Serialize(nodeSpec)}");
                                continue;
                            }

                            if (!Guid.TryParse(nodeSpec.NodeId, out var nodeGuid))
                            {
                                errors.Add($"Invalid nodeId GUID: '{nodeSpec.NodeId}' at specification {specificationNumber}");
                                continue;
                            }

                            // Only the last entry for each GUID is applied; earlier duplicates are
                            // skipped without an error. For example, with entries A(10,10),
                            // B(5,5), A(20,20), the map holds A→2, so A moves to (20,20) at
                            // specification 3 and specification 1 is skipped. The lookup cannot
                            // miss, because every entry that reaches this point parsed to a GUID
                            // that the first pass recorded.
                            if (finalPositionIndexes[nodeGuid] != specificationNumber - 1)
                            {
                                continue;
                            }

                            // NaN or infinity would turn into text the position parser cannot take
                            // back, so such entries are rejected before the node is looked up.
                            if (!double.IsFinite(nodeSpec.X) || !double.IsFinite(nodeSpec.Y))
                            {
                                errors.Add($"Invalid position for node '{nodeSpec.NodeId}': x and y must be finite numbers at specification {specificationNumber}");
                                continue;
                            }

                            NodeModel moveTarget = DynamoToolHelper.FindNodeByGuid(nodeSpec.NodeId);
                            if (moveTarget == null)
                            {
                                // Notes, groups and annotations are not NodeModels; name the right tool in the error instead of reporting them as missing.
                                WorkspaceModel workspace = DynamoToolHelper.GetCurrentWorkspace();
                                // A GUID that is not a node is checked against notes and groups,
                                // so the error can name the right tool. With no workspace, both
                                // checks are false.
                                bool isNote = workspace?.Notes?.Any(n => n.GUID == nodeGuid) == true;
                                bool isGroup = workspace?.Annotations?.Any(g => g.GUID == nodeGuid) == true;
                                errors.Add(MissingMoveTargetMessage(nodeSpec.NodeId, specificationNumber, isNote, isGroup));
                                continue;
                            }

                            // Capture the current position to report and to compare against.
                            double previousX = moveTarget.X;
                            double previousY = moveTarget.Y;
                            var oldPosition = new Position(previousX, previousY);

                            // No-op moves do not create undo entries or mark the graph as changed.
                            if (Math.Abs(previousX - nodeSpec.X) <= 1e-6
                                && Math.Abs(previousY - nodeSpec.Y) <= 1e-6)
                            {
                                movedNodes.Add(new MoveNodeInfo
                                {
                                    NodeId = moveTarget.GUID.ToString(),
                                    OldPosition = oldPosition,
                                    NewPosition = new Position(previousX, previousY)
                                });
                                continue;
                            }

                            // X and Y arrive as one joined value for the parser's invariant-culture Parse.
                            string value = string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "{0};{1}",
                                nodeSpec.X,
                                nodeSpec.Y);

                            var command = new DynamoModel.UpdateModelValueCommand(
                                nodeGuid,
                                "Position",
                                value);

                            DynamoToolHelper.ExecuteCommand(command);

                            // Confirm the model actually reports the target position so failed updates do not return success.
                            if (Math.Abs(moveTarget.X - nodeSpec.X) > 1e-6
                                || Math.Abs(moveTarget.Y - nodeSpec.Y) > 1e-6)
                            {
                                // This tells "nothing happened" apart from "moved, but to a
                                // different spot", so the message names the actual cause.
                                bool unchanged = Math.Abs(moveTarget.X - previousX) <= 1e-6
                                    && Math.Abs(moveTarget.Y - previousY) <= 1e-6;
                                string cause = unchanged
                                    ? "position did not change"
                                    : "position did not match the target";
                                errors.Add(
                                    $"Failed to move node '{nodeSpec.NodeId}': {cause} " +
                                    $"(expected {nodeSpec.X};{nodeSpec.Y}, got {moveTarget.X};{moveTarget.Y}) at specification {specificationNumber}");
                                continue;
                            }

                            movedNodes.Add(new MoveNodeInfo
                            {
                                NodeId = moveTarget.GUID.ToString(),
                                OldPosition = oldPosition,
                                NewPosition = new Position(moveTarget.X, moveTarget.Y)
                            });
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Error moving node: {ex.Message} at specification {specificationNumber}");
                        }
                    }
                }

                var response = new MoveNodesResponse(errors.Count == 0,
                    errors.Count == 0 ? "All nodes moved successfully" : $"Moved {movedNodes.Count} nodes with {errors.Count} errors",
                    movedNodes);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                return new MoveNodesResponse(false, $"Error moving nodes: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Builds the failure message for a nodeId that resolved to no NodeModel, telling the caller what the
        /// GUID actually refers to: a note or a group is its own model type and belongs to a different tool.
        /// </summary>
        internal static string MissingMoveTargetMessage(string nodeId, int specification, bool isNote, bool isGroup)
        {
            if (isNote)
            {
                return $"'{nodeId}' is a note. move_nodes cannot move notes; use update_notes at specification {specification}";
            }
            if (isGroup)
            {
                return $"'{nodeId}' is a group. move_nodes cannot move groups at specification {specification}";
            }
            return $"Node not found: '{nodeId}' at specification {specification}";
        }

        /// <summary>
        /// Sets the level of a node's port at index (0-based)
        /// </summary>
        internal static NodePortListLevelResponse SetNodePortListAtLevelInternal(string nodeId, int portIndex, int level = 0)
        {
            var node = DynamoToolHelper.FindNodeByGuid(nodeId);
            if (node == null)
            {
                return new NodePortListLevelResponse(false, $"Node not found, are you sure it is in the current workspace?", null);
            }

            // Only the upper bound is checked here. A negative portIndex goes on to the indexer,
            // and the exception it throws there falls outside the try block below.
            if (node.InPorts.Count <= portIndex)
            {
                return new NodePortListLevelResponse(false, $"Node Port index outside range", null);
            }

            try
            {
                bool expandLevel = level > 0;
                (bool Success, string Message, string NewNodeValue, string OldNodeValue)? setNodePortMsg = null;
                // UseLevels is toggled only when it differs from the wanted state. A level of 0 or
                // below turns levels off, and anything above 0 turns them on.
                if (node.InPorts[portIndex].UseLevels != expandLevel)
                {
                    setNodePortMsg = SetNodePropertyInternal(node, "UseLevels", $"{portIndex}:{expandLevel}");
                }

                // ChangeLevel always runs when the level is positive, even if UseLevels was
                // already on. When both commands run, only the second result is reported.
                if (expandLevel)
                {
                    setNodePortMsg = SetNodePropertyInternal(node, "ChangeLevel", $"{portIndex}:{level}");
                }

                // A null result means neither command ran: levels were already off and the request
                // was for level 0 or below.
                if (setNodePortMsg is null)
                {
                    return new NodePortListLevelResponse(true, "Port list level already in the desired state, no change needed", null);
                }

                return new NodePortListLevelResponse(setNodePortMsg.Value.Success, setNodePortMsg.Value.Message, null);

            }
            catch (Exception ex)
            {
                return new NodePortListLevelResponse(false, $"Error setting node port list level: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Deletes a node from the current workspace
        /// </summary>
        internal static DeletionResponse DeleteNodeInternal(List<string> nodes)
        {
            var nodeIdList = new List<string>();
            var errors = new List<string>();
            
            try
            {
                if (nodes == null || nodes.Count == 0)
                {
                    return new DeletionResponse(false, "No node IDs provided or invalid format", null);
                }

                // Batch several node mutations into one delayed graph execution.
                using (DynamoToolHelper.BeginDelayedGraphExecution())
                {
                    // A duplicate ID in the list will find nothing the second time, because the
                    // first pass has already deleted the node, so it is reported as not found.
                    foreach (var nodeId in nodes)
                    {
                        if (string.IsNullOrWhiteSpace(nodeId))
                        {
                            errors.Add("Invalid node ID format: empty or whitespace");
                            continue;
                        }
                        
                        var nodeModel = DynamoToolHelper.FindNodeByGuid(nodeId);
                        if (nodeModel == null)
                        {
                            errors.Add($"Node with ID '{nodeId}' not found in the current workspace");
                            continue;
                        }
                        
                        // The command is built with the node's own GUID, not the input string. The
                        // string only has to be something FindNodeByGuid can resolve. The ID added
                        // to the result list is the caller's text as given.
                        var command = new DynamoModel.DeleteModelCommand(nodeModel.GUID);
                        DynamoToolHelper.ExecuteCommand(command);
                        nodeIdList.Add(nodeId);
                    }
                }

                // Schedule an async run when deleting nodes so dependent nodes update
                // without a separate tool call.
                if (nodeIdList.Count > 0)
                {
                    DynamoToolHelper.RequestGraphRun();
                }
                
                var response = new DeletionResponse(errors.Count == 0, 
                    errors.Count == 0 ? $"Node deleted successfully" : $"Could not delete all nodes {nodeIdList.Count} with {errors.Count} errors", 
                    nodeIdList);
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                return new DeletionResponse(false, $"Error deleting node: {ex.Message}", null);
            }
        }


        /// <summary>
        /// Selects one or more nodes  in the current workspace.
        /// </summary>
        internal static NodeSelectionResponse SelectNodesInternal(List<string> nodeIds)
        {
            var selectedNodeIds = new List<string>();
            try
            {
                if (nodeIds.Count == 0)
                {
                    return new NodeSelectionResponse(false, $"None of the workspace nodes are selected.");
                }
                
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return new NodeSelectionResponse(false, $"DynamoModel not available.");
                }

                var modelGuids = new List<Guid>();
                foreach (var nodeId in nodeIds)
                {
                    Guid.TryParse(nodeId, out Guid parsedGuid);
                    modelGuids.Add(parsedGuid);
                }

                // Execute SelectModelCommand to select nodes
                var selectCommand = new DynamoModel.SelectModelCommand(modelGuids, ModifierKeys.None);
                DynamoToolHelper.ExecuteCommand(selectCommand);

                // The count here is the number of IDs passed in, not the number of nodes that were
                // actually found and selected.
                if (modelGuids.Count > 0)
                {
                    return new NodeSelectionResponse(true, $"Selected {modelGuids.Count} Nodes");
                }
                else
                {
                    return new NodeSelectionResponse(false, $"None of the workspace nodes are Selected.");
                }

            }
            catch (Exception ex)
            {
                return new NodeSelectionResponse(false, $"Error during node selection: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets one or more node's properties from the current workspace.
        /// </summary>
        internal static NodePropertyResponse GetNodePropertyInternal(List<string> nodeIds)
        {
            if (nodeIds == null || nodeIds.Count == 0)
            {
                return new NodePropertyResponse(false, "nodeIds must be a non-empty array", null);
            }

            var nodePropInfoList = new List<NodePropertyInfo>();
            var errors = new List<string>();

            foreach (var nodeId in nodeIds)
            {
                NodeModel nodeModel;
                if (!Guid.TryParse(nodeId, out _))
                {
                    errors.Add($"Invalid nodeId GUID: '{nodeId}'");
                    continue;
                }
                nodeModel = DynamoToolHelper.FindNodeByGuid(nodeId);
                if (nodeModel == null)
                {
                    errors.Add($"Node not found: '{nodeId}'");
                    continue;
                }

                nodePropInfoList.Add(new NodePropertyInfo
                {
                    NodeId = nodeModel.GUID.ToString(),
                    CurrentNodeProperty = GetNodePropertyInternalHelper(nodeModel)
                });
            }

            var response = new NodePropertyResponse(errors.Count == 0,
                errors.Count == 0 ? $"Returned {nodePropInfoList.Count} node(s)" : $"{errors.Count} errors",
                nodePropInfoList);
            response.Errors.AddRange(errors);
            return response;
        }

        /// <summary>
        /// Sets properties on one or more nodes and returns prior-vs-current snapshots.
        /// </summary>
        internal static NodePropertyResponse SetNodePropertyInternal(List<Dynamo.MCP.Data.OutputModels.NodeProperty> nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return new NodePropertyResponse(false, "nodes must be a non-empty array", null);
            }

            var errors = new List<string>();
            var nodePropInfoList = new List<NodePropertyInfo>();
            // Batch the property changes into one delayed graph execution.
            using (DynamoToolHelper.BeginDelayedGraphExecution())
            {
                foreach (var node in nodes)
                {
                    if (node == null || string.IsNullOrWhiteSpace(node.NodeId))
                    {
                        errors.Add($"Missing nodeId");
                        continue;
                    }

                    if (!Guid.TryParse(node.NodeId, out _))
                    {
                        errors.Add($"Invalid nodeId GUID: '{node.NodeId}'");
                        continue;
                    }

                    var nodeModel = DynamoToolHelper.FindNodeByGuid(node.NodeId);
                    if (nodeModel == null)
                    {
                        errors.Add($"Node not found: '{node.NodeId}'");
                        continue;
                    }

                    var setNodePropMsg = SetNodePropertyInternalHelper(nodeModel, node);
                    if (setNodePropMsg.Item1)
                    {
                        nodePropInfoList.Add(setNodePropMsg.Item2);
                    }
                    else
                    {
                        errors.Add($"Failed to set property for node '{node.NodeId}': {setNodePropMsg.Item3}");
                    }
                }
            }

            if (nodePropInfoList.Count > 0)
            {
                DynamoToolHelper.RequestGraphRun();
            }

            var response = new NodePropertyResponse(errors.Count == 0,
                errors.Count == 0 ? "OK" : $"Set node property for {nodePropInfoList.Count} nodes with {errors.Count} errors",
                nodePropInfoList);
            response.Errors.AddRange(errors);
            return response;
        }

        /// <summary>
        /// Sets the engine on one or more Python nodes in the current workspace.
        /// Validates the engine name against PythonEngineManager.AvailableEngines and routes through
        /// DynamoModel.UpdateModelValueCommand so Ctrl+Z behaves normally.
        /// </summary>
        internal static SetPythonEngineResponse SetPythonEngineInternal(List<string> nodeIds, string engineName)
        {
            // Snapshot available engines once for the whole batch.
            var availableEngines = GetAvailablePythonEngineNames();
            var result = new SetPythonEngineResult { AvailableEngines = availableEngines };

            if (nodeIds == null || nodeIds.Count == 0)
            {
                return new SetPythonEngineResponse(false, "nodeIds must be a non-empty array", result);
            }

            if (string.IsNullOrWhiteSpace(engineName))
            {
                return new SetPythonEngineResponse(false, "engineName cannot be empty. Available engines: " + FormatEngineList(availableEngines), result);
            }

            var trimmedEngineName = engineName.Trim();
            // Engine names are compared ordinally after trimming, so the match is case-sensitive.
            // A name that differs only by case is rejected, and the available names are listed.
            if (!availableEngines.Contains(trimmedEngineName, System.StringComparer.Ordinal))
            {
                return new SetPythonEngineResponse(false,
                    $"Unknown Python engine '{trimmedEngineName}'. Available engines: {FormatEngineList(availableEngines)}", result);
            }

            var errors = new List<string>();
            var updatedNodes = new List<PythonEngineUpdateInfo>();

            // Single delayed execution for the whole batch so a multi-node loop pays one graph evaluation,
            // not one per node (mirrors SetNodePropertyInternal).
            using (DynamoToolHelper.BeginDelayedGraphExecution())
            {
                foreach (var nodeId in nodeIds)
                {
                    if (string.IsNullOrWhiteSpace(nodeId) || !Guid.TryParse(nodeId, out _))
                    {
                        errors.Add($"Invalid nodeId GUID: '{nodeId}'");
                        continue;
                    }

                    var nodeModel = DynamoToolHelper.FindNodeByGuid(nodeId);
                    if (nodeModel == null)
                    {
                        errors.Add($"Node not found: '{nodeId}'");
                        continue;
                    }

                    if (!TryGetPythonEngineProperty(nodeModel, out var engineProp))
                    {
                        errors.Add($"Node '{nodeId}' (type: {nodeModel.GetType().Name}) is not a Python node. " +
                                   "set_python_engine only targets Python Script / Python String nodes.");
                        continue;
                    }

                    var previousEngine = engineProp.GetValue(nodeModel)?.ToString();
                    try
                    {
                        // Undo-recorded via the model-update pipeline so Ctrl+Z restores the prior engine.
                        var command = new DynamoModel.UpdateModelValueCommand(
                            nodeModel.GUID,
                            "EngineName",
                            trimmedEngineName);

                        DynamoToolHelper.ExecuteCommand(command);

                        // Force core-model OnNodeModified so the engine change is picked up by the next run.
                        nodeModel.OnNodeModified(forceExecute: false);

                        // Read-back verification: the UpdateModelValueCommand path can resolve without
                        // mutating the node; checking for this prevents false-positive success.
                        var currentEngine = engineProp.GetValue(nodeModel)?.ToString();
                        if (!string.Equals(currentEngine, trimmedEngineName, StringComparison.Ordinal))
                        {
                            DynamoToolHelper.DynamoConsoleLog(
                                $"set_python_engine: UpdateModelValueCommand('EngineName', '{trimmedEngineName}') on node {nodeId} " +
                                $"(type: {nodeModel.GetType().Name}) did not take effect (read-back='{currentEngine ?? "<null>"}').");
                            errors.Add($"Failed to set engine on node '{nodeId}' (type: {nodeModel.GetType().Name}); " +
                                       $"EngineName still reads '{currentEngine ?? "<null>"}' instead of '{trimmedEngineName}'. " +
                                       "The node type did not accept the EngineName update.");
                            continue;
                        }

                        updatedNodes.Add(new PythonEngineUpdateInfo
                        {
                            NodeId = nodeModel.GUID.ToString(),
                            PreviousEngineName = previousEngine,
                            CurrentEngineName = currentEngine
                        });
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Failed to set engine on node '{nodeId}': {ex.Message}");
                    }
                }
            }

            // One async run request for the batch, not inside the per-node loop (mirrors SetNodePropertyInternal).
            if (updatedNodes.Count > 0)
            {
                DynamoToolHelper.RequestGraphRun();
            }

            result.Nodes = updatedNodes;
            var response = new SetPythonEngineResponse(
                errors.Count == 0,
                errors.Count == 0
                    ? $"Set Python engine '{trimmedEngineName}' on {updatedNodes.Count} node(s)"
                    : $"Set Python engine on {updatedNodes.Count} node(s) with {errors.Count} error(s)",
                result);
            response.Errors.AddRange(errors);
            return response;
        }

        /// <summary>
        /// Returns the names of the engines registered with PythonEngineManager, without duplicates or blanks.
        /// </summary>
        internal static List<string> GetAvailablePythonEngineNames()
        {
            var engines = PythonEngineManager.Instance?.AvailableEngines;
            if (engines == null || engines.Count == 0)
            {
                return new List<string>();
            }

            // Distinct so a duplicate "Name" registration doesn't list twice; null/empty filtered defensively so a misbehaving engine can't poison the list.
            return engines
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Name))
                .Select(e => e.Name)
                .Distinct(System.StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Reads the engine name of a Python node, or null for other nodes.
        /// </summary>
        internal static string GetNodeEngineName(NodeModel node)
        {
            if (!TryGetPythonEngineProperty(node, out var engineProp))
            {
                return null;
            }
            return engineProp.GetValue(node)?.ToString();
        }

        /// <summary>
        /// Resolves the public string "EngineName" property on a node.
        /// Returns false when it is missing — signals the node is not a Python node.
        /// </summary>
        private static bool TryGetPythonEngineProperty(NodeModel node, out System.Reflection.PropertyInfo engineProp)
        {
            engineProp = null;
            if (node == null)
            {
                return false;
            }

            // Only a public instance property named EngineName of type string counts. A node with
            // a non-string EngineName is treated as not a Python node.
            engineProp = node.GetType().GetProperty("EngineName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            return engineProp != null && engineProp.PropertyType == typeof(string);
        }

        private static string FormatEngineList(IReadOnlyCollection<string> availableEngines)
        {
            if (availableEngines == null || availableEngines.Count == 0)
            {
                return "(none loaded in this Dynamo session)";
            }
            return string.Join(", ", availableEngines);
        }

        /// <summary>
        /// Set node lacing strategy
        /// </summary>
        internal static NodeLacingResponse SetNodeLacingInternal(string nodeId, string lacingMode)
        {
            try
            {
                return SetNodeLacingInternalHelper(nodeId, lacingMode);
            }
            catch (Exception ex)
            {
                return new NodeLacingResponse(false, "Set node lacing failed: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Get node lacing strategy
        /// </summary>
        internal static NodeLacingResponse GetNodeLacingInternal(string nodeId)
        {
            try
            {
                return GetNodeLacingInternalHelper(nodeId);
            }
            catch (Exception ex)
            {
                return new NodeLacingResponse(false, "Get node lacing failed: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Renames an input node (Number, String, Code Block, File Path, ...) or a Watch node to a
        /// descriptive user-supplied name. Function nodes keep their default name so the graph clearly
        /// communicates the operation being performed; rename attempts on them are rejected.
        /// </summary>
        internal static RenameNodeResponse RenameNodeInternal(string nodeId, string newName)
        {
            if (string.IsNullOrWhiteSpace(nodeId))
            {
                return new RenameNodeResponse(false, "Node ID cannot be empty. Please provide a valid GUID string.", null);
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                return new RenameNodeResponse(false, "New name cannot be empty. Please provide a descriptive name for the node.", null);
            }

            if (!Guid.TryParse(nodeId, out var nodeGuid))
            {
                return new RenameNodeResponse(false, $"Invalid node ID format: '{nodeId}'", null);
            }

            var currentWorkspace = DynamoToolHelper.GetCurrentWorkspace();
            if (currentWorkspace == null)
            {
                return new RenameNodeResponse(false, "No workspace available", null);
            }

            var targetNode = currentWorkspace.Nodes.FirstOrDefault(n => n.GUID == nodeGuid);
            if (targetNode == null)
            {
                return new RenameNodeResponse(false, $"Node with ID '{nodeId}' not found", null);
            }

            if (!IsRenamableNode(targetNode))
            {
                return new RenameNodeResponse(
                    false,
                    $"Cannot rename node '{targetNode.Name}' (type: {targetNode.GetType().Name}). " +
                    "rename_node only supports input nodes (Number, String, Boolean, Code Block, File Path, Color, Date, etc.) " +
                    "and Watch nodes. Function nodes should keep their default name so the graph clearly communicates the operation being performed.",
                    null);
            }

            var renameResult = RenameNodeInternalHelper(targetNode, newName);
            if (!renameResult.Item1)
            {
                return new RenameNodeResponse(false, $"Failed to rename node: {renameResult.Item3}", null);
            }

            var renameInfo = new NodeNameUpdateInfo
            {
                NodeId = nodeId,
                OldName = renameResult.Item2,
                NewName = newName
            };

            return new RenameNodeResponse(true, $"Successfully renamed node from '{renameResult.Item2}' to '{newName}'", renameInfo);
        }

        // True when this is a node the agent is allowed to rename: every input node plus the Watch node.
        // Function nodes return false because renaming them adds noise.
        private static bool IsRenamableNode(NodeModel node)
        {
            // Any input node qualifies, plus Watch. Every other node, including function nodes, is
            // rejected before the rename command runs.
            return node.IsInputNode || node is CoreNodeModels.Watch;
        }

        // Restores the selection held before nodes were created, skipping nodes that are
        // no longer in the current workspace.
        private static void RestoreSelection(List<ISelectable> priorSelection)
        {
            try
            {
                var selection = DynamoSelection.Instance;
                if (selection == null)
                {
                    return;
                }

                selection.ClearSelection();

                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                foreach (var item in priorSelection)
                {
                    // Nodes deleted since the snapshot was taken are skipped so they do not come
                    // back into the selection. Items that are not nodes are always re-added. If
                    // there is no workspace, every node is skipped.
                    if (item is NodeModel node && (workspace == null || !workspace.Nodes.Contains(node)))
                    {
                        continue;
                    }

                    selection.Selection.Add((ISelectable)item);
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged only. Restoring the selection is cosmetic and must not
                // turn a successful creation into an error.
                DynamoToolHelper.DynamoConsoleLog($"Failed to restore selection after creating nodes: {ex.Message}", true);
            }
        }

        // Creates a node from the workspace node search and applies the optional
        // initialValue. On success it returns the serialized node details in NodeInfo,
        // along with any non-blocking initialValue error in initialValueError.
        private static (bool Success, NodeInfo NodeInfo, string Message) CreateNodeInternal(string creationName, double x, double y, string initialValue, out string initialValueError, string customName = null)
        {
            initialValueError = null;
            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                if (dynamoModel == null)
                {
                    return (false, null, "DynamoModel not available");
                }

                // Generate a new GUID for the node
                var nodeGuid = Guid.NewGuid();

                NodeModel nodeModel = null;

                if (dynamoModel.SearchModel != null)
                {
                    // Search entries are matched case-insensitively, and only visible ones count.
                    // On a match, the entry's own casing of the creation name is passed on, not
                    // the caller's.
                    var entry = dynamoModel.SearchModel.Entries.FirstOrDefault(
                        entry => entry.IsVisibleInSearch &&
                                 string.Equals(entry.CreationName, creationName, System.StringComparison.OrdinalIgnoreCase));

                    if (entry != null)
                    {
                        nodeModel = DynamoToolHelper.CreateNodeInstance(dynamoModel, nodeGuid, entry.CreationName);
                    }
                }

                // Fall back to a direct node instance for node types that are valid but
                // not currently represented in the visible search entries.
                if (nodeModel == null)
                {
                    nodeModel = DynamoToolHelper.CreateNodeInstance(dynamoModel, nodeGuid, creationName);
                }

                if (nodeModel == null)
                {
                    return (false, null, $"Node name '{creationName}' not found");
                }

                // Set the initial position
                nodeModel.X = x;
                nodeModel.Y = y;

                // The created node is looked up again by the GUID made here. If the command did
                // not add it to the current workspace, the creation fails instead of returning
                // details for a node that is not there.
                var command = new DynamoModel.CreateNodeCommand(nodeModel, x, y, false, false);
                DynamoToolHelper.ExecuteCommand(command);

                var createdNode = DynamoToolHelper.FindNodeByGuid(nodeGuid.ToString());
                if (createdNode == null)
                {
                    return (false, null, $"Node '{creationName}' was created but could not be resolved in the workspace.");
                }

                // Optional user-driven rename (only for node types that allow it (input nodes, watch)).
                // Rename is best-effort: if the node type can't be renamed, we already created the node with its
                // default name and silently keep going rather than turning a successful creation into a failure.
                string resultName = createdNode.Name ?? "Unnamed";
                // The rename is skipped when the name is already the default. A failed or
                // disallowed rename keeps the default name and is not reported as an error.
                if (!string.IsNullOrEmpty(customName) && customName != createdNode.Name)
                {
                    if (IsRenamableNode(createdNode))
                    {
                        var renameResult = RenameNodeInternalHelper(createdNode, customName);
                        if (renameResult.Item1)
                        {
                            resultName = customName;
                        }
                    }
                }

                // Build the NodeInfo from the node current state so the AI can chain subsequent tool calls.
                string resolvedInitialValue = initialValue;

                // Dropdown nodes cannot accept the plain value update used for ordinary nodes; populate their
                // items first so initialValue can select the matching item.
                var dropDownSelection = TryApplyDropDownDefault(createdNode, initialValue);
                if (dropDownSelection != null)
                {
                    resolvedInitialValue = dropDownSelection;
                }
                else if (!string.IsNullOrEmpty(initialValue) && !IsDropDownNode(createdNode, out _))
                {
                    // Dispatch through the shared set-value path used by set_node_value;
                    // dropdowns are skipped because that path does not populate their items.
                    var setResult = SetNodeValueInternalHelper(createdNode.GUID.ToString(), initialValue, offerScriptReview: false);
                    // NodeValue is null on failure, so the reported InitialValue becomes null
                    // whenever the value could not be applied.
                    resolvedInitialValue = setResult.NodeValue;
                    if (!setResult.Success)
                    {
                        // The node was created, but its requested initial value could not be fully applied.
                        initialValueError = setResult.Message;
                        DynamoToolHelper.DynamoConsoleLog(
                            $"CreateNodeInternal: node '{creationName}' ({nodeGuid}) was created but initialValue '{initialValue}' could not be applied: {setResult.Message}");
                    }
                }

                var nodeInfo = new NodeInfo
                {
                    NodeIdentifier = new NodeIdentifier
                    {
                        NodeId = nodeGuid.ToString(),
                        CreationName = creationName,
                        NodeType = createdNode.GetType().Name,
                        NodeName = resultName
                    },
                    Position = new Position
                    {
                        X = x,
                        Y = y
                    },
                    InitialValue = resolvedInitialValue,
                    InputPorts = createdNode.ToInputPortInfos(includeDataType: false, includePortType: false),
                    OutputPorts = createdNode.ToOutputPortInfos(includeDataType: false, includePortType: false)
                };

                return (true, nodeInfo, "");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Validates if the value is valid for the node
        /// </summary>
        private static bool ValidateValue(string nodeName, string value)
        {
            // Slider names are matched by name text. "Integer Slider" accepts any long, and
            // "Number" or "Number Slider" accept any double in the current culture. Every other
            // node passes this check.
            if (nodeName.Contains("Integer Slider"))
            {
                return long.TryParse(value, out _);
            }

            if (nodeName == "Number Slider" || nodeName == "Number")
            {
                return double.TryParse(value, out _);
            }

            return true;
        }

        /// <summary>
        /// Set the node with the property
        /// </summary>
        private static (bool Success, string Message, string NodeValue, string OldValue) SetNodePropertyInternal(NodeModel? nodeModel, string propertyName, string value)
        {
            // Validate node existence when the requested node is not present in the current graph.
            if (nodeModel == null)
            {
                return (false, "Node not found, are you sure it is on the current workspace?", null, null);
            }

            string nodeId = nodeModel.GUID.ToString();
            string nodeName = nodeModel.Name;
            string nodeValue = "";

            // The old value is read by reflection on the given property name. If the type has no
            // such property, the old value is reported as an empty string, and a property holding
            // null is reported as "null".
            var prop = nodeModel.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                nodeValue = prop?.GetValue(nodeModel)?.ToString() ?? "null";
            }

            string oldValue = nodeValue;

            var valueValidation = ValidateValue(nodeName, value);
            if (!valueValidation)
            {
                return (false, "Value '" + value + "' is not valid for node of type " + nodeName, nodeValue, oldValue);
            }

            try
            {
                // Update value
                nodeValue = value;

                // Use the Dynamo command system - execute through workspace command queue
                var command = new DynamoModel.UpdateModelValueCommand(nodeModel.GUID, propertyName, value);
                DynamoToolHelper.ExecuteCommand(command);

                // Ensure Python script content changes trigger Dynamo graph recalculation immediately,
                // regardless of whether the model update occurs on the dispatcher thread.
                if (string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal)
                    || string.Equals(propertyName, "Code", System.StringComparison.Ordinal))
                {
                    // Core-model OnNodeModified always sets RequestRun regardless of the host UI dispatch path.
                    nodeModel.OnNodeModified(forceExecute: false);
                }

                return (true, $"Set node {nodeId} value to '{nodeValue}'", nodeValue, oldValue);
            }
            catch (Exception ex)
            {
                return (false, "Error updating node value: " + ex.Message, nodeValue, oldValue);
            }
        }

        /// <summary>
        /// Whether a node's value can be set through a property-update command, as resolved by
        /// <see cref="NodeValueReader"/>. <paramref name="reason"/> explains why not.
        /// </summary>
        private static bool CanSetNodeValue(NodeModel nodeModel, out string propertyName, out string reason)
        {
            // The resolver's own reason overwrites the out value that TryResolve set. Only
            // NotEditableReason reaches the caller.
            var resolution = NodeValueReader.TryResolve(nodeModel, out reason);
            propertyName = resolution.WriteKey;
            reason = resolution.NotEditableReason;

            if (!resolution.IsEditable)
            {
                // With no reason from the resolver, the fallback message points the caller at the
                // node's inputs, giving the number of in-ports.
                if (string.IsNullOrEmpty(reason))
                {
                    reason = $"it has {nodeModel.InPorts.Count} InPorts, try connecting the respective ports instead.";
                }
                return false;
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                // Resolved as editable but has no scalar property key — this is the dropdown path, which
                // the caller routes away before asking. Reported defensively so a future caller that misses
                // the route still fails loudly instead of writing a null property name.
                reason = "this dropdown is written through the dropdown selection path, not a property key.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The "set a node's value" core shared by the <c>set_node_value</c> tool and the
        /// node-creation <c>initialValue</c> path. It validates, routes dropdown nodes through
        /// selection, and resolves the node's editable property with NodeValueReader.
        /// </summary>
        /// <param name="offerScriptReview">True from the <c>set_node_value</c> call path; false from
        /// the node-creation path. Gates the script-changed review notification only — the script
        /// write itself is unaffected.</param>
        private static SetValueOutcome SetNodeValueInternalHelper(string nodeId, string value, bool offerScriptReview = true)
        {
            // A whitespace-only value is rejected, so an empty script or empty string can never be
            // written through this path.
            if (string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(value))
            {
                return SetValueOutcome.Fail("Invalid nodeId or value provided");
            }

            var nodeModel = DynamoToolHelper.FindNodeByGuid(nodeId);
            if (nodeModel == null)
            {
                return SetValueOutcome.Fail($"Node '{nodeId}' not found in the current workspace. It may have been deleted, or a different workspace is open — re-locate it by name with get_workspace_info. Do not rebuild the graph.");
            }

            // Dropdown nodes hold a list of items; their selection is written through the dropdown path.
            if (IsDropDownNode(nodeModel, out _))
            {
                return SetDropDownValueInternalHelper(nodeModel, nodeId, value);
            }

            string propertyName;
            string targetType;
            if (!CanSetNodeValue(nodeModel, out propertyName, out targetType))
            {
                return SetValueOutcome.Fail($"Cannot set value for node {nodeId}: {targetType}");
            }

            // Reject pyRevit-style Python scripts before any model update happens.
            if (string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal))
            {
                var preflight = PythonScriptValidator.Validate(value);
                if (preflight.Count > 0)
                {
                    Analytics.TrackEvent(
                        Actions.Search,
                        "MCP",
                        "set_node_value_pyrevit_blocked",
                        preflight.Count);
                    string findings = string.Join(System.Environment.NewLine, preflight.Select(f => "- " + f.Message));
                    DynamoToolHelper.DynamoConsoleLog(
                        $"set_node_value blocked for Python node '{nodeId}': pyRevit-style script rejected.");
                    return SetValueOutcome.Fail(
                        "Script uses pyRevit-style Python, which is not supported by the Dynamo Python runtime. "
                        + "Rewrite the script using Dynamo-style Python (e.g. "
                        + "'import clr; clr.AddReference(\"RevitAPI\"); from Autodesk.Revit.DB import ...; "
                        + "doc = DocumentManager.Instance.CurrentDBDocument; OUT = IN[0]'). Details: " + findings);
                }
            }

            // Preview colours are written as an RGBA value through their own path.
            if (string.Equals(propertyName, "DsColor", System.StringComparison.Ordinal))
            {
                return SetColorPaletteValue(nodeModel, nodeId, value);
            }

            // Snapshot the connectors touching this node before a write that recomputes its ports,
            // so connectors the write drops can be reported.
            bool tracksPortRecompute = TracksPortRecomputingWrite(propertyName);
            var wiresBefore = tracksPortRecompute ? SnapshotWiresTouching(nodeModel) : null;

            // Snapshot a Python Script node's current script before the write.
            string oldValue = null;
            if (string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal))
            {
                // An empty string replaces null so that oldValue is non-null for every
                // ScriptContent write. The unchanged-script shortcut below depends on that.
                oldValue = PythonScriptWriteGuard.ReadScript(nodeModel) ?? string.Empty;
            }

            // Stamp the authorship marker on scripted nodes (ScriptContent for Python Script
            // nodes, Code for code nodes); the stamped payload is what gets written.
            AaAuthorshipMarker.StampResult markerStamp = null;
            if (string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal)
                || string.Equals(propertyName, "Code", System.StringComparison.Ordinal))
            {
                var scriptKind = string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal)
                    ? AaAuthorshipMarker.ScriptKind.Python
                    : AaAuthorshipMarker.ScriptKind.CodeBlock;
                // The marker is stamped with local time, and the stamped text replaces value. From
                // here on, every comparison and write uses the stamped payload, not the caller's
                // text.
                markerStamp = AaAuthorshipMarker.Stamp(value, scriptKind, DateTime.Now);
                value = markerStamp.Content;
            }

            // Refuse writes to a Python script that the ownership guard does not allow.
            if (string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal))
            {
                // Ownership is checked against the stamped payload, after the marker is added, so
                // the guard sees exactly what would be written.
                var compileGuard = PythonScriptWriteGuard.CheckOwnership(nodeModel, value);
                if (!compileGuard.CanWrite)
                {
                    return SetValueOutcome.Fail(compileGuard.Message, oldValue, errorCode: compileGuard.ErrorCode);
                }
            }

            (bool Success, string Message, string NodeValue, string OldValue) setNodePropMsg;
            // oldValue is non-null only for ScriptContent, so this shortcut applies only to Python
            // scripts whose stamped text equals the current script. No command runs, and no undo
            // entry is made.
            if (oldValue != null && string.Equals(oldValue, value, System.StringComparison.Ordinal))
            {
                // Writes that leave the script unchanged still succeed with an unchanged value payload.
                setNodePropMsg = (true, $"Set node {nodeId} value to '{value}'", value, oldValue);
            }
            else
            {
                setNodePropMsg = SetNodePropertyInternal(nodeModel, propertyName, value);
            }

            // The write reported success, but the node may hold a script that is not the
            // written one; report that plainly instead of trusting the success.
            if (setNodePropMsg.Success
                && string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal))
            {
                // The mismatch check also runs after the no-op shortcut, so a reported success
                // always means the node holds the stamped payload.
                var mismatch = PythonScriptWriteGuard.FailIfScriptMismatch(nodeModel, value);
                if (!mismatch.CanWrite)
                {
                    return SetValueOutcome.Fail(
                        mismatch.Message,
                        oldValue,
                        errorCode: mismatch.ErrorCode);
                }
            }

            // The marker event is sent only after a successful write. Replaced tells a refreshed
            // marker apart from a newly added one.
            if (markerStamp != null && setNodePropMsg.Success)
            {
                Analytics.TrackEvent(
                    Actions.Search,
                    "MCP",
                    markerStamp.Replaced ? "set_node_value_marker_refreshed" : "set_node_value_marker_added",
                    1);
            }

            // Offer a review of a changed script after a successful write, except on the
            // node-creation path (offerScriptReview == false).
            if (offerScriptReview && setNodePropMsg.Success
                && string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal)
                && PythonScriptWriteGuard.ShouldOfferScriptReview(
                    oldValue,
                    value,
                    () => PythonScriptWriteGuard.ReadNewNodeTemplate(nodeModel)))
            {
                PythonScriptWriteGuard.NotifyScriptChangeReview(nodeModel, oldValue, value);
            }

            // Only script and code writes require a graph run afterwards.
            bool runRequired = setNodePropMsg.Success && RequiresRunAfterWrite(propertyName);

            // Diff the connectors against the snapshot: anything present before but not after
            // was dropped by the write.
            List<DroppedConnectorInfo> dropped = null;
            if (setNodePropMsg.Success && tracksPortRecompute)
            {
                dropped = ToDroppedConnectorInfos(
                    CodeEditWireDiff.FindDropped(
                        nodeModel.GUID.ToString(),
                        wiresBefore,
                        SnapshotWiresTouching(nodeModel)));
            }

            // For scripts, the old value comes from the snapshot taken here. For other properties,
            // it is the value that SetNodePropertyInternal read by reflection.
            return new SetValueOutcome(setNodePropMsg.Success, setNodePropMsg.Message, setNodePropMsg.NodeValue, runRequired, OldValue: oldValue ?? setNodePropMsg.OldValue, DroppedConnectors: dropped);
        }

        /// <summary>
        /// Restores a Python Script node's previous script, but only when the node still holds
        /// the script the caller expects to replace.
        /// </summary>
        internal static NodeUpdateResponse RevertPythonScriptInternal(string nodeId, string expectedCurrent, string restoreTo)
        {
            // Empty strings are allowed for expectedCurrent and restoreTo, but null is not.
            // Restoring an empty script is therefore a valid request.
            if (string.IsNullOrWhiteSpace(nodeId) || expectedCurrent == null || restoreTo == null)
            {
                return new NodeUpdateResponse(false, "nodeId, expectedCurrent, and restoreTo are required.", null);
            }

            var nodeModel = DynamoToolHelper.FindNodeByGuid(nodeId);
            if (nodeModel == null)
            {
                return new NodeUpdateResponse(false, $"Node '{nodeId}' not found in the current workspace.", null);
            }

            string currentScript = PythonScriptWriteGuard.ReadScript(nodeModel);
            if (currentScript == null)
            {
                return new NodeUpdateResponse(false, $"Node '{nodeId}' is not a Python Script node.", null);
            }

            // This is a compare-and-swap: the restore goes ahead only when the node still holds
            // exactly the script the caller last saw, compared ordinally. Otherwise the node is
            // left untouched.
            if (!string.Equals(currentScript, expectedCurrent, System.StringComparison.Ordinal))
            {
                return new NodeUpdateResponse(false, "The script on the node does not match expectedCurrent, so it was left unchanged. Read the script again and retry with the text that is actually there.", null);
            }

            var ownership = PythonScriptWriteGuard.CheckOwnership(nodeModel, restoreTo);
            if (!ownership.CanWrite)
            {
                return new NodeUpdateResponse(false, ownership.Message, null) { ErrorCode = ownership.ErrorCode };
            }

            // No authorship marker is stamped on this path. restoreTo is written exactly as given,
            // so the mismatch check below compares against that same text.
            var restoreResult = SetNodePropertyInternal(nodeModel, "ScriptContent", restoreTo);
            if (!restoreResult.Success)
            {
                return new NodeUpdateResponse(false, restoreResult.Message, null);
            }

            var mismatch = PythonScriptWriteGuard.FailIfScriptMismatch(nodeModel, restoreTo);
            if (!mismatch.CanWrite)
            {
                return new NodeUpdateResponse(false, mismatch.Message, null) { ErrorCode = mismatch.ErrorCode };
            }

            return new NodeUpdateResponse(true, "Restored the previous Python script.", new List<NodeUpdateInfo>
            {
                new NodeUpdateInfo
                {
                    NodeId = nodeModel.GUID.ToString(),
                    OldValue = expectedCurrent,
                    NewValue = restoreTo,
                    RunRequired = true
                }
            });
        }

        // Code writes recompute the node's ports and may drop connectors.
        private static bool TracksPortRecomputingWrite(string propertyName)
        {
            return string.Equals(propertyName, "Code", System.StringComparison.Ordinal);
        }

        // Script and code writes require a graph run afterwards.
        private static bool RequiresRunAfterWrite(string propertyName)
        {
            return string.Equals(propertyName, "ScriptContent", System.StringComparison.Ordinal)
                || string.Equals(propertyName, "Code", System.StringComparison.Ordinal);
        }

        // Lists every connector that starts or ends at the given node.
        private static List<TouchingWire> SnapshotWiresTouching(NodeModel node)
        {
            string nodeId = node.GUID.ToString();
            var wires = new List<TouchingWire>();
            foreach (ConnectorModel connector in DynamoToolHelper.GetAllConnectors())
            {
                // Connectors with a missing end are skipped, because both end node IDs are needed
                // to identify the wire in the diff.
                if (connector?.Start?.Owner == null || connector.End?.Owner == null)
                {
                    continue;
                }

                string startNodeId = connector.Start.Owner.GUID.ToString();
                string endNodeId = connector.End.Owner.GUID.ToString();
                // The ID comparison ignores case, so GUID strings formatted in either case still
                // match.
                if (string.Equals(startNodeId, nodeId, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(endNodeId, nodeId, System.StringComparison.OrdinalIgnoreCase))
                {
                    wires.Add(new TouchingWire(
                        connector.GUID.ToString(),
                        new WireEnd(startNodeId, connector.Start.Index, PortMatchName(connector.Start)),
                        new WireEnd(endNodeId, connector.End.Index, PortMatchName(connector.End))));
                }
            }

            return wires;
        }

        // The name used to match a port across a write: input ports prefer the tooltip,
        // output ports prefer the name.
        private static string PortMatchName(PortModel port)
        {
            if (port == null)
            {
                return string.Empty;
            }

            if (port.PortType == PortType.Input)
            {
                // For input ports, the tooltip is used before the name; for output ports, the name
                // is used before the tooltip. A port with neither gives an empty string instead of
                // null.
                return port.ToolTip ?? port.Name ?? string.Empty;
            }

            return string.IsNullOrEmpty(port.Name) ? port.ToolTip ?? string.Empty : port.Name;
        }

        private static List<DroppedConnectorInfo> ToDroppedConnectorInfos(IReadOnlyList<DroppedWire> dropped)
        {
            var infos = new List<DroppedConnectorInfo>(dropped.Count);
            foreach (var wire in dropped)
            {
                infos.Add(new DroppedConnectorInfo
                {
                    ConnectorId = wire.ConnectorId,
                    SourceNodeId = wire.SourceNodeId,
                    SourcePortIndex = wire.SourcePortIndex,
                    SourcePortName = wire.SourcePortName,
                    TargetNodeId = wire.TargetNodeId,
                    TargetPortIndex = wire.TargetPortIndex,
                    TargetPortName = wire.TargetPortName,
                    Reason = wire.Reason
                });
            }

            return infos;
        }

        /// <summary>
        /// The outcome of setting a node's value, carrying everything a caller needs to build its own
        /// response: the node's resulting value (<see cref="NodeValue"/>) and whether a graph run is
        /// required afterwards (<see cref="RunRequired"/>). It also records the node's prior value
        /// (<see cref="OldValue"/>), the connectors the write severed (<see cref="DroppedConnectors"/>),
        /// and whether the graph changed despite a failed write.
        /// </summary>
        private sealed record SetValueOutcome(bool Success, string Message, string NodeValue, bool RunRequired, string OldValue = null, bool GraphMutatedOnFailure = false, List<DroppedConnectorInfo> DroppedConnectors = null, string ErrorCode = null)
        {
            /// <summary>A failed set with a reason.</summary>
            public static SetValueOutcome Fail(string message, string oldValue = null, bool graphMutated = false, string errorCode = null) => new SetValueOutcome(false, message, null, false, oldValue, graphMutated, ErrorCode: errorCode);
        }

        // Writes an RGBA colour to a node's DsColor property and verifies it by reading it back.
        private static SetValueOutcome SetColorPaletteValue(NodeModel nodeModel, string nodeId, string value)
        {
            // The parsed components are formatted back through FormatRgba. The read-back below
            // compares against that normalized form, not the caller's raw text.
            if (!NodeValueFormatter.TryParseRgba(value, out int r, out int g, out int b, out int a, out string parseError))
            {
                return SetValueOutcome.Fail($"Invalid colour for node {nodeId}: {parseError}");
            }

            string wireValue = NodeValueFormatter.FormatRgba(r, g, b, a);

            // Keep a reference to the property info (when present) for read-back below.
            var colourProp = nodeModel.GetType().GetProperty("DsColor");

            string oldValue = NodeValueReader.FormatColor(colourProp?.GetValue(nodeModel));

            try
            {
                var command = new DynamoModel.UpdateModelValueCommand(nodeModel.GUID, "DsColor", wireValue);
                DynamoToolHelper.ExecuteCommand(command);
            }
            catch (Exception ex)
            {
                // Surface a clear failure rather than lying about success.
                return SetValueOutcome.Fail($"Error updating colour: {ex.Message}", oldValue: oldValue);
            }

            // Read-back verification: without this, the tool could report success over an unchanged colour.
            string currentValue = NodeValueReader.FormatColor(colourProp?.GetValue(nodeModel));
            if (!string.Equals(currentValue, wireValue, System.StringComparison.Ordinal))
            {
                return SetValueOutcome.Fail($"Failed to apply colour '{wireValue}' to node {nodeId}; the node reports '{currentValue}' after the update.", oldValue: oldValue);
            }

            return new SetValueOutcome(true, $"Set node {nodeId} colour to '{wireValue}'", wireValue, false, OldValue: oldValue);
        }

        /// <summary>
        /// Get a node's property for a given node
        /// </summary>
        internal static Dynamo.MCP.Data.OutputModels.NodeProperty GetNodePropertyInternalHelper(NodeModel node, bool includeEngineName = true)
        {
            return new Dynamo.MCP.Data.OutputModels.NodeProperty
            {
                IsVisible = node.IsVisible,
                IsFrozen = node.IsFrozen,
                DisplayLabels = node.DisplayLabels,
                PreviewPinned = node.PreviewPinned,
                IsSetAsInput = node.IsSetAsInput,
                IsSetAsOutput = node.IsSetAsOutput,

                // Included so callers can verify whether a node is a Python node and which engine it uses
                // (null for non-Python nodes).
                EngineName = includeEngineName ? GetNodeEngineName ( node ) : null
            };
        }

        /// <summary>
        /// Set a node's property for a given node
        /// </summary>
        private static (bool Success, NodePropertyInfo? NodePropertyInfo, string Message) SetNodePropertyInternalHelper(NodeModel updatedNode, Dynamo.MCP.Data.OutputModels.NodeProperty node)
        {

            try
            {
                // Engine name change goes through SetPythonEngineInternal, not SetNodePropertyInternal, so callers
                // get a clear error instead of a silently ignored assignment.
                if (!string.IsNullOrWhiteSpace(node.EngineName))
                {
                    var requestedEngineName = node.EngineName.Trim();
                    var currentEngineName = GetNodeEngineName(updatedNode);
                    if (currentEngineName == null)
                    {
                        return (false, null, "engineName is not applicable to this node type; it only applies to Python nodes.");
                    }
                    if (!string.Equals(currentEngineName, requestedEngineName, System.StringComparison.Ordinal))
                    {
                        return (false, null, "engineName cannot be changed via set_node_property. Use set_python_engine to change a Python node's engine.");
                    }
                }

                // Capture prior property values
                var oldNodeProp = GetNodePropertyInternalHelper(updatedNode);

                // IsVisible goes through the command queue; the remaining properties are set directly.
                if (node.IsVisible.HasValue)
                {
                    var command = new DynamoModel.UpdateModelValueCommand(updatedNode.GUID, "IsVisible", node.IsVisible.Value.ToString());
                    DynamoToolHelper.ExecuteCommand(command);
                }
                // These are assigned directly, not through a command, so they create no undo
                // entries from this code.
                updatedNode.IsFrozen = (node.IsFrozen ?? updatedNode.IsFrozen);
                updatedNode.DisplayLabels = (node.DisplayLabels ?? updatedNode.DisplayLabels);
                updatedNode.PreviewPinned = (node.PreviewPinned ?? updatedNode.PreviewPinned);
                updatedNode.IsSetAsInput = (node.IsSetAsInput ?? updatedNode.IsSetAsInput);
                updatedNode.IsSetAsOutput = (node.IsSetAsOutput ?? updatedNode.IsSetAsOutput);

                var newNodeProp = GetNodePropertyInternalHelper(updatedNode);
                var returnMessage = new NodePropertyInfo
                {
                    NodeId = updatedNode.GUID.ToString(),
                    PreviousNodeProperty = oldNodeProp,
                    CurrentNodeProperty = newNodeProp
                };
                return (true, returnMessage, "");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        #region Lacing Helpers
        private static bool InitializeNodeForLacing(string nodeId, out NodeModel nodeModel, out NodeLacingResponse? errorResponse)
        {
            // The out values are set before the try, so every return path leaves them assigned.
            nodeModel = null;
            errorResponse = null;

            try
            {
                // Find the node
                nodeModel = DynamoToolHelper.FindNodeByGuid(nodeId);
                if (nodeModel == null)
                {
                    errorResponse = new NodeLacingResponse(false, $"Node not found with GUID: {nodeId}", null);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorResponse = new NodeLacingResponse(false, $"Failed to find node: {ex.Message}", null);
                return false;
            }
        }

        /// <summary>
        /// Internal helper to apply lacing strategy to specified nodes
        /// </summary>
        private static NodeLacingResponse SetNodeLacingInternalHelper(
            string nodeId,
            string lacingStrategy)
        {
            NodeModel? nodeModel;
            NodeLacingResponse? errorResponse;
            // On failure, errorResponse is always set and is returned as the response.
            if (!InitializeNodeForLacing(nodeId, out nodeModel, out errorResponse))
            {
                return errorResponse;
            }
            try
            {
                // Parsing ignores case. Enum.TryParse also accepts numeric strings, so a number
                // that is not a defined member gets through this check.
                if (!Enum.TryParse<LacingStrategy>(lacingStrategy, ignoreCase: true, out var strategy))
                {
                    return new NodeLacingResponse(false,

                        $"Invalid lacing strategy: {lacingStrategy}. Valid options: Auto, Shortest, Longest, CrossProduct", null);
                }

                // Check if the node already has the desired lacing strategy
                if (nodeModel.ArgumentLacing == strategy)
                {
                    var alreadySetInfo = new NodeLacingInfo
                    {
                        NodeIdentifier = new NodeIdentifier
                        {
                            NodeId = nodeId,
                            NodeName = nodeModel.Name
                        },
                        CurrentLacingStrategy = strategy.ToString(),
                    };

                    return new NodeLacingResponse(true, $"Node already has {lacingStrategy} lacing - no change needed", alreadySetInfo);
                }

                // Check if the node supports lacing operations
                if (!SupportsLacingOperations(nodeModel))
                {
                    return new NodeLacingResponse(false,
                        $"Node '{nodeModel.Name}' does not support lacing operations", null);
                }

                var command = new DynamoModel.UpdateModelValueCommand(nodeModel.GUID, "ArgumentLacing", strategy.ToString());
                DynamoToolHelper.ExecuteCommand(command);

                var nodeLacingInfo = new NodeLacingInfo
                {
                    NodeIdentifier = new NodeIdentifier
                    {
                        NodeId = nodeId,
                        NodeName = nodeModel.Name
                    },
                    CurrentLacingStrategy = strategy.ToString(),
                };

                var response = new NodeLacingResponse(true, $"Successfully applied {lacingStrategy} lacing to node '{nodeModel.Name}'", nodeLacingInfo);
                return response;
            }
            catch (Exception ex)
            {
                return new NodeLacingResponse(false,
                    $"Failed to apply lacing strategy: {ex.Message}", null);
            }
        }
        /// <summary>
        /// Internal helper method to get node lacing strategy
        /// </summary>
        private static NodeLacingResponse GetNodeLacingInternalHelper(string nodeId)
        {
            NodeModel? nodeModel;
            NodeLacingResponse? errorResponse;
            if (!InitializeNodeForLacing(nodeId, out nodeModel, out errorResponse))
            {
                return errorResponse;
            }

            try
            {
                var nodeLacingInfo = new NodeLacingInfo
                {
                    NodeIdentifier = new NodeIdentifier
                    {
                        NodeId = nodeId,
                        NodeName = nodeModel.Name
                    },
                    CurrentLacingStrategy = nodeModel.ArgumentLacing.ToString(),
                };

                var response = new NodeLacingResponse(true, $"Current lacing strategy for node '{nodeModel.Name}': {nodeModel.ArgumentLacing}", nodeLacingInfo);
                return response;
            }
            catch (Exception ex)
            {
                return new NodeLacingResponse(false,
                    $"Failed to retrieve lacing strategy: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Check if a node supports lacing operations
        /// </summary>
        private static bool SupportsLacingOperations(NodeModel nodeModel)
        {
            // Nodes whose lacing is disabled do not support lacing operations.
            return nodeModel.ArgumentLacing != LacingStrategy.Disabled;
        }

        #endregion

        #region Rename Node Helpers

        /// <summary>
        /// Internal helper method to perform the actual node rename operation
        /// </summary>
        private static (bool Success, string OldName, string ErrorMessage) RenameNodeInternalHelper(NodeModel node, string newName)
        {
            try
            {
                // Store the old name before making changes
                string oldName = node.Name ?? "Unnamed";

                // Rename through the command queue
                var command = new DynamoModel.UpdateModelValueCommand(node.GUID, "Name", newName);
                DynamoToolHelper.ExecuteCommand(command);

                return (true, oldName, "");
            }
            catch (Exception ex)
            {
                return (false, "", ex.Message);
            }
        }

        #endregion

        #region Dropdown Helpers

        /// <summary>
        /// Whether a node is a dropdown node — one carrying a <c>SelectedIndex</c> and an <c>Items</c>
        /// property that derives from DSDropDownBase or SelectionBase&lt;T&gt;, or exposes a population method.
        /// Returns the <c>Items</c> property info for the caller.
        /// </summary>
        internal static bool IsDropDownNode(NodeModel node, out PropertyInfo? itemsProp)
        {
            itemsProp = null;
            if (node == null)
            {
                return false;
            }

            var type = node.GetType();
            // Both SelectedIndex and Items must exist. Without either one, the node is not treated
            // as a dropdown, whatever its base type.
            var selectedIndexProp = type.GetProperty("SelectedIndex");
            itemsProp = type.GetProperty("Items");
            if (selectedIndexProp == null || itemsProp == null)
            {
                return false;
            }

            // Known dropdown base types; the prefix match covers any generic-argument suffix
            // the reflection view shows for SelectionBase<T>.
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.Name == "DSDropDownBase" || current.Name.StartsWith("SelectionBase", System.StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return HasDropDownPopulationMethod(type);
        }

        /// <summary>
        /// Whether a concrete (non-abstract) population method exists on the type or any ancestor.
        /// </summary>
        internal static bool HasDropDownPopulationMethod(Type nodeType)
        {
            // An abstract declaration is skipped and the walk continues up the chain. Only a
            // concrete body counts.
            for (var current = nodeType; current != null; current = current.BaseType)
            {
                var populate = current.GetMethod(
                    "PopulateItems",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (populate != null && !populate.IsAbstract)
                {
                    return true;
                }

                var populateCore = current.GetMethod(
                    "PopulateItemsCore",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(string) }, null);
                if (populateCore != null && !populateCore.IsAbstract)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs whichever zero-parameter <c>PopulateItems</c> (or string-parameter
        /// <c>PopulateItemsCore</c>) method the dropdown node exposes anywhere in its inheritance
        /// chain, so a node whose population method is non-public or inherited still gets its items.
        /// </summary>
        private static void TryPopulateDropDownItems(NodeModel node, string? currentSelection)
        {
            var type = node.GetType();
            try
            {
                // PopulateItems with no parameters is preferred. PopulateItemsCore(string) is
                // tried only when no concrete PopulateItems exists anywhere in the chain.
                for (var current = type; current != null; current = current.BaseType)
                {
                    var populate = current.GetMethod(
                        "PopulateItems",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        binder: null, Type.EmptyTypes, modifiers: null);
                    if (populate != null && !populate.IsAbstract)
                    {
                        populate.Invoke(node, null);
                        return;
                    }
                }

                // A null selection is passed to PopulateItemsCore as an empty string.
                var selected = currentSelection ?? string.Empty;
                for (var current = type; current != null; current = current.BaseType)
                {
                    var populateCore = current.GetMethod(
                        "PopulateItemsCore",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        binder: null, new[] { typeof(string) }, modifiers: null);
                    if (populateCore != null && !populateCore.IsAbstract)
                    {
                        populateCore.Invoke(node, new object[] { selected });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"TryApplyDropDownDefault: PopulateItems failed on '{type.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the target index through the node's resolved write strategy: a "Value" write for
        /// Value-keyed dropdowns (bare index or index:item-name), otherwise a direct SelectedIndex write.
        /// </summary>
        private static void ApplyDropDownSelection(NodeModel node, IReadOnlyList<object?> itemList, int targetIndex)
        {
            var strategy = NodeValueReader.Resolve(node).WriteStrategy;
            switch (strategy)
            {
                case DropDownWriteStrategy.ValueKeyBareIndex:
                    // These dropdowns expect a bare item index.
                    string indexValue = targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    DynamoToolHelper.ExecuteCommand(
                        new DynamoModel.UpdateModelValueCommand(node.GUID, "Value", indexValue));
                    break;
                case DropDownWriteStrategy.ValueKeyComposite:
                    // These dropdowns expect index:item-name. An unresolvable name
                    // still writes the bare-index form rather than failing.
                    string itemName = targetIndex >= 0 && targetIndex < itemList.Count
                        ? GetDropDownItemName(itemList[targetIndex])
                        : null;
                    string compositeValue = string.IsNullOrEmpty(itemName)
                        ? targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "{0}:{1}",
                            targetIndex,
                            XmlEscape(itemName));
                    DynamoToolHelper.ExecuteCommand(
                        new DynamoModel.UpdateModelValueCommand(node.GUID, "Value", compositeValue));
                    break;
                default:
                    SetDropDownSelectedIndexDirect(node, targetIndex);
                    break;
            }
        }

        /// <summary>
        /// Writes SelectedIndex directly, recording the node for undo first and marking the workspace
        /// as changed. Returns false when the node has no writable SelectedIndex.
        /// </summary>
        private static bool SetDropDownSelectedIndexDirect(NodeModel node, int index)
        {
            var indexProp = node.GetType().GetProperty("SelectedIndex");
            if (indexProp == null || !indexProp.CanWrite)
            {
                return false;
            }

            var currentWorkspace = DynamoToolHelper.GetCurrentWorkspace();
            try
            {
                // The node is recorded for undo before the direct write. A failed recording is
                // logged, and the write still goes ahead.
                if (currentWorkspace?.UndoRecorder != null)
                {
                    WorkspaceModel.RecordModelForModification(node, currentWorkspace.UndoRecorder);
                }
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"set_node_value: could not record dropdown node '{node.GUID}' for undo before a direct SelectedIndex write: {ex.Message}");
            }

            // SetValue on a non-int SelectedIndex throws here. Callers reach this only through
            // paths that already checked the node is a dropdown.
            indexProp.SetValue(node, index);
            if (currentWorkspace != null)
            {
                currentWorkspace.HasUnsavedChanges = true;
            }
            return true;
        }

        /// <summary>XML-escapes an item name for the composite dropdown value.</summary>
        private static string XmlEscape(string unescaped)
        {
            return System.Security.SecurityElement.Escape(unescaped ?? string.Empty);
        }

        /// <summary>
        /// The node's current <c>SelectedIndex</c> as an int. Requires the property to be an int that is
        /// set to a valid (non-negative) index — a dropdown with no valid selection returns false.
        /// </summary>
        internal static bool TryReadSelectedIndex(NodeModel node, out int selectedIndex)
        {
            object? raw = node.GetType().GetProperty("SelectedIndex")?.GetValue(node);
            // A boxed non-int, or null when the property is missing, counts as no selection. So
            // does -1, which the node uses for nothing selected.
            if (raw is int idx)
            {
                selectedIndex = idx;
                return selectedIndex >= 0;
            }

            // Anything else means the node carries no usable selection index.
            selectedIndex = -1;
            return false;
        }

        /// <summary>
        /// Writes the target item's presentation name into the node's SelectedString when the node
        /// exposes it, so SelectedString does not stay on a stale value after an index write.
        /// </summary>
        private static void SyncDropDownSelectedString(
            NodeModel node, IReadOnlyList<object?> itemList, int targetIndex)
        {
            if (targetIndex < 0 || targetIndex >= itemList.Count)
            {
                return;
            }

            // The node's own GetSelectedStringFromItem gives the presentation name.
            string expected = GetDropDownSelectedString(node, itemList[targetIndex]);
            // The item's Name is not used as a fallback. When the node has no presentation method,
            // SelectedString is left as it is.
            if (string.IsNullOrEmpty(expected))
            {
                return;
            }

            var stringProp = node.GetType().GetProperty("SelectedString");
            if (stringProp == null || !stringProp.CanWrite)
            {
                return;
            }

            string? current = stringProp.GetValue(node) as string;
            // The setter is skipped when the value is already current, to avoid a redundant change
            // notification.
            if (string.Equals(current, expected, StringComparison.Ordinal))
            {
                return;
            }

            stringProp.SetValue(node, expected);
        }

        /// <summary>
        /// Clears a dropdown node's transient "Nothing is selected" warning when its SelectedIndex is a
        /// valid list slot.
        /// </summary>
        private static void ClearDropDownSelectionWarning(NodeModel node)
        {
            // The warning is cleared only when a valid index is held, so a node still without a
            // selection keeps its warning.
            if (!TryReadSelectedIndex(node, out _))
            {
                return;
            }

            node.ClearTransientWarning(Dynamo.Properties.Resources.NothingIsSelectedWarning);
        }

        /// <summary>
        /// Raises the node's modified notification after a dropdown selection change so observers
        /// and the next graph run pick up the new selection.
        /// </summary>
        private static void NotifyDropDownNodeModified(NodeModel node)
        {
            try
            {
                node.OnNodeModified(forceExecute: false);
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"TryApplyDropDownDefault: OnNodeModified failed on '{node.GetType().Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Index of the first item that matches a requested value (see
        /// <see cref="DropDownItemMatchesRequestedValue"/>), or -1 when nothing matches.
        /// </summary>
        private static int FindDropDownItemIndex(NodeModel node, IReadOnlyList<object?> itemList, string requestedValue)
        {
            for (int i = 0; i < itemList.Count; i++)
            {
                // The first match wins, so with duplicate names the lowest index is selected.
                if (DropDownItemMatchesRequestedValue(node, itemList[i], requestedValue))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Whether an item matches a requested value: by the item's "Name" property, by the node's
        /// presentation name for the item, or by the item's "Item" identifier, with or without an
        /// "OST_" prefix.
        /// </summary>
        private static bool DropDownItemMatchesRequestedValue(NodeModel node, object? item, string requestedValue)
        {
            if (string.IsNullOrWhiteSpace(requestedValue) || item == null)
            {
                return false;
            }
            string name = GetDropDownItemName(item);
            // All comparisons ignore case. The item's Name is tried first, then the node's
            // presentation name, then the "Item" identifier.
            if (string.Equals(name, requestedValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The node's own presentation name for the item.
            string decoded = GetDropDownSelectedString(node, item);
            if (!string.IsNullOrEmpty(decoded)
                && string.Equals(decoded, requestedValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The item's identifier under "Item", compared with and without the "OST_" prefix.
            object? identifier = item.GetType().GetProperty("Item")?.GetValue(item);
            if (identifier == null)
            {
                return false;
            }

            string identifierText = identifier.ToString();
            if (string.IsNullOrEmpty(identifierText))
            {
                return false;
            }

            if (string.Equals(identifierText, requestedValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The prefix is matched both ways. For an identifier "OST_Walls", both "Walls" and
            // "OST_Walls" match. For an identifier "Walls", "Walls" matches but "OST_Walls" does
            // not.
            const string prefix = "OST_";
            if (identifierText.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && string.Equals(identifierText.Substring(prefix.Length), requestedValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !requestedValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(identifierText, prefix + requestedValue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Presentation name via the node's own GetSelectedStringFromItem, when it has one.</summary>
        internal static string? GetDropDownSelectedString(NodeModel node, object item)
        {
            for (var current = node.GetType(); current != null; current = current.BaseType)
            {
                // The first concrete method found going up the chain is used. If it throws, the
                // result is null and no further ancestors are tried.
                var getString = current.GetMethod(
                    "GetSelectedStringFromItem",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (getString == null || getString.IsAbstract)
                {
                    continue;
                }

                try
                {
                    return getString.Invoke(node, new object[] { item })?.ToString();
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies a dropdown node's selection. The requested value must match an item; otherwise the
        /// call fails with the available options and the prior selection is restored. The write is
        /// verified by reading the selection back.
        /// </summary>
        private static SetValueOutcome SetDropDownValueInternalHelper(NodeModel node, string nodeId, string requestedValue)
        {
            Analytics.TrackEvent(
                Actions.Search,
                "MCP",
                "set_node_value_dropdown",
                1);

            if (!IsDropDownNode(node, out var itemsProp))
            {
                return SetValueOutcome.Fail($"Node {nodeId} is not a dropdown node");
            }

            // Capture the node's prior selection before any populate step or item write, so a
            // failed set can restore it.
            bool hadPriorSelection = TryReadSelectedIndex(node, out int priorIndex);
            var priorItemList = itemsProp!.GetValue(node) as IEnumerable;
            var priorItems = priorItemList != null
                ? priorItemList.Cast<object?>().ToList()
                : new List<object?>();
            // The prior item is remembered by name as well as by index, so a restore can find it
            // even if population reorders the list.
            string? priorSelectedName = hadPriorSelection
                && priorIndex >= 0
                && priorIndex < priorItems.Count
                ? GetDropDownItemName(priorItems[priorIndex])
                : null;
            // The requested value is passed as the current selection, so PopulateItemsCore can
            // populate around it.
            TryPopulateDropDownItems(node, requestedValue);

            var itemList = itemsProp.GetValue(node) as IEnumerable;
            if (itemList == null)
            {
                // Every failure path restores the prior selection. Its return value becomes
                // GraphMutatedOnFailure, so the caller still requests a run when the restore
                // changed the node.
                bool restored = RestoreDropDownPriorSelection(node, priorSelectedName, priorIndex, hadPriorSelection, Array.Empty<object?>());
                return SetValueOutcome.Fail($"Dropdown node {nodeId} has no items available to select from.", priorSelectedName, restored);
            }

            var itemsList = itemList.Cast<object?>().ToList();
            if (itemsList.Count == 0)
            {
                bool restored = RestoreDropDownPriorSelection(node, priorSelectedName, priorIndex, hadPriorSelection, itemsList);
                return SetValueOutcome.Fail($"Dropdown node {nodeId} has no items available to select from.", priorSelectedName, restored);
            }

            int targetIndex = FindDropDownItemIndex(node, itemsList, requestedValue);
            if (targetIndex < 0)
            {
                // An unmatchable value fails with the item names so the caller can retry
                // against exact names.
                var available = itemsList.Select(GetDropDownItemName).Where(name => !string.IsNullOrEmpty(name)).ToList();
                DynamoToolHelper.DynamoConsoleLog(
                    $"set_node_value: value '{requestedValue}' did not match any item on dropdown node {nodeId}. Full item list: {string.Join(", ", available)}");
                bool restored = RestoreDropDownPriorSelection(node, priorSelectedName, priorIndex, hadPriorSelection, itemsList);
                var shown = available.Take(MaxAvailableDropDownOptionsInMessage).ToList();
                string overflow = available.Count > shown.Count
                    ? $", … ({available.Count - shown.Count} more)"
                    : string.Empty;
                return SetValueOutcome.Fail(
                    $"Value '{requestedValue}' did not match any item on dropdown node {nodeId}. Available options: {string.Join(", ", shown)}{overflow}",
                    priorSelectedName,
                    restored);
            }

            // Re-read the items once after the match so the matched index still names an item
            // if the list changed in the meantime.
            var freshItemList = itemsProp.GetValue(node) as IEnumerable;
            if (freshItemList != null)
            {
                var freshItems = freshItemList.Cast<object?>().ToList();
                if (freshItems.Count > 0)
                {
                    itemsList = freshItems;
                    targetIndex = FindDropDownItemIndex(node, itemsList, requestedValue);
                    if (targetIndex < 0)
                    {
                        // The items dropped the match while the re-read ran; report it instead
                        // of writing an index resolved against a stale list.
                        bool gone = RestoreDropDownPriorSelection(node, priorSelectedName, priorIndex, hadPriorSelection, itemsList);
                        return SetValueOutcome.Fail(
                            $"Value '{requestedValue}' disappeared from dropdown node {nodeId}'s options while updating; nothing was changed.",
                            priorSelectedName,
                            gone);
                    }
                }
            }

            Analytics.TrackEvent(
                Actions.Search,
                "MCP",
                "set_node_value_dropdown_inplace",
                1);

            ApplyDropDownSelection(node, itemsList, targetIndex);

            // Verify the write landed: read the index back; a value that does not name the
            // requested item means the selection write did not take.
            bool appliedReadable = TryReadSelectedIndex(node, out int appliedIndex);

            // Items are read again because the write itself can repopulate the list. Matching
            // against the stale list could check the wrong item.
            var postPopulateList = itemsProp.GetValue(node) as IEnumerable;
            if (postPopulateList != null)
            {
                itemsList = postPopulateList.Cast<object?>().ToList();
            }

            bool applyMatched = appliedReadable
                && appliedIndex >= 0
                && appliedIndex < itemsList.Count
                && DropDownItemMatchesRequestedValue(node, itemsList[appliedIndex], requestedValue);
            if (!applyMatched)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"set_node_value: applying index {targetIndex} ('{requestedValue}') to dropdown node {nodeId} did not take effect (read-back={(appliedReadable ? appliedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) : "failed")}).");
                Analytics.TrackEvent(
                    Actions.Search,
                    "MCP",
                    "set_node_value_dropdown_inplace_failed",
                    1);
                bool restored = RestoreDropDownPriorSelection(node, priorSelectedName, priorIndex, hadPriorSelection, itemsList);
                return SetValueOutcome.Fail(
                    $"Failed to apply value '{requestedValue}' to dropdown node {nodeId}; the selection did not take effect.",
                    priorSelectedName,
                    restored);
            }

            // Keep SelectedString in step with the applied index.
            targetIndex = appliedIndex;
            SyncDropDownSelectedString(node, itemsList, targetIndex);
            // Clear a leftover "Nothing is selected" warning (no-op when the node never held it).
            ClearDropDownSelectionWarning(node);
            NotifyDropDownNodeModified(node);

            // An item with no name is reported by its index instead.
            string selectedName = GetDropDownItemName(itemsList[targetIndex]) ?? targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return new SetValueOutcome(true, $"Set node {nodeId} dropdown selection to '{selectedName}'", selectedName, false, OldValue: priorSelectedName);
        }

        /// <summary>
        /// Restores a node's prior dropdown selection after a set_node_value attempt that could not be
        /// applied. Matches the old selection by item name against the current item list, falling back
        /// to the recorded index. Returns true only when a write actually changed something. No-op
        /// (returns false) when the node had no prior selection to restore.
        /// </summary>
        private static bool RestoreDropDownPriorSelection(NodeModel node, string? priorSelectedName, int priorIndex, bool hadPriorSelection, IReadOnlyList<object?> currentItemList)
        {
            // A node that had no valid prior selection is left as the failed attempt left it, with
            // no restore write.
            if (!hadPriorSelection)
            {
                return false;
            }

            int targetIndex = -1;
            if (!string.IsNullOrEmpty(priorSelectedName))
            {
                for (int i = 0; i < currentItemList.Count; i++)
                {
                    if (string.Equals(GetDropDownItemName(currentItemList[i]), priorSelectedName, StringComparison.OrdinalIgnoreCase))
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }

            // The recorded index is used only when the name is not in the current list, and only
            // if that index is still in range.
            if (targetIndex < 0 && priorIndex >= 0 && priorIndex < currentItemList.Count)
            {
                targetIndex = priorIndex;
            }

            if (targetIndex < 0)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"set_node_value: could not restore prior dropdown selection on node '{node.GUID}' after a failed set; selection may be left unset.");
                return false;
            }

            // Skip a write that would leave the node exactly as it was, so the graph is not
            // marked as changed.
            if (TryReadSelectedIndex(node, out int currentIndex) && currentIndex == targetIndex)
            {
                return false;
            }

            // Restore through a direct SelectedIndex write, then resync the node's state.
            SetDropDownSelectedIndexDirect(node, targetIndex);
            SyncDropDownSelectedString(node, currentItemList, targetIndex);
            ClearDropDownSelectionWarning(node);
            NotifyDropDownNodeModified(node);
            return true;
        }

        /// <summary>
        /// During create_nodes a dropdown node is populated and given a selection: the item matching
        /// the requested value when there is one, otherwise the first item that is not a "Select..."
        /// placeholder or separator, else item 0. Returns the name of the item the node actually holds
        /// (or its index when it has no name), and null when the node is not a dropdown or has no items.
        /// </summary>
        private static string? TryApplyDropDownDefault(NodeModel node, string? requestedValue)
        {
            if (!IsDropDownNode(node, out var itemsProp))
            {
                return null;
            }

            // The requested value, possibly null, is passed to PopulateItemsCore as the current
            // selection.
            TryPopulateDropDownItems(node, requestedValue);

            var itemList = itemsProp!.GetValue(node) as IEnumerable;
            if (itemList == null)
            {
                return null; // No Items property.
            }

            var list = itemList.Cast<object?>().ToList();
            if (list.Count == 0)
            {
                Analytics.TrackEvent(
                    Actions.Search,
                    "MCP",
                    "create_nodes_dropdown_unpopulated",
                    1);
                DynamoToolHelper.DynamoConsoleLog(
                    $"TryApplyDropDownDefault: '{node.GetType().Name}' has no Items yet; skipping default selection.");
                // An empty list returns null. The caller then neither applies the initial value as
                // a plain value nor reports an error for it.
                return null;
            }

            int targetIndex = -1;

            // A specific requested value names the item to select; when it names none, fall back
            // to the default selection below.
            if (!string.IsNullOrWhiteSpace(requestedValue))
            {
                targetIndex = FindDropDownItemIndex(node, list, requestedValue);
                if (targetIndex < 0)
                {
                    Analytics.TrackEvent(
                        Actions.Search,
                        "MCP",
                        "create_nodes_dropdown_fallback",
                        1);
                    DynamoToolHelper.DynamoConsoleLog(
                        $"TryApplyDropDownDefault: requested initialValue '{requestedValue}' did not match any item on '{node.GetType().Name}'; falling back to default selection.");
                }
            }

            if (targetIndex < 0)
            {
                // Prefer the first item that is not a "Select..." placeholder; fall back to item 0.
                targetIndex = list.FindIndex(it =>
                {
                    string name = GetDropDownItemName(it) ?? string.Empty;
                    return !name.StartsWith("Select", System.StringComparison.OrdinalIgnoreCase)
                        && !name.Contains("---", System.StringComparison.Ordinal);
                });

                if (targetIndex < 0)
                {
                    targetIndex = 0;
                }
            }

            ApplyDropDownSelection(node, list, targetIndex);

            // Report what the node actually applied, not the request.
            if (TryReadSelectedIndex(node, out int appliedIndex))
            {
                var postList = itemsProp.GetValue(node) as IEnumerable;
                if (postList != null)
                {
                    list = postList.Cast<object?>().ToList();
                }

                if (appliedIndex != targetIndex && appliedIndex >= 0 && appliedIndex < list.Count)
                {
                    DynamoToolHelper.DynamoConsoleLog(
                        $"TryApplyDropDownDefault: requested index {targetIndex} on '{node.GetType().Name}' but the node holds {appliedIndex}; reporting the applied item.");
                    targetIndex = appliedIndex;
                }
            }

            // The list can be empty if population after the write cleared it. Null is returned
            // then, so the list is not indexed.
            if (list.Count == 0)
            {
                return null;
            }

            // The index is clamped in case the re-read list is shorter than the requested index.
            // For example, with a target of 5 and 3 items, index 2 is reported.
            if (targetIndex >= list.Count)
            {
                targetIndex = list.Count - 1;
            }

            SyncDropDownSelectedString(node, list, targetIndex);

            // Clear a leftover "Nothing is selected" warning.
            ClearDropDownSelectionWarning(node);

            // Notify observers of the new selection.
            NotifyDropDownNodeModified(node);

            Analytics.TrackEvent(
                Actions.Search,
                "MCP",
                "create_nodes_dropdown_default",
                1);
            string itemName = GetDropDownItemName(list[targetIndex]);
            if (string.IsNullOrEmpty(itemName))
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"TryApplyDropDownDefault: item at index {targetIndex} on '{node.GetType().Name}' has no display name; returning index.");
                itemName = targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return itemName;
        }

        /// <summary>
        /// Returns an item's "Name" property as a string (null if absent). Shared by the automatic
        /// defaulting (TryApplyDropDownDefault) and the set_node_value dropdown path
        /// (SetDropDownValueInternalHelper) so both select an item by matching its "Name".
        /// </summary>
        internal static string GetDropDownItemName(object? item)
        {
            // Only a property literally named "Name" is read. An item without one gives null, and
            // callers fall back to the index or leave it out of listings.
            return item == null ? null : item.GetType().GetProperty("Name")?.GetValue(item)?.ToString();
        }

        #endregion
    }
}
