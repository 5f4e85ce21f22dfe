using Dynamo.Graph.Nodes;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Notes;
using Dynamo.MCP.Data.OutputModels;
using System.Collections.Generic;
using System.Linq;
using System;

using Dynamo.MCP.Tools;


namespace Dynamo.MCP.Server.Data
{
    // ----- Dynamo Model -> OutputModels -- Conversion Layer---
    /// <summary>
    /// Internal extension methods that convert Dynamo model types to OutputModels.
    /// </summary>
    internal static class Conversions
    {
        /// <summary>
        /// These strings both choose the lookup in ResolveDataType and appear as PortInfo.PortType.
        /// Any other value is handled as an output port.
        /// </summary>
        internal const string InputPortType = "input";
        internal const string OutputPortType = "output";

        // ----- Helper Methods -----
        /// <summary>
        /// Builds a list of PortInfo objects from a collection of PortModel objects for a given port type (input or output).
        /// </summary>
        /// <param name="ports">Ports from a NodeModel.</param>
        /// <param name="portType">Port type.</param>
        /// <param name="includeDataType">Flag controlling whether the data type is evaluated.</param>
        /// <param name="includePortType">Flag controlling whether the portType is added to the return type.</param>
        /// <returns>List of PortInfo objects with PortIndex, PortName, PortType, and DataType populated for each port.</returns>
        private static List<PortInfo> ToPortInfos(IEnumerable<Dynamo.Graph.Nodes.PortModel>? ports, string portType, bool includeDataType, bool includePortType)
        {
            if (ports == null)
                return new List<PortInfo>();

            // PortIndex is the position in the sequence the node exposes, so it matches the port
            // order of InPorts or OutPorts.
            return ports.Select((port, index) => new PortInfo
            {
                PortIndex = index,
                PortName = port.Name ?? string.Empty,
                PortType = includePortType ? portType : null,
                DataType = includeDataType ? ResolveDataType(port, portType) : null
            }).ToList();
        }

        private static string ResolveDataType(Dynamo.Graph.Nodes.PortModel port, string portType)
        {
            var portTypeString = portType == InputPortType ? port.GetInputPortType() : port.GetOutPortType();
            // Falls back to the port name and then to "Unknown", so DataType is never null when it
            // is requested.
            return portTypeString ?? port.Name ?? "Unknown";
        }

        /// <summary>
        /// Builds a list of PortInfo objects for the input ports of a NodeModel. PortName for each PortInfo will match the UI name shown on the nodes.
        /// </summary>
        /// <param name="n">Input node from the workspace.</param>
        /// <param name="includeDataType">Flag controlling whether data types are evaluated.</param>
        /// <param name="includePortType">Flag controlling whether port type ("input"/"output") is added to PortInfo.PortType.</param>
        /// <returns>>List of PortInfo objects with PortIndex, PortName, PortType, and DataType populated for each port.</returns>
        internal static List<PortInfo> ToInputPortInfos(this NodeModel n, bool includeDataType = false, bool includePortType = false) =>
            ToPortInfos(n?.InPorts, InputPortType, includeDataType, includePortType);

        /// <summary>
        /// Builds a list of PortInfo objects for the output ports of a NodeModel. PortName for each PortInfo will match the UI name shown on the nodes.
        /// </summary>
        /// <param name="n">Input node from the workspace.</param>
        /// <param name="includeDataType">Flag controlling whether data types are evaluated.</param>
        /// <param name="includePortType">Flag controlling whether port type ("input"/"output") is added to PortInfo.PortType.</param>
        /// <returns>List of PortInfo objects with PortIndex, PortName, PortType, and DataType populated for each port.</returns>
        internal static List<PortInfo> ToOutputPortInfos(this NodeModel n, bool includeDataType = false, bool includePortType = false) =>
            ToPortInfos(n?.OutPorts, OutputPortType, includeDataType, includePortType);

