using System.Text.Json.Serialization;
using System.ComponentModel;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// Represents the position (X, Y) of a node in the workspace.
/// </summary>
public class Position
{
    /// <summary>
    /// Nullable so an empty Position can stand for "unknown" rather than the origin.
    /// </summary>
    [JsonPropertyName("x")]
    public double? X { get; set; }

    [JsonPropertyName("y")]
    public double? Y { get; set; }

    /// <summary>
    /// Leaves X and Y null; the other constructor always sets both.
    /// </summary>
    public Position() {  }

    public Position(double x, double y)
    {
        this.X = x;
        this.Y = y;
    }
}

///<summary>
/// Represents the before & after result of a node position change (Returned from MoveNode command)
///</summary>
public class MoveNodeInfo
{
    /// <summary>
    /// Defaults give empty, non-null objects, so both positions are always present even when a move
    /// is not known.
    /// </summary>
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;
    [JsonPropertyName("oldPosition")]
    public Position OldPosition { get; set; } = new Position();
    [JsonPropertyName("newPosition")]
    public Position NewPosition { get; set; } = new Position();
}

///<summary>
/// Represents a node identifier with multiple ways to identify different node types
///</summary>
public class NodeIdentifier
{
    /// <summary>
    /// Any mix of these fields may be filled; none is required by this type.
    /// </summary>
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; }

    [JsonPropertyName("nodeName")]
    public string NodeName { get; set; }

    [JsonPropertyName("nodeType")]
    public string NodeType { get; set; }

    [JsonPropertyName("creationName")]
    public string CreationName { get; set; }
}

/// <summary>
/// Reusable node properties snapshot (used by both input and output models).
/// </summary>
public sealed class NodeProperty
{
    /// <summary>
    /// The same type serves as input and output, so every field is nullable and null means "leave
    /// as is" or "not reported".
    /// </summary>
    [Description("The target node GUID string (required for input operations, omitted in output).")]
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; }

    /// <summary>
    /// Read-only state: it is reported but not applied as a setting.
    /// </summary>
    [Description("Whether the node is selected (output only, read-only state).")]
    [JsonPropertyName("isSelected")]
    public bool? IsSelected { get; set; }

    /// <summary>
    /// Preview visibility. Maps to
    /// <see cref="Dynamo.Graph.Nodes.NodeModel.IsVisible"/>.
    /// </summary>
    [Description("Toggle preview geometry (maps to NodeModel.IsVisible).")]
    [JsonPropertyName("isVisible")]
    public bool? IsVisible { get; set; }

    /// <summary>
    /// Freeze/unfreeze. Maps to
    /// <see cref="Dynamo.Graph.Nodes.NodeModel.IsFrozen"/>.
    /// </summary>
    [Description("Freeze/unfreeze node (maps to NodeModel.IsFrozen).")]
    [JsonPropertyName("isFrozen")]
    public bool? IsFrozen { get; set; }

    /// <summary>
    /// Nullable like its siblings, so a set request changes only the flags it supplies.
    /// </summary>
    [Description("Show/hide node labels (maps to NodeModel.DisplayLabels).")]
    [JsonPropertyName("displayLabels")]
    public bool? DisplayLabels { get; set; }

    /// <summary>
    /// Pin node (show preview bubble). Maps to
    /// <see cref="Dynamo.Graph.Nodes.NodeModel.PreviewPinned"/>.
    /// </summary>
    [Description("Pin/unpin preview bubble (maps to NodeModel.PreviewPinned).")]
    [JsonPropertyName("previewPinned")]
    public bool? PreviewPinned { get; set; }

    /// <summary>
    /// Mark/unmark as graph input. Maps to
    /// <see cref="Dynamo.Graph.Nodes.NodeModel.IsSetAsInput"/>.
    /// </summary>
    [Description("Mark/unmark node as graph input (maps to NodeModel.IsSetAsInput).")]
    [JsonPropertyName("isSetAsInput")]
    public bool? IsSetAsInput { get; set; }

    /// <summary>
    /// Mark/unmark as graph output. Maps to
    /// <see cref="Dynamo.Graph.Nodes.NodeModel.IsSetAsOutput"/>.
    /// </summary>
    [Description("Mark/unmark node as graph output (maps to NodeModel.IsSetAsOutput).")]
    [JsonPropertyName("isSetAsOutput")]
    public bool? IsSetAsOutput { get; set; }

    /// <summary>
    /// Python engine on this node. Null on non-Python nodes.
    /// </summary>
    [Description("Python engine on this node. Null for non-Python nodes. On get_node_property this is informational. On set_node_property: omit it or echo the current name (no-op); a different name is rejected — use set_python_engine.")]
    [JsonPropertyName("engineName")]
    public string EngineName { get; set; }
}
