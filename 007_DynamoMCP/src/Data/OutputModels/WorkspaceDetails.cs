/*
 * Three JSON models describe a workspace: WorkspaceDetails bundles a summary, a description and
 * lists of nodes, connectors, groups and notes, all nullable with no defaults so each stays null
 * unless set, while WorkspaceSummary holds identifiers and counts and WorkspaceDescription holds
 * two text descriptions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class WorkspaceSummary
{
    [JsonPropertyName("hostName")]
    public string HostName { get; set; }

    [JsonPropertyName("workspaceName")]
    public string WorkspaceName { get; set; }

    [JsonPropertyName("workspaceType")]
    public string WorkspaceType { get; set; }

    [JsonPropertyName("workspaceGuid")]
    public string WorkspaceGuid { get; set; }

    /// <summary>
    /// Counts, like ModelInitialized below, are nullable and have no default, so a summary can be
    /// filled with only some of them set.
    /// </summary>
    [JsonPropertyName("totalNodes")]
    public int? TotalNodes { get; set; }

    [JsonPropertyName("totalConnectors")]
    public int? TotalConnectors { get; set; }

    [JsonPropertyName("totalGroups")]
    public int? TotalGroups { get; set; }

    [JsonPropertyName("totalNotes")]
    public int? TotalNotes { get; set; }

    [JsonPropertyName("trackedNodes")]
    public int? TrackedNodes { get; set; }

    [JsonPropertyName("modelInitialized")]
    public bool? ModelInitialized { get; set; }

    [JsonPropertyName("filePath")]
    public string FilePath { get; set; }
}

public class WorkspaceDetails
{
    [JsonPropertyName("summary")]
    public WorkspaceSummary? Summary { get; set; }

    [JsonPropertyName("description")]
    public WorkspaceDescription? Description { get; set; }

    [JsonPropertyName("nodes")]
    public List<NodeInfo>? Nodes { get; set; }

    [JsonPropertyName("connectors")]
    public List<ConnectorInfo>? Connectors { get; set; }

    [JsonPropertyName("groups")]
    public List<GroupInfo>? Groups { get; set; }

    [JsonPropertyName("notes")]
    public List<NoteInfo>? Notes { get; set; }
}

public class WorkspaceDescription
{
    /// <summary>
    /// Both descriptions are plain strings; the same two fields also appear on GraphFileInfo.
    /// </summary>
    [JsonPropertyName("toolDescription")]
    public string ToolDescription { get; set; }

    [JsonPropertyName("graphDescription")]
    public string GraphDescription { get; set; }
}
