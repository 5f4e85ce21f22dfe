using System.Reflection;

namespace Dynamo.MCP.Server.Common;

/// <summary>
/// A host-supplied undo-action group: the handle that makes the graph's edits land in
/// Dynamo's undo stack as one step. <see cref="UndoGroupScope"/> works against this
/// interface, so it has no compile-time dependency on how the group is opened.
/// </summary>
internal interface IUndoGroupProvider
{
    /// <summary>
    /// Whether a host action group can be opened at all. False when this Dynamo build
    /// exposes no undo-action-group or undo-recorder surface.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Why <see cref="IsSupported"/> is false. Empty while supported.
    /// </summary>
    string UnsupportedReason { get; }

    /// <summary>
    /// Why the last <see cref="End"/> failed.
    /// <para>
    /// Read only after <see cref="End"/> returns false.
    /// </para>
    /// </summary>
    string? EndFailureReason { get; }

    /// <summary>
    /// Opens one action group around the current workspace state. Returns true if a
    /// group is now open.
    /// </summary>
    bool Begin(string label);

    /// <summary>Closes the group <see cref="Begin"/> opened, if any.</summary>
    bool End();
}

/// <summary>
/// Production <see cref="IUndoGroupProvider"/>: resolves Dynamo's undo-action-group
/// entry point by reflection on the current workspace.
/// </summary>
internal sealed class ReflectionUndoGroupProvider : IUndoGroupProvider
{
    /// <summary>Public and non-public instance members.</summary>
    private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private const string WorkspaceBeginMethodName = "BeginUndoActionGroup";
    private const string RecorderPropertyName = "UndoRecorder";
    private const string RecorderBeginMethodName = "BeginActionGroup";

    /// <summary>
    /// The disposable returned by the resolved begin method, disposed to close the group.
    /// </summary>
    private IDisposable? openGroup;

    /// <summary>
    /// The workspace object the open group's <see cref="openGroup"/> handle was
    /// created on, which is what <see cref="End"/> compares against before
    /// disposing it.
    /// </summary>
    private object? openWorkspace;

    /// <summary>
    /// Why End() last failed to close, or null. Reset on every successful End.
    /// </summary>
    private string? endFailureReason;

    private readonly Func<object?> currentWorkspace;

    private string unsupportedReason = "Undo grouping has not been probed yet.";

    internal ReflectionUndoGroupProvider(Func<object?>? currentWorkspace = null)
    {
        // The default looks up the workspace on every call, so the binding follows workspace
        // switches.
        this.currentWorkspace = currentWorkspace ?? (() => DynamoToolHelper.GetCurrentWorkspace());
    }

    public string? EndFailureReason => endFailureReason;

    /// <summary>
    /// The binding is resolved again on every read with no caching, and each read also refreshes
    /// unsupportedReason.
    /// </summary>
    public bool IsSupported => ResolveBinding() != null;

    public string UnsupportedReason
    {
        get
        {
            // Probing here keeps the reason in step with the current workspace rather than with
            // the last probe.
            ResolveBinding();
            return unsupportedReason;
        }
    }

