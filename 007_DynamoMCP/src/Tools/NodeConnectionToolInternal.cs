/*
 * Connects, disconnects and lists wires between nodes in the current Dynamo workspace, turning
 * tool arguments into Dynamo commands run through DynamoToolHelper. ConnectNodesInternal checks
 * each requested pair, runs a begin/end connection command pair inside a delayed-execution scope,
 * then reports the change to AiChangeRecorder and may hide the source node's preview through
 * TryAutoHideUpstreamPreview. DisconnectNodesInternal deletes matching connectors by GUID inside
 * its own delayed scope. WireExists is called after each command, so a change is recorded only
 * when the workspace shows it took effect. GetNodeConnectionsInternal only reads the workspace and
 * builds response models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Models;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Internal class for connect/disconnect nodes.
    /// </summary>
    internal static class NodeConnectionToolInternal
    {
        /// <summary>
        /// Connects multiple node port combination pairs
        /// </summary>
        /// <param name="connectors">List of connection arguments of source node + output port to target node + input port combos.</param>
        /// <returns>A ConnectorOperationResponse with information about connections between nodes.</returns>
        internal static ConnectorOperationResponse ConnectNodesInternal(List<NodeConnectorArgs> connectors)
        {
            // Results and error messages build up across all entries: a bad entry adds a message
            // and is skipped while the rest still run, so one call can partly succeed.
            var createdConnectors = new List<ConnectorInfo>();
            var errors = new List<string>();

            try
            {
                // A null list and an empty list are rejected before any scope is opened or command
                // is run, so nothing in the workspace changes for these inputs.
                if (connectors == null)
                {
                    return new ConnectorOperationResponse(false, "Invalid parameter format. Tool call MUST provide the 'connectors' argument. DO NOT call this tool without providing the 'connectors' argument");
                }
                if (connectors.Count == 0)
                {
                    return new ConnectorOperationResponse(false, "The connectors array MUST NOT be empty. Nodes cannot connect automatically by themselves.");
                }

                // The counter is incremented before any validation, so it stays the 1-based
                // position of the entry even when earlier entries were skipped; the third entry is
                // reported as "at 3".
                int targetCounter = 0;

                // Track which target ports have already been used in this connection operation
                // (targetNodeId:targetPortIndex)
                var usedTargetPorts = new HashSet<string>();

                // C14: batch all command executions so the graph re-runs once when the scope closes.
                using (var delayedScope = DynamoToolHelper.BeginDelayedGraphExecution())
                {
                foreach (var connector in connectors)
                {
                    targetCounter++;

                    var targetNodeId = connector.TargetNodeId;
                    var targetPortIndex = connector.TargetPortIndex;

                    var sourceNodeId = connector.SourceNodeId;
                    var sourcePortIndex = connector.SourcePortIndex;

                    // Blank IDs or negative indices are rejected before any node lookup.
                    if (string.IsNullOrWhiteSpace(sourceNodeId) ||
                        string.IsNullOrWhiteSpace(targetNodeId) ||
                        sourcePortIndex < 0 ||
                        targetPortIndex < 0)
                    {
                        errors.Add($"Invalid connector specification at {targetCounter}, missing required properties or invalid type.");
                        continue;
                    }

                    // The key is claimed before the node lookups, so in one batch only the first
                    // entry may name a given target port, even if that entry fails later. For
                    // example, two entries aimed at "abc:0" leave the second one rejected. Wires
                    // made by earlier calls are not in this set.
                    var portKey = $"{targetNodeId}:{targetPortIndex}";
                    if (!usedTargetPorts.Add(portKey))
                    {
                        errors.Add($"Target node {targetNodeId} port [{targetPortIndex}] has already been connected, found duplicate specification at position {targetCounter})");
                        continue;
                    }

                    // Both nodes are resolved by their GUID string; a missing node adds an error
                    // and skips only this entry.
                    var sourceNode = DynamoToolHelper.FindNodeByGuid(sourceNodeId);
                    if (sourceNode == null)
                    {
                        errors.Add($"Source node {sourceNodeId} not found or invalid for specification at {targetCounter}");
                        continue;
                    }

                    var targetNode = DynamoToolHelper.FindNodeByGuid(targetNodeId);
                    if (targetNode == null)
                    {
                        errors.Add($"Target node {targetNodeId} not found or invalid for specification at {targetCounter}");
                        continue;
                    }

                    // Validate port indices
                    if (sourcePortIndex >= sourceNode.OutPorts.Count || sourcePortIndex < 0)
                    {
                        // Only the source output count is checked here; output ports are never
                        // added on demand.
                        errors.Add($"Source node output port index {sourcePortIndex} is invalid. Node has {sourceNode.OutPorts.Count} output ports for specification at {targetCounter}");
                        continue;
                    }

                    // An index past the current input count is treated as a request to grow a
                    // variable-input node. For example, index 3 on a node with 2 inputs asks for 4
                    // inputs.
                    if (targetPortIndex >= targetNode.InPorts.Count || targetPortIndex < 0)
                    {
                        // Check if variable-input node e.g. list construction thru allocation
                        if (targetPortIndex >= targetNode.InPorts.Count)
                        {
                            var expectedInPorts = targetPortIndex + 1;
                            DynamoToolHelper.HandleVariableInPortInteraction(targetNode, expectedInPorts, out var propertyChangeError);

                            // failed changes
                            if (propertyChangeError != null)
                            {
                                // When the port count cannot be changed, the entry is dropped and
                                // no connection command is sent.
                                errors.Add($"Custom node UI interaction failed: {propertyChangeError}");
                                continue;
                            }
                        }
                        else
                        {
                            errors.Add($"Target node input port index {targetPortIndex} is invalid. Node has {targetNode.InPorts.Count} input ports.");
                            continue;
                        }
                    }

                    // This captures the wire already feeding the target port before the new one is
                    // made, so the recorder can report what was replaced. If the port still does
                    // not exist after the growth attempt, the value is null.
                    ConnectorModel? previousConnector = targetPortIndex < targetNode.InPorts.Count
                        ? targetNode.InPorts[targetPortIndex].Connectors.FirstOrDefault()
                        : null;

                    NodeModel? previousStartNode = previousConnector?.Start?.Owner;
                    // -1 stands for "no previous wire" when the port had no connector.
                    var previousStartPort = previousConnector?.Start?.Index ?? -1;

                    // The wire is made in two steps like a drag: Begin on the source output, then
                    // End on the target input. The End command is executed after the Begin command
                    // it completes.
                    var beginConnect = new DynamoModel.MakeConnectionCommand(
                        sourceNode.GUID,
                        sourcePortIndex,
                        PortType.Output,
                        DynamoModel.MakeConnectionCommand.Mode.Begin
                    );

                    var endConnect = new DynamoModel.MakeConnectionCommand(
                        targetNode.GUID,
                        targetPortIndex,
                        PortType.Input,
                        DynamoModel.MakeConnectionCommand.Mode.End
                    );

                    DynamoToolHelper.ExecuteCommand(beginConnect);
                    DynamoToolHelper.ExecuteCommand(endConnect);

                    // C22: only record metadata for actual new connections, not if reconnected.
                    var beforeSameSource = previousStartNode?.GUID == sourceNode.GUID;
                    // A wire that only reattaches the same source output is not recorded. For
                    // example, if the target port was fed by node A output 1, a request for A:1
                    // records nothing, but A:0 records a new wire with A,1 as the previous start.
                    var beforeSamePort = beforeSameSource && previousStartPort == sourcePortIndex;
                    if (!beforeSamePort)
                    {
                        // The record is made only if the target port now really holds a wire from
                        // this source output.
                        if (WireExists(sourceNode, sourcePortIndex, targetNode, targetPortIndex))
                        {
                            AiChangeRecorder.WireConnected(
                                sourceNode, sourcePortIndex,
                                targetNode, targetPortIndex,
                                previousStartNode, previousStartPort);
                        }
                        // Silently ignore the failure where wire did not exist
                    }

                    // This runs after the connection, so the new wire is already among the source
                    // port's connectors; the check loop skips it by matching the target.
                    var autoHidden = TryAutoHideUpstreamPreview(
                        sourceNode, sourcePortIndex, targetNode, targetPortIndex);

                    // IDs and names come from the resolved nodes rather than the raw input
                    // strings. The auto-hidden flag is true only when hiding happened and null
                    // otherwise, never false.
                    createdConnectors.Add(new ConnectorInfo
                    {
                        SourceNodeIdentifier = new NodeIdentifier
                        {
                            NodeId = sourceNode.GUID.ToString(),
                            NodeName = sourceNode.Name
                        },
                        TargetNodeIdentifier = new NodeIdentifier
                        {
                            NodeId = targetNode.GUID.ToString(),
                            NodeName = targetNode.Name
                        },
                        SourcePortIndex = sourcePortIndex,
                        TargetPortIndex = targetPortIndex,
                        SourcePreviewAutoHidden = autoHidden ? true : null
                    });
                }
                }

                // Run the workspace if we made any connections, mirroring NodeCreationToolInternal behavior
                if (createdConnectors.Count > 0)
                {
                    // A run is requested once the delayed scope has closed, and only if at least
                    // one entry got through.
                    DynamoToolHelper.RequestGraphRun();
                }

                // Success means no errors at all. For example, three entries with one invalid give
                // "Created 2 connectors with 1 errors" and a false success flag.
                var response = new ConnectorOperationResponse(
                    errors.Count == 0,
                    errors.Count == 0 ? "All connectors created successfully" : $"Created {createdConnectors.Count} connectors with {errors.Count} errors",
                    createdConnectors
                );
                // The per-entry messages are added to the response's own Errors list after it is
                // built.
                response.Errors.AddRange(errors);

                return response;
            }
            catch (Exception ex)
            {
                // An exception drops the list of connectors made so far. Commands already executed
                // for earlier entries are not undone here.
                return new ConnectorOperationResponse(false, $"Error connecting nodes: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if the specific wire source node + port to target port exists.
        /// </summary>
        private static bool WireExists(NodeModel? source, int sourcePortIndex, NodeModel? target, int targetPortIndex)
        {
            // The check looks only at the target input's connectors and needs both the start node
            // GUID and start port index to match; an index out of range counts as no wire.
            if (source == null || target == null)
                return false;

            if (targetPortIndex < 0 || targetPortIndex >= target.InPorts.Count)
                return false;

            var targetPort = target.InPorts[targetPortIndex];
            return targetPort.Connectors.Any(c =>
            c?.Start?.Owner?.GUID == source.GUID && c.Start.Index == sourcePortIndex);
        }

        /// <summary>
        /// Hide an upstream node's preview only when we're certain the downstream consumer re-renders
        /// it in its viewport.
        /// </summary>
        private static bool TryAutoHideUpstreamPreview(
            NodeModel? sourceNode, int sourcePortIndex,
            NodeModel? targetNode, int targetPortIndex)
        {
            try
            {
                // Each guard returns false and leaves the source node untouched. The hide command
                // is sent only when every condition holds.
                if (sourceNode == null || targetNode == null)
                    return false;

                // The target input port must be re-rendered in viewport by target node.
                if (!GeometryReRendererCatalog.ReRendersInputPort(
                        targetNode.CreationName, targetPortIndex))
                {
                    return false;
                }

                // An already hidden source returns false, so the response never claims a hide that
                // this call did not perform.
                if (!sourceNode.IsVisible)
                    return false;

                // User-pinned in viewport
                if (sourceNode.PreviewPinned)
                    return false;

                // A frozen target is skipped; hiding is only done when the target is not frozen.
                if (targetNode.IsFrozen)
                    return false;

                // An out-of-range output index means there are no connectors to inspect, so
                // nothing is hidden.
                if (sourcePortIndex < 0 || sourcePortIndex >= sourceNode.OutPorts.Count)
                    return false;

                var sourcePort = sourceNode.OutPorts[sourcePortIndex];
                // Every other consumer of this same output port must also re-render that input.
                // For example, if output 0 feeds the target and a second node whose port is not in
                // the catalog, nothing is hidden.
                foreach (var other in sourcePort.Connectors)
                {
                    // Connectors without an end owner are skipped instead of blocking the hide.
                    var consumer = other.End?.Owner;
                    if (consumer == null)
                        continue;

                    // The target is matched by both GUID and port index, so another wire from this
                    // source into a different input of the same target is still checked against
                    // the catalog.
                    var isTheTarget = consumer.GUID == targetNode.GUID
                                      && other.End.Index == targetPortIndex;
                    if (isTheTarget)
                        continue;

                    // Other downstream consumer must also re-render this input port
                    if (!GeometryReRendererCatalog.ReRendersInputPort(
                            consumer.CreationName, other.End.Index))
                    {
                        return false;
                    }
                }

                // Visibility is changed by property name through a model command, passing the
                // string form of false.
                var hideCmd = new DynamoModel.UpdateModelValueCommand(
                    sourceNode.GUID,
                    nameof(NodeModel.IsVisible),
                    bool.FalseString);

                DynamoToolHelper.ExecuteCommand(hideCmd);

                // One analytics event with value 1 is logged for each hide that was performed.
                Dynamo.Logging.Analytics.TrackEvent(
                    Dynamo.Logging.Actions.VisualizationOnOff,
                    "MCP",
                    "auto_hide_upstream_preview",
                    1);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged as a non-error console message and reported as "not
                // hidden", so the connection itself still counts as made.
                DynamoToolHelper.DynamoConsoleLog(
                    $"auto_hide_upstream_preview skipped: {ex.Message}", isError: false);
                return false;
            }
        }

        /// <summary>
        /// Disconnects nodes in the Dynamo workspace.
        /// </summary>
        /// <returns>A ConnectorOperationResponse with information about removed connectors.</returns>
        internal static ConnectorOperationResponse DisconnectNodesInternal(
            string sourceNodeId,
            string targetNodeId,
            int? sourcePortIndex = null,
            int? targetPortIndex = null)
        {
            // Both IDs must parse as GUIDs before the workspace is touched; the port indices are
            // optional.
            if (!Guid.TryParse(sourceNodeId, out Guid sourceGuid) ||
                !Guid.TryParse(targetNodeId, out Guid targetGuid))
            {
                return new ConnectorOperationResponse(false, "Invalid node ID format");
            }

            try
            {
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new ConnectorOperationResponse(false, "No workspace available");
                }

                // Find matching connectors
                var connectors = workspace.Connectors.Where(c =>
                    c.Start.Owner.GUID == sourceGuid &&
                    c.End.Owner.GUID == targetGuid &&
                    (!sourcePortIndex.HasValue || c.Start.Index == sourcePortIndex.Value) &&
                    (!targetPortIndex.HasValue || c.End.Index == targetPortIndex.Value)).ToList();

                // The query keeps wires from the source node to the target node, and a null index
                // matches any port. For example, a source index of 1 with no target index removes
                // every wire from output 1 into any input of the target. ToList takes a snapshot,
                // so the deletions below do not change the sequence being walked.
                if (!connectors.Any())
                {
                    return new ConnectorOperationResponse(false, "No matching connectors found to disconnect");
                }

                // No match counts as a failure above, so reaching here means at least one wire
                // will be deleted.
                var disconnectedInfo = new List<ConnectorInfo>();

                // C14 batch all command executions under one delayed-execution scope.
                using var delayedScope = DynamoToolHelper.BeginDelayedGraphExecution(requestRunOnDispose: true);

                // The endpoints are read before deletion so the existence check and the recorder
                // use the wire's own ports.
                foreach (var connector in connectors)
                {
                    var sourceNode = connector.Start.Owner;
                    var outputIndex = connector.Start.Index;
                    var targetNode = connector.End.Owner;
                    var inputIndex = connector.End.Index;

                    // Each connector is deleted by its own GUID, one command per wire.
                    var deleteCommand = new DynamoModel.DeleteModelCommand(connector.GUID);

                    DynamoToolHelper.ExecuteCommand(deleteCommand);

                    // C22: stamp workspace_changes ONLY if the wire really no longer exists.
                    if (!WireExists(sourceNode, outputIndex, targetNode, inputIndex))
                    {
                        AiChangeRecorder.WireRemoved(sourceNode, outputIndex, targetNode, inputIndex);
                    }


                    // The info is read from the connector object after its deletion and carries
                    // IDs and indices only, without node names.
                    disconnectedInfo.Add(new ConnectorInfo
                    {
                        SourceNodeIdentifier = new NodeIdentifier { NodeId = connector.Start.Owner.GUID.ToString() },
                        TargetNodeIdentifier = new NodeIdentifier { NodeId = connector.End.Owner.GUID.ToString() },
                        ConnectorId = connector.GUID.ToString(),
                        SourcePortIndex = connector.Start.Index,
                        TargetPortIndex = connector.End.Index
                    });
                }

                // C14 scope auto-flushes when using block exits


                return new ConnectorOperationResponse(
                    true,
                    $"Removed {disconnectedInfo.Count} connection(s) between nodes",
                    disconnectedInfo
                );
            }
            catch (Exception ex)
            {
                // The delayed scope is declared inside the try, so it is disposed when the try
                // block is left, whether by return or by exception.
                return new ConnectorOperationResponse(false, $"Error disconnecting nodes: {ex.Message}");
            }
        }

        /// <summary>
        /// Get all connections for a specific node.
        /// </summary>
        /// <returns>A NodeConnectionsResponse with connection information.</returns>
        internal static NodeConnectionsResponse GetNodeConnectionsInternal(string? nodeId = null)
        {
            try
            {
                // The workspace is required in both modes; nothing else is read without it.
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new NodeConnectionsResponse(false, "No workspace available");
                }

                // A list copy of every connector in the workspace is the base for both the
                // filtered and the unfiltered result.
                var connectors = workspace.Connectors.ToList();



                // A null or whitespace ID returns all wires; any other string must parse as a GUID
                // or the call fails.
                if (!string.IsNullOrWhiteSpace(nodeId))
                {
                    if (!Guid.TryParse(nodeId, out Guid nodeGuid))
                    {
                        return new NodeConnectionsResponse(false, "Invalid node ID format");
                    }

                    // This keeps only wires that start or end at the node.
                    connectors = connectors.Where(c =>
                        c.Start.Owner.GUID == nodeGuid || c.End.Owner.GUID == nodeGuid).ToList();

                    // Group connections by whether this is an input or output connection
                    var connections = new List<NodeConnectionInfo>();

                    // This node's input connections (incoming to this node)
                    var outputConnections = connectors.Where(c => c.End.Owner.GUID == nodeGuid);
                    // Wires ending at this node are listed first, with the far node and its port
                    // under FromNode and this node's port under ToPort. A wire from the node back
                    // to itself appears twice, once in each loop.
                    foreach (var conn in outputConnections)
                    {
                        connections.Add(new NodeConnectionInfo
                        {
                            ConnectorId = conn.GUID.ToString(),
                            FromNode = new ConnectedNodeInfo
                            {
                                NodeIdentifier = new NodeIdentifier
                                {
                                    NodeId = conn.Start.Owner.GUID.ToString(),
                                    NodeName = conn.Start.Owner.Name,
                                    NodeType = conn.Start.Owner.GetType().Name
                                },
                                PortInfo = new PortInfo
                                {
                                    PortIndex = conn.Start.Index,
                                    PortName = conn.Start.Name
                                }
                            },
                            ToPort = new PortInfo
                            {
                                PortIndex = conn.End.Index,
                                PortName = conn.End.Name
                            }
                        });
                    }

                    // This node's output connections (outgoing from this node)
                    var inputConnections = connectors.Where(c => c.Start.Owner.GUID == nodeGuid);
                    // Wires starting at this node follow, with this node's port under FromPort and
                    // the far node and its port under ToNode.
                    foreach (var conn in inputConnections)
                    {
                        connections.Add(new NodeConnectionInfo
                        {
                            ConnectorId = conn.GUID.ToString(),
                            FromPort = new PortInfo
                            {
                                PortIndex = conn.Start.Index,
                                PortName = conn.Start.Name
                            },
                            ToNode = new ConnectedNodeInfo
                            {
                                NodeIdentifier = new NodeIdentifier
                                {
                                    NodeId = conn.End.Owner.GUID.ToString(),
                                    NodeName = conn.End.Owner.Name,
                                    NodeType = conn.End.Owner.GetType().Name
                                },
                                PortInfo = new PortInfo
                                {
                                    PortIndex = conn.End.Index,
                                    PortName = conn.End.Name
                                }
                            }
                        });
                    }

                    // The count covers both directions together.
                    return new NodeConnectionsResponse(true, $"Retrieved {connections.Count} connections for node {nodeId}", connections);
                }
                else
                {
                    // When no node ID is specified, return all workspace connections
                    var connections = new List<NodeConnectionInfo>();
                    // Without a node filter, both ends of every wire are filled in with node ID,
                    // name, runtime type name and port.
                    foreach (var conn in connectors)
                    {
                        connections.Add(new NodeConnectionInfo
                        {
                            ConnectorId = conn.GUID.ToString(),
                            FromNode = new ConnectedNodeInfo
                            {
                                NodeIdentifier = new NodeIdentifier
                                {
                                    NodeId = conn.Start.Owner.GUID.ToString(),
                                    NodeName = conn.Start.Owner.Name,
                                    NodeType = conn.Start.Owner.GetType().Name
                                },
                                PortInfo = new PortInfo
                                {
                                    PortIndex = conn.Start.Index,
                                    PortName = conn.Start.Name
                                }
                            },
                            ToNode = new ConnectedNodeInfo
                            {
                                NodeIdentifier = new NodeIdentifier
                                {
                                    NodeId = conn.End.Owner.GUID.ToString(),
                                    NodeName = conn.End.Owner.Name,
                                    NodeType = conn.End.Owner.GetType().Name
                                },
                                PortInfo = new PortInfo
                                {
                                    PortIndex = conn.End.Index,
                                    PortName = conn.End.Name
                                }
                            }
                        });
                    }

                    // An empty workspace still succeeds, with a count of 0.
                    return new NodeConnectionsResponse(true, $"Retrieved all {connections.Count} workspace connections", connections);
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading is returned as a failed response instead of being
                // thrown.
                return new NodeConnectionsResponse(false, $"Error getting node connections: {ex.Message}");
            }
        }
    }
}
