namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Probed facts about a node instance, collected by the service host.
/// </summary>
public sealed class NodeValueProbe
{
    /// <summary>
    /// The slider branch and the generic value branch are editable only when this count is 0.
    /// </summary>
    public int InPortCount { get; init; }

    /// <summary>The node's type name.</summary>
    public string TypeName { get; init; } = string.Empty;

    /// <summary>The node's full type name.</summary>
    public string TypeFullName { get; init; } = string.Empty;

    /// <summary>Assignable to DSDropDownBase.</summary>
    public bool IsDsDropDownBase { get; init; }

    /// <summary>
    /// The dropdown type overrides ParseSelectedIndex. Meaningful only when
    /// <see cref="IsDsDropDownBase"/> is true.
    /// </summary>
    public bool OverridesParseSelectedIndex { get; init; }

    /// <summary>The node has the shape of a host-application dropdown.</summary>
    public bool LooksLikeHostDropdown { get; init; }

    /// <summary>A "SelectedIndex" property lookup succeeded on the instance.</summary>
    public bool HasSelectedIndexProperty { get; init; }

    /// <summary>An "Items" property lookup succeeded on the instance.</summary>
    public bool HasItemsProperty { get; init; }

    /// <summary>A "Value" property lookup succeeded on the instance (scalar value family).</summary>
    public bool HasValueProperty { get; init; }

    /// <summary>Slider node shape present.</summary>
    public bool IsSliderBase { get; init; }

    /// <summary>Code block node.</summary>
    public bool IsCodeBlock { get; init; }

    /// <summary>Color Palette node.</summary>
    public bool IsColorPalette { get; init; }

    /// <summary>Date Time node.</summary>
    public bool IsDateTime { get; init; }

    /// <summary>Python Script node.</summary>
    public bool IsPythonNode { get; init; }

    /// <summary>Python Script From String node (script taken from an input port).</summary>
    public bool IsPythonNodeBase { get; init; }
}

/// <summary>
/// The edit contract a node instance advertises, as decided by <see cref="NodeValueKindResolver.Resolve"/>.
/// </summary>
public sealed class NodeValueResolution
{
    /// <summary>
    /// ToWireString turns this value into its string form.
    /// </summary>
    public NodeValueKind Kind { get; init; }

    /// <summary>
    /// The instance property its read strategy reads; null when nothing readable exists on the
    /// instance.
    /// </summary>
    public string? ReadPropertyName { get; init; }

    /// <summary>Name the set_node_value tool must look up; null for every non-editable kind.</summary>
    public string? WriteKey { get; init; }

    public DropDownWriteStrategy WriteStrategy { get; init; }
    public bool IsEditable { get; init; }

    /// <summary>Tool the agent should call to edit (set_node_value or connect_nodes); null when nothing can edit the node.</summary>
    public string? EditWith { get; init; }

    /// <summary>Argument guidance for the envelope (value format, dropdown lookup keys).</summary>
    public string? ArgumentHint { get; init; }

    /// <summary>Why the node cannot be edited, when it cannot; null otherwise.</summary>
    public string? NotEditableReason { get; init; }

    /// <summary>Optional node-specific note carried on the list_nodes entry.</summary>
    public string? Note { get; init; }

    /// <summary>
    /// This is true only for Python and code block edits.
    /// </summary>
    public bool RunRequiredAfterEdit { get; init; }
}

/// <summary>
/// Maps a node's probed shape to its edit contract. Pure and deterministic: every fact is
/// supplied by the probe.
/// </summary>
public static class NodeValueKindResolver
{
    /// <summary>The only tool that writes node value state; connect_nodes is the input-port path.</summary>
    public const string SetNodeValueTool = "set_node_value";

    public const string ConnectNodesTool = "connect_nodes";

    /// <summary>Fixed note attached to a built-in dropdown resolution.</summary>
    public const string DropDownOptionSetNote =
        "This changes which option is selected; the option set itself cannot be changed by any tool. If the user wants different options, say so and ask before replacing the node.";

    /// <summary>Fixed argument guidance attached to every editable dropdown resolution.</summary>
    public const string DropDownArgumentHint =
        "value: one of the display names in availableValues (case-insensitive). For a host dropdown whose options are not loaded, pass the stored id in selectedUnderlyingValue (e.g. OST_Walls) instead.";

