using System.Diagnostics;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.Models;
using DynamoPlayer;

namespace Dynamo.MCP.Tools;

/// <summary>
/// The body and helpers behind profile_workspace. It runs the open graph once with
/// per-node execution-time tracking on, reports how long each node took, and puts
/// the engine's profiling state back afterwards.
/// </summary>
internal static class ProfilingInternals
{
    internal const int DefaultTopN = 10;
    /// <summary>
    /// The upper clamp the tool applies to topN before calling BuildProfile. BuildProfile itself
    /// only enforces the lower bound.
    /// </summary>
    internal const int MaxTopN = 200;

    /// <summary>The message the tool returns while the approval is missing: profiling re-runs the whole graph, so the user is asked first.</summary>
    internal const string ApprovalRequiredMessage = "profile_workspace re-runs the whole graph, which can take a while and, in a host such as Revit, can change the model. Call again with approved=true once the user has asked for profiling or agreed to it.";

    /// <summary>The message the tool returns when there is no open home workspace to profile, or the open workspace has no runner.</summary>
    internal const string NoHomeWorkspaceMessage = "Profiling needs an open home workspace (.dyn). Custom-node (.dyf) workspaces cannot be profiled.";

    /// <summary>The message the tool returns on a Periodic-run graph.</summary>
    internal const string PeriodicNotSupportedMessage = "profile_workspace supports Manual and Automatic run modes. This graph is in Periodic run mode; ask the user to switch it to Manual or Automatic in Dynamo, then try again.";

    /// <summary>The message the tool returns when a graph is already running.</summary>
    internal const string RunInProgressMessage = "The graph is already running. Wait for it to finish (or call cancel_run), then try again.";

    /// <summary>The note returned when the current workspace changed during the run and profiling was therefore not turned off.</summary>
    internal const string ProfilingNotResetMessage = "The current workspace changed during the run, so profiling was NOT turned off; it may still be on.";

    /// <summary>Whether the engine profiling flag was already on, read through the controller's own property. A true read means profiling is left on afterwards, so a session someone else opened is not stripped.</summary>
    /// <param name="engine">The home workspace's engine controller. Must not be null.</param>
    /// <param name="enabled">True when profiling was already on; meaningless when the read fails.</param>
    /// <param name="error">The failure reason when the read threw, otherwise empty.</param>
    internal static bool TryReadProfilingEnabled(EngineController engine, out bool enabled, out string error)
    {
        ArgumentNullException.ThrowIfNull(engine);
        enabled = false;
        error = string.Empty;
        try
        {
            // A throwing read is turned into a refusal by the caller, rather than into a guess
            // about whether profiling was on.
            enabled = engine.IsProfilingEnabled;
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not read whether profiling is already on: " + ex.Message;
            return false;
        }
    }

    /// <summary>The refusal to return for a graph in the given run mode, or null when the run mode is one the tool can profile. Periodic is the only refusal.</summary>
    internal static string? RefusalForRunMode(RunType runMode)
    {
        // Manual and Automatic both pass. Periodic is refused because it would keep re-running the
        // graph.
        return runMode == RunType.Periodic ? PeriodicNotSupportedMessage : null;
    }

    // ------------------------------------------------------------- Begin/End

