using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// One page of the workspace's graph JSON. SnapshotId is null for a graph that fits in one page.
/// </summary>
public class GraphJsonResult
{
    [JsonPropertyName("workspaceName")]
    public string WorkspaceName { get; set; }

    [JsonPropertyName("fileName")]
    public string FileName { get; set; }

    [JsonPropertyName("pageNumber")]
    public int PageNumber { get; set; }

    [JsonPropertyName("totalCharacters")]
    public int TotalCharacters { get; set; }

    [JsonPropertyName("snapshotId")]
    public string SnapshotId { get; set; }

    [JsonPropertyName("json")]
    public string Json { get; set; }
}

/// <summary>
/// The last lines of the host's log that matched the request, with the notifications shown at startup.
/// </summary>
public class TailDynamoLogResult
{
    [JsonPropertyName("logLines")]
    public List<string> LogLines { get; set; }

    [JsonPropertyName("logPath")]
    public string LogPath { get; set; }

    [JsonPropertyName("totalLineCount")]
    public int TotalLineCount { get; set; }

    [JsonPropertyName("matchedLineCount")]
    public int MatchedLineCount { get; set; }

    [JsonPropertyName("returnedLineCount")]
    public int ReturnedLineCount { get; set; }

    [JsonPropertyName("truncated")]
    public bool Truncated { get; set; }

    [JsonPropertyName("startupNotifications")]
    public List<StartupNotificationInfo> StartupNotifications { get; set; }
}

public class StartupNotificationInfo
{
    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("shortMessage")]
    public string ShortMessage { get; set; }

    [JsonPropertyName("detailedMessage")]
    public string DetailedMessage { get; set; }

    [JsonPropertyName("sender")]
    public string Sender { get; set; }
}

/// <summary>
/// A written screenshot: its size and the size it was rendered at, and the size of the inline copy
/// when one was returned.
/// </summary>
public class ExportScreenshotResult
{
    [JsonPropertyName("target")]
    public string Target { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("sourceWidth")]
    public int SourceWidth { get; set; }

    [JsonPropertyName("sourceHeight")]
    public int SourceHeight { get; set; }

    [JsonPropertyName("captureCount")]
    public int CaptureCount { get; set; }

    [JsonPropertyName("zoomedToFit")]
    public bool ZoomedToFit { get; set; }

    [JsonPropertyName("downscaled")]
    public bool Downscaled { get; set; }

    [JsonPropertyName("inlineImageWidth")]
    public int? InlineImageWidth { get; set; }

    [JsonPropertyName("inlineImageHeight")]
    public int? InlineImageHeight { get; set; }
}

/// <summary>
/// An image written with a node help doc; Kind is "canvas" or "background3d".
/// </summary>
public class ExportedImageInfo
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("sourceWidth")]
    public int SourceWidth { get; set; }

    [JsonPropertyName("sourceHeight")]
    public int SourceHeight { get; set; }
}

/// <summary>
/// A node in a warning or error state, and what would clear it. Severity is "warning" or "error".
/// </summary>
public class WorkspaceWarningInfo
{
    [JsonPropertyName("nodeIdentifier")]
    public NodeIdentifier NodeIdentifier { get; set; }

    [JsonPropertyName("severity")]
    public string Severity { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("requiresUserInput")]
    public bool RequiresUserInput { get; set; }

    [JsonPropertyName("missingInputPortIndices")]
    public List<int> MissingInputPortIndices { get; set; }

    [JsonPropertyName("suggestedActions")]
    public List<string> SuggestedActions { get; set; }
}

public class WorkspaceWarningsSummary
{
    [JsonPropertyName("totalNodes")]
    public int TotalNodes { get; set; }

    [JsonPropertyName("errorCount")]
    public int ErrorCount { get; set; }

    [JsonPropertyName("warningCount")]
    public int WarningCount { get; set; }

    [JsonPropertyName("requiresUserInputCount")]
    public int RequiresUserInputCount { get; set; }
}

/// <summary>
/// What one AI turn changed in the workspace, as the host recorded it.
/// </summary>
public class AiTurnSummaryInfo
{
    [JsonPropertyName("turnId")]
    public string TurnId { get; set; }

    [JsonPropertyName("turnNumber")]
    public int TurnNumber { get; set; }

    [JsonPropertyName("nodes")]
    public List<AiNodeChangeInfo> Nodes { get; set; } = new List<AiNodeChangeInfo>();

    [JsonPropertyName("deletedNodeCount")]
    public int DeletedNodeCount { get; set; }

    [JsonPropertyName("removedConnectorCount")]
    public int RemovedConnectorCount { get; set; }
}

/// <summary>
/// A node the turn placed, modified or moved; InputChanges is null when no input changed.
/// </summary>
public class AiNodeChangeInfo
{
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; }

    [JsonPropertyName("inputChanges")]
    public List<AiInputChangeInfo> InputChanges { get; set; }
}

public class AiInputChangeInfo
{
    [JsonPropertyName("input")]
    public string Input { get; set; }

    [JsonPropertyName("before")]
    public string Before { get; set; }

    [JsonPropertyName("after")]
    public string After { get; set; }
}

/// <summary>
/// A connector pin as the host's saved view block lists it (written with its property names as
/// they stand).
/// </summary>
public class ExtraConnectorPinInfo
{
    public string ConnectorGuid { get; set; }

    public double Left { get; set; }

    public double Top { get; set; }
}

/// <summary>
/// A node's entry in the host's saved view block (written with its property names as they stand).
/// </summary>
public class ExtraNodeViewInfo
{
    public string Id { get; set; }

    public string Name { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public bool ShowGeometry { get; set; }

    public bool Excluded { get; set; }

    public bool IsSetAsInput { get; set; }

    public bool IsSetAsOutput { get; set; }

    public string UserDescription { get; set; }
}
