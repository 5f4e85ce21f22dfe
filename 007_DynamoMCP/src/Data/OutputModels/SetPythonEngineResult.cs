using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// Per-node update details plus the set of valid engines.
/// Companion of <see cref="PythonEngineUpdateInfo"/>.
/// </summary>
public sealed class SetPythonEngineResult
{
    /// <summary>
    /// Both lists start empty, so serialization gives [] instead of null when nothing is added.
    /// </summary>
    [JsonPropertyName("nodes")]
    public List<PythonEngineUpdateInfo> Nodes { get; set; } = new();

    [JsonPropertyName("availableEngines")]
    public List<string> AvailableEngines { get; set; } = new();
}
