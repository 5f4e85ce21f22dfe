using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Dynamo.MCP.Data.OutputModels;

namespace Dynamo.MCP.Data.InputModels
{
    /// <summary>
    /// Arguments for connecting two nodes
    /// </summary>
    public class NodeConnectorArgs
    {
        /// <summary>
        /// The ID of the source node
        /// </summary>
        [Required]
        [Description("The ID of the source node.")]
        [JsonPropertyName("sourceNodeId")]
        public string? SourceNodeId { get; set; }

        /// <summary>
        /// The ID of the target node
        /// </summary>
        [Required]
        [Description("The ID of the target node.")]
        [JsonPropertyName("targetNodeId")]
        public required string TargetNodeId { get; set; }

        /// <summary>
        /// The index of the source port
        /// </summary>
        [Required]
        [Description("The index of the source port.")]
        [JsonPropertyName("sourcePortIndex")]
        public int SourcePortIndex { get; set; }

        /// <summary>
        /// The index of the target port
        /// </summary>
        [Required]
        [Description("The index of the target port.")]
        [JsonPropertyName("targetPortIndex")]
        public int TargetPortIndex { get; set; }

        /// <summary>
        /// The deserializer uses this constructor, so a missing id reads as an empty string rather
        /// than null.
        /// </summary>
        public NodeConnectorArgs()
        {
            // The property is declared string? but starts as an empty string here.
            SourceNodeId = string.Empty;
            TargetNodeId = string.Empty;
            // Port indices are ints, so [Required] cannot tell an omitted index from 0, and a
            // missing index targets the first port.
            SourcePortIndex = 0;
            TargetPortIndex = 0;
        }
        /// <summary>
        /// Values are taken as given, with no range check on the port indices.
        /// </summary>
        public NodeConnectorArgs(string sourceNodeId, string targetNodeId, int sourcePortIndex, int targetPortIndex)
        {
            SourceNodeId = sourceNodeId;
            TargetNodeId = targetNodeId;
            SourcePortIndex = sourcePortIndex;
            TargetPortIndex = targetPortIndex;
        }
    }

    /// <summary>
    /// Arguments for creating a new node
    /// </summary>
    /// <remarks>
    /// Creation name use either version of the creation name:
    /// 1. Full name with @ signature (e.g. Point.ByCoordinates@double,double) - use for overloaded methods
    /// 2. Simple name without signature (e.g. CoreNodeModels.Input.DoubleInput) - use for non-overloaded methods
    /// </remarks>
    public class NodeCreationArgs
    {
        /// <summary>
        /// Creation name from getNodesInfo
        /// </summary>
        [Required]
        [Description("The creation name from getNodesInfo. May include @ signature for overloaded nodes (e.g., 'Point.ByCoordinates@double,double') or be without it (e.g., 'CoreNodeModels.Input.DoubleInput')")]
        [JsonPropertyName("creationName")]
        public string CreationName { get; set; }

        /// <summary>
        /// The X coordinate for the node's position
        /// </summary>
        [Required]
        [Description("The X coordinate for the node's position.")]
        [JsonPropertyName("x")]
        public double X { get; set; }

        /// <summary>
        /// The Y coordinate for the node's position
        /// </summary>
        [Required]
        [Description("The Y coordinate for the node's position.")]
        [JsonPropertyName("y")]
        public double Y { get; set; }

        /// <summary>
        /// Initial Value to be set on the node
        /// </summary>
        [Description("The initial Value to be set on the node upon creation.")]
        [JsonPropertyName("initialValue")]
        public string InitialValue { get; set; }

        /// <summary>
        /// Custom name to be set on the node
        /// </summary>
        [Description("The custom name to be set on the node upon creation.")]
        [JsonPropertyName("customName")]
        public string CustomName { get; set; }

