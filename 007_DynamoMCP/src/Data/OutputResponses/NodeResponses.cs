/*
 * Defines typed response wrappers, each a thin subclass of BaseResponse<T> that fixes the result
 * type and passes success, message and an optional result (null by default) to its base
 * constructor. A few add fields beside the result: NodeUpdateResponse carries a workspace run and
 * an error code, WorkspaceGraphInfoResponse copies schema maps out of an InputSchemasResult, and
 * the node-value and graph-JSON responses add staleness or paging fields. NodeSelectionResponse
 * alone derives from the non-generic BaseResponse, so it carries no result.
 */
using System.Collections.Generic;
using DynamoPlayer;
using Dynamo.MCP.Data.OutputModels;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputResponses;

/// <summary>
/// Result lists the created nodes; a null list is allowed, so callers reading Result must handle
/// null on failure.
/// </summary>
public class NodeCreationResponse : BaseResponse<List<NodeInfo>>
{
    public NodeCreationResponse(bool success, string message, List<NodeInfo> createdNodes = null)
        : base(success, message, createdNodes) { }
}

/// <summary>
/// Result holds one NodeUpdateInfo per updated node, while WorkspaceRun and ErrorCode can only be
/// set through their properties after construction, since the constructor does not take them.
/// </summary>
public class NodeUpdateResponse : BaseResponse<List<NodeUpdateInfo>>
{
    [JsonPropertyName("workspaceRun")]
    public GraphResult WorkspaceRun { get; set; }

