/*
 * Wraps workspace warnings as JSON: a summary object plus a list of warning entries, neither given
 * a default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dynamo.Graph.Nodes;

namespace Dynamo.MCP.Data.OutputModels;

public class WorkspaceWarningsResult
{
    [JsonPropertyName("summary")]
    public WorkspaceWarningsSummary Summary { get; set; }

    [JsonPropertyName("warnings")]
    public List<WorkspaceWarningInfo> Warnings { get; set; }

}