    /// <summary>Prepares the open graph for a profiled run and subscribes the per-node stopwatches, capturing exactly the state End must put back. Needs the UI thread. A false return leaves a message to return and nothing to clean up.</summary>
    /// <param name="scope">The captured state on success: the home workspace, the original run mode, whether the run mode was switched, whether profiling was already on, and the stopwatches. Null on a false return.</param>
    /// <param name="error">The reason the run could not be prepared. Empty on a true return.</param>
    internal static bool Begin(out ProfilingScope? scope, out string error)
    {
        scope = null;
        error = string.Empty;
        if (DynamoToolHelper.GetCurrentWorkspace() is not HomeWorkspaceModel workspace ||
            workspace.RunSettings is not { } runSettings ||
            workspace.EngineController is not { } engine)
        {
            error = NoHomeWorkspaceMessage;
            return false;
        }
        // A run already in flight: starting a profiled run on top of one would have
        // End's cleanup turn profiling off under a run still timing nodes.
        if (DynamoToolHelper.IsHomeWorkspaceEvaluating())
        {
            error = RunInProgressMessage;
            return false;
        }
        // Read only after the in-flight check, because the original run mode is what End reports
        // and Begin's failure path restores.
        var originalRunMode = runSettings.RunType;
        var refusal = RefusalForRunMode(originalRunMode);
        if (refusal is not null)
        {
            error = refusal;
            return false;
        }

        // Whether profiling is already on decides both the switch on and the cleanup
        // afterwards. A read that throws is reported rather than guessed at.
        if (!TryReadProfilingEnabled(engine, out var profilingWasEnabled, out var readError))
        {
            error = readError;
            return false;
        }

        // Declared before the try so the catch knows whether the run mode was already moved.
        var switchedToManual = false;
        var stopwatches = new NodeRunStopwatches();
        try
        {
            // The graph is put in Manual for the run and left there, so restoring
            // Automatic does not trigger a second run.
            if (originalRunMode != RunType.Manual)
            {
                runSettings.RunType = RunType.Manual;
                switchedToManual = true;
            }

            if (!profilingWasEnabled)
            {
                engine.EnableProfiling(true, workspace, workspace.Nodes);
            }
            else
            {
                // Already on: the nodes are marked modified so the run re-evaluates
                // them instead of recalling cached values.
                foreach (var node in workspace.Nodes)
                {
                    node.MarkNodeAsModified(true);
                }
            }

            // Subscribed last, after profiling is on, so every node starts the run with a fresh,
            // stopped stopwatch.
            stopwatches.Subscribe(workspace.Nodes);
        }
        catch (Exception ex)
        {
            // Put back what is known to have been moved.
            stopwatches.Unsubscribe();
            var profilingOffFailed = false;
            // Profiling is switched off only if this call could have turned it on and a fresh read
            // confirms it is on. If that read fails, the switch-off is skipped.
            if (!profilingWasEnabled && TryReadProfilingEnabled(engine, out var enabled, out _) && enabled)
            {
                try
                {
                    engine.EnableProfiling(false, workspace, workspace.Nodes);
                }
                catch (Exception offEx)
                {
                    profilingOffFailed = true;
                    DynamoToolHelper.DynamoConsoleLog(
                        "profile_workspace: could not turn profiling off after a failed start: " + offEx.Message);
                }
            }

            // Unlike End, a failed start puts the original run mode back, because no profiled run
            // has happened.
            if (switchedToManual)
            {
                runSettings.RunType = originalRunMode;
            }

            error = "Could not prepare the workspace for profiling: " + ex.Message;
            if (profilingOffFailed)
            {
                error += " Profiling could not be turned off again and may still be on.";
            }
            return false;
        }

        DynamoToolHelper.DynamoConsoleLog(
            $"profile_workspace: prepared a profiled run (run mode {originalRunMode}, profiling already on: {profilingWasEnabled}).");
        scope = new(workspace, originalRunMode, switchedToManual, profilingWasEnabled, stopwatches);
        return true;
    }