        // ----- Main Conversion Methods -----
        /// <summary>
        /// Converts a NodeModel into a NodeInfo object.
        /// </summary>
        /// <param name="n">Input node from the workspace.</param>
        /// <returns>NodeInfo object with identifier, position, state, inputs, and outputs set.</returns>
        internal static NodeInfo ToNodeInfo(this NodeModel n) => new()
        {
            NodeIdentifier = new NodeIdentifier
            {
                NodeId = n.GUID.ToString(),
                NodeType = n.GetType().Name,
                CreationName = n.CreationName,
                NodeName = n.Name ?? "Unnamed"
            },
            Position = new Position { X = n.X, Y = n.Y },
            NodeState = new NodeState
            {
                State = GetNodeExecutionState(n)
            },
            NodeProperty = NodeOperationToolInternal.GetNodePropertyInternalHelper(n, true),
            InputPorts = n.ToInputPortInfos(),
            OutputPorts = n.ToOutputPortInfos()       
        };

        /// <summary>
        /// Converts a ConnectorModel into a ConnectorInfo object.
        /// </summary>
        /// <param name="c">Input connector from the workspace.</param>
        /// <returns>ConnectorInfo object with identifiers and port indices for the source and target populated.</returns>
        internal static ConnectorInfo ToConnectorInfo(this ConnectorModel c) => new()
        {
            SourceNodeIdentifier = new NodeIdentifier
            {
                NodeId = c.Start.Owner.GUID.ToString(),
                NodeName = c.Start.Owner.Name ?? "Unnamed"
            },
            TargetNodeIdentifier = new NodeIdentifier
            {
                NodeId = c.End.Owner.GUID.ToString(),
                NodeName = c.End.Owner.Name ?? "Unnamed"
            },
            SourcePortIndex = c.Start.Index,
            TargetPortIndex = c.End.Index
        };

        /// <summary>
        /// Converts an AnnotationModel into a GroupInfo object.
        /// </summary>
        /// <param name="g">Input group from the workspace.</param>
        /// <returns>GroupInfo object with identifier, node count, style name, name, and position populated.</returns>
        internal static GroupInfo ToGroupInfo(this AnnotationModel g) => new()
        {
            Id = g.GUID.ToString(),
            NodeCount = g.Nodes.Count(),
            GroupStyleName = GroupOperationToolInternal.FindGroupStyleByGroupInternal(g),
            GroupName = g.AnnotationText ?? "Unnamed",
            Position = new Position { X = g.X, Y = g.Y }
        };

        /// <summary>
        /// Converts a NoteModel into a NoteInfo object.
        /// </summary>
        /// <param name="n">Input note from the workspace.</param>
        /// <returns>NoteInfo object with identifier, text, position, and pinned node ID populated.</returns>
        internal static NoteInfo ToNoteInfo(this NoteModel n) => new()
        {
            NoteId = n.GUID.ToString(),
            Text = n.Text ?? string.Empty,
            Position = new Position { X = n.X, Y = n.Y },
            PinnedNodeId = n.PinnedNode != null ? n.PinnedNode.GUID.ToString() : null,
            IsPinned = n.PinnedNode != null
        };

        /// <summary>
        /// Returns a NodeInfo with only the port lists filled in, each port with its direction and
        /// resolved data type. A null node returns null.
        /// </summary>
        internal static NodeInfo? ToPortInfo(NodeModel? node)
        {
            if (node == null)
                return null;
            return new NodeInfo
            {
                InputPorts = node.ToInputPortInfos(includeDataType: true, includePortType: true),
                OutputPorts = node.ToOutputPortInfos(includeDataType: true, includePortType: true)
            };
        }

        /// <summary>
        /// Gets a node's execution state.
        /// </summary>
        /// <remarks>This function surfaces the state and error messages of a node to the user</remarks>
        /// <param name="node">A node in the graph.</param>
        /// <returns>A string representing the execution state of the node.</returns>
        internal static string GetNodeExecutionState(NodeModel? node)
        {
            // Error is checked before Warning and both before the state switch, so the strongest
            // condition wins. AstBuildBroken is reported as "Error".
            if (NodeHasError(node))
                return "Error";

            if (NodeHasWarning(node))
                return "Warning";

            // A null node, or any state not listed here, gives "Unknown".
            return node?.State switch
            {
                ElementState.Dead => "Dead",
                ElementState.Active => "Active",
                _ => "Unknown"
            };
        }

        internal static bool NodeHasWarning(NodeModel? node) =>
            node != null && (node.State == ElementState.Warning || node.State == ElementState.PersistentWarning);

        internal static bool NodeHasError(NodeModel? node) =>
            node != null && (node.State == ElementState.Error || node.State == ElementState.AstBuildBroken);
    }
}