    public bool Begin(string label)
    {
        var binding = ResolveBinding();
        if (binding is null)
            return false;

        try
        {
            // Closing an already-open group first keeps the invariant that only one
            // action group is ever active.
            if (openGroup != null && !End())
                return false;

            // The method is called with no arguments. A return value that is not IDisposable
            // becomes null and counts as a failure.
            openGroup = binding.Value.Method.Invoke(binding.Value.Target, Array.Empty<object?>()) as IDisposable;
            openWorkspace = binding.Value.Workspace;
            if (openGroup is null)
            {
                openWorkspace = null;
                unsupportedReason = binding.Value.Method.Name + " returned no disposable, so the group could not be tracked.";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Method.Invoke wraps exceptions from the target in TargetInvocationException, and the
            // inner exception carries the real cause.
            var root = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
            DynamoToolHelper.DynamoConsoleLog("Failed to open undo action group: " + root.Message, true);
            openGroup = null;
            openWorkspace = null;
            return false;
        }
    }

    public bool End()
    {
        var handle = openGroup;
        // With nothing open, End returns false and leaves endFailureReason unchanged.
        if (handle is null)
            return false;

        // This compares by reference with the current workspace. The handle is kept, so a later
        // End made while the original workspace is current again can still close it.
        if (openWorkspace != currentWorkspace())
        {
            // Disposing now would act on a different workspace, so the handle is left
            // untouched and the failure reported.
            endFailureReason =
                "The workspace changed while the undo group was open; the group was not closed because its " +
                "handle belongs to the original workspace.";
            return false;
        }

        try
        {
            handle.Dispose();
            // These fields are cleared only after Dispose returns. If Dispose throws, the handle
            // stays so End can be tried again.
            openGroup = null;
            openWorkspace = null;
            endFailureReason = null;
            return true;
        }
        catch (Exception ex)
        {
            DynamoToolHelper.DynamoConsoleLog("Failed to close undo action group: " + ex.Message, true);
            endFailureReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Resolves the begin method: the workspace's own BeginUndoActionGroup when present,
    /// otherwise the undo recorder's BeginActionGroup.
    /// </summary>
    private (object Workspace, object Target, MethodInfo Method)? ResolveBinding()
    {
        var workspace = currentWorkspace();
        if (workspace is null)
        {
            unsupportedReason = "No active workspace.";
            return null;
        }

        // Try the workspace method first.
        var workspaceMethod = FindParameterlessMethod(workspace.GetType(), WorkspaceBeginMethodName);
        if (workspaceMethod != null)
        {
            unsupportedReason = string.Empty;
            // The workspace's own method wins, and the workspace is then both the reference
            // workspace and the call target.
            return (workspace, workspace, workspaceMethod);
        }

        // Fall back to the undo recorder.
        var recorder = GetUndoRecorder(workspace);
        if (recorder is null)
        {
            unsupportedReason =
                "This Dynamo build exposes neither WorkspaceModel.BeginUndoActionGroup() nor an undo recorder, so edits cannot be collapsed " +
                "into a single undo step.";
            return null;
        }

        var method = FindParameterlessMethod(recorder.GetType(), RecorderBeginMethodName);
        if (method is null)
        {
            unsupportedReason =
                $"This Dynamo build's {recorder.GetType().Name} exposes no {RecorderBeginMethodName}(), " +
                "so edits cannot be collapsed into a single undo step.";
            return null;
        }

        unsupportedReason = string.Empty;
        // The recorder is the call target, but the workspace is still stored so End can detect a
        // workspace switch.
        return (workspace, recorder, method);
    }

    /// <summary>
    /// Reads the recorder off the active workspace.
    /// </summary>
    /// <remarks>
    /// Checks an UndoRecorder property first, then an undoRecorder field.
    /// </remarks>
    private static object? GetUndoRecorder(object workspace)
    {
        try
        {
            var type = workspace.GetType();

            var property = type.GetProperty(RecorderPropertyName, MemberFlags);
            if (property is not null)
                return property.GetValue(workspace);

            // Any reflection error here, such as an ambiguous match, is logged and treated as no
            // recorder.
            var field = type.GetField("undoRecorder", MemberFlags);
            return field?.GetValue(workspace);
        }
        catch (Exception ex)
        {
            DynamoToolHelper.DynamoConsoleLog("Failed to read the undo recorder: " + ex.Message, true);
            return null;
        }
    }

    private static MethodInfo? FindParameterlessMethod(Type type, string name) =>
        type.GetMethods(MemberFlags)
            .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal)
                                 && m.GetParameters().Length == 0);
}

/// <summary>
/// Inert provider for hosts where undo grouping is not available. The reason
/// survives into the undo status result.
/// </summary>
internal sealed class NullUndoGroupProvider : IUndoGroupProvider
{
    internal NullUndoGroupProvider(string? unsupportedReason)
    {
        // A null reason is stored as empty.
        this.UnsupportedReason = unsupportedReason ?? string.Empty;
    }

    public bool IsSupported => false;

    public string UnsupportedReason { get; }

    public bool Begin(string label) => false;

    public bool End() => false;

    public string? EndFailureReason => null;
}

/// <summary>
/// Read side of the undo stack, for status reporting.
/// </summary>
internal static class UndoStackProbe
{
    /// <summary>
    /// This is null when there is no current workspace.
    /// </summary>
    internal static bool? CanUndo() => DynamoToolHelper.GetCurrentWorkspace()?.CanUndo;

    internal static bool? CanRedo() => DynamoToolHelper.GetCurrentWorkspace()?.CanRedo;
}
