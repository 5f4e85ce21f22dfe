using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// Guids are written in System.Text.Json's standard GUID string form.
/// </summary>
public class UngroupInfo
{
    /// <summary>
    /// List of group IDs that were successfully removed/ungrouped.
    /// </summary>
    [JsonPropertyName("ungroupedGroupId")]
    public List<System.Guid> UngroupedGroupId { get; set; }

    /// <summary>
    /// List of group IDs that remain in the workspace after ungrouping.
    /// </summary>
    [JsonPropertyName("remainingGroupId")]
    public List<System.Guid> RemainingGroupId { get; set; }
}
