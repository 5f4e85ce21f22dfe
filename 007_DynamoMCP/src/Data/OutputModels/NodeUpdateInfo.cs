/*
 * Three JSON models describe edits to a graph: RunModeInfo gives a run mode before and after a
 * change, NodeUpdateInfo records one node's old and new value with whether a run is required, and
 * DroppedConnectorInfo details each connector dropped by that change.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public sealed class RunModeInfo
{
    [JsonPropertyName("previousRunMode")]
    public string PreviousRunMode { get; set; }

    [JsonPropertyName("runMode")]
    public string RunMode { get; set; }
}

public class NodeUpdateInfo
{
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; }

    [JsonPropertyName("oldValue")]
    public string OldValue { get; set; }

    [JsonPropertyName("newValue")]
    public string NewValue { get; set; }

    [JsonPropertyName("runRequired")]
    public bool? RunRequired { get; set; }

    /// <summary>
    /// Nullable with no default, so it stays null unless set; each entry names both ends by node
    /// id, port index and port name, with a reason string.
    /// </summary>
    [JsonPropertyName("droppedConnectors")]
    public List<DroppedConnectorInfo>? DroppedConnectors { get; set; }
}

public class DroppedConnectorInfo
{
    [JsonPropertyName("connectorId")]
    public string ConnectorId { get; set; }

    [JsonPropertyName("sourceNodeId")]
    public string SourceNodeId { get; set; }

    [JsonPropertyName("sourcePortIndex")]
    public int? SourcePortIndex { get; set; }

    [JsonPropertyName("sourcePortName")]
    public string SourcePortName { get; set; }

    [JsonPropertyName("targetNodeId")]
    public string TargetNodeId { get; set; }

    [JsonPropertyName("targetPortIndex")]
    public int? TargetPortIndex { get; set; }

    [JsonPropertyName("targetPortName")]
    public string TargetPortName { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; }
}