    /// <summary>Reads the per-node timings the profiled run produced and turns profiling off again when this tool turned it on. Needs the UI thread too. Called after the run lands, succeeded or not, so the cleanup always happens.</summary>
    /// <param name="scope">The state Begin captured.</param>
    /// <param name="readTimings">True when the run completed and the timings are worth reading.</param>
    /// <param name="topN">How many of the slowest nodes to report; clamped to at least 1.</param>
    /// <param name="readError">The failure reason when the timings could not be read, otherwise empty. The cleanup runs either way.</param>
    /// <param name="cleanupNote">A note for the response message when profiling could not be turned off; empty normally.</param>
    /// <returns>The profile, or null when the timings were not read (failed run, or the read threw).</returns>
    internal static ProfileWorkspaceInfo? End(ProfilingScope scope, bool readTimings, int topN, out string readError, out string cleanupNote)
    {
        ArgumentNullException.ThrowIfNull(scope);
        readError = string.Empty;
        cleanupNote = string.Empty;
        ProfileWorkspaceInfo? profile = null;
        var workspace = scope.Workspace;
        // Captured before anything else runs here, so the switch-off below is judged against the
        // workspace that was current when the run landed. A plain reference compare: the same file
        // reopened as a new model counts as a different workspace.
        var workspaceStillCurrent = ReferenceEquals(DynamoToolHelper.GetCurrentWorkspace(), workspace);
        // The hooks come off before the timings are read, and on every path, so no later execution
        // can change a reading while it is being copied out.
        scope.Stopwatches.Unsubscribe();
        if (readTimings)
        {
            try
            {
                var engine = workspace.EngineController;
                var execution = engine.ExecutionTimeData;
                // Per-node times come from the tool's own stopwatches. Only the total comes from
                // the engine's ExecutionTimeData.
                var nodes = workspace.Nodes.Select(node => new NodeExecutionTimeInfo
                {
                    NodeId = node.GUID.ToString(),
                    NodeName = node.Name,
                    ExecutionTimeMs = scope.Stopwatches.TimeMs(node.GUID),
                }).ToList();
                profile = BuildProfile(
                    nodes,
                    execution.TotalExecutionTime,
                    topN);
                profile.OriginalRunMode = scope.OriginalRunMode.ToString();
                profile.RunModeSwitched = scope.SwitchedToManual;
                profile.ProfilingWasAlreadyEnabled = scope.ProfilingWasEnabled;
            }
            catch (Exception ex)
            {
                readError = "The run completed but the timings could not be read: " + ex.Message;
            }
        }

        // A workspace switch during the run: the engine-wide switch-off is skipped so
        // it does not turn off profiling for the workspace the user switched to.
        if (!workspaceStillCurrent)
        {
            DynamoToolHelper.DynamoConsoleLog(
                "profile_workspace: the current workspace changed during the run; skipped resetting profiling state.");
            // The note is added only when this call turned profiling on. If profiling was already
            // on, leaving it on is the intended outcome.
            if (!scope.ProfilingWasEnabled)
            {
                cleanupNote = ProfilingNotResetMessage;
            }
            // The run mode is left in Manual on this path too.
            return profile;
        }
        try
        {
            if (!scope.ProfilingWasEnabled)
            {
                workspace.EngineController.EnableProfiling(false, workspace, workspace.Nodes);
            }
        }
        catch (Exception ex)
        {
            DynamoToolHelper.DynamoConsoleLog("profile_workspace: could not turn profiling off: " + ex.Message);
            cleanupNote = BuildProfilingOffFailedMessage(ex.Message);
        }

        // The switched run mode is only logged. The caller's message carries the notice to the
        // user.
        if (scope.SwitchedToManual)
        {
            DynamoToolHelper.DynamoConsoleLog(
                $"profile_workspace: left the run mode in Manual (was {scope.OriginalRunMode}); not restored, to avoid a second run.");
        }

        return profile;
    }

