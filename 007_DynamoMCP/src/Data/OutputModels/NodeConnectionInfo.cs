/*
 * Describes one connector as JSON: its id, plus the connected node and the port at the from end
 * and at the to end.
 */
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class NodeConnectionInfo
{
    [JsonPropertyName("connectorId")]
    public string ConnectorId { get; set; }

    [JsonPropertyName("fromNode")]
    public ConnectedNodeInfo FromNode { get; set; }

    [JsonPropertyName("toNode")]
    public ConnectedNodeInfo ToNode { get; set; }

    [JsonPropertyName("fromPort")]
    public PortInfo FromPort { get; set; }

    [JsonPropertyName("toPort")]
    public PortInfo ToPort { get; set; }
}
