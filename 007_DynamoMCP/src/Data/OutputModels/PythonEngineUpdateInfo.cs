/*
 * One node's Python engine name before and after an engine change, gathered in
 * SetPythonEngineResult.Nodes.
 */
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public sealed class PythonEngineUpdateInfo
{
    /// <summary>
    /// Defaults to empty, not null.
    /// </summary>
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;

    [JsonPropertyName("previousEngineName")]
    public string PreviousEngineName { get; set; }

    [JsonPropertyName("currentEngineName")]
    public string CurrentEngineName { get; set; }
}
