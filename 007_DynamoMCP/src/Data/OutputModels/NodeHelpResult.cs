/*
 * Returns help for a node named by its creation name, with documentation text and an example graph
 * path that may each be null.
 */
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class NodeHelpResult
{
    [JsonPropertyName("creationName")]
    public string CreationName { get; set; }

    [JsonPropertyName("documentation")]
    public string? Documentation { get; set; }

    [JsonPropertyName("exampleGraphPath")]
    public string? ExampleGraphPath { get; set; }
}