    /// <summary>
    /// Left out of the JSON entirely while null, so only responses that set an error code expose
    /// the errorCode key.
    /// </summary>
    [JsonPropertyName("errorCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ErrorCode { get; set; }

    public NodeUpdateResponse(bool success, string message, List<NodeUpdateInfo> updatedNodes = null)
        : base(success, message, updatedNodes) { }
}

/// <summary>
/// Each MoveNodeInfo pairs a node ID with its old and new Position.
/// </summary>
public class MoveNodesResponse : BaseResponse<List<MoveNodeInfo>>
{
    public MoveNodesResponse(bool success, string message, List<MoveNodeInfo> movedNodes = null)
        : base(success, message, movedNodes) { }
}

/// <summary>
/// Result is a plain list of the deleted items' ID strings rather than richer info objects.
/// </summary>
public class DeletionResponse : BaseResponse<List<string>>
{
    public DeletionResponse(bool success, string message, List<string> deletedIds = null)
        : base(success, message, deletedIds) { }
}

/// <summary>
/// Unlike most node responses here, Result is a single NodeLacingInfo, not a list, so this shape
/// reports one node's lacing per response.
/// </summary>
public class NodeLacingResponse : BaseResponse<NodeLacingInfo>
{
    public NodeLacingResponse(bool success, string message, NodeLacingInfo lacingInfo = null)
        : base(success, message, lacingInfo) { }
}

/// <summary>
/// Result lists ConnectorInfo entries, each naming source and target nodes and their port indexes.
/// </summary>
public class ConnectorOperationResponse : BaseResponse<List<ConnectorInfo>>
{
    public ConnectorOperationResponse(bool success, string message, List<ConnectorInfo> connectors = null)
        : base(success, message, connectors) { }
}

/// <summary>
/// Result lists NodeConnectionInfo entries, a distinct type from the ConnectorInfo used by
/// ConnectorOperationResponse.
/// </summary>
public class NodeConnectionsResponse : BaseResponse<List<NodeConnectionInfo>>
{
    public NodeConnectionsResponse(bool success, string message, List<NodeConnectionInfo> connections = null)
        : base(success, message, connections) { }
}

public sealed class WorkspaceRunModeResponse : BaseResponse<RunModeInfo>
{
    public WorkspaceRunModeResponse(bool success, string message, RunModeInfo result = null)
        : base(success, message, result) { }
}

/// <summary>
/// Result is the GraphInfo type from the DynamoPlayer namespace, written fully qualified; the
/// schema maps sit beside it as top-level JSON keys rather than inside result.
/// </summary>
public class WorkspaceGraphInfoResponse : BaseResponse<DynamoPlayer.GraphInfo>
{
    public WorkspaceGraphInfoResponse(bool success, string message, DynamoPlayer.GraphInfo result = null, InputSchemasResult inputSchemas = null)
        : base(success, message, result)
    {
        // The null-conditional reads leave both Schemas and InputSchemaRefs null when no
        // InputSchemasResult is passed, instead of throwing.
        Schemas = inputSchemas?.Schemas;
        InputSchemaRefs = inputSchemas?.InputSchemaRefs;
    }

    [JsonPropertyName("schemas")]
    public Dictionary<string, object> Schemas { get; set; }

    [JsonPropertyName("inputSchemaRefs")]
    public Dictionary<string, string> InputSchemaRefs { get; set; }
}

/// <summary>
/// Response wrapper for input-schema lookup.
/// </summary>
public class TypeSchemaResponse : BaseResponse<Dictionary<string, object>>
{
    /// <summary>
    /// Result is a loose key-to-object map, so its contents are shaped by the caller and serialized
    /// as whatever runtime types they hold.
    /// </summary>
    public TypeSchemaResponse(bool success, string message, Dictionary<string, object> result = null)
        : base(success, message, result) { }
}

public class NodeOutputValuesResponse : BaseResponse<List<NodeOutputInfo>>
{
    /// <summary>
    /// JsonIgnoreCondition.Never forces this key into every serialized response, even when it holds
    /// the default false and even if the serializer options ignore default values.
    /// </summary>
    [JsonPropertyName("potentiallyStale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool PotentiallyStale { get; set; }

    public NodeOutputValuesResponse(bool success, string message, List<NodeOutputInfo> nodeValues = null)
        : base(success, message, nodeValues) { }
}

/// <summary>
/// Adds paging on top of NodeOutputValuesResponse, inheriting its Result list and PotentiallyStale
/// flag.
/// </summary>
public class NodeOutputValuesResponseEx : NodeOutputValuesResponse
{
    /// <summary>
    /// The constructor leaves this at -1, so code that pages the output must assign the page count
    /// after construction; for example, a value split into three pages sets 3.
    /// </summary>
    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; } = -1; // -1 means not wrapped, int means the number of pages
    public NodeOutputValuesResponseEx(bool success, string message, List<NodeOutputInfo> nodeValues = null) 
        : base(success, message, nodeValues) { }
}

public class AutoLayoutResponse : BaseResponse<AutoLayoutMetrics>
{
    public AutoLayoutResponse(bool success, string message, AutoLayoutMetrics result = null)
        : base(success, message, result) { }
}

public class FindNodesResponse : BaseResponse<List<NodeInfo>>
{
    public FindNodesResponse(bool success, string message, List<NodeInfo> nodes = null)
        : base(success, message, nodes) { }
}

public class WorkspaceInfoResponse : BaseResponse<WorkspaceDetails>
{
    public WorkspaceInfoResponse(bool success, string message, WorkspaceDetails workspaceDetails = null)
        : base(success, message, workspaceDetails) { }
}

public class WorkspaceWarningsResponse : BaseResponse<WorkspaceWarningsResult>
{
    public WorkspaceWarningsResponse(bool success, string message, WorkspaceWarningsResult result = null)
        : base(success, message, result) { }
}

public class SetWorkspaceDescriptionResponse : BaseResponse<WorkspaceDescription>
{
    public SetWorkspaceDescriptionResponse(bool success, string message, WorkspaceDescription workspaceDescription = null)
        : base(success, message, workspaceDescription) { }
}

public class GraphsInfoFromPathResponse : BaseResponse<List<GraphFileInfo>>
{
    public GraphsInfoFromPathResponse(bool success, string message, List<GraphFileInfo> graphs = null)
        : base(success, message, graphs) { }
}

public class AvailableNodesResponse : BaseResponse<AvailableNodesResult>
{
    public AvailableNodesResponse(bool success, string message, AvailableNodesResult availableNodesResult = null)
        : base(success, message, availableNodesResult) { }
}

public class NodeHelpResponse : BaseResponse<NodeHelpResult>
{
    public NodeHelpResponse(bool success, string message, NodeHelpResult nodeHelpResult = null)
        : base(success, message, nodeHelpResult) { }
}

public class NodePortListLevelResponse : BaseResponse<NodePortListLevelInfo>
{
    public NodePortListLevelResponse(bool success, string message, NodePortListLevelInfo portLevelInfo = null)
        : base(success, message, portLevelInfo) { }
}

/// <summary>
/// Only success and message are serialized here; selection reports no per-node result.
/// </summary>
public class NodeSelectionResponse : BaseResponse
{
    public NodeSelectionResponse(bool success, string message)
        : base(success, message) { }
}

/// <summary>
/// Response for the bulk node property setter.
/// Result contains one <see cref="NodePropertyInfo"/> per node.
/// </summary>
public sealed class NodePropertyResponse : BaseResponse<List<NodePropertyInfo>>
{
    /// <summary>
    /// Each NodePropertyInfo holds a node's property snapshot before and after the update, keyed by
    /// NodeId.
    /// </summary>
    public NodePropertyResponse(bool success, string message, List<NodePropertyInfo> result = null)
        : base(success, message, result)
    {
    }
}

public class GroupCreationResponse : BaseResponse<GroupInfo>
{
    public GroupCreationResponse(bool success, string message, GroupInfo group = null)
        : base(success, message, group) { }
}

/// <summary>
/// Batch counterpart of GroupCreationResponse, whose result is a single GroupInfo; here the result
/// is one BatchGroupCreationResult object.
/// </summary>
public class BatchGroupCreationResponse : BaseResponse<BatchGroupCreationResult>
{
    public BatchGroupCreationResponse(bool success, string message, BatchGroupCreationResult result = null)
        : base(success, message, result) { }
}

public class AddToGroupResponse : BaseResponse<AddToGroupResult>
{
    public AddToGroupResponse(bool success, string message, AddToGroupResult result = null)
        : base(success, message, result) { }
}

public class UngroupResponse : BaseResponse<UngroupInfo>
{
    public UngroupResponse(bool success, string message, UngroupInfo ungroupInfo = null)
        : base(success, message, ungroupInfo) { }
}

public class CollapseGroupResponse : BaseResponse<CollapseGroupInfo>
{
    public CollapseGroupResponse(bool success, string message, CollapseGroupInfo result = null)
        : base(success, message, result) { }
}

public class GroupStyleResponse : BaseResponse<GroupStyleResult>
{
    public GroupStyleResponse(bool success, string message, GroupStyleResult result = null)
        : base(success, message, result) { }
}

public class RenameNodeResponse : BaseResponse<NodeNameUpdateInfo>
{
    public RenameNodeResponse(bool success, string message, NodeNameUpdateInfo nodeNameUpdateInfo = null)
        : base(success, message, nodeNameUpdateInfo) { }
}

public class NoteOperationResponse : BaseResponse<List<NoteInfo>>
{
    public NoteOperationResponse(bool success, string message, List<NoteInfo> notes = null)
        : base(success, message, notes) { }
}

/// <summary>
/// Unlike NoteOperationResponse, which returns a list of NoteInfo, pinning returns the single
/// affected note.
/// </summary>
public class NotePinResponse : BaseResponse<NoteInfo>
{
    public NotePinResponse(bool success, string message, NoteInfo result = null)
        : base(success, message, result) { }
}

public class AvailableGraphFoldersResponse : BaseResponse<AvailableGraphFoldersResult>
{
    public AvailableGraphFoldersResponse(bool success, string message, AvailableGraphFoldersResult availableGraphFoldersResult = null)
        : base(success, message, availableGraphFoldersResult) { }
}

public sealed class InstallationInfoResponse : BaseResponse<InstallationInfoResult>
{
    public InstallationInfoResponse(bool success, string message, InstallationInfoResult result = null)
        : base(success, message, result)
    {
    }
}

public sealed class UndoRedoResponse : BaseResponse<UndoRedoResult>
{
    public UndoRedoResponse(bool success, string message, UndoRedoResult result = null)
        : base(success, message, result)
    {
    }
}

public sealed class UndoGroupResponse : BaseResponse<UndoGroupResult>
{
    public UndoGroupResponse(bool success, string message, UndoGroupResult result = null)
        : base(success, message, result)
    {
    }
}

public sealed class GraphJsonResponse : BaseResponse<GraphJsonResult>
{
    /// <summary>
    /// Total number of pages.
    /// -1 means not wrapped, int means the number of pages.
    /// </summary>
    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; } = -1;

    /// <summary>
    /// GraphJsonResponse and NodeOutputValuesResponseEx each declare their own TotalPages with the
    /// same -1 default rather than sharing a base, so a change to that convention has to be made in
    /// both classes.
    /// </summary>
    public GraphJsonResponse(bool success, string message, GraphJsonResult result = null)
        : base(success, message, result)
    {
    }
}

/// <summary>
/// Result holds per-node engine changes in Nodes plus the AvailableEngines list, both initialized
/// empty, so a null result differs from a successful call that touched no nodes.
/// </summary>
public sealed class SetPythonEngineResponse : BaseResponse<SetPythonEngineResult>
{
    public SetPythonEngineResponse(bool success, string message, SetPythonEngineResult result = null)
        : base(success, message, result)
    {
    }
}

/// <summary>
/// Response payload for <c>get_node_value</c> — one entry per requested node.
/// </summary>
public sealed class GetNodeValueResponse : BaseResponse<List<NodeValueInfo>>
{
    public GetNodeValueResponse(bool success, string message, List<NodeValueInfo> result = null)
        : base(success, message, result)
    {
    }
}

/// <summary>
/// Response payload for <c>tail_dynamo_log</c>. See
/// <see cref="TailDynamoLogResult"/> for the result details.
/// </summary>
public sealed class TailDynamoLogResponse : BaseResponse<TailDynamoLogResult>
{
    public TailDynamoLogResponse(bool success, string message, TailDynamoLogResult result = null)
        : base(success, message, result)
    {
    }
}

public sealed class ExportScreenshotResponse : BaseResponse<ExportScreenshotResult>
{
    public ExportScreenshotResponse(bool success, string message, ExportScreenshotResult result = null)
        : base(success, message, result)
    {
    }
}

/// <summary>
/// As with every constructor here that takes a result, omitting it yields a null Result, which the
/// JSON writes as a null result unless serializer options ignore nulls.
/// </summary>
public sealed class ExportNodeHelpDocResponse : BaseResponse<ExportNodeHelpDocResult>
{
    public ExportNodeHelpDocResponse(bool success, string message, ExportNodeHelpDocResult result = null)
        : base(success, message, result)
    {
    }
}