    /// <summary>Sorts per-node timings slowest-first into the reported profile, listing the nodes that never ran separately. Ties fall back to node name then id, compared ordinally, so the order is reproducible.</summary>
    /// <param name="nodes">The profiled nodes' timings, in any order.</param>
    /// <param name="total">The engine's total execution time for the run, or null when it carried none.</param>
    /// <param name="topN">How many of the slowest nodes to report; clamped to at least 1 here (the tool clamps the top end to <see cref="MaxTopN"/> before calling).</param>
    internal static ProfileWorkspaceInfo BuildProfile(IEnumerable<NodeExecutionTimeInfo> nodes, TimeSpan? total, int topN)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        // A topN of zero or less still reports one node.
        var take = Math.Max(1, topN);
        var all = nodes.ToList();
        // Slowest first. Equal times are ordered by name and then id, both ordinal, so repeated
        // calls list ties the same way.
        var ran = all
            .Where(n => n.ExecutionTimeMs.HasValue)
            .OrderByDescending(n => n.ExecutionTimeMs!.Value)
            .ThenBy(n => n.NodeName, StringComparer.Ordinal)
            .ThenBy(n => n.NodeId, StringComparer.Ordinal)
            .ToList();
        var slowest = ran.Take(take).ToList();
        return new()
        {
            TotalExecutionTimeMs = ToMilliseconds(total),
            ProfiledNodeCount = ran.Count,
            SlowestNodes = slowest,
            OmittedNodeCount = ran.Count - slowest.Count,
            NodesNotExecuted = all
                .Where(n => !n.ExecutionTimeMs.HasValue)
                .OrderBy(n => n.NodeName, StringComparer.Ordinal)
                .ThenBy(n => n.NodeId, StringComparer.Ordinal)
                .ToList(),
        };
    }

    /// <summary>Milliseconds for a profile's total: null when no total was recorded, otherwise the TimeSpan's milliseconds rounded to tenths.</summary>
    internal static double? ToMilliseconds(TimeSpan? time)
    {
        return time.HasValue
            ? Math.Round(time.Value.TotalMilliseconds, 1)
            : null;
    }

    /// <summary>Message used when profiling could not be turned off.</summary>
    internal static string BuildProfilingOffFailedMessage(string reason)
    {
        return "Profiling could NOT be turned off (" + reason + "); it may still be on, which leaves Dynamo's shared profiling session running.";
    }

    /// <summary>The message line appended when the run mode was switched for the profiled run: it is left in Manual, since putting Automatic back would make Dynamo run the whole graph a second time.</summary>
    internal static string BuildRunModeNotice(string originalRunMode)
    {
        return " IMPORTANT, TELL THE USER: the graph was in " + originalRunMode + " run mode and was switched to Manual to profile it, then left in Manual (switching it back to Automatic would make Dynamo run the whole graph again). Their graph is now in Manual run mode; they can set it back to " + originalRunMode + " when they want automatic re-runs.";
    }

    private static string BuildProfilingStateSentence(bool profilingWasAlreadyEnabled, string cleanupNote)
    {
        // A cleanup note replaces the usual sentence, since it describes the state profiling was
        // actually left in.
        if (!string.IsNullOrEmpty(cleanupNote))
        {
            return " " + cleanupNote;
        }

        return profilingWasAlreadyEnabled
            ? " Profiling was already on (for example TuneUp had it open) and was left on."
            : " Profiling was turned on for this call and turned off again.";
    }

    /// <summary>The success message: the node count, the total, the profiling-state sentence, and the run-mode notice when the mode was switched.</summary>
    internal static string BuildSuccessMessage(ProfileWorkspaceInfo info, string? cleanupNote = null)
    {
        ArgumentNullException.ThrowIfNull(info);
        var total = info.TotalExecutionTimeMs.HasValue
            ? $" Total execution time {info.TotalExecutionTimeMs.Value:0.#} ms."
            : string.Empty;
        var head = $"Profiled {info.ProfiledNodeCount} node(s).{total}";
        // A null cleanupNote reaches IsNullOrEmpty and counts as no note.
        var message = head + BuildProfilingStateSentence(info.ProfilingWasAlreadyEnabled, cleanupNote!);
        return info.RunModeSwitched
            ? message + BuildRunModeNotice(info.OriginalRunMode)
            : message;
    }

    /// <summary>The failure message: the run's own reason, the profiling-state sentence, and the run-mode notice, so the agent still learns the graph now sits in Manual mode.</summary>
    internal static string BuildFailureMessage(string reason, ProfilingScope scope, string? cleanupNote)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return BuildFailureMessage(reason, scope.ProfilingWasEnabled, scope.SwitchedToManual, scope.OriginalRunMode.ToString(), cleanupNote);
    }

    /// <inheritdoc cref="BuildFailureMessage(string, ProfilingScope, string?)"/>
    internal static string BuildFailureMessage(string reason, bool profilingWasEnabled, bool switchedToManual, string originalRunMode, string? cleanupNote)
    {
        var message = reason + BuildProfilingStateSentence(profilingWasEnabled, cleanupNote!);
        return switchedToManual
            ? message + BuildRunModeNotice(originalRunMode)
            : message;
    }

    /// <summary>The state Begin captured: the workspace, the original run mode, whether the tool switched it, whether profiling was already on, and the stopwatches subscribed onto the workspace's nodes.</summary>
    internal sealed record ProfilingScope(
        HomeWorkspaceModel Workspace,
        RunType OriginalRunMode,
        bool SwitchedToManual,
        bool ProfilingWasEnabled,
        NodeRunStopwatches Stopwatches);

    /// <summary>Runs the current graph once through the player, ignoring inputs and asking for no result data. A warning runtime's spurious-success exception is caught and treated as a completed run; every other exception propagates.</summary>
    internal static WorkspaceRunResponse RunProfiledGraph()
    {
        var resultData = new GraphInfoOptions
        {
            Issues = false,
            Status = false,
            Inputs = false,
            Outputs = false,
            Metadata = false,
        };
        var body = new RunGraph
        {
            Target = new CurrentGraphTarget(),
            IgnoreInputs = true,
            ResultData = resultData,
        };
        return WorkspaceExecutionInternals.RunTrackedGraph(
            () =>
            {
                try
                {
                    // .Result blocks until the player call finishes, so End cannot start while the
                    // run is still going.
                    return DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController!.PostGraphRun(body)).Result;
                }
                catch (Exception ex) when (WorkspaceExecutionInternals.IsSpuriousEvaluationSuccessException(ex))
                {
                    // An empty GraphResult stands for the completed run. No result data was asked
                    // for anyway.
                    return new GraphResult();
                }
            },
            "Profiled run completed",
            "Error running the workspace for profiling: ");
    }

    /// <summary>Dispatch, cleanup, and shaping behind the profile_workspace tool, after approval has been checked. Begin and End run on the UI thread; the run in between does not, and End always runs.</summary>
    internal static ProfileWorkspaceResponse ProfileWorkspaceInternal(int topN)
    {
        // Begin touches the workspace and the engine, so it is marshalled to the UI thread.
        // .Result blocks this thread until it is done.
        var (accepted, scope, refusal) = DynamoToolHelper.RunAction(() =>
        {
            var began = Begin(out var beganScope, out var beganError);
            return (began, beganScope, beganError);
        }).Result;
        if (!accepted || scope is null)
        {
            // On a refusal, Begin's error text is the message, and nothing needs cleaning up.
            return new(false, refusal!, null);
        }

        WorkspaceRunResponse? runResult = null;
        ProfileWorkspaceInfo? profile = null;
        var timingsReadError = string.Empty;
        var cleanupNote = string.Empty;
        try
        {
            runResult = RunProfiledGraph();
        }
        finally
        {
            // The timings are read only after a successful run; the cleanup runs either way.
            var readTimings = runResult is not null && runResult.Success;
            (profile, timingsReadError, cleanupNote) = DynamoToolHelper.RunAction(() =>
            {
                var read = End(scope, readTimings, topN, out var readError, out var note);
                return (read, readError, note);
            }).Result;
        }

        // Reaching this line means RunProfiledGraph returned, because a throw would already have
        // left the method. So runResult is set and its Message holds the run's own failure reason.
        if (runResult is not { Success: true })
        {
            return new(false, BuildFailureMessage(runResult!.Message, scope, cleanupNote), null);
        }

        // A successful run with no profile means the read failed, and timingsReadError carries the
        // reason.
        return profile is null
            ? new(false, BuildFailureMessage(timingsReadError, scope, cleanupNote), null)
            : new ProfileWorkspaceResponse(true, BuildSuccessMessage(profile, cleanupNote), profile);
    }
}