        /// <summary>
        /// Missing optional JSON fields end up as empty strings rather than null.
        /// </summary>
        public NodeCreationArgs()
        {
            CreationName = string.Empty;
            // An omitted position defaults to the origin (0, 0).
            X = 0;
            Y = 0;
            InitialValue = string.Empty;
            CustomName = string.Empty;
        }
        /// <summary>
        /// Unlike the parameterless constructor, this one does not pre-set InitialValue.
        /// </summary>
        public NodeCreationArgs(string creationName, double x, double y, string initialValue, string customName)
        {
            CreationName = creationName;
            X = x;
            Y = y;
            // Only a non-empty initial value is assigned. A null or empty value leaves
            // InitialValue at its type default, which is null here, not the empty string.
            if (!string.IsNullOrEmpty(initialValue))
            {
                InitialValue = initialValue;
            }
            // The custom name is stored as given, including null.
            CustomName = customName;
        }
    }

    /// <summary>
    /// Arguments for setting the value of a node
    /// </summary>
    public class SetNodeValueArgs
    {
        /// <summary>
        /// The ID of the node to set the value on
        /// </summary>
        [Required]
        [Description("The ID of the node whose value is to be set.")]
        [JsonPropertyName("nodeId")]
        public string NodeId { get; set; }

        /// <summary>
        /// The value to set on the node
        /// </summary>
        [Required]
        [Description("The new value to set on the node.")]
        [JsonPropertyName("value")]
        public string Value { get; set; }

        /// <summary>
        /// Both fields start empty, so an omitted value arrives as an empty string, not null.
        /// </summary>
        public SetNodeValueArgs()
        {
            NodeId = string.Empty;
            Value = string.Empty;
        }
        /// <summary>
        /// The value stays a raw string, and it is not parsed or checked here.
        /// </summary>
        public SetNodeValueArgs(string nodeId, string value)
        {
            NodeId = nodeId;
            Value = value;
        }
    }

    /// <summary>
    /// Arguments for moving a node's position on the Dynamo canvas.
    /// </summary>
    /// <remarks>
    /// Sets the node's top-left corner (X, Y) to the given workspace coordinates.
    /// Excludes notes and groups; for notes use <see cref="NoteUpdateArgs"/>.
    /// </remarks>
    public class MoveNodeArgs
    {
        /// <summary>
        /// The GUID of the node to move
        /// </summary>
        [Required]
        [Description("The GUID of the node to move. Notes and groups are not supported.")]
        [JsonPropertyName("nodeId")]
        public string NodeId { get; set; }

        /// <summary>
        /// Target X coordinate for the node's top-left corner
        /// </summary>
        [Required]
        [Description("The target X coordinate for the node's position.")]
        [JsonPropertyName("x")]
        public double X { get; set; }

        /// <summary>
        /// Target Y coordinate for the node's top-left corner
        /// </summary>
        [Required]
        [Description("The target Y coordinate for the node's position.")]
        [JsonPropertyName("y")]
        public double Y { get; set; }

        /// <summary>
        /// An omitted position defaults to (0, 0), which moves the node to the canvas origin.
        /// </summary>
        public MoveNodeArgs()
        {
            NodeId = string.Empty;
            X = 0;
            Y = 0;
        }

