using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Dynamo.MCP.Data.OutputModels
{
    /// <summary>
    /// Basic information about a node
    /// </summary>
    public class NodeInfo : BaseNodeInfo
    {
        /// <summary>
        /// Kept as a string whatever the node's own value type is.
        /// </summary>
        [JsonPropertyName("initialValue")]
        public string InitialValue { get; set; }

        /// <summary>
        /// Nested snapshots are null when not filled and are then written as JSON null.
        /// </summary>
        [JsonPropertyName("nodeState")]
        public NodeState NodeState { get; set; }

        [JsonPropertyName("nodeProperty")]
        public NodeProperty NodeProperty { get; set; }

        /// <summary>
        /// Port and connector lists stay null unless filled, so an agent cannot tell "none" from
        /// "not requested".
        /// </summary>
        [JsonPropertyName("inputPorts")]
        public List<PortInfo> InputPorts { get; set; }
        [JsonPropertyName("outputPorts")]
        public List<PortInfo> OutputPorts { get; set; }

        [JsonPropertyName("inputConnectors")]
        public List<ConnectorInfo> InputConnectors { get; set; }
        [JsonPropertyName("outputConnectors")]
        public List<ConnectorInfo> OutputConnectors { get; set; }

        /// <summary>
        /// Typed as object, so the serializer writes whatever runtime shape the value has;
        /// NodeValueType names that type as text.
        /// </summary>
        [JsonPropertyName("nodeValue")]
        public object NodeValue { get; set; }

        [JsonPropertyName("nodeValueType")]
        public string NodeValueType { get; set; }

        /// <summary>
        /// Plain text, so the set of valid lacing names is not enforced here.
        /// </summary>
        [JsonPropertyName("currentLacingStrategy")]
        public string CurrentLacingStrategy { get; set; }

        /// <summary>
        /// Source text of Python-script nodes.
        /// </summary>
        [JsonPropertyName("scriptContent")]
        public string ScriptContent { get; set; }

        /// <summary>
        /// Python engine selection on Python nodes.
        /// </summary>
        [JsonPropertyName("engineName")]
        public string EngineName { get; set; }
    }

    /// <summary>
    /// Information about a connected node and the port it is connected through
    /// </summary>
    public class ConnectedNodeInfo : BaseNodeInfo
    {
        /// <summary>
        /// The port through which this neighbour connects, not a port on the queried node.
        /// </summary>
        [JsonPropertyName("portInfo")]
        public PortInfo PortInfo { get; set; }
    }
}
