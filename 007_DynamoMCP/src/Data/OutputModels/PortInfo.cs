/*
 * Describes one input or output port of a node, as used in NodeInfo's port lists and
 * ConnectedNodeInfo; every field is nullable, so any may be absent.
 */
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels
{
    public class PortInfo
    {
        [JsonPropertyName("portIndex")]
        public int? PortIndex { get; set; }

        [JsonPropertyName("portName")]
        public string PortName { get; set; }

        [JsonPropertyName("portType")]
        public string PortType { get; set; }

        [JsonPropertyName("isConnected")]
        public bool? IsConnected { get; set; }

        [JsonPropertyName("dataType")]
        public string DataType { get; set; }
    }
}
