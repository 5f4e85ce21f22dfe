using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// Represents a connector between nodes
/// </summary>
public class ConnectorInfo
{
    /// <summary>
    /// Indexes are nullable so they can be left unset rather than reading as port 0.
    /// </summary>
    [JsonPropertyName("connectorId")]
    public string ConnectorId { get; set; }

    /// <summary>
    /// Output-port 0-based index on the source node.
    /// </summary>
    [JsonPropertyName("sourcePortIndex")]
    public int? SourcePortIndex { get; set; }

    /// <summary>
    /// Input-port 0-based index on the target node.
    /// </summary>
    [JsonPropertyName("targetPortIndex")]
    public int? TargetPortIndex { get; set; }

    /// <summary>
    /// Each end names its node by ID, name, type or creation name, any of which may be null.
    /// </summary>
    [JsonPropertyName("sourceNodeIdentifier")]
    public NodeIdentifier SourceNodeIdentifier { get; set; }

    [JsonPropertyName("targetNodeIdentifier")]
    public NodeIdentifier TargetNodeIdentifier { get; set; }

    /// <summary>
    /// True when DynamoMCP automatically set the source node's IsVisible to false
    /// because the target node re-renders the incoming geometry. Omitted when no
    /// auto-hide occurred.
    /// </summary>
    [JsonPropertyName("sourcePreviewAutoHidden")]
    [System.ComponentModel.Description("True when DynamoMCP automatically set the source node's IsVisible to false because the target node re-renders the incoming geometry. Omitted when no auto-hide occurred.")]
    public bool? SourcePreviewAutoHidden { get; set; }

}
