using System.Collections.Generic;
using DynamoPlayer;
using Dynamo.MCP.Data.OutputModels;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputResponses;

/// <summary>
/// Creating or saving a workspace. RunMode and PreviousRunMode are omitted unless the call set a
/// run mode.
/// </summary>
public class WorkspaceResponse : BaseResponse<WorkspaceSummary>
{
    [JsonPropertyName("runMode")]
    public string RunMode { get; set; }

    [JsonPropertyName("previousRunMode")]
    public string PreviousRunMode { get; set; }

    public WorkspaceResponse(bool success, string message, WorkspaceSummary workspace = null)
        : base(success, message, workspace) { }
}

/// <summary>
/// Opening or inserting a graph from a path; reports the run mode as <see cref="WorkspaceResponse"/> does.
/// </summary>
public class WorkspaceEditResponse : WorkspaceResponse
{
    public WorkspaceEditResponse(bool success, string message, WorkspaceSummary workspace = null)
        : base(success, message, workspace) { }
}

/// <summary>
/// A graph run. PotentiallyStale is always written; RunMode and RestoredRunMode only when known.
/// </summary>
public class WorkspaceRunResponse : BaseResponse<GraphResult>
{
    [JsonPropertyName("runMode")]
    public string RunMode { get; set; }

    /// <summary>
    /// The mode the workspace was switched back to after a build the server had put in Manual.
    /// </summary>
    [JsonPropertyName("restoredRunMode")]
    public string RestoredRunMode { get; set; }

    [JsonPropertyName("potentiallyStale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool PotentiallyStale { get; set; }

    public WorkspaceRunResponse(bool success, string message, GraphResult result = null)
        : base(success, message, result) { }
}

/// <summary>
/// cancel_run: whether a stop was sent ("cancelled") and whether this runtime can cancel at all.
/// </summary>
public class CancelRunResponse : BaseResponse
{
    [JsonPropertyName("cancelled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool CancellationRequested { get; set; }

    [JsonPropertyName("cancellationSupported")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool CancellationSupported { get; set; }

    public CancelRunResponse(bool success, string message, bool cancellationRequested, bool cancellationSupported = true)
        : base(success, message)
    {
        CancellationRequested = cancellationRequested;
        CancellationSupported = cancellationSupported;
    }
}

/// <summary>
/// Output values of several nodes, keyed by node GUID. PotentiallyStale is always written.
/// </summary>
public class NodeOutputValuesBatchResponse : BaseResponse<Dictionary<string, NodeOutputBatchItem>>
{
    [JsonPropertyName("potentiallyStale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool PotentiallyStale { get; set; }

    public NodeOutputValuesBatchResponse(bool success, string message, Dictionary<string, NodeOutputBatchItem> entries = null)
        : base(success, message, entries) { }
}

public class ProfileWorkspaceResponse : BaseResponse<ProfileWorkspaceInfo>
{
    public ProfileWorkspaceResponse(bool success, string message, ProfileWorkspaceInfo profile = null)
        : base(success, message, profile) { }
}
