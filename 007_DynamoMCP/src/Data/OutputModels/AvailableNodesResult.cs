/*
 * Pairs a list of available node entries with a summary object; neither has a default, so both
 * stay null unless set.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class AvailableNodesResult
{
    [JsonPropertyName("availableNodeInfo")]
    public List<AvailableNodeInfo> AvailableNodeInfo { get; set; }

    [JsonPropertyName("summary")]
    public AvailableNodesSummary Summary { get; set; }
}