        /// <summary>
        /// The coordinates are the target top-left corner, not an offset from the current position.
        /// </summary>
        public MoveNodeArgs(string nodeId, double x, double y)
        {
            NodeId = nodeId;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Arguments for creating a group
    /// </summary>
    public class GroupCreationArgs
    {
        /// <summary>
        /// The title for the group
        /// </summary>
        [Description("Title for the group. Optional; defaults to an empty string.")]
        [JsonPropertyName("title")]
        public string Title { get; set; }

        /// <summary>
        /// The description for the group
        /// </summary>
        [Description("Description for the group. Optional; defaults to an empty string.")]
        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// The GUIDs of the nodes to include in the group.
        /// Notes are not supported; only node guids are added.
        /// </summary>
        [Required]
        [Description("Node GUIDs to include in the group. Must be a non-empty list of nodes that are not already members of any existing group.")]
        [JsonPropertyName("nodeIds")]
        public List<string> NodeIds { get; set; } = new List<string>();

        /// <summary>
        /// Optional style to apply to the group after creation (e.g. S0 Default, Inputs, Actions, Outputs, Review).
        /// </summary>
        /// <remarks>
        /// When omitted, Dynamo assigns a style automatically by node count (S0–S5).
        /// Explicit styles apply <see cref="Dynamo.Graph.Annotations.AnnotationModel.Background"/> and <see cref="Dynamo.Graph.Annotations.AnnotationModel.FontSize"/> for the target color theme.
        /// </remarks>
        [Description("Optional style name to apply after creation (e.g. 'Inputs', 'Actions', 'Outputs', 'Review', or a custom style). If omitted, Dynamo's automatic style is used.")]
        [JsonPropertyName("styleName")]
        public string StyleName { get; set; }

        /// <summary>
        /// This leaves Title, Description and StyleName null. NodeIds is only non-null because of
        /// its initializer.
        /// </summary>
        public GroupCreationArgs() { }
        /// <summary>
        /// A styleName of null means no explicit style is applied.
        /// </summary>
        public GroupCreationArgs(string title, string description, List<string> nodeIds, string styleName = null)
        {
            Title = title;
            Description = description;
            // A null list becomes an empty list, so NodeIds is never null after this constructor.
            // An empty list still breaks the non-empty rule in the description.
            NodeIds = nodeIds ?? new List<string>();
            StyleName = styleName;
        }
    }

    /// <summary>
    /// Arguments for assigning a style to an existing group
    /// </summary>
    public class GroupStyleAssignmentArgs
    {
        /// <summary>
        /// The GUID of the group to style
        /// </summary>
        [Required]
        [Description("The GUID of the group to style")]
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }

        /// <summary>
        /// The name of the group style to apply (e.g., "Actions", "Inputs", "Outputs", "Review")
        /// </summary>
        [Required]
        [Description("The name of the group style to apply (e.g., 'Actions', 'Inputs', 'Outputs', 'Review')")]
        [JsonPropertyName("styleName")]
        public string StyleName { get; set; }

        /// <summary>
        /// Both fields start empty, so an omitted field arrives as an empty string rather than
        /// null.
        /// </summary>
        public GroupStyleAssignmentArgs()
        {
            GroupId = string.Empty;
            StyleName = string.Empty;
        }

        /// <summary>
        /// The arguments are stored as given, with no null normalisation.
        /// </summary>
        public GroupStyleAssignmentArgs(string groupId, string styleName)
        {
            GroupId = groupId;
            StyleName = styleName;
        }
    }

    /// <summary>
    /// Arguments for creating a note in the Dynamo workspace.
    /// </summary>
    /// <remarks>
    /// Notes are placed at the specified X/Y position on the Dynamo canvas.
    /// Optionally pin to an existing node by providing its GUID.
    /// </remarks>
    public class NoteCreationArgs
    {
        /// <summary>
        /// Note text content.
        /// </summary>
        [Required]
        [Description("Note text content.")]
        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// X coordinate for the note position.
        /// </summary>
        [Required]
        [Description("X coordinate for the note position.")]
        [JsonPropertyName("x")]
        public double X { get; set; }

        /// <summary>
        /// Y coordinate for the note position.
        /// </summary>
        [Required]
        [Description("Y coordinate for the note position.")]
        [JsonPropertyName("y")]
        public double Y { get; set; }

        /// <summary>
        /// Optional node GUID to pin this note to after creation.
        /// </summary>
        [Description("Optional node GUID to pin this note to after creation.")]
        [JsonPropertyName("pinnedNodeId")]
        public string? PinnedNodeId { get; set; }

        /// <summary>
        /// A null PinnedNodeId means the note is not pinned to any node.
        /// </summary>
        public NoteCreationArgs()
        {
            Text = string.Empty;
            X = 0;
            Y = 0;
            PinnedNodeId = null;
        }

        /// <summary>
        /// Text is normalised, while pinnedNodeId is kept as given, so null still means "not
        /// pinned".
        /// </summary>
        public NoteCreationArgs(string text, double x, double y, string? pinnedNodeId = null)
        {
            // Null text becomes an empty string, so Text is never null after this constructor.
            Text = text ?? string.Empty;
            X = x;
            Y = y;
            PinnedNodeId = pinnedNodeId;
        }
    }

