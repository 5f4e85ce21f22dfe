/*
 * Reports a node port's list level settings: the port index, its list level and whether levels are
 * used, each nullable.
 */
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class NodePortListLevelInfo
{
    [JsonPropertyName("nodeIdentifier")]
    public NodeIdentifier NodeIdentifier { get; set; }

    [JsonPropertyName("portIndex")]
    public int? PortIndex { get; set; }

    [JsonPropertyName("listLevel")]
    public int? ListLevel { get; set; }

    [JsonPropertyName("useLevels")]
    public bool? UseLevels { get; set; }
}
