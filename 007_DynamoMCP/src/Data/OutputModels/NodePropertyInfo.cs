using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// Output model for a single node's property update.
/// Wraps a <see cref="NodeProperty"/> snapshot (before/after) keyed by node ID.
/// </summary>
public sealed class NodePropertyInfo
{
    /// <summary>
    /// Defaults to empty, so the key is never null even when no ID is given.
    /// </summary>
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;

    /// <summary>
    /// Comparing the before and after snapshots shows what the update actually changed.
    /// </summary>
    [JsonPropertyName("previousNodeProperty")]
    public NodeProperty PreviousNodeProperty { get; set; }

    [JsonPropertyName("currentNodeProperty")]
    public NodeProperty CurrentNodeProperty { get; set; }
}
