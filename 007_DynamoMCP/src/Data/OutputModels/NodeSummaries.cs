using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// What every node description carries: which node, and where it sits on the canvas.
/// </summary>
public class BaseNodeInfo
{
    [JsonPropertyName("nodeIdentifier")]
    public NodeIdentifier NodeIdentifier { get; set; }

    [JsonPropertyName("position")]
    public Position Position { get; set; }
}

/// <summary>
/// A node's execution state as text; HasError is left out unless set.
/// </summary>
public class NodeState
{
    [JsonPropertyName("state")]
    public string State { get; set; }

    [JsonPropertyName("hasError")]
    public bool? HasError { get; set; }
}

/// <summary>
/// One entry of the node catalog: CreationName always, ExampleGraphPath when an example exists, Name
/// for a custom node; the other fields only when requested.
/// </summary>
public class AvailableNodeInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("fullName")]
    public string FullName { get; set; }

    [JsonPropertyName("creationName")]
    public string CreationName { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("parameters")]
    public List<string> Parameters { get; set; }

    [JsonPropertyName("searchKeywords")]
    public List<string> SearchKeywords { get; set; }

    [JsonPropertyName("source")]
    public NodeSource Source { get; set; }

    [JsonPropertyName("exampleGraphPath")]
    public string ExampleGraphPath { get; set; }

    /// <summary>
    /// Port details, when requested.
    /// </summary>
    [JsonPropertyName("nodeInfo")]
    public NodeInfo NodeInfo { get; set; }
}

public class AvailableNodesSummary
{
    [JsonPropertyName("totalMatches")]
    public int TotalMatches { get; set; }

    [JsonPropertyName("returnedCount")]
    public int ReturnedCount { get; set; }

    [JsonPropertyName("truncated")]
    public bool Truncated { get; set; }
}

/// <summary>
/// Where a node comes from: SourceType "assembly" (with Assembly) or "custom" (with CustomNodePath).
/// </summary>
public class NodeSource
{
    [JsonPropertyName("sourceType")]
    public string SourceType { get; set; }

    [JsonPropertyName("packageName")]
    public string PackageName { get; set; }

    [JsonPropertyName("assembly")]
    public string Assembly { get; set; }

    [JsonPropertyName("customNodePath")]
    public string CustomNodePath { get; set; }
}

/// <summary>
/// A library or package a graph file depends on, with the ids of the nodes that use it.
/// </summary>
public class NodeLibraryDependencyInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; }

    [JsonPropertyName("referenceType")]
    public string ReferenceType { get; set; }

    [JsonPropertyName("nodes")]
    public List<string> Nodes { get; set; }
}

/// <summary>
/// One entry of get_node_output_values. A found entry carries its outputs and freshness; an entry
/// that was not found carries only Found = false and Error.
/// </summary>
public class NodeOutputBatchItem
{
    [JsonPropertyName("nodeIdentifier")]
    public NodeIdentifier NodeIdentifier { get; set; }

    [JsonPropertyName("found")]
    public bool Found { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("nodeState")]
    public NodeState NodeState { get; set; }

    [JsonPropertyName("outputPorts")]
    public List<OutputPortInfo> OutputPorts { get; set; }

    [JsonPropertyName("totalPages")]
    public int? TotalPages { get; set; }

    [JsonPropertyName("valueTruncated")]
    public bool? ValueTruncated { get; set; }

    [JsonPropertyName("potentiallyStale")]
    public bool? PotentiallyStale { get; set; }

    [JsonPropertyName("staleReasons")]
    public List<string> StaleReasons { get; set; }
}

/// <summary>
/// One node's time in a profiled run; ExecutionTimeMs is null when the node did not run.
/// </summary>
public class NodeExecutionTimeInfo
{
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; }

    [JsonPropertyName("nodeName")]
    public string NodeName { get; set; }

    [JsonPropertyName("executionTimeMs")]
    public double? ExecutionTimeMs { get; set; }
}

/// <summary>
/// The result of profile_workspace: the slowest nodes first, then the nodes that did not run.
/// </summary>
public class ProfileWorkspaceInfo
{
    [JsonPropertyName("slowestNodes")]
    public List<NodeExecutionTimeInfo> SlowestNodes { get; set; }

    [JsonPropertyName("totalExecutionTimeMs")]
    public double? TotalExecutionTimeMs { get; set; }

    [JsonPropertyName("profiledNodeCount")]
    public int ProfiledNodeCount { get; set; }

    [JsonPropertyName("omittedNodeCount")]
    public int OmittedNodeCount { get; set; }

    [JsonPropertyName("nodesNotExecuted")]
    public List<NodeExecutionTimeInfo> NodesNotExecuted { get; set; }

    [JsonPropertyName("originalRunMode")]
    public string OriginalRunMode { get; set; }

    [JsonPropertyName("runModeSwitched")]
    public bool RunModeSwitched { get; set; }

    [JsonPropertyName("profilingWasAlreadyEnabled")]
    public bool ProfilingWasAlreadyEnabled { get; set; }
}

public class AutoLayoutMetrics
{
    [JsonPropertyName("nodesMoved")]
    public int NodesMoved { get; set; }

    [JsonPropertyName("overlapCount")]
    public int OverlapCount { get; set; }

    /// <summary>
    /// The extent of all nodes after the layout; null for an empty workspace.
    /// </summary>
    [JsonPropertyName("boundingBox")]
    public BoundingBox BoundingBox { get; set; }
}

/// <summary>
/// An axis-aligned box in workspace coordinates. Also a find_nodes filter, where a missing edge is
/// reported as an error, hence the nullable edges.
/// </summary>
public class BoundingBox
{
    [JsonPropertyName("minX")]
    public double? MinX { get; set; }

    [JsonPropertyName("minY")]
    public double? MinY { get; set; }

    [JsonPropertyName("maxX")]
    public double? MaxX { get; set; }

    [JsonPropertyName("maxY")]
    public double? MaxY { get; set; }
}
