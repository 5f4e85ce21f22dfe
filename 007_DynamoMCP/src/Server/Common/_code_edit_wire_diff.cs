using System; using System.Collections.Generic;
#nullable enable
namespace Dynamo.MCP.Server.Common;

/// <summary>
/// A connector that no longer has both of its original endpoints after a CPoD edit,
/// described concretely enough for the caller to rewire it.
/// </summary>
internal readonly record struct DroppedWire(
    string ConnectorId,
    string SourceNodeId,
    int SourcePortIndex,
    string SourcePortName,
    string TargetNodeId,
    int TargetPortIndex,
    string TargetPortName,
    string Reason) : global::System.IEquatable<DroppedWire>
{
    /// <summary>
    /// The internal id of the connector that was dropped.
    /// </summary>
    public string ConnectorId { get; init; } = ConnectorId;

    /// <summary>
    /// The node that fed the dropped connector. Dynamo's internal node id.
    /// </summary>
    public string SourceNodeId { get; init; } = SourceNodeId;

    /// <summary>
    /// Zero-based output port index on the source node.
    /// </summary>
    public int SourcePortIndex { get; init; } = SourcePortIndex;

    /// <summary>
    /// Display name of the source node's output port.
    /// </summary>
    public string SourcePortName { get; init; } = SourcePortName;

    /// <summary>
    /// The node the dropped connector fed. Dynamo's internal node id.
    /// </summary>
    public string TargetNodeId { get; init; } = TargetNodeId;

    /// <summary>
    /// Zero-based input port index on the target node.
    /// </summary>
    public int TargetPortIndex { get; init; } = TargetPortIndex;

    /// <summary>
    /// Display name of the target node's input port.
    /// </summary>
    public string TargetPortName { get; init; } = TargetPortName;

    /// <summary>
    /// Why this connector is listed: which port did not survive the edit.
    /// </summary>
    public string Reason { get; init; } = Reason;
}

internal static class CodeEditWireDiff
{
    // Connectors are identified structurally, not by their connector id. Two touching
    // wires match when they agree on the edited node's port and the node on the other end.

    /// <summary>
    /// Connectors in <paramref name="before"/> whose counterpart in <paramref name="after"/>
    /// is missing, which is what removing or renaming a port does.
    /// </summary>
    internal static IReadOnlyList<DroppedWire> FindDropped(
        string editedNodeId,
        IReadOnlyList<TouchingWire>? before,
        IReadOnlyList<TouchingWire>? after)
    {
        // Count how many connectors share each signature afterwards, so two connectors
        // feeding the same port from the same source can still be told apart.
        var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
        if (after != null)
        {
            foreach (var wire in after)
            {
                var key = Key(editedNodeId, wire);
                // Duplicates add up rather than overwrite, which is what lets the matching below
                // pair them one-for-one.
                remaining[key] = remaining.TryGetValue(key, out var count) ? count + 1 : 1;
            }
        }

        var dropped = new List<DroppedWire>();
        // A null or empty earlier list yields an empty result; a null later list makes every
        // earlier connector dropped.
        if (before == null) return dropped;

        foreach (var wire in before)
        {
            var key = Key(editedNodeId, wire);
            // Each earlier connector consumes one matching later connector, so a signature present
            // twice before and once after reports exactly one as dropped; with no later match at
            // all, every earlier connector on that signature is reported.
            if (remaining.TryGetValue(key, out var matches) && matches > 0)
                remaining[key] = matches - 1;
            else
                dropped.Add(ToDropped(editedNodeId, wire));
        }
        // The result keeps the order of the earlier list.
        return dropped;
    }

    // True when the wire terminates on the edited node, which for this code block means
    // it feeds one of its input ports.
    private static bool TargetsEditedNode(string editedNodeId, TouchingWire wire)
        => string.Equals(wire.Target.NodeId, editedNodeId, StringComparison.OrdinalIgnoreCase);

    // A wire reads as a port of the edited node on exactly one end, so the signature
    // is built from the node and port on the other end, plus the input port's name.
    private static string Key(string editedNodeId, TouchingWire wire)
    {
        // A wire from the edited node back into itself targets it, so it is keyed as an input.
        if (TargetsEditedNode(editedNodeId, wire))
            return $"in|{Norm(wire.Source.NodeId)}|{wire.Source.PortIndex}|{wire.Target.PortName}";
        // Output keys omit the edited node's own port, so an output that is renamed or reordered
        // but still feeds the same downstream port counts as kept.
        return $"out|{Norm(wire.Target.NodeId)}|{wire.Target.PortIndex}";
    }

    // Node ids are GUIDs, which may come back in either case, so they are compared upper-cased.
    private static string Norm(string? nodeId)
        => nodeId?.ToUpperInvariant() ?? string.Empty;

    // The port named is the edited node's end of the wire; whether the edited node is the
    // target decides if that port was an input or an output.
    private static DroppedWire ToDropped(string editedNodeId, TouchingWire wire)
    {
        var isInput = TargetsEditedNode(editedNodeId, wire);
        // For an input the target's port name is the edited node's; for an output it is the
        // source's.
        var droppedPort = isInput ? wire.Target.PortName : wire.Source.PortName;
        var role = isInput ? "input" : "output";
        return new DroppedWire(
            wire.ConnectorId,
            wire.Source.NodeId, wire.Source.PortIndex, wire.Source.PortName,
            wire.Target.NodeId, wire.Target.PortIndex, wire.Target.PortName,
            $"The {role} port '{droppedPort}' was removed or renamed, " +
            $"so this connector was not kept. Reconnect it only if the new code still needs it. " +
            $"Connectors omitted from droppedConnectors are still attached.");
    }
}
