/*
 * Reports a node's outputs: NodeOutputInfo holds the node's identity and state, one OutputPortInfo
 * per output port with its value and type name, and a node-level value with its type name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class OutputPortInfo
{
    [JsonPropertyName("portInfo")]
    public PortInfo PortInfo { get; set; }

    [JsonPropertyName("hasValue")]
    public bool? HasValue { get; set; }

    /// <summary>
    /// Typed as object so any value can be placed here; the serializer writes it using the runtime
    /// type of what it holds.
    /// </summary>
    [JsonPropertyName("value")]
    public object? Value { get; set; }

    [JsonPropertyName("valueType")]
    public string? ValueType { get; set; }
}

public class NodeOutputInfo
{
    [JsonPropertyName("nodeIdentifier")]
    public NodeIdentifier NodeIdentifier { get; set; }

    [JsonPropertyName("nodeState")]
    public NodeState NodeState { get; set; }

    [JsonPropertyName("outputPorts")]
    public List<OutputPortInfo> OutputPorts { get; set; }

    [JsonPropertyName("nodeValue")]
    public object? NodeValue { get; set; }

    [JsonPropertyName("nodeValueType")]
    public string? NodeValueType { get; set; }
}
