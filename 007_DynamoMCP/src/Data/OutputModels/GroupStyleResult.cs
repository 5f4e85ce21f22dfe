/*
 * Returns group styles as a list of GroupInfo entries under the styles key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class GroupStyleResult
{
    [JsonPropertyName("styles")]
    public List<GroupInfo> Styles { get; set; }
}
