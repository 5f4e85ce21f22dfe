/*
 * Reports the result of adding items to a group as JSON, sorting each item into an added, skipped
 * or failed list beside the group's id, name and node count; all three lists start empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class AddToGroupResult
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; } = string.Empty;

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; }

    [JsonPropertyName("nodeCount")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public int NodeCount { get; set; }

    [JsonPropertyName("added")]
    public List<AddToGroupItemInfo> Added { get; set; } = new List<AddToGroupItemInfo>();

    [JsonPropertyName("skipped")]
    public List<AddToGroupItemInfo> Skipped { get; set; } = new List<AddToGroupItemInfo>();

    [JsonPropertyName("failed")]
    public List<AddToGroupItemInfo> Failed { get; set; } = new List<AddToGroupItemInfo>();
}