    /// <summary>
    /// Arguments for updating an existing note's text and/or position.
    /// Set a property to null to leave that aspect unchanged.
    /// </summary>
    public class NoteUpdateArgs
    {
        /// <summary>
        /// The GUID of the note to update.
        /// </summary>
        [Required]
        [Description("The GUID of the note to update.")]
        [JsonPropertyName("noteId")]
        public string NoteId { get; set; } = string.Empty;

        /// <summary>
        /// New note text. If omitted, text is unchanged.
        /// </summary>
        [Description("New note text. If omitted, text is unchanged.")]
        [JsonPropertyName("text")]
        public string? Text { get; set; }

        /// <summary>
        /// New X position. If omitted, X is unchanged.
        /// </summary>
        [Description("New X position. If omitted, X is unchanged.")]
        [JsonPropertyName("x")]
        public double? X { get; set; }

        /// <summary>
        /// New Y position. If omitted, Y is unchanged.
        /// </summary>
        [Description("New Y position. If omitted, Y is unchanged.")]
        [JsonPropertyName("y")]
        public double? Y { get; set; }

        /// <summary>
        /// Each optional field starts as null, which means that aspect of the note is left
        /// unchanged.
        /// </summary>
        public NoteUpdateArgs()
        {
            NoteId = string.Empty;
            // Null here means "leave the text unchanged", which is different from an empty string,
            // which clears it.
            Text = null;
            // X and Y are independent, so setting only one moves the note along that axis alone.
            X = null;
            Y = null;
        }