/// <summary>
/// Per-node execution-time stopwatches for one profiled run. Subscribe gives every
/// node a fresh stopwatch and hooks its NodeExecutionBegin / NodeExecutionEnd events;
/// Unsubscribe removes the hooks again.
/// </summary>
internal sealed class NodeRunStopwatches
{
    private readonly Dictionary<Guid, Stopwatch> _watches = new();
    private readonly Dictionary<Guid, double> _recordedMs = new();
    private readonly List<NodeModel> _subscribed = new();

    internal void Subscribe(IEnumerable<NodeModel> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        foreach (var node in nodes)
        {
            // The indexer replaces rather than adds, so a repeated GUID resets its stopwatch
            // instead of throwing.
            _watches[node.GUID] = new Stopwatch();
            node.NodeExecutionBegin += OnNodeExecutionBegin;
            node.NodeExecutionEnd += OnNodeExecutionEnd;
            // Only nodes that actually got hooked are remembered, so Unsubscribe removes exactly
            // those hooks even after a partial Subscribe.
            _subscribed.Add(node);
        }
    }

    internal void Unsubscribe()
    {
        foreach (var node in _subscribed)
        {
            node.NodeExecutionBegin -= OnNodeExecutionBegin;
            node.NodeExecutionEnd -= OnNodeExecutionEnd;
        }
        // Clearing makes a second Unsubscribe a no-op. Begin's failure path and End can both call
        // it.
        _subscribed.Clear();
    }

    /// <summary>Milliseconds the profiled run recorded for a node, or null when the node never ran under it. Readings are whole milliseconds, at least one.</summary>
    internal double? TimeMs(Guid guid)
    {
        if (!_recordedMs.TryGetValue(guid, out var timeMs))
        {
            return null;
        }

        return timeMs;
    }

    private void OnNodeExecutionBegin(NodeModel node)
    {
        if (_watches.TryGetValue(node.GUID, out var stopwatch))
        {
            // A node added after Subscribe has no stopwatch, so its events are ignored and it
            // never gets a reading.
            stopwatch.Start();
        }
    }

    private void OnNodeExecutionEnd(NodeModel node)
    {
        if (!_watches.TryGetValue(node.GUID, out var stopwatch))
        {
            return;
        }

        stopwatch.Stop();
        var elapsedMs = stopwatch.Elapsed.TotalMilliseconds;
        if (elapsedMs > 0)
        {
            // Whole milliseconds with a floor of one, so any node that took measurable time shows
            // as having run. For example, 0.4 ms becomes 1 and 12.6 ms becomes 13. Math.Round
            // rounds halves to even by default, so 2.5 ms becomes 2. A zero reading records
            // nothing, and that node is listed as not executed.
            _recordedMs[node.GUID] = Math.Max(1d, Math.Round(elapsedMs));
        }
        // Each begin/end pair is timed on its own. When a node runs twice, the second reading
        // overwrites the first and the two are not summed.
        stopwatch.Reset();
    }
}