    /// <summary>
    /// The edit contract for one node, from its probed facts; rules are evaluated in order and
    /// the first match wins: dropdown, Python, Python from string, code block, date time, color,
    /// slider, value node, then nodes with input ports, then nothing editable.
    /// </summary>
    public static NodeValueResolution Resolve(NodeValueProbe probe)
    {
        if (probe == null) throw new ArgumentNullException(nameof(probe));

        // A dropdown needs both the SelectedIndex and Items properties, and a probe that has only
        // one of them falls through to the later rules.
        if ((probe.IsDsDropDownBase || probe.LooksLikeHostDropdown)
            && probe.HasSelectedIndexProperty
            && probe.HasItemsProperty)
        {
            // IsDsDropDownBase takes precedence over LooksLikeHostDropdown, so DirectSelectedIndex is
            // chosen only when the node is not a DSDropDownBase.
            DropDownWriteStrategy strategy = probe.IsDsDropDownBase
                ? (probe.OverridesParseSelectedIndex
                    ? DropDownWriteStrategy.ValueKeyBareIndex
                    : DropDownWriteStrategy.ValueKeyComposite)
                : DropDownWriteStrategy.DirectSelectedIndex;
            return new NodeValueResolution
            {
                Kind = NodeValueKind.Dropdown,
                ReadPropertyName = "SelectedIndex",
                WriteKey = strategy == DropDownWriteStrategy.DirectSelectedIndex ? null : "Value",
                WriteStrategy = strategy,
                IsEditable = true,
                EditWith = SetNodeValueTool,
                ArgumentHint = DropDownArgumentHint,
                Note = probe.IsDsDropDownBase ? DropDownOptionSetNote : null,
                RunRequiredAfterEdit = false,
            };
        }

        // Python is checked before IsPythonNodeBase, so a probe with both flags set resolves as
        // editable.
        if (probe.IsPythonNode)
        {
            return new NodeValueResolution
            {
                Kind = NodeValueKind.Python,
                ReadPropertyName = "Script",
                WriteKey = "ScriptContent",
                IsEditable = true,
                EditWith = SetNodeValueTool,
                ArgumentHint =
                    "value: the complete Dynamo-style Python script (replaces the whole script in place; the node id stays). " +
                    "pyRevit-style scripts are rejected.",
                RunRequiredAfterEdit = true,
            };
        }

        // This branch keeps the Python kind but is not editable. WriteKey stays null, and EditWith
        // points to the upstream port path.
        if (probe.IsPythonNodeBase)
        {
            return new NodeValueResolution
            {
                Kind = NodeValueKind.Python,
                ReadPropertyName = null,
                IsEditable = false,
                EditWith = ConnectNodesTool,
                NotEditableReason =
                    "A Python Script From String node takes its script from an input port; set_node_value cannot write it. " +
                    "Change the upstream string node, or use a Python Script node.",
                RunRequiredAfterEdit = true,
            };
        }

        // A code block is resolved before the generic Value rule.
        if (probe.IsCodeBlock)
        {
            return new NodeValueResolution
            {
                Kind = NodeValueKind.CodeBlock,
                ReadPropertyName = "Code",
                WriteKey = "Code",
                IsEditable = true,
                EditWith = SetNodeValueTool,
                ArgumentHint =
                    "value: the complete DesignScript text, including any comment (replaces the whole block in place; the node id stays). " +
                    "Identifiers that remain keep their connectors; a removed or renamed identifier drops only that connector, listed in droppedConnectors. " +
                    "Terminate every statement with ';' and use [ ] for list literals.",
                RunRequiredAfterEdit = true,
            };
        }

        if (probe.IsDateTime)
        {
            // Checked before the generic value branch: the Date Time node's value can be read but
            // a write would be silently ignored.
            return new NodeValueResolution
            {
                Kind = NodeValueKind.DateTime,
                ReadPropertyName = "Value",
                IsEditable = false,
                EditWith = null,
                NotEditableReason =
                    "Dynamo has no in-place update path for a Date Time node: neither DateTime nor its BasicInteractive base " +
                    "overrides UpdateValueCore, so any write is silently ignored. Ask the user to set it in the Dynamo UI.",
            };
        }

        // The Color Palette node is resolved before the generic Value rule, so it writes through
        // DsColor rather than through Value.
        if (probe.IsColorPalette)
        {
            return new NodeValueResolution
            {
                Kind = NodeValueKind.Color,
                ReadPropertyName = "DsColor",
                WriteKey = "DsColor",
                IsEditable = true,
                EditWith = SetNodeValueTool,
                ArgumentHint =
                    "value: an 'R,G,B,A' string of four integers 0-255, e.g. '255,128,0,255'.",
            };
        }

        // A slider is resolved before the generic Value rule, so a slider that has input ports
        // gets a slider-specific reason rather than falling into the generic input-port branch.
        if (probe.IsSliderBase)
        {
            // A slider that has any input port is read-only, and its edits go through
            // connect_nodes.
            bool editable = probe.InPortCount == 0;
            return new NodeValueResolution
            {
                Kind = NodeValueKind.Slider,
                ReadPropertyName = "Value",
                WriteKey = editable ? "Value" : null,
                IsEditable = editable,
                EditWith = editable ? SetNodeValueTool : ConnectNodesTool,
                ArgumentHint = editable
                    ? "value: a number; Dynamo widens the slider's min/max to fit it."
                    : null,
                NotEditableReason = editable ? null : "This slider takes its input from a port; change the upstream node or rewire it.",
            };
        }

        // Only value nodes with no input ports reach this branch.
        if (probe.HasValueProperty && probe.InPortCount == 0)
        {
            var (kind, hint) = ClassifyValueNode(probe.TypeName);
            return new NodeValueResolution
            {
                Kind = kind,
                ReadPropertyName = "Value",
                WriteKey = "Value",
                IsEditable = true,
                EditWith = SetNodeValueTool,
                ArgumentHint = hint,
            };
        }

        // A node with inputs but no recognised value is edited by rewiring it, and the reason text
        // tells the agent not to replace it.
        if (probe.InPortCount > 0)
        {
            return new NodeValueResolution
            {
                Kind = NodeValueKind.None,
                IsEditable = false,
                EditWith = ConnectNodesTool,
                NotEditableReason =
                    "This node takes its input from its ports. Change the upstream node, or rewire it with connect_nodes / disconnect_nodes. Do not replace this node.",
            };
        }

        // This is reached only when the node has no input ports and no recognised value shape, so
        // no tool can edit it.
        return new NodeValueResolution
        {
            Kind = NodeValueKind.None,
            IsEditable = false,
            EditWith = null,
            NotEditableReason =
                "This node has no settable value and no input ports (for example a parameterless function node); there is nothing on it to change.",
        };
    }

