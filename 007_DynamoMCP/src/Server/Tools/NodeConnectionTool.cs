/*
 * Exposes three MCP tools that connect, disconnect and list connectors between nodes in the open
 * Dynamo workspace. Each tool runs its work as a lambda through DynamoToolHelper.RunAction and
 * reads back the string through .Result. Inside the lambda it first checks the Dynamo state,
 * returning a failure response built from that check's message, then records an analytics event
 * and hands the arguments to the matching NodeConnectionToolInternal method. The two editing tools
 * then pass their response through WorkspaceExecutionInternals.AttachEditRunStatus before
 * returning it, while the read-only query returns the internal response unchanged. Connecting
 * records its analytics before the work and disconnecting after it, because each counts something
 * different.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// The McpServerToolType attribute lets the ModelContextProtocol server find this class, and
    /// the McpServerTool attribute on each static method publishes it under its Name with the given
    /// hints.
    /// </summary>
    [McpServerToolType]
    public sealed class NodeConnectionTool
    {
        /// <summary>
        /// Creates connections between nodes using their IDs.
        /// </summary>
        /// <param name="connectors">JSON Arrays of connector specifications with source/target node IDs and port indices.</param>
        [McpServerTool(Name = "connect_nodes", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [
            Description(@"Connect two nodes in the Dynamo workspace by creating a connector between their ports.
                        This creates a data flow connection from an output port of the source node to an input port of the target node.
                        Port indices are zero-based. Use 'get_workspace_info' (with options to include only nodes) to see available nodes and their ports.
                        It is better to batch connector creation in a single tool call to avoid multiple round trips. So, analyze what nodes need to be connected and to which port and then send them all in one request.

                        NEVER infer a port index from the port's name. Always read the index from the 'portIndex' field of the
                        port whose 'portName' you want, as returned by 'create_nodes' or 'get_workspace_info'.
                        This matters most for Code Block nodes: a Code Block's input ports are ordered by where each unbound
                        identifier FIRST APPEARS in the script text, not by the identifier's number or alphabetical order.
                        A script referencing inp0, inp1, then inp7 exposes inp7 at portIndex 2 -- connecting to portIndex 7
                        would fail or wire the wrong value. The same applies to output ports, which are named after the
                        variables the script assigns.
                        Match on the 'portName' exactly as returned, not on the identifier you wrote: Dynamo clips a
                        Code Block port name longer than 24 characters to its first 21 characters plus '...', so the
                        identifier 'numberOfSubdivisionsAlongU' comes back as the port name 'numberOfSubdivisionsA...'.

                        PREREQUISITES:
                        - Call 'get_workspace_info' first to understand current workspace state (use options to reduce payload when needed)
                        "
            )]
        public static string ConnectNodes(
            [
                MinLength(1),
                Description(@"JSON array of connector specifications, each containing SourceNodeId, TargetNodeId, SourcePortIndex, and TargetPortIndex.
                           The connectors array MUST NOT be empty. Nodes cannot connect automatically by themselves.
                            - EXAMPLE:
                            [
                                { ""SourceNodeId"": ""11111a11-a11a-1b1b-b111-c1111111111e"", ""TargetNodeId"": ""22222a22-a22a-2b2b-b222-c2222222222e"", ""SourcePortIndex"": 0, ""TargetPortIndex"": ""0"" },
                                { ""SourceNodeId"": ""99999a99-a99a-9b9b-b999-c9999999999e"", ""TargetNodeId"": ""88888a88-a88a-8b8b-b888-c8888888888e"", ""SourcePortIndex"": 1, ""TargetPortIndex"": ""2"" }
                            ]"
                )
            ]
                List<NodeConnectorArgs> connectors
        )
        {
            // The lambda builds a typed ConnectorOperationResponse, and the tool method returns
            // the string it gets back from .Result.
            return DynamoToolHelper.RunAction<ConnectorOperationResponse>(() =>
            {
                // All three tools run this same check with the same arguments. On failure the out
                // message is returned as the response and no workspace change or analytics call
                // happens.
                bool isValid = DynamoToolHelper.IsDynamoStateValid(
                    state: DynamoModel.DynamoModelState.StartedUIless,
                    dynamoView: true,
                    out string message);
                if (!isValid)
                    return new ConnectorOperationResponse(success: false, message: message);

                // The value is the number of connector specs requested, and a null list counts as
                // 0 instead of throwing. It is recorded before the work runs, so a batch of 3
                // specs logs 3 whatever the outcome.
                Analytics.TrackEvent(Actions.Changed, "MCP", "connect_nodes", value: connectors?.Count ?? 0);

                // The whole batch goes to one internal call, so all connectors from a single
                // request are handled together instead of one tool call per connector.
                var response = NodeConnectionToolInternal.ConnectNodesInternal(connectors);
                // Runs after the edit so the response carries the workspace's edit/run status
                // along with the connector results.
                WorkspaceExecutionInternals.AttachEditRunStatus(response);
                return response;
            }).Result;
        }

        /// <summary>
        /// Disconnects nodes by removing specific connectors.
        /// </summary>
        /// <param name="sourceNodeId">The GUID of the source node.</param>
        /// <param name="targetNodeId">The GUID of the target node.</param>
        /// <param name="sourcePortIndex">Optional: specific output port index on source node.</param>
        /// <param name="targetPortIndex">Optional: specific input port index on target node.</param>
        [McpServerTool(Name = "disconnect_nodes", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        [Description("Disconnect nodes by removing connectors between specific ports or all connectors between two nodes. This removes data flow connections. If port indices are not specified, all connections between the nodes will be removed.")]
        public static string DisconnectNodes(
            [Description("The GUID of the source node")] string sourceNodeId,
            [Description("The GUID of the target node")] string targetNodeId,
            [Description("Optional: specific output port index on source node to disconnect (if not specified, disconnects all)")] int? sourcePortIndex = null,
            [Description("Optional: specific input port index on target node to disconnect (if not specified, disconnects all)")] int? targetPortIndex = null)
        {
            // Same wrapper pattern as ConnectNodes, using the same response type.
            return DynamoToolHelper.RunAction<ConnectorOperationResponse>(() =>
            {
                bool isValid = DynamoToolHelper.IsDynamoStateValid(
                    state: DynamoModel.DynamoModelState.StartedUIless,
                    dynamoView: true,
                    out string message);

                if (!isValid)
                    return new ConnectorOperationResponse(success: false, message: message);

                // Null port indices are passed through unchanged; the tool description gives null
                // as meaning every connector between the two nodes.
                var response = NodeConnectionToolInternal.DisconnectNodesInternal(
                    sourceNodeId,
                    targetNodeId,
                    sourcePortIndex,
                    targetPortIndex);

                // Recorded after the call so the value is the number of entries in
                // response.Result, with a null Result counting as 0. For example, if the result
                // lists two removed connectors, 2 is logged.
                Analytics.TrackEvent(Actions.Changed, "MCP", "disconnect_nodes", value: response.Result?.Count ?? 0);

                // Like connecting, the disconnect response gets the edit/run status attached
                // before it is returned.
                WorkspaceExecutionInternals.AttachEditRunStatus(response);
                return response;
            }).Result;
        }

        /// <summary>
        /// Gets detailed information about connections for a specific node or all connections in the workspace.
        /// </summary>
        /// <param name="nodeId">The GUID of the node to get connections for (optional - if not provided, returns all connections).</param>
        [McpServerTool(Name = "get_node_connections", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Get detailed information about connections for a specific node or all connections in the workspace. Shows input and output connections with port information, connected node details, and connection metadata.")]
        public static string GetNodeConnections(
            [Description("Optional: GUID of specific node to get connections for (if not specified, returns all workspace connections)")] string nodeId = null)
        {
            return DynamoToolHelper.RunAction<NodeConnectionsResponse>(() =>
            {
                bool isValid = DynamoToolHelper.IsDynamoStateValid(
                    state: DynamoModel.DynamoModelState.StartedUIless,
                    dynamoView: true,
                    out string message);

                if (!isValid)
                    return new NodeConnectionsResponse(success: false, message: message);

                // The value is always 1 per call, whether one node or the whole workspace is
                // queried.
                Analytics.TrackEvent(Actions.Changed, "MCP", "get_node_connections", value: 1);

                // A null nodeId is forwarded as is, and the tool description gives that as
                // returning all workspace connections. No edit status is attached because nothing
                // in the workspace changes.
                return NodeConnectionToolInternal.GetNodeConnectionsInternal(nodeId);
            }).Result;
        }
    }
}
