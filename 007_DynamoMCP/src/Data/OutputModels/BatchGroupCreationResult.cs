/*
 * Reports a batch of group creations as two lists, one of GroupInfo entries and one of failures,
 * both starting empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class BatchGroupCreationResult
{
    [JsonPropertyName("groups")]
    public List<GroupInfo> Groups { get; set; } = new List<GroupInfo>();

    [JsonPropertyName("failed")]
    public List<GroupCreationFailureInfo> Failed { get; set; } = new List<GroupCreationFailureInfo>();
}
