/*
 * Wraps folder strings in a JSON object under the folders key; the list starts empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class AvailableGraphFoldersResult
{
    [JsonPropertyName("folders")]
    public List<string> Folders { get; set; } = new List<string>();
}
