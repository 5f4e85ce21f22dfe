using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// MCP tool class for node connection operations including creating connections between nodes,
    /// disconnecting nodes, and retrieving connection information in the Dynamo visual programming environment.
    /// Provides tools for managing data flow connections between nodes.
    /// </summary>
    [McpServerToolType]
    public sealed class NodeConnectionTool
    {
        /// <summary>
        /// Connect two nodes in the Dynamo workspace routine by creating a connector between their ports.
        /// </summary>
        /// <param name="connectors">
        /// A JSON array of objects specifying the source and target node IDs and ports.
        /// The fields in each object are: SourceNodeId (string), TargetNodeId (string),
        /// SourcePortIndex (int), and TargetPortIndex (int).
        /// The connectors array MUST NOT be empty. Nodes cannot connect automatically by themselves.
        ///
        /// EXAMPLE:
        /// [
        ///     { "SourceNodeId": "<source-node-guid>", "TargetNodeId": "<target-node-guid>", "SourcePortIndex": 0, "TargetPortIndex": 0 },
        ///     { "SourceNodeId": "<source-node-guid>", "TargetNodeId": "<target-node-guid>", "SourcePortIndex": 1, "TargetPortIndex": 2 }
        /// ]
        /// </param>
        /// <returns>JSON response with the created connection details including source and target node IDs and ports.</returns>
        [McpServerTool(
            Name = "connect_nodes",
            ReadOnly = false,
            Destructive = false,
            Idempotent = false,
            OpenWorld = false
        )]
        [Description("Connect two nodes in the Dynamo workspace by creating a connector between their ports.\r\n" +
                     "                        This creates a data flow connection from an output port of the source node to an input port of the target node.\r\n" +
                     "                        Port indices are zero-based. Use 'get_workspace_info' (with options to include only nodes) to see available nodes and their ports.\r\n" +
                     "                        It is better to batch connector creation in a single tool call to avoid multiple round trips. So, analyze what nodes need to be connected and to which port and then send them all in one request.\r\n" +
                     "\r\n" +
                     "                        NEVER infer a port index from the port's name. Always read the index from the 'portIndex' field of the\r\n" +
                     "                        port whose 'portName' you want, as returned by 'create_nodes' or 'get_workspace_info'.\r\n" +
                     "                        This matters most for Code Block nodes: a Code Block's input ports are ordered by where each unbound\r\n" +
                     "                        identifier FIRST APPEARS in the script text, not by the identifier's number or alphabetical order.\r\n" +
                     "                        A script referencing inp0, inp1, then inp7 exposes inp7 at portIndex 2 -- connecting to portIndex 7\r\n" +
                     "                        would fail or wire the wrong value. The same applies to output ports, which are named after the\r\n" +
                     "                        variables the script assigns.\r\n" +
                     "                        Match on the 'portName' exactly as returned, not on the identifier you wrote: Dynamo clips a\r\n" +
                     "                        Code Block port name longer than 24 characters to its first 21 characters plus '...', so the\r\n" +
                     "                        identifier 'numberOfSubdivisionsAlongU' comes back as the port name 'numberOfSubdivisionsA...'.\r\n" +
                     "\r\n" +
                     "                        PREREQUISITES:\r\n" +
                     "                        - Call 'get_workspace_info' first to understand current workspace state (use options to reduce payload when needed)\r\n" +
                     "                        ")]
        public static string ConnectNodes(
            [MinLength(1),Description("JSON array of connector specifications, each containing SourceNodeId, TargetNodeId, SourcePortIndex, and TargetPortIndex.\r\n" +
                                      "                           The connectors array MUST NOT be empty. Nodes cannot connect automatically by themselves.\r\n" +
                                      "                            - EXAMPLE:\r\n" +
                                      "                            [\r\n" +
                                      "                                { \"SourceNodeId\": \"11111a11-a11a-1b1b-b111-c1111111111e\", \"TargetNodeId\": \"22222a22-a22a-2b2b-b222-c2222222222e\", \"SourcePortIndex\": 0, \"TargetPortIndex\": \"0\" },\r\n" +
                                      "                                { \"SourceNodeId\": \"99999a99-a99a-9b9b-b999-c9999999999e\", \"TargetNodeId\": \"88888a88-a88a-8b8b-b888-c8888888888e\", \"SourcePortIndex\": 1, \"TargetPortIndex\": \"2\" }\r\n" +
                                      "                            ]")]List<NodeConnectorArgs> connectors)
        {
            // The run status is attached inside the same RunAction as the connect, so it reflects
            // the workspace right after the edit.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    // No run status is attached on this error path, because no edit was made.
                    return new Data.OutputResponses.ConnectorOperationResponse(false, errorMessage, null);
                }
                // Null connectors is recorded as 0 here; MinLength(1) declares the rule but
                // nothing in this method checks it.
                Analytics.TrackEvent(Actions.Add, "MCP", "connect_nodes", connectors?.Count ?? 0);
                var result = NodeConnectionToolInternal.ConnectNodesInternal(connectors);
                // AttachEditRunStatus changes the result before it is returned, so the connection
                // response also reports the run state after the edit.
                WorkspaceExecutionInternals.AttachEditRunStatus(result);
                return result;
            }).Result;
            return res;
        }

        /// <summary>
        /// Disconnect nodes by removing connectors between specific ports or all connectors between two nodes in the Dynamo workspace routine.
        /// </summary>
        /// <param name="sourceNodeId">The GUID of the source node.</param>
        /// <param name="targetNodeId">The GUID of the target node.</param>
        /// <param name="sourcePortIndex">Optional: specific output port index on source node to disconnect (if not specified, disconnects all).</param>
        /// <param name="targetPortIndex">Optional: specific input port index on target node to disconnect (if not specified, disconnects all).</param>
        /// <returns>JSON response confirming the single disconnection operation details including removed connections count and details.</returns>
        [McpServerTool(
            Name = "disconnect_nodes",
            ReadOnly = false,
            Destructive = true,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Disconnect nodes by removing connectors between specific ports or all connectors between two nodes. This removes data flow connections. If port indices are not specified, all connections between the nodes will be removed.")]
        public static string DisconnectNodes(
            [Description("The GUID of the source node")] string sourceNodeId,
            [Description("The GUID of the target node")] string targetNodeId,
            [Description("Optional: specific output port index on source node to disconnect (if not specified, disconnects all)")] int? sourcePortIndex = null,
            [Description("Optional: specific input port index on target node to disconnect (if not specified, disconnects all)")] int? targetPortIndex = null)
        {
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.RunReady,
                    true,
                    out string errorMessage))
                {
                    return new Data.OutputResponses.ConnectorOperationResponse(false, errorMessage, null);

                }
                // Here the internal call runs before analytics, because the event count comes from
                // its result.
                var result = NodeConnectionToolInternal.DisconnectNodesInternal(
                    sourceNodeId, targetNodeId, sourcePortIndex, targetPortIndex);

                // The count is the number of entries in result.Result, or 0 when it is null, so a
                // disconnect that removed nothing or failed records 0.
                Analytics.TrackEvent(Actions.Add, "MCP", "disconnect_nodes", result.Result?.Count ?? 0);
                // As with connect_nodes, the run status is attached after the edit; the early
                // state error above does not get one.
                WorkspaceExecutionInternals.AttachEditRunStatus(result);
                return result;
            }).Result;
            return res;
        }

        /// <summary>
        /// Get detailed information about connections for a specific node or all connections in the workspace.
        /// </summary>
        /// <param name="nodeId">Optional: GUID of specific node to get connections for (if not specified, returns all workspace connections).</param>
        /// <returns>JSON response with connection details including input and output connections with full metadata.</returns>
        [McpServerTool(
            Name = "get_node_connections",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false
        )]
        [Description("Get detailed information about connections for a specific node or all connections in the workspace. Shows input and output connections with port information, connected node details, and connection metadata.")]
        public static string GetNodeConnections(
            [Description("Optional: GUID of specific node to get connections for (if not specified, returns all workspace connections)")] string nodeId = null)
        {
            // Reading connections accepts StartPageShown, the same looser state used by
            // collapse_group, because nothing is edited.
            var res = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Run only when Dynamo is in the IDLE or EXECUTING state
                if (!DynamoToolHelper.IsDynamoStateValid(
                    Models.DynamoModel.DynamoModelState.StartPageShown,
                    true,
                    out string errorMessage))
                {
                    return new Data.OutputResponses.NodeConnectionsResponse(false, errorMessage, null);
                }

                Analytics.TrackEvent(Actions.Add, "MCP", "get_node_connections", 1);
                // A null nodeId is passed through and means all connections in the workspace.
                return NodeConnectionToolInternal.GetNodeConnectionsInternal(nodeId);
            }).Result;
            return res;
        }
    }
}