        /// <summary>
        /// Omitted parameters stay null, so only the aspects that are passed get updated.
        /// </summary>
        public NoteUpdateArgs(string noteId, string? text = null, double? x = null, double? y = null)
        {
            // A null id becomes an empty string, so NoteId is never null after this constructor.
            NoteId = noteId ?? string.Empty;
            Text = text;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Per-section include/exclude.
    /// JSON shape: { "include": bool }.
    /// </summary>
    public class SectionRequest
    {
        /// <summary>Whether to include this section. If false, the section is omitted.</summary>
        [Description("Whether to include this section. If false, the section is omitted.")]
        [JsonPropertyName("include")]
        public bool? Include { get; set; }
    }

    /// <summary>
    /// Per-section include/exclude + optional id filtering + optional field whitelist.
    /// JSON shape: { "include": bool, "ids": [string...] | null, "fields": [TField...] | null }.
    /// </summary>
    public class SectionRequest<TField> where TField : struct, Enum
    {
        /// <summary>Whether to include this section. If false, the section is omitted.</summary>
        [Description("Whether to include this section. If false, the section is omitted.")]
        [JsonPropertyName("include")]
        public bool? Include { get; set; }

        /// <summary>
        /// Optional IDs to filter this section.
        /// If omitted/null -> include all. If empty array -> include none.
        /// </summary>
        [Description("Optional IDs to filter this section. If omitted/null -> include all. If empty array -> include none.")]
        [JsonPropertyName("ids")]
        public List<string>? Ids { get; set; }

        /// <summary>
        /// Optional fields to include for this section.
        /// If omitted/null/empty -> include all fields (backward compatible).
        /// </summary>
        [Description("Optional fields to include for this section. If omitted/null/empty -> include all fields (backward compatible).")]
        [JsonPropertyName("fields")]
        public List<TField>? Fields { get; set; }
    }

    /// <summary>
    /// Arguments for getWorkspaceInfo. All sections default to include=true for full backward compatibility.
    /// </summary>
    public class GetWorkspaceInfoArgs
    {
        /// <summary>Nodes section request (include + optional ids/fields).</summary>
        [Description("Nodes section request (include + optional ids/fields).")]
        [JsonPropertyName("nodes")]
        public SectionRequest<NodeField>? Nodes { get; set; }

        /// <summary>Connectors section request (include + optional ids/fields).</summary>
        [Description("Connectors section request (include + optional ids/fields).")]
        [JsonPropertyName("connectors")]
        public SectionRequest<ConnectorField>? Connectors { get; set; }

        /// <summary>Groups section request (include + optional ids/fields).</summary>
        [Description("Groups section request (include + optional ids/fields).")]
        [JsonPropertyName("groups")]
        public SectionRequest<GroupField>? Groups { get; set; }

        /// <summary>Notes section request (include + optional ids/fields).</summary>
        [Description("Notes section request (include + optional ids/fields).")]
        [JsonPropertyName("notes")]
        public SectionRequest<NoteField>? Notes { get; set; }

        /// <summary>Descriptions section request (include + optional ids/fields).</summary>
        [Description("Descriptions section request (include + optional ids/fields).")]
        [JsonPropertyName("descriptions")]
        public SectionRequest? Descriptions { get; set; }

        /// <summary>Summary section request (include + optional ids/fields).</summary>
        [Description("Summary section request (include + optional ids/fields).")]
        [JsonPropertyName("summary")]
        public SectionRequest? Summary { get; set; }
    }

    /// <summary>
    /// Arguments for getNodesInfo. Search-term string array plus optional catalog fields for matched entries.
    /// </summary>
    public sealed class GetNodesInfoArgs
    {
        /// <summary>
        /// Required. Non-empty array of search terms; results are merged per term.
        /// Matching is case-insensitive and may include unqualified names, namespace-qualified names (e.g. View.Dynamo),
        /// and surrounding whitespace (trimmed before exact comparison and search).
        /// </summary>
        [Required]
        [MinLength(1)]
        [Description(
            "Required. Non-empty array of search terms for node discovery.")]
        [JsonPropertyName("searchTerms")]
        public List<string> SearchTerms { get; set; } = null!;

        /// <summary>
        /// Optional sparse include shape per node (all omitted → only creationName). Use exact catalog keys: description (getDocument),
        /// inputParameters, outputParameters (collapses to outputTypes), elementKind (kind), isDynamoBuiltIn → isBuiltIn, packageName (catalog attribution),
        /// inputSchema (JSON schema; wire id’s are wire type schemas here until later removed schemaref wire-id’s), outputSchema, id (explicit catalog node id).
        /// Port arrays must be requested to appear in JSON.
        /// </summary>
        [Description(
            "Optional fields to include per node. If omitted, only creationName is returned. Request ports only after shortlisting nodes, since port extraction is more expensive.")]
        [JsonPropertyName("fields")]
        public List<NodeCatalogField>? Fields { get; set; }

        /// <summary>
        /// When true, a search term may also match the name of the package that contributed the
        /// node, so searching a package name returns that package's nodes. Off by default because
        /// package names are broad and return many unrelated nodes.
        /// </summary>
        [Description(
            "Optional. When true, a search term may also match the name of the package that contributed the node. Off by default because package names are broad.")]
        [JsonPropertyName("matchPackageNames")]
        public bool MatchPackageNames { get; set; }
    }

    /// <summary>
    /// Arguments for findNodes. Filters live workspace nodes by name, type, warning state, frozen state, group
    /// membership, and origin position. Unspecified criteria are not applied. Filters are applied in parallel
    /// to the same node set and combine by intersection.
    /// </summary>
    public sealed class FindNodesArgs
    {
        /// <summary>
        /// Optional case-insensitive substring match against the node name.
        /// </summary>
        [Description("Optional. Case-insensitive substring matched against the node name.")]
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Optional .NET regular expression (System.Text.RegularExpressions) matched against the node name.
        /// Case-insensitive and culture-invariant; anchors match the whole node name. An invalid
        /// pattern returns an error. Use this instead of <see cref="Name"/> when words must be excluded.
        /// </summary>
        [Description("Optional. Regular expression matched against the node name (case-insensitive). Invalid patterns return an error.")]
        [JsonPropertyName("nameRegex")]
        public string? NameRegex { get; set; }

        /// <summary>
        /// Optional case-insensitive substring match against the node type (class name) or creationName.
        /// </summary>
        [Description("Optional. Case-insensitive substring matched against the node type (class name) or creationName.")]
        [JsonPropertyName("nodeType")]
        public string? NodeType { get; set; }

        /// <summary>
        /// When true, keep only nodes whose warning state indicates a warning
        /// (Warning or PersistentWarning). When false, keep only nodes with no warning. When null, ignored.
        /// </summary>
        [Description("Optional. When set, keep only nodes whose warning state matches (Warning or PersistentWarning).")]
        [JsonPropertyName("hasWarning")]
        public bool? HasWarning { get; set; }

        /// <summary>
        /// When true, keep only nodes whose state indicates an error
        /// (Error or AstBuildBroken). When false, keep only nodes with no error. When null, ignored.
        /// </summary>
        [Description("Optional. When set, keep only nodes whose error state matches (Error or AstBuildBroken).")]
        [JsonPropertyName("hasError")]
        public bool? HasError { get; set; }

        /// <summary>
        /// When set, keep only nodes whose frozen flag equals this value.
        /// </summary>
        [Description("Optional. When set, keep only nodes whose frozen flag matches.")]
        [JsonPropertyName("isFrozen")]
        public bool? IsFrozen { get; set; }

        /// <summary>
        /// When set, keep only nodes whose current selection flag equals this value.
        /// </summary>
        [Description("Optional. When set, keep only nodes whose current selection flag matches.")]
        [JsonPropertyName("isSelected")]
        public bool? IsSelected { get; set; }

        /// <summary>
        /// When set, keep only nodes that are (or are not) members of at least one group defined in the workspace.
        /// </summary>
        [Description("Optional. When set, keep only nodes that are (or are not) members of a group.")]
        [JsonPropertyName("isInGroup")]
        public bool? IsInGroup { get; set; }

        /// <summary>
        /// Optional axis-aligned bounding box in workspace coordinates. Nodes whose origin (X, Y) lies
        /// inside the box (inclusive of edges) pass this filter.
        /// Requires minX &lt;= maxX and minY &lt;= maxY.
        /// Inverted or incomplete boxes return an explicit error rather than silently yielding zero hits.
        /// </summary>
        [Description("Optional. Keep only nodes whose origin (X, Y) lies inside this inclusive axis-aligned box. minX/minY must be less than or equal to maxX/maxY; inverted or incomplete boxes return an error.")]
        [JsonPropertyName("boundingBox")]
        public BoundingBox? BoundingBox { get; set; }
    }

    /// <summary>
    /// Arguments for tailDynamoLog. Returns the trailing lines of Dynamo's own session log, honours a hard line cap, and optionally narrows matching lines with a case-insensitive substring before that cap applies.
    /// </summary>
    /// <remarks>
    /// The optional filter is <b>not</b> a severity filter: Dynamo's in-memory log parser does not preserve ERROR/WARN tags, so a filter like <c>"ERROR"</c> usually matches nothing even when failures exist. Uninstalled graph packages are often absent by name; unresolved custom nodes appear as <c>Unable to create instance</c> plus a GUID. When more matching lines exist than requested, the response sets <c>truncated</c> to true and drops the older matching lines.
    /// </remarks>
    public class TailDynamoLogArgs
    {
        /// <summary>
        /// Maximum number of trailing log lines to return after any <see cref="Filter"/> has been applied (default <b>100</b>, hard maximum <b>2000</b>). Larger values are capped to 2000 rather than rejected.
        /// </summary>
        [Description(
            "Optional. Maximum number of trailing log lines to return, starting from the most recent. Defaults to 100. Hard maximum is 2000; larger values are capped to 2000 rather than rejected. When more matching lines exist than requested, older lines are dropped and truncated is true.")]
        [JsonPropertyName("lines")]
        public int? Lines { get; set; }

        /// <summary>
        /// Optional case-insensitive substring filter applied before the line cap. Matches a word anywhere on a line, not a specific column or severity. Only matching lines are returned.
        /// </summary>
        [Description(
            "Optional. Case-insensitive substring matched against each session-log line (a package name, node name, GUID, or other keyword). This is not a severity filter: Dynamo's in-memory log has no ERROR/WARN tags, so filter \"ERROR\" will often match nothing even when real failures exist. Uninstalled graph packages are usually absent from the log by name; unresolved custom nodes appear as 'Unable to create instance' plus a GUID. Only matching lines are returned, still capped by 'lines'.")]
        [JsonPropertyName("filter")]
        public string? Filter { get; set; }
    }
}