    /// <summary>Known value-node TypeName switch with a generic fallback of the "Value" property write.</summary>
    private static (NodeValueKind Kind, string Hint) ClassifyValueNode(string typeName)
    {
        // The type name is matched exactly and case-sensitively, and any unknown type is written
        // as text through Value.
        switch (typeName)
        {
            case "DoubleInput":
                return (NodeValueKind.Number, "value: a number, e.g. '5' or '2.5'.");
            case "BoolSelector":
                return (NodeValueKind.Boolean, "value: 'true' or 'false'.");
            case "Filename":
            case "Directory":
            case "FileSystemBrowser":
                return (NodeValueKind.FilePath, "value: an absolute file or folder path.");
            case "StringInput":
                return (NodeValueKind.Text, "value: the text to set.");
            default:
                return (NodeValueKind.Text, "value: the text to set (this node type is not specifically recognised; its 'Value' property is written as text).");
        }
    }

    /// <summary>
    /// Any kind not listed here, including None, maps to "none".
    /// </summary>
    public static string ToWireString(NodeValueKind kind) => kind switch
    {
        NodeValueKind.Dropdown => "dropdown",
        NodeValueKind.Text => "text",
        NodeValueKind.Number => "number",
        NodeValueKind.Boolean => "boolean",
        NodeValueKind.Slider => "slider",
        NodeValueKind.FilePath => "filePath",
        NodeValueKind.CodeBlock => "codeBlock",
        NodeValueKind.Python => "python",
        NodeValueKind.Color => "color",
        NodeValueKind.DateTime => "dateTime",
        _ => "none",
    };
}
