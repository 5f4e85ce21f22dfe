using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Server.Common;
using System.Collections;

namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Reflection bridge for the per-turn change record of Dynamo.
/// The APIs are resolved once; on Dynamo builds without them this falls back
/// to a plain "AI is editing" flag.
/// </summary>
internal static class AiChangeRecorder
{
    /// <summary>
    /// Values are truncated to this many characters when a change record is
    /// sent back over the protocol.
    /// </summary>
    internal const int MaxValueLength = 200;

    // Change-record kind carried by a node event. These are the string forms
    // of Dynamo.Graph.Nodes.AIChangeKind.
    private const string KindPlaced = "Placed";
    private const string KindModified = "Modified";
    private const string KindMoved = "Moved";

    private const System.Reflection.BindingFlags PublicInstance =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;

    /// <summary>
    /// This is null on hosts whose NodeModel assembly has no AIChangeKind.
    /// </summary>
    private static readonly Type? kindType = typeof(NodeModel).Assembly
        .GetType("Dynamo.Graph.Nodes.AIChangeKind");
    private static readonly PropertyInfo? editFlag = typeof(WorkspaceModel)
        .GetProperty("IsAIEditInProgress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

    // `BeginAIEdit` opens the edit scope; the bare flag setter is the
    // fallback used only when `BeginAIEdit` is missing.
    private static readonly MethodInfo? beginAIEdit =
        typeof(WorkspaceModel).GetMethod("BeginAIEdit", PublicInstance, null, Type.EmptyTypes, null);
    /// <summary>
    /// This is resolved only when BeginAIEdit is missing, so at most one of the two edit mechanisms
    /// is ever non-null.
    /// </summary>
    private static readonly MethodInfo? legacyEditFlagSetter = beginAIEdit == null ? editFlag?.GetSetMethod() : null;
    /// <summary>
    /// The signature needs the enum type, so without it this lookup is skipped.
    /// </summary>
    private static readonly MethodInfo? recordNodeChange = kindType == null ? null : typeof(WorkspaceModel).GetMethod(
        "RecordAINodeChange", PublicInstance,
        new[] { typeof(Guid), kindType, typeof(string), typeof(string), typeof(string), typeof(string) });
    private static readonly MethodInfo? recordNodeDeleted = typeof(WorkspaceModel).GetMethod(
        "RecordAINodeDeleted", PublicInstance,
        new[] { typeof(Guid), typeof(string) });
    private static readonly MethodInfo? recordConnectorAdded = typeof(WorkspaceModel).GetMethod(
        "RecordAIConnectorAdded", PublicInstance,
        new[] { typeof(Guid), typeof(int), typeof(Guid), typeof(int), typeof(string) });
    private static readonly MethodInfo? recordConnectorRemoved = typeof(WorkspaceModel).GetMethod(
        "RecordAIConnectorRemoved", PublicInstance,
        new[] { typeof(Guid), typeof(int), typeof(Guid), typeof(int), typeof(string) });
    private static readonly MethodInfo? getTurnSummary = typeof(WorkspaceModel).GetMethod(
        "GetAITurnSummary", PublicInstance, new[] { typeof(string) });

    /// <summary>
    /// Clears the highlighting from earlier Assistant turns.
    /// </summary>
    private static readonly MethodInfo? startTurn = typeof(WorkspaceModel).GetMethod(
        "StartAITurn", PublicInstance, new[] { typeof(string) });

    // Per async flow, so parallel operations don't overwrite each other's value.
    private static readonly AsyncLocal<string?> editingTurnId = new();

    /// <summary>
    /// These hold 0 or 1 and are switched with Interlocked.Exchange to report only once.
    /// </summary>
    private static int partialApiReported;
    private static int startTurnMissingReported;

    /// <summary>
    /// The lookup runs once, on first use, after the static method fields are resolved.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> missingApiMembers = new(FindMissingApiMembers);

    /// <summary>
    /// The turn id the calling tool is editing under, or null off of a tool call.
    /// </summary>
    internal static string? ActiveTurnId => activeTurnId.Value;

    /// <summary>
    /// True when this Dynamo exposes the full change-record API.
    /// </summary>
    internal static bool IsAvailable => missingApiMembers.Value.Count == 0;

    /// <summary>
    /// The members Dynamo doesn't have (empty when <see cref="IsAvailable"/>).
    /// </summary>
    internal static IReadOnlyList<string> MissingApiMembers() => missingApiMembers.Value;

    private static IReadOnlyList<string> FindMissingApiMembers()
    {
        var missing = new List<string>();
        void Require(object? member, string name) { if (member == null) missing.Add(name); }

        Require(kindType, "Dynamo.Graph.Nodes.AIChangeKind");
        // Either BeginAIEdit or the legacy flag setter satisfies this requirement.
        Require(beginAIEdit ?? legacyEditFlagSetter, "WorkspaceModel.BeginAIEdit()");

        Require(recordNodeChange, "WorkspaceModel.RecordAINodeChange(Guid, AIChangeKind, string, string, string, string)");
        Require(recordNodeDeleted, "WorkspaceModel.RecordAINodeDeleted(Guid, string)");
        Require(recordConnectorAdded, "WorkspaceModel.RecordAIConnectorAdded(Guid, int, Guid, int, string)");
        Require(recordConnectorRemoved, "WorkspaceModel.RecordAIConnectorRemoved(Guid, int, Guid, int, string)");

        Require(getTurnSummary, "WorkspaceModel.GetAITurnSummary(string)");
        return missing.AsReadOnly();
    }

    private static void ReportPartialApiOnce()
    {
        // A null kindType means the host has no change-record API at all, and the plain flag
        // fallback is expected, so only a partial API is worth reporting. Interlocked.Exchange
        // lets exactly one caller across threads log it.
        if (kindType == null || IsAvailable || Interlocked.Exchange(ref partialApiReported, 1) == 1)
            return;

        DynamoToolHelper.DynamoConsoleLog(
            "AI change recording is off: this Dynamo has the change-record API (DYN-10998), but DynamoMCP could not find: "
            + string.Join("; ", MissingApiMembers())
            + ". The method signatures DynamoMCP looks up no longer match Dynamo's.",
            isError: true);
    }

    internal static string? EditingTurnId
    {
        get => editingTurnId.Value;
        set => editingTurnId.Value = value;
    }

    /// <summary>
    /// The conversation root request id the Assistant stamps onto tool calls.
    /// </summary>
    internal static string? PromptId
    {
        get => promptId.Value;
        set => promptId.Value = value;
    }

    private static readonly AsyncLocal<string?> promptId = new();

    /// <summary>
    /// Extracts the conversation root request id from a tool call's
    /// <c>_meta.pridatix_context.conversation.root_request_id</c>,
    /// or null when there is none.
    /// </summary>
    internal static string? ReadPromptId(JsonElement callParams)
    {
        if (callParams.ValueKind != JsonValueKind.Object)
            return null;

        if (!callParams.TryGetProperty("_meta", out var meta) ||
            meta.ValueKind != JsonValueKind.Object ||
            !meta.TryGetProperty(AssistantContextKey, out var context) ||
            context.ValueKind != JsonValueKind.Object ||
            !context.TryGetProperty("conversation", out var conversation) ||
            conversation.ValueKind != JsonValueKind.Object ||
            !conversation.TryGetProperty(PromptIdField, out var rootRequestId) ||
            rootRequestId.ValueKind != JsonValueKind.String)
            return null;

        var value = rootRequestId.GetString();
        // A whitespace-only id is treated as absent.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The AI change-record turn id for a conversation root request id. The
    /// prefix namespaces prompt-scoped turn ids away from undo-group turn ids.
    /// </summary>
    internal static string PromptTurnId(string promptId) => PromptTurnPrefix + promptId;

    internal const string AssistantContextKey = "pridatix_context";
    internal const string PromptIdField = "root_request_id";
    internal const string PromptTurnPrefix = "prompt-";

    // Where turn ids come from, in priority order: the conversation, the undo
    // group, or a random per-call fallback.
    internal static string ResolveTurnId(string? openUndoGroupId, string? promptId = null)
    {
        // A conversation id takes priority over an open undo group.
        if (!string.IsNullOrEmpty(promptId))
            return PromptTurnId(promptId);

        // The fallback id is unique per call, for example "call-" followed by 32 hex digits.
        return !string.IsNullOrEmpty(openUndoGroupId) ? openUndoGroupId : "call-" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Marks <paramref name="action"/> as the Assistant's edit for the change
    /// record and runs it under a turn id. With the API it opens an edit scope;
    /// otherwise it falls back to holding the is-editing flag high for the
    /// whole call.
    /// </summary>
    internal static T RunAsAIEdit<T>(string turnId, Func<T> action)
    {
        // The current workspace is looked up only when one of the two edit mechanisms exists.
        var workspace = beginAIEdit == null && legacyEditFlagSetter == null ? null : DynamoToolHelper.GetCurrentWorkspace();
        IDisposable? editScope = null;
        var raisedDetunedFlag = false;
        if (workspace != null)
        {
            if (beginAIEdit != null)
            {
                editScope = beginAIEdit.Invoke(workspace, null) as IDisposable;
            }
            else
            {
                // The flag is raised only when it reads false, and only a flag raised here is
                // lowered in finally. An edit already in progress keeps its flag. A non-bool value
                // raises nothing.
                var current = editFlag!.GetValue(workspace);
                if (current is bool alreadyEditing && !alreadyEditing)
                {
                    legacyEditFlagSetter!.Invoke(workspace, [true]);
                    raisedDetunedFlag = true;
                }
            }
        }
        // activeTurnId is held per async flow, so parallel calls keep their own turn id. Saving and
        // restoring it lets a nested call hand the outer turn id back when it finishes.
        var previousTurnId = activeTurnId.Value;
        activeTurnId.Value = turnId;
        try
        {
            return action();
        }
        finally
        {
            activeTurnId.Value = previousTurnId;
            editScope?.Dispose();
            if (raisedDetunedFlag)
                legacyEditFlagSetter!.Invoke(workspace, [false]);
        }
    }

    /// <summary>
    /// Starts the turn, clearing earlier turns' highlights. False on builds
    /// without the API.
    /// </summary>
    internal static bool TurnStarted(string? turnId, WorkspaceModel? workspace = null)
    {
        if (string.IsNullOrEmpty(turnId))
            return false;
        if (!IsAvailable)
        {
            ReportPartialApiOnce();
            return false;
        }
        // StartAITurn is not in the required list, so IsAvailable can be true without it. It gets
        // its own one-time report.
        if (startTurn == null)
        {
            ReportMissingStartTurnOnce();
            return false;
        }
        try
        {
            // A workspace passed in by the caller is used as is, and only a null one is looked up.
            // Invoke already catches failures of the call itself.
            return (workspace ??= DynamoToolHelper.GetCurrentWorkspace()) is { } current
                && Invoke(startTurn, current, turnId);
        }
        catch (Exception ex)
        {
            DynamoToolHelper.DynamoConsoleLog($"Starting the AI turn failed: {Unwrap(ex).Message}", isError: true);
            return false;
        }
    }

    /// <summary>
    /// StartAITurn may be missing: say so once.
    /// </summary>
    private static void ReportMissingStartTurnOnce()
    {
        if (Interlocked.Exchange(ref startTurnMissingReported, 1) == 1)
            return;

        DynamoToolHelper.DynamoConsoleLog(
            "AI highlights from earlier Assistant messages are not cleared: this Dynamo has the change-record API (DYN-10998) but not WorkspaceModel.StartAITurn(string) (DYN-11002).",
            isError: true);
    }

    /// <summary>A node an Assistant tool just added.</summary>
    internal static void Placed(NodeModel? node) => RecordNode(node, KindPlaced, null, null, null);

    /// <summary>
    /// Records a node an Assistant tool just moved.
    /// </summary>
    internal static void Moved(NodeModel? node, double oldX, double oldY)
    {
        if (node == null)
            return;
        RecordNode(node, KindMoved, null, FormatPosition(oldX, oldY), FormatPosition(node.X, node.Y));
    }

    /// <summary>
    /// Records an input the Assistant changed. A no-op write is not recorded.
    /// </summary>
    internal static void InputChanged(NodeModel? node, string? inputName, string? before, string? after)
    {
        // The comparison is ordinal, and two nulls count as equal, so neither is recorded.
        if (string.Equals(before, after, StringComparison.Ordinal))
            return;
        RecordNode(node, KindModified, inputName, before, after);
    }

    /// <summary>
    /// Records a connection the Assistant made. The replaced source counts as
    /// removed: connecting a new source unplugs the old one.
    /// </summary>
    internal static void WireConnected(
        NodeModel? source,
        int sourcePortIndex,
        NodeModel target,
        int targetPortIndex,
        NodeModel? previousSource,
        int previousSourcePortIndex)
    {
        // The removal of the replaced wire is recorded before the new one is added. With no
        // previous source, the input change reads null before.
        if (!TryGetContext(out var workspace, out var turnId))
            return;

        if (previousSource != null)
        {
            Invoke(
                recordConnectorRemoved,
                workspace!,
                previousSource.GUID,
                previousSourcePortIndex,
                target.GUID,
                targetPortIndex,
                turnId!);
        }

        // The source must be non-null here, because its GUID is read directly.
        Invoke(recordConnectorAdded, workspace!, source!.GUID, sourcePortIndex, target.GUID, targetPortIndex, turnId!);
        InputChanged(
            target,
            InputName(target, targetPortIndex),
            previousSource == null ? null : DescribeOutput(previousSource, previousSourcePortIndex),
            DescribeOutput(source!, sourcePortIndex));
    }

    /// <summary>Records a connection the Assistant removed without replacing.</summary>
    internal static void WireRemoved(NodeModel source, int sourcePortIndex, NodeModel target, int targetPortIndex)
    {
        // Both descriptions are taken from the live nodes, so this overload needs both ends still
        // present.
        WireRemoved(source, sourcePortIndex, target, targetPortIndex, DescribeOutput(source, sourcePortIndex), InputName(target, targetPortIndex));
    }

    /// <summary>
    /// Records a connection removed where one side may be gone. Pass the
    /// surviving node for its side and <c>null</c> for the vanished one,
    /// alongside its id.
    /// </summary>
    internal static void WireRemoved(
        NodeModel? source,
        int sourcePortIndex,
        NodeModel? target,
        int targetPortIndex,
        string sourceDescription,
        string targetInputName,
        Guid? sourceId = null,
        Guid? targetId = null)
    {
        if (!TryGetContext(out var workspace, out var turnId))
            return;

        var sourceGuid = source == null ? sourceId : source.GUID;
        var targetGuid = target == null ? targetId : target.GUID;
        // When a node has vanished and no id is passed for it, nothing is recorded.
        if (sourceGuid == null || targetGuid == null)
            return;

        Invoke(recordConnectorRemoved, workspace!, sourceGuid.Value, sourcePortIndex, targetGuid.Value, targetPortIndex, turnId!);

        // Only a surviving target has an input whose change can be shown.
        if (target != null)
            InputChanged(target, targetInputName, sourceDescription, null);
    }

    /// <summary>
    /// Records a node the Assistant deleted, along with every connector
    /// touching it. Must be called while the node is still in the workspace.
    /// </summary>
    internal static void NodeDeleting(NodeModel? node)
    {
        if (node == null || !TryGetContext(out var workspace, out var turnId))
            return;

        // Output links keep a surviving far end, whose input change is
        // recorded; input links are recorded as removed connectors only.
        foreach (var outPort in node.OutPorts.ToList())
        {
            // Connectors are copied with ToList, so the loop runs over a snapshot rather than the
            // live collections.
            foreach (var connector in outPort.Connectors.ToList())
            {
                // Here the far end is the downstream target. WireRemoved also records the change
                // to its input.
                if (connector?.End?.Owner is { } far)
                    WireRemoved(node, connector.Start.Index, far, connector.End.Index);
            }
        }

        foreach (var inPort in node.InPorts.ToList())
        {
            foreach (var connector in inPort.Connectors.ToList())
            {
                // Here the far end is the upstream source. Its outputs have no input change, so
                // only the connector removal is recorded.
                if (connector?.Start?.Owner is not { } far)
                    continue;

                Invoke(
                    recordConnectorRemoved,
                    workspace!,
                    far.GUID,
                    connector.Start.Index,
                    node.GUID,
                    connector.End.Index,
                    turnId!);
            }
        }

        // The node itself is recorded last, after every connector that touched it.
        Invoke(recordNodeDeleted, workspace!, node.GUID, turnId!);
    }

    /// <summary>
    /// Reads the change summary of one turn. Null when Dynamo has no changes
    /// for the turn, i.e. nothing to report.
    /// </summary>
    internal static Dynamo.MCP.Data.OutputModels.AiTurnSummaryInfo? Summary(string? turnId)
    {
        if (string.IsNullOrEmpty(turnId))
            return null;
        if (!IsAvailable)
        {
            ReportPartialApiOnce();
            return null;
        }

        try
        {
            if (DynamoToolHelper.GetCurrentWorkspace() is not { } workspace ||
                getTurnSummary!.Invoke(workspace, [turnId]) is not { } summary)
            {
                return null;
            }

            var result = new Dynamo.MCP.Data.OutputModels.AiTurnSummaryInfo
            {
                TurnId = turnId,
                TurnNumber = Read<int>(summary, "TurnNumber"),
                DeletedNodeCount = Read<int>(summary, "DeletedNodeCount"),
                RemovedConnectorCount = Read<int>(summary, "RemovedConnectorCount"),
            };
            // A summary without a Nodes property gives an empty node list.
            var nodes = Read<IEnumerable>(summary, "Nodes") ?? Array.Empty<object>();

            foreach (var node in nodes.Cast<object>())
            {
                var inputChanges = (Read<IEnumerable>(node, "InputChanges") ?? Array.Empty<object>())
                    .Cast<object>()
                    .Select(input => new Dynamo.MCP.Data.OutputModels.AiInputChangeInfo
                    {
                        Input = Read<string>(input, "InputName") ?? string.Empty,
                        Before = Shorten(Read<string>(input, "Before")),
                        After = Shorten(Read<string>(input, "After")),
                    })
                    .ToList();
                result.Nodes.Add(new Dynamo.MCP.Data.OutputModels.AiNodeChangeInfo
                {
                    NodeId = Read<Guid>(node, "NodeId").ToString(),
                    Kind = Read<object>(node, "Kind")?.ToString()?.ToLowerInvariant() ?? string.Empty,
                    InputChanges = inputChanges.Count > 0 ? inputChanges : null,
                });
            }

            // A turn with no node, deletion or connector changes is reported as null, the same as
            // no turn.
            return result.Nodes.Count == 0 && result.DeletedNodeCount == 0 && result.RemovedConnectorCount == 0
                ? null
                : result;
        }
        catch (Exception ex)
        {
            DynamoToolHelper.DynamoConsoleLog($"Reading the AI turn summary failed: {Unwrap(ex).Message}", isError: true);
            return null;
        }
    }

    /// <summary>Human spelling of an output port, e.g. <c>Integer.out</c>.</summary>
    internal static string DescribeOutput(NodeModel node, int portIndex)
    {
        var name = string.IsNullOrWhiteSpace(node.Name) ? node.GetType().Name : node.Name;
        // An index outside OutPorts, or a blank port name, falls back to the bracket form, for
        // example "Integer[3]".
        var port = portIndex >= 0 && portIndex < node.OutPorts.Count ? node.OutPorts[portIndex].Name : null;
        return !string.IsNullOrWhiteSpace(port)
            ? $"{name}.{port}"
            : $"{name}[{portIndex}]";
    }

    /// <summary>Human spelling of an input port, e.g. <c>code</c>.</summary>
    internal static string InputName(NodeModel node, int portIndex)
    {
        var port = portIndex >= 0 && portIndex < node.InPorts.Count ? node.InPorts[portIndex].Name : null;
        // An unnamed or out-of-range port 2 gives "input 2".
        return !string.IsNullOrWhiteSpace(port) ? port : $"input {portIndex}";
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal mark, so ", " always separates x from y. Up to
    /// two decimals are kept: (3.14159, 7) gives "3.14, 7".
    /// </summary>
    internal static string FormatPosition(double x, double y)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}, {1:0.##}", x, y);

    /// <summary>
    /// Truncates a value to <see cref="MaxValueLength"/>, appending a stable
    /// digest so two truncated values still compare correctly.
    /// </summary>
    internal static string? Shorten(string? value)
    {
        if (value == null || value.Length <= MaxValueLength)
            return value;

        // The digest is the first 4 bytes of the SHA-256 hash as 8 lowercase hex digits. A
        // 250-character value becomes its first 200 characters plus "… (250 chars, #" and the
        // digest and ")", so the result is longer than MaxValueLength.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        var digest = Convert.ToHexString(bytes, 0, 4).ToLowerInvariant();
        return value[..MaxValueLength] + $"… ({value.Length} chars, #{digest})";
    }

    private static void RecordNode(NodeModel? node, string kind, string? inputName, string? before, string? after)
    {
        if (node == null || kindType == null ||
            !TryGetContext(out var workspace, out var turnId))
        {
            return;
        }

        // The Kind constants must match AIChangeKind member names exactly. Enum.Parse throws on an
        // unknown name, and it runs outside Invoke's try, so that exception would reach the
        // caller.
        Invoke(recordNodeChange, workspace!, node.GUID, Enum.Parse(kindType, kind), turnId!, inputName, before, after);
    }

    // The turn the calling tool operates under; change-record writes are
    // tagged with it.
    private static readonly AsyncLocal<string?> activeTurnId = new();

    private static bool TryGetContext(out WorkspaceModel? workspace, out string? turnId)
    {
        workspace = null;
        // Outside RunAsAIEdit the turn id is null, and nothing is recorded.
        turnId = activeTurnId.Value;

        if (turnId == null)
            return false;

        if (!IsAvailable)
        {
            ReportPartialApiOnce();
            return false;
        }

        if (DynamoToolHelper.GetCurrentWorkspace() is not { } currentWorkspace)
            return false;

        // A prompt-scoped turn is started once per workspace, clearing the
        // highlights of earlier prompts.
        if (turnId.StartsWith(PromptTurnPrefix, StringComparison.Ordinal))
        {
            var promptTurn = turnId;
            // The turn is marked started only when start returns true, so a failed start is tried
            // again on the next recorded change.
            StartPromptTurnOnce(currentWorkspace, promptTurn, () => TurnStarted(promptTurn, currentWorkspace));
        }

        workspace = currentWorkspace;
        return true;
    }

    /// <summary>
    /// Runs <paramref name="start"/> (which starts a prompt turn) at most once
    /// per prompt per workspace. The marker lives on the workspace, so it is
    /// released with it.
    /// </summary>
    internal static void StartPromptTurnOnce(object workspace, string turnId, Func<bool> start)
    {
        // The table holds the workspace weakly, so a closed workspace releases its set of started
        // turns.
        var started = startedPromptTurns.GetOrCreateValue(workspace);
        if (!started.Contains(turnId) && start())
            started.Add(turnId);
    }

    private static readonly ConditionalWeakTable<object, HashSet<string>> startedPromptTurns = new();

    /// <summary>
    /// This returns false when the method is missing or throws. Failures are logged, never
    /// rethrown.
    /// </summary>
    private static bool Invoke(MethodInfo? method, WorkspaceModel workspace, params object?[] arguments)
    {
        if (method == null)
            return false;
        try
        {
            method.Invoke(workspace, arguments);
            return true;
        }
        catch (Exception ex)
        {
            DynamoToolHelper.DynamoConsoleLog($"Recording an AI change ({method.Name}) failed: {Unwrap(ex).Message}", isError: true);
            return false;
        }
    }

    /// <summary>
    /// A missing property or one of another type gives default, so a missing count reads as 0.
    /// </summary>
    private static T? Read<T>(object source, string propertyName)
        => source.GetType().GetProperty(propertyName, PublicInstance)?.GetValue(source) is T typed ? typed : default;

    private static Exception Unwrap(Exception ex)
        => ex is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : ex;
}

internal readonly record struct WireEnd(string NodeId, int PortIndex, string PortName);

internal readonly record struct TouchingWire(string ConnectorId, WireEnd Source, WireEnd Target);
