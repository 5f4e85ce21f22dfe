using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// Output model for node lacing operations
/// </summary>
public class NodeLacingInfo
{
    /// <summary>
    /// Names the node whose lacing was read or changed.
    /// </summary>
    [JsonPropertyName("nodeIdentifier")]
    public NodeIdentifier NodeIdentifier { get; set; }

    /// <summary>
    /// Holds the lacing after the operation, as text.
    /// </summary>
    [JsonPropertyName("currentLacingStrategy")]
    public string CurrentLacingStrategy { get; set; }
}
