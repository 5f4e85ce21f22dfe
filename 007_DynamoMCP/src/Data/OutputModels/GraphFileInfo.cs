/*
 * Describes one graph file for JSON output: its path and file name, whether it is a custom node,
 * the node libraries it depends on, and a graph description and a tool description.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class GraphFileInfo
{
    [JsonPropertyName("graphPath")]
    public string GraphPath { get; set; }

    [JsonPropertyName("fileName")]
    public string FileName { get; set; }

    [JsonPropertyName("isCustomNode")]
    public bool IsCustomNode { get; set; }

    [JsonPropertyName("nodeLibraryDependencies")]
    public List<NodeLibraryDependencyInfo> NodeLibraryDependencies { get; set; }

    [JsonPropertyName("graphDescription")]
    public string GraphDescription { get; set; }

    [JsonPropertyName("toolDescription")]
    public string ToolDescription { get; set; }
}
