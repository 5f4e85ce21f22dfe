/*
 * Records a node rename as JSON: the node id with its name before and after the change.
 */
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class NodeNameUpdateInfo
{
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; }

    [JsonPropertyName("oldName")]
    public string OldName { get; set; }

    [JsonPropertyName("newName")]
    public string NewName { get; set; }
}
