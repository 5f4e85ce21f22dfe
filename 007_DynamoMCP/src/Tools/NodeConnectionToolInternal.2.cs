/*
 * Creates, removes and lists connectors in the current Dynamo workspace. Connecting checks each
 * spec on its own and collects per-spec errors instead of stopping. For each valid spec it runs a
 * begin/end connection command pair inside a delayed-execution scope, may hide the source node's
 * preview, and asks for one graph run afterwards. Disconnecting finds matching connectors between
 * two nodes and deletes them by command inside its own delayed scope. Listing only reads the
 * workspace. Every method turns a thrown exception into a failed response that carries the
 * exception message.
 */
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.Models;
using System.Collections.Generic;
using System.Linq;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Stateless helpers; every method fetches nodes or the workspace through DynamoToolHelper on
    /// each call, so nothing is cached between calls.
    /// </summary>
    internal static class NodeConnectionToolInternal
    {
        /// <summary>
        /// Success is true only when no spec produced an error. A partial batch still returns the
        /// connectors it made, with the error texts in Errors. Example: with three specs where the
        /// second names an unknown source, two connectors are made, success is false and the
        /// message reads "Created 2 connectors with 1 errors".
        /// </summary>
        internal static ConnectorOperationResponse ConnectNodesInternal(List<NodeConnectorArgs> connectors)
        {
            var createdConnectors = new List<ConnectorInfo>();
            var errors = new List<string>();
            try
            {
                // A null list and an empty list get different messages, and both return before the
                // graph is touched.
                if (connectors == null)
                {
                    return new ConnectorOperationResponse(false, "Invalid parameter format. Tool call MUST provide the 'connectors' argument. DO NOT call this tool without providing the 'connectors' argument", null);
                }

                if (connectors.Count == 0)
                {
                    return new ConnectorOperationResponse(false, "The connectors array MUST NOT be empty. Nodes cannot connect automatically by themselves.", null);
                }

                // One-based position of the current spec in the input list. It is incremented at
                // the top of the loop so skipped specs still advance it, and the first spec is
                // reported as 1.
                var spec = 0; // For error handling

                // Keys look like "nodeId:portIndex" and are compared as raw strings. Only specs
                // within this call are checked; connections that already exist on the target port
                // are not consulted here.
                var uniqueTargetPorts = new HashSet<string>();
                // The scope covers the whole loop, so every connection command runs before the
                // scope is disposed and RequestGraphRun is called.
                using (DynamoToolHelper.BeginDelayedGraphExecution(false))
                {
                    foreach (var connSpec in connectors)
                    {
                        spec++;
                        var targetNodeId = connSpec.TargetNodeId;
                        var targetPortIndex = connSpec.TargetPortIndex;
                        var sourceNodeId = connSpec.SourceNodeId;
                        var sourcePortIndex = connSpec.SourcePortIndex;

                        // Validate required properties
                        if (string.IsNullOrWhiteSpace(sourceNodeId) || string.IsNullOrWhiteSpace(targetNodeId) || sourcePortIndex < 0 || targetPortIndex < 0)
                        {
                            // Negative indexes are rejected here, before any node lookup.
                            errors.Add($"Invalid connector specification at {spec}, missing required properties or invalid type.");
                            continue;
                        }

                        // check for inputs already being used
                        var targetKey = $"{targetNodeId}:{targetPortIndex}";
                        // HashSet.Add returns false when the key is already present, so the second
                        // spec aimed at the same input port in this batch is skipped. The key is
                        // recorded before the node lookups below.
                        if (!uniqueTargetPorts.Add(targetKey))
                        {
                            errors.Add($"Target node {targetNodeId} port [{targetPortIndex}] has already been connected, found duplicate specification at position {spec})");
                            continue;
                        }

                        // A null result means the id did not resolve to a node in the workspace;
                        // the spec is skipped and nothing is created for it.
                        var sourceNode = DynamoToolHelper.FindNodeByGuid(sourceNodeId);
                        if (sourceNode == null)
                        {
                            errors.Add($"Source node {sourceNodeId} not found or invalid for specification at {spec}");
                            continue;
                        }

                        var targetNode = DynamoToolHelper.FindNodeByGuid(targetNodeId);
                        if (targetNode == null)
                        {
                            errors.Add($"Target node {targetNodeId} not found or invalid for specification at {spec}");
                            continue;
                        }

                        // Validate port indices
                        if (sourcePortIndex >= sourceNode.OutPorts.Count || sourcePortIndex < 0)
                        {
                            // Valid output indexes run from 0 to OutPorts.Count - 1; for a node
                            // with one output, index 1 is rejected.
                            errors.Add($"Source node output port index {sourcePortIndex} is invalid. Node has {sourceNode.OutPorts.Count} output ports for specification at {spec}");
                            continue;
                        }

                        // Special handling for nodes with variable input ports
                        if (targetPortIndex >= targetNode.InPorts.Count || targetPortIndex < 0)
                        {
                            // An index beyond the current inputs is treated as a request to grow a
                            // node with variable inputs, not as an error.
                            if (targetPortIndex >= targetNode.InPorts.Count)
                            {
                                // Simulate user adding a new port via the UI context menu
                                var requestedPortIndex = targetPortIndex + 1;
                                // Passes one more than the zero-based target index, e.g. 4 for
                                // index 3. If the helper reports an error the spec is skipped.
                                // InPorts.Count is not checked again before connecting.
                                DynamoToolHelper.HandleVariableInPortInteraction(targetNode, requestedPortIndex, out var uiInteractionError);
                                if (uiInteractionError != null){
                                    // This message does not include the spec position, unlike the
                                    // other per-spec errors.
                                    errors.Add($"Custom node UI interaction failed: {uiInteractionError}");
                                    continue;
                                }
                            }
                            else
                            {
                                errors.Add($"Target node input port index {targetPortIndex} is invalid. Node has {targetNode.InPorts.Count} input ports.");
                                continue;
                            }
                        }

                        // The pair mirrors dragging a wire: Begin on the source's output port,
                        // then End on the target's input port. The two commands run in that order.
                        var connectionStartSpec = new DynamoModel.MakeConnectionCommand(sourceNode.GUID, sourcePortIndex, PortType.Output, DynamoModel.MakeConnectionCommand.Mode.Begin);
                        var connectionEndSpec = new DynamoModel.MakeConnectionCommand(targetNode.GUID, targetPortIndex, PortType.Input, DynamoModel.MakeConnectionCommand.Mode.End);

                        DynamoToolHelper.ExecuteCommand(connectionStartSpec);
                        DynamoToolHelper.ExecuteCommand(connectionEndSpec);

                        // Runs after the new connector exists, so the connector appears in the
                        // source port's Connectors; the helper skips it by matching the target
                        // node and port.
                        var autoHidden = TryAutoHideUpstreamPreview(sourceNode, sourcePortIndex, targetNode, targetPortIndex);

                        // Node ids and names come from the resolved node objects; the port indexes
                        // are the ones requested.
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

                // No graph run is requested when every spec failed.
                if (createdConnectors.Count > 0)
                {
                    DynamoToolHelper.RequestGraphRun();
                }

                var response = new ConnectorOperationResponse(
                    errors.Count == 0,
                    errors.Count == 0
                        ? "All connectors created successfully"
                        : $"Created {createdConnectors.Count} connectors with {errors.Count} errors",
                    createdConnectors
                );
                response.Errors.AddRange(errors);
                return response;
            }
            catch (System.Exception ex)
            {
                // Connectors created before the exception stay in the graph, but this response
                // lists none of them.
                return new ConnectorOperationResponse(false, "Error connecting nodes: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Best-effort: when a new upstream connection is about to feed a data
        /// port that reads only one upstream value (per <see cref="GeometryReRendererCatalog"/>),
        /// and the new source node is currently visible but NOT pinned,
        /// auto-hide its preview in the background. Mutates nothing the user
        /// has explicitly pinned; never throws — failures are logged and the
        /// connection still completes.
        /// </summary>
        private static bool TryAutoHideUpstreamPreview(NodeModel sourceNode, int sourcePortIndex, NodeModel targetNode, int targetPortIndex)
        {
            try
            {
                // Each guard returns false, leaving the preview as it is; all of them must pass
                // before anything is hidden.
                if (sourceNode == null || targetNode == null) return false;
                // The catalog decides per node CreationName and input port index whether that port
                // re-renders its incoming geometry.
                if (!GeometryReRendererCatalog.ReRendersInputPort(targetNode.CreationName, targetPortIndex)) return false;
                if (!sourceNode.IsVisible) return false;
                if (sourceNode.PreviewPinned) return false;
                // Don't fight an explicitly frozen consumer.
                if (targetNode.IsFrozen) return false;
                // Bounds check so the OutPorts indexer below cannot throw.
                if (sourcePortIndex < 0 || sourcePortIndex >= sourceNode.OutPorts.Count) return false;

                var sourcePort = sourceNode.OutPorts[sourcePortIndex];
                // Re-check against existing connections from the same port — any
                // downstream consumer that does NOT re-render forces geometry,
                // in which case the source must stay visible for that consumer.
                foreach (var existingConnector in sourcePort.Connectors)
                {
                    // Connectors whose end or owner is null are ignored.
                    var endNode = existingConnector.End?.Owner;
                    if (endNode is null) continue;
                    // Skips the connector just created by the caller, which targets this node and
                    // port.
                    if (endNode.GUID == targetNode.GUID && existingConnector.End.Index == targetPortIndex) continue;
                    // One other consumer whose port is not in the catalog keeps the source
                    // visible. Example: a source that feeds a catalogued port and also an unlisted
                    // port is not hidden.
                    if (!GeometryReRendererCatalog.ReRendersInputPort(endNode.CreationName, existingConnector.End.Index)) return false;
                }

                // Hides the node through an UpdateModelValueCommand that sets "IsVisible" to
                // bool.ToString() of false, i.e. "False".
                var hideCmd = new DynamoModel.UpdateModelValueCommand(sourceNode.GUID, "IsVisible", false.ToString());
                DynamoToolHelper.ExecuteCommand(hideCmd);
                Analytics.TrackEvent(Actions.Create, "MCP", "auto_hide_upstream_preview", 1);
                return true;
            }
            catch (System.Exception ex)
            {
                // A failure is only logged; the caller gets false and the connection stays.
                DynamoToolHelper.DynamoConsoleLog("auto_hide_upstream_preview skipped: " + ex.Message, false);
                return false;
            }
        }

        /// <summary>
        /// Both ids must parse as GUIDs before the workspace is read. A port index left null
        /// matches any port on that side. Example: with only sourcePortIndex 0 given, every
        /// connector from output 0 of the source to any input of the target is removed. Finding no
        /// match is a failure.
        /// </summary>
        internal static ConnectorOperationResponse DisconnectNodesInternal(string sourceNodeId, string targetNodeId, int? sourcePortIndex = null, int? targetPortIndex = null)
        {
            if (!System.Guid.TryParse(sourceNodeId, out var sourceGuid) ||
                !System.Guid.TryParse(targetNodeId, out var targetGuid))
            {
                return new ConnectorOperationResponse(false, "Invalid node ID format", null);
            }

            try
            {
                // Null means no current workspace is open; the method fails before any connector
                // is searched.
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new ConnectorOperationResponse(false, "No workspace available", null);
                }

                // Find connections between the nodes
                var connectors = workspace.Connectors
                    .Where(c => c.Start.Owner.GUID == sourceGuid &&
                               c.End.Owner.GUID == targetGuid &&
                               (!sourcePortIndex.HasValue || c.Start.Index == sourcePortIndex.Value) &&
                               (!targetPortIndex.HasValue || c.End.Index == targetPortIndex.Value))
                    .ToList();

                if (!connectors.Any())
                {
                    return new ConnectorOperationResponse(false, "No matching connectors found to disconnect", null);
                }

                var deletedConnections = new List<ConnectorInfo>();
                // The delayed scope wraps all deletions in this batch; this call passes true,
                // unlike the connect path.
                using (DynamoToolHelper.BeginDelayedGraphExecution(true))
                {
                    foreach (var connector in connectors)
                    {
                        // Delete each found connector
                        var deleteCmd = new DynamoModel.DeleteModelCommand(connector.GUID);
                        // Each connector is deleted by its own DeleteModelCommand, one per matched
                        // connector.
                        DynamoToolHelper.ExecuteCommand(deleteCmd);

                        // NodeName is not filled here; only ids, the connector id and the port
                        // indexes are reported.
                        deletedConnections.Add(new ConnectorInfo
                        {
                            SourceNodeIdentifier = new NodeIdentifier { NodeId = connector.Start.Owner.GUID.ToString() },
                            TargetNodeIdentifier = new NodeIdentifier { NodeId = connector.End.Owner.GUID.ToString() },
                            ConnectorId = connector.GUID.ToString(),
                            SourcePortIndex = connector.Start.Index,
                            TargetPortIndex = connector.End.Index,
                        });
                    }
                }

                var response = new ConnectorOperationResponse(
                    true,
                    $"Removed {deletedConnections.Count} connection(s) between nodes",
                    deletedConnections
                );
                return response;
            }
            catch (System.Exception ex)
            {
                return new ConnectorOperationResponse(false, "Error disconnecting nodes: " + ex.Message, null);
            }
        }

        /// <summary>
        /// A null or blank nodeId lists every connector in the workspace. A non-blank id that is
        /// not a GUID is an error.
        /// </summary>
        internal static NodeConnectionsResponse GetNodeConnectionsInternal(string nodeId = null)
        {
            try
            {
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new NodeConnectionsResponse(false, "No workspace available", null);
                }

                // Snapshot of the workspace connectors taken before any filtering.
                var connectors = workspace.Connectors.ToList();

                // If specific node is requested, filter connections for that node
                if (!string.IsNullOrWhiteSpace(nodeId))
                {
                    if (!System.Guid.TryParse(nodeId, out var nodeGuid))
                    {
                        return new NodeConnectionsResponse(false, "Invalid node ID format", null);
                    }

                    // Keeps connectors that touch the node at either end.
                    connectors = connectors.Where(c =>
                        c.Start.Owner.GUID == nodeGuid ||
                        c.End.Owner.GUID == nodeGuid
                    ).ToList();

                    var connections = new List<NodeConnectionInfo>();
                    // Get input connections (where this node is the target)
                    foreach (var conn in connectors.Where(c => c.End.Owner.GUID == nodeGuid))
                    {
                        // For incoming connectors the peer is the start node, so FromNode and
                        // ToPort are filled and ToNode and FromPort stay unset.
                        connections.Add(new NodeConnectionInfo
                        {
                            ConnectorId = conn.GUID.ToString(),
                            FromNode = new ConnectedNodeInfo{ 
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

                    // Get output connections (where this node is the source)
                    foreach (var conn in connectors.Where(c => c.Start.Owner.GUID == nodeGuid))
                    {
                        // For outgoing connectors FromPort and ToNode are filled. A connector from
                        // the node back into itself matches both loops and is listed twice.
                        connections.Add(new NodeConnectionInfo
                        {
                            ConnectorId = conn.GUID.ToString(),
                            FromPort = new PortInfo
                            {
            
                                PortIndex = conn.Start.Index,
                                PortName = conn.Start.Name
                
                            },
                            ToNode = new ConnectedNodeInfo{ 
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

                    // The count includes both directions, so a duplicated self-connector counts
                    // twice.
                    var associatedNodeconnResponse = new NodeConnectionsResponse(true, $"Retrieved {connections.Count} connections for node {nodeId}", connections);
                    return associatedNodeconnResponse;
                }

                var nodeConnections = new List<NodeConnectionInfo>();
                foreach (var conn in connectors)
                {
                    // In the unfiltered listing both ends get full node and port details.
                    nodeConnections.Add(new NodeConnectionInfo
                    {
                        ConnectorId = conn.GUID.ToString(),
                        FromNode = new ConnectedNodeInfo{ 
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
                        ToNode = new ConnectedNodeInfo{ 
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

                var allNodesResponse = new NodeConnectionsResponse(true,
                    $"Retrieved all {nodeConnections.Count} workspace connections",
                    nodeConnections);
                return allNodesResponse;
            }
            catch (System.Exception ex)
            {
                // Read-only path, so an exception leaves the workspace unchanged.
                return new NodeConnectionsResponse(false, "Error getting node connections: " + ex.Message, null);
            }
        }
    }
}
