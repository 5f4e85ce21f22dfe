using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Server.Common;
using Dynamo.Models;
using DynamoPlayer;
using DynamoPlayer.Schemas;
using SysEnv = System.Environment;
using McpCancel = Dynamo.MCP.Data.OutputResponses.CancelRunResponse;
using McpRunMode = Dynamo.MCP.Data.OutputResponses.WorkspaceRunModeResponse;
using McpTypes = Dynamo.MCP.Data.OutputResponses;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Internal helpers that power the Dynamo MCP tool surface.
    /// </summary>
    internal static class WorkspaceExecutionInternals
    {
        internal const string TrustBlockMessage = "Graph is not enabled to run, please verify that graph is trusted.";

        internal const string AutomaticStateMessage =
            "Workspace is in Run Automatic mode; returned the current graph state without triggering a new run.";

        internal const string CancelledRunMessage =
            "Workspace execution was cancelled. Returned output values may be stale until a later run completes successfully.";

        internal const string NoCancellationNeededMessage =
            "No workspace run is currently in flight; no cancellation was needed.";

        /// <summary>
        /// Guards activeMcpRunCount, cancellationVersion and outputsPotentiallyStale together.
        /// Every read and write of the three goes through this lock, so a cancel and a completing
        /// run see one consistent generation.
        /// </summary>
        private static readonly object runStateLock = new();           
        /// <summary>
        /// activeMcpRunCount counts MCP-started runs still in flight. cancellationVersion rises
        /// once per recorded cancel. outputsPotentiallyStale stays set from a cancel until a later
        /// run completes successfully without being cancelled.
        /// </summary>
        private static int activeMcpRunCount;
        private static long cancellationVersion;
        private static bool outputsPotentiallyStale;

        internal const string NoHomeWorkspaceRunModeMessage =
            "Run mode can only be set on an open home workspace. Custom-node (.dyf) workspaces do not have a run mode.";

        internal const string PeriodicNotSupportedMessage =
            "Periodic is not supported by set_run_mode. Valid values: Manual, Automatic. " +
            "Periodic graphs can still be run with run_workspace.";

        /// <summary>
        /// IsSpuriousEvaluationSuccessException compares exception messages with this text by
        /// ordinal equality. Any change in wording or case stops the match.
        /// </summary>
        internal const string EvaluationSuccessNoErrorsMessage = "Evaluation success, no error message recorded.";

        internal const string RanAfterEditStatus = "The graph ran after this edit; its results are current.";

        /// <summary>
        /// Valid run-mode keys, kept in sync with Dynamo's RunType enum.
        /// </summary>
        internal static readonly string[] ValidRunModeNames =
        {
            nameof(RunType.Manual),
            nameof(RunType.Automatic),
        };

        /// <summary> Folder names accepted in place of an absolute save directory. </summary>
        private static readonly Dictionary<string, SysEnv.SpecialFolder> WellKnownDirectoryAliases =
            new Dictionary<string, SysEnv.SpecialFolder>(StringComparer.OrdinalIgnoreCase)
            {
                ["desktop"] = SysEnv.SpecialFolder.DesktopDirectory,
                ["documents"] = SysEnv.SpecialFolder.MyDocuments,
                ["my documents"] = SysEnv.SpecialFolder.MyDocuments,
            };

        /// <summary> Records that MCP execution started and reserves the current cancellation generation. </summary>
        internal static long BeginMcpRun()
        {
            lock (runStateLock)
            {
                // Taking the generation under the same lock as the increment means a cancel cannot
                // slip between counting the run and reading the version. The value must be passed
                // back to CompleteMcpRun unchanged.
                activeMcpRunCount++;
                return cancellationVersion;
            }
        }

        /// <summary> Completes a tracked MCP execution and reports whether that exact execution was cancelled. </summary>
        internal static bool CompleteMcpRun(long startingCancellationVersion, bool succeeded)
        {
            lock (runStateLock)
            {
                // Clamped at zero so an extra completion, or one after ResetRunStateForTesting,
                // cannot drive the count negative. A negative count would make CancelRunInternal
                // believe a run is in flight.
                activeMcpRunCount = Math.Max(0, activeMcpRunCount - 1);
                // Any cancel recorded since this run began has bumped the version. For example, a
                // run that started at 3 and saw one cancel finds 4 here and reports itself
                // cancelled.
                bool wasCancelled = cancellationVersion != startingCancellationVersion;
                // Only a successful, uncancelled run clears staleness. A failed run or a cancelled
                // one leaves earlier stale outputs flagged.
                if (succeeded && !wasCancelled)
                    outputsPotentiallyStale = false;
                return wasCancelled;
            }
        }

        /// <summary> Performs the command-level cancellation protocol behind the MCP cancel_run endpoint. </summary>
        internal static McpCancel CancelRunInternal(Func<bool> tryCancelRun, Func<bool>? isEngineEvaluating = null)
        {
            ArgumentNullException.ThrowIfNull(tryCancelRun);

            long recordedVersion;
            bool staleBeforeRecord;
            lock (runStateLock)
            {
                // The engine probe runs inside the lock, so the "nothing in flight" decision uses
                // the same snapshot as the counter. A run not started through MCP is only seen
                // through this probe.
                bool engineEvaluating = isEngineEvaluating?.Invoke() ?? false;
                if (activeMcpRunCount == 0 && !engineEvaluating)
                    return new McpCancel(true, NoCancellationNeededMessage, cancellationRequested: false);

                // The previous stale flag is remembered so a failed cancel can put it back exactly
                // as it was.
                staleBeforeRecord = outputsPotentiallyStale;
                // The version is bumped before the command is sent, so a run that finishes while
                // the cancel is still being delivered already reports itself cancelled.
                cancellationVersion++;
                recordedVersion = cancellationVersion;
                outputsPotentiallyStale = true;
            }

            // tryCancelRun is invoked outside the lock, so a run completing at the same moment is
            // not held up in CompleteMcpRun while the cancel command executes.
            try
            {
                // A false return and a thrown exception both undo the recorded generation. A
                // cancel that never reached Dynamo then marks neither the in-flight run as
                // cancelled nor its outputs as stale.
                if (!tryCancelRun())
                {
                    RevertRecordedCancellation(recordedVersion, staleBeforeRecord);
                    return new McpCancel(false,
                        "Failed to cancel the active workspace run because Dynamo's command infrastructure is unavailable.",
                        cancellationRequested: false);
                }
            }
            catch (Exception ex)
            {
                RevertRecordedCancellation(recordedVersion, staleBeforeRecord);
                return new McpCancel(false, "Failed to cancel the active workspace run: " + ex.Message,
                    cancellationRequested: false);
            }

            // cancellationRequested is true only on this path. It means the request was delivered,
            // not that the run has already stopped.
            return new McpCancel(true,
                "Cancellation requested for the active workspace run.",
                cancellationRequested: true);
        }

        private static void RevertRecordedCancellation(long recordedVersion, bool staleBeforeRecord)
        {
            lock (runStateLock)
            {
                if (cancellationVersion != recordedVersion)
                    return; // Another cancellation generation was recorded afterwards; do not clobber it.

                // Decrementing returns the version to its value before the bump in
                // CancelRunInternal, e.g. 5 back to 4, so runs that began at 4 still complete as
                // not cancelled.
                cancellationVersion--;
                outputsPotentiallyStale = staleBeforeRecord;
            }
        }

        internal static bool AreOutputsPotentiallyStale()
        {
            lock (runStateLock)
                return outputsPotentiallyStale;
        }

        /// <summary>
        /// All three fields are zeroed at once. Runs still in flight keep their starting
        /// generation, and the clamp in CompleteMcpRun absorbs their later completion.
        /// </summary>
        internal static void ResetRunStateForTesting()
        {
            lock (runStateLock)
            {
                activeMcpRunCount = 0;
                cancellationVersion = 0;
                outputsPotentiallyStale = false;
            }
        }

        /// <summary> Runs a graph through the player host and normalizes failures/cancellation into MCP responses. </summary>
        internal static McpTypes.WorkspaceRunResponse RunTrackedGraph(
            Func<GraphResult> run,
            string successMessage,
            string errorPrefix)
        {
            ArgumentNullException.ThrowIfNull(run);

            // The generation is reserved before run() starts, so a cancel issued during the run is
            // detected at completion.
            long startingCancellationVersion = BeginMcpRun();
            // completed makes CompleteMcpRun run exactly once. The finally block only fires it
            // when neither the try nor the catch path reached its own call.
            bool completed = false;
            try
            {
                GraphResult result = run();
                // A run that returns normally but was cancelled meanwhile is reported as
                // unsuccessful with CancelledRunMessage, with its result still attached.
                bool wasCancelled = CompleteMcpRun(startingCancellationVersion, succeeded: true);
                completed = true;
                // PotentiallyStale is read after CompleteMcpRun, so a clean run reports the flag
                // it has just cleared.
                return new McpTypes.WorkspaceRunResponse(
                    !wasCancelled,
                    wasCancelled ? CancelledRunMessage : successMessage,
                    result)
                {
                    PotentiallyStale = AreOutputsPotentiallyStale()
                };
            }
            catch (Exception ex)
            {
                // An exception from a cancelled run is reported as the cancellation rather than as
                // errorPrefix plus the exception text.
                bool wasCancelled = CompleteMcpRun(startingCancellationVersion, succeeded: false);
                completed = true;
                return new McpTypes.WorkspaceRunResponse(
                    false,
                    wasCancelled ? CancelledRunMessage : errorPrefix + ex.Message)
                {
                    PotentiallyStale = AreOutputsPotentiallyStale()
                };
            }
            finally
            {
                if (!completed)
                    CompleteMcpRun(startingCancellationVersion, succeeded: false);
            }
        }

        internal static McpTypes.WorkspaceRunResponse BuildTrustBlockResponse()
        {
            return new McpTypes.WorkspaceRunResponse(false, TrustBlockMessage, null);
        }

        /// <summary>
        /// The home workspace's current run mode, or null when there is no open
        /// home workspace (e.g. a custom-node .dyf editing session).
        /// </summary>
        internal static RunType? GetCurrentRunMode()
        {
            WorkspaceModel? workspace = DynamoToolHelper.GetCurrentWorkspace();
            // Missing RunSettings is treated the same as having no home workspace.
            return workspace is HomeWorkspaceModel home && home.RunSettings != null
                ? home.RunSettings.RunType
                : (RunType?)null;
        }

        /// <summary>True when an exception chain represents Dynamo's false compiler-error path for successful evaluation.</summary>
        internal static bool IsSpuriousEvaluationSuccessException(Exception? ex)
        {
            // The whole chain is walked. Aggregates are flattened and each inner exception is
            // checked; other exceptions recurse into InnerException until it is null.
            if (ex == null) return false;

            if (ex is AggregateException aggregateException)
            {
                foreach (Exception innerException in aggregateException.Flatten().InnerExceptions)
                {
                    if (IsSpuriousEvaluationSuccessException(innerException))
                        return true;
                }
                return false;
            }

            // Only an InvalidOperationException with exactly this message qualifies. Another
            // exception type with the same text does not.
            if (ex is InvalidOperationException &&
                string.Equals(ex.Message, EvaluationSuccessNoErrorsMessage, StringComparison.Ordinal))
                return true;

            return IsSpuriousEvaluationSuccessException(ex.InnerException);
        }

        /// <summary>
        /// Parses a run mode (case-insensitive). "Periodic" is recognized and rejected with
        /// an actionable message; null/empty/unknown values are rejected with the valid list.
        /// </summary>
        internal static bool TryParseRunMode(string? runMode, out RunType parsed, out string error)
        {
            // parsed falls back to Manual on every failure path, so callers must check the return
            // value before using it.
            parsed = RunType.Manual;

            if (string.IsNullOrWhiteSpace(runMode))
            {
                error = "runMode is required. Valid values: " + string.Join(", ", ValidRunModeNames) + ".";
                return false;
            }

            string trimmed = runMode.Trim();

            // Periodic is checked before the valid-name loop so it gets its own message instead of
            // the generic invalid-value one.
            if (string.Equals(trimmed, nameof(RunType.Periodic), StringComparison.OrdinalIgnoreCase))
            {
                error = PeriodicNotSupportedMessage;
                return false;
            }

            foreach (string name in ValidRunModeNames)
            {
                if (string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    // Parsing the canonical name rather than the input maps any casing or
                    // surrounding spaces, e.g. " automatic ", to RunType.Automatic.
                    parsed = Enum.Parse<RunType>(name);
                    error = string.Empty;
                    return true;
                }
            }

            error = $"Invalid runMode '{trimmed}'. Valid values: " +
                    string.Join(", ", ValidRunModeNames) + ".";
            return false;
        }

        /// <summary>
        /// Sets the open home workspace's run mode. Accepts Manual or Automatic;
        /// Periodic is not supported.
        /// </summary>
        internal static McpRunMode SetRunModeInternal(string? runMode)
        {
            if (!TryParseRunMode(runMode, out RunType requested, out string error))
                return new McpRunMode(false, error);

            // GetCurrentRunMode returns null for a custom-node workspace, and that null is what
            // rejects this case.
            RunType? previous = GetCurrentRunMode();
            if (previous == null)
                return new McpRunMode(false, NoHomeWorkspaceRunModeMessage);

            // The workspace is fetched again here, and its RunSettings is checked again before
            // being written.
            var homeWorkspace = DynamoToolHelper.GetCurrentWorkspace() as HomeWorkspaceModel;
            var info = new Data.OutputModels.RunModeInfo
            {
                PreviousRunMode = previous.Value.ToString(),
                RunMode = requested.ToString()
            };

            if (homeWorkspace?.RunSettings == null)
                return new McpRunMode(false, NoHomeWorkspaceRunModeMessage);

            // Asking for the current mode succeeds with the info object and changes nothing, so
            // Automatic does not start another run.
            if (previous.Value == requested)
            {
                return new McpRunMode(true, $"Workspace is already in {requested} run mode — no change needed.", info);
            }

            try
            {
                homeWorkspace.RunSettings.RunType = requested;
            }
            catch (Exception ex)
            {
                return new McpRunMode(false, $"Failed to set run mode to {requested}: {ex.Message}");
            }

            // The mode is re-read rather than trusted from the assignment. A setter that silently
            // refuses shows up here as a mismatch.
            RunType? verified = GetCurrentRunMode();
            if (verified != requested)
            {
                return new McpRunMode(
                    false,
                    $"Failed to set run mode to {requested}; workspace is still {verified?.ToString() ?? "unknown"}.");
            }

            DynamoToolHelper.DynamoConsoleLog(
                $"set_run_mode: changed run mode from {previous} to {requested}.");

            string message = requested == RunType.Automatic
                ? $"Set run mode from {previous} to Automatic. " +
                  "The graph will now re-evaluate on every change (Dynamo starts a run immediately)."
                : $"Set run mode from {previous} to {requested}.";
            return new McpRunMode(true, message, info);
        }

        /// <summary>
        /// A run-mode restore that is still pending: remembers the settings instance it was
        /// recorded on and the mode to come back to, so a later run or a rollback can find it
        /// even if the workspace was replaced in between (by a file open).
        /// </summary>
        private sealed record PendingRunModeRestore(RunSettings Settings, RunType RestoreTo);

        /// <summary> The restore recorded by the current run_workspace call, if any. </summary>
        private static PendingRunModeRestore? pendingRunModeRestore;

        /// <summary> Records a restore of settings to restoreTo, replacing any earlier pending one. </summary>
        internal static void RecordPendingRunModeRestore(RunSettings settings, RunType restoreTo)
        {
            // Only one restore is pending at a time. Clearing first also unsubscribes from the
            // earlier settings instance, so its handler does not linger.
            ClearPendingRunModeRestore();
            pendingRunModeRestore = new PendingRunModeRestore(settings, restoreTo);
            // A mode change made outside this MCP session must not be overwritten later.
            settings.PropertyChanged += OnPendingRunSettingsChanged;
        }

        /// <summary> Whether a restore is still pending for settings; if so, takes it and returns the mode to restore. </summary>
        internal static bool TryTakePendingRunModeRestore(RunSettings settings, out RunType restoreTo)
        {
            // Matching is by reference. A restore recorded on a workspace that a file open has
            // since replaced never applies to the new one, whose RunSettings is a different
            // instance.
            PendingRunModeRestore? pending = pendingRunModeRestore;
            if (pending != null && ReferenceEquals(pending.Settings, settings))
            {
                restoreTo = pending.RestoreTo;
                ClearPendingRunModeRestore();
                return true;
            }
            // On a miss, the pending restore is left in place. restoreTo is only a placeholder and
            // carries meaning only when true is returned.
            restoreTo = RunType.Manual;
            return false;
        }

        /// <summary> Forgets a pending restore and stops listening to its settings. </summary>
        internal static void ClearPendingRunModeRestore()
        {
            // Unsubscribing here keeps a discarded settings instance from clearing a newer pending
            // restore when its mode changes later.
            if (pendingRunModeRestore != null)
                pendingRunModeRestore.Settings.PropertyChanged -= OnPendingRunSettingsChanged;
            pendingRunModeRestore = null;
        }

        /// <summary>
        /// Any RunType change on the watched settings drops the restore, including a change made
        /// from this class while it is still subscribed. Callers therefore change the mode first
        /// and record second.
        /// </summary>
        private static void OnPendingRunSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The user or host changed the mode after the authoring switch — that is the
            // current truth, and a later restore would overwrite it.
            if (e.PropertyName == nameof(RunSettings.RunType))
                ClearPendingRunModeRestore();
        }

        /// <summary>
        /// Switches the open home workspace to Manual for the duration of a build — unless
        /// it is already Manual — and records the mode to come back to, for the next run.
        /// Returns the mode that was switched from, or null when nothing was switched.
        /// </summary>
        internal static RunType? ApplyAuthoringRunMode(HomeWorkspaceModel? workspace)
        {
            // A workspace without RunSettings is left alone and nothing is recorded.
            if (workspace?.RunSettings == null) return null;

            RunType current = workspace.RunSettings.RunType;
            // When the mode is already Manual, there is nothing to come back to. No restore is
            // recorded, and null tells the caller no switch happened.
            if (current == RunType.Manual) return null;

            // Assign directly: the workspace is empty or the host is deferring runs, so a
            // Modify command has no nodes to evaluate and would only mark the file dirty.
            workspace.RunSettings.RunType = RunType.Manual;
            // Recording after the assignment matters. Recording first would subscribe the handler,
            // which would see this very switch to Manual and discard the restore at once.
            RecordPendingRunModeRestore(workspace.RunSettings, current);
            DynamoToolHelper.DynamoConsoleLog(
                $"changed run mode from {current} to Manual for an authoring session; run_workspace restores {current}.");
            return current;
        }

        /// <summary>
        /// Switches the open home workspace to Manual for an authoring session, but only when it
        /// is empty. Returns the mode switched from, or null when nothing was switched.
        /// </summary>
        internal static RunType? BeginAuthoringIfCanvasEmpty()
        {
            var workspace = DynamoToolHelper.GetCurrentWorkspace() as HomeWorkspaceModel;
            // Any node, note or annotation counts as content, so a canvas holding only a note
            // keeps its mode.
            if (workspace == null
                || workspace.Nodes.Any()
                || workspace.Notes.Any()
                || workspace.Annotations.Any())
                return null;

            return ApplyAuthoringRunMode(workspace);
        }

        /// <summary>
        /// Undoes an authoring-session switch when loading the workflow's .dyn failed: the
        /// run_workspace that would restore the mode will never run, so without this the user's
        /// Automatic mode stays Manual for the rest of the session.
        /// </summary>
        internal static void RollBackAuthoringRunMode(RunType switchedFrom)
        {
            // Taking the pending restore first confirms it belongs to these settings and
            // unsubscribes the handler, so the assignment below does not fire it. The rollback
            // only applies while the mode is still Manual, which leaves a mode chosen since then
            // untouched.
            if (DynamoToolHelper.GetCurrentWorkspace() is HomeWorkspaceModel workspace
                && workspace.RunSettings is RunSettings settings
                && TryTakePendingRunModeRestore(settings, out _)
                && settings.RunType == RunType.Manual)
            {
                settings.RunType = switchedFrom;
            }
        }

        /// <summary>
        /// Restores the home workspace's run mode after a build, if a restore is still
        /// pending and the graph has not re-switched itself. Returns the mode applied, or
        /// null when there was nothing to restore.
        /// </summary>
        internal static RunType? RestoreRunModeAfterRun()
        {
            // The pending restore is taken, and so consumed, before the Manual check. If the mode
            // has moved away from Manual meanwhile, the restore is dropped rather than kept for a
            // later run.
            if (DynamoToolHelper.GetCurrentWorkspace() is not HomeWorkspaceModel workspace
                || workspace.RunSettings is not RunSettings settings
                || !TryTakePendingRunModeRestore(settings, out RunType restoreTo)
                || settings.RunType != RunType.Manual
                || restoreTo == RunType.Manual)
            {
                return null;
            }

            // The handler was already unsubscribed by the take, so it does not react to this
            // assignment.
            settings.RunType = restoreTo;
            DynamoToolHelper.DynamoConsoleLog($"restored run mode {restoreTo} after the build ran.");
            return restoreTo;
        }

        /// <summary>
        /// Reads the RunType a graph was saved with, from the "View.Dynamo.RunType" property
        /// of a .dyn/.dyf file — without executing it. Returns null when the file has no run
        /// mode (older files) or cannot be read.
        /// </summary>
        internal static RunType? ReadSavedRunType(string graphJson)
        {
            // Only JsonException is caught here. Any other exception from parsing reaches the
            // caller.
            try
            {
                using var doc = JsonDocument.Parse(graphJson);
                // Every level of View, then Dynamo, then RunType must be present. A missing level,
                // a non-string value or an unknown name yields null. Enum.IsDefined rejects
                // numeric strings such as "7", which Enum.TryParse would accept as an undefined
                // RunType, and ignoreCase accepts "automatic".
                if (doc.RootElement.TryGetProperty("View", out JsonElement view) &&
                    view.TryGetProperty("Dynamo", out JsonElement dynamo) &&
                    dynamo.TryGetProperty(nameof(RunSettings.RunType), out JsonElement runType) &&
                    runType.ValueKind == JsonValueKind.String &&
                    Enum.TryParse(runType.GetString(), ignoreCase: true, out RunType parsed) &&
                    Enum.IsDefined(parsed))
                {
                    return parsed;
                }
            }
            catch (JsonException)
            {
                // A malformed file fails elsewhere; here it just means no known run mode.
            }
            return null;
        }

        /// <summary>
        /// Tells the caller about a run-mode change a file open caused, so it knows whether
        /// it has to trigger the run itself. An unknown current mode yields an empty notice.
        /// </summary>
        internal static string BuildRunModeNotice(RunType? previous, RunType? current)
        {
            // An unknown current mode gives an empty notice, which AppendNotice turns into the
            // message unchanged.
            if (current == null)
                return string.Empty;

            switch (current)
            {
                case RunType.Automatic:
                    return "Run mode is Automatic: Dynamo re-runs the graph after every edit.";
                case RunType.Periodic:
                    return "Run mode is Periodic: Dynamo re-runs the graph on a timer.";
            }

            // Manual with no earlier mode, or Manual both before and after, means this call made
            // no switch.
            if (previous == null || previous == RunType.Manual)
                return "Run mode is Manual: nothing runs until you call run_workspace.";

            // Reaching here means current is Manual and previous is Automatic or Periodic, i.e.
            // the mode was switched for the build.
            return $"Run mode switched from {previous} to Manual for this build, so edits do not re-run the graph. " +
                   $"When the build is done, call run_workspace yourself (do not ask the user): it runs the graph and switches back to {previous}. " +
                   "If the graph is not run, tell the user it has not run and that Dynamo is in Manual run mode.";
        }

        /// <summary>
        /// Tells the client whether its edits on an open workspace have been evaluated yet.
        /// It gets this back on every edit response, so it never has to guess: in Manual mode
        /// the run is something it has to trigger itself. An empty result means the mode is
        /// unknown, and the client should say nothing rather than guess.
        /// </summary>
        internal static string BuildEditRunStatus(RunType? runMode)
        {
            // Periodic and an unknown mode have no status. The method returns null for them, and
            // the response carries no run status.
            return runMode switch
            {
                RunType.Manual => "The graph has not run since this edit (Manual run mode). " +
                                  "When your edits are done, call run_workspace yourself " +
                                  "before reporting results -- do not ask the user to run a graph you built or edited, " +
                                  "unless running it writes to the host model.",
                RunType.Automatic => "Dynamo re-ran the graph after this edit (Automatic run mode), " +
                                     "so its results are current. Do not ask the user to run it.",
                _ => null,
            };
        }

        /// <summary>
        /// Attaches the run status to a response that creates or changes something.
        /// switchedFrom is filled by open_graph, which may have just forced Manual so a
        /// graph saved as Automatic cannot run while its nodes are added.
        /// </summary>
        internal static void AttachEditRunStatus(Data.OutputResponses.BaseResponse? response, RunType? switchedFrom = null)
        {
            if (response == null) return;

            // With switchedFrom set, the notice is built as if the current mode were Manual,
            // without reading the workspace again.
            response.RunStatus = switchedFrom != null
                ? BuildRunModeNotice(switchedFrom, RunType.Manual)
                : BuildEditRunStatus(GetCurrentRunMode());
        }

        /// <summary>
        /// Appends a notice to a message, separated by a space; an empty notice leaves the
        /// message unchanged.
        /// </summary>
        internal static string AppendNotice(string message, string notice)
        {
            // A null notice is treated like an empty one.
            return string.IsNullOrEmpty(notice) ? message : $"{message} {notice}";
        }

        /// <summary>
        /// Gets current workspace warnings synchronously
        /// </summary>
        internal static string GetWorkspaceWarningsInternal(bool includeErrors)
        {
            try
            {
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new Data.OutputResponses.WorkspaceWarningsResponse(false, "No workspace is currently open", null);
                }

                // The nodes are materialized once, so the listing and the counts work from the
                // same snapshot.
                var allNodes = workspace.Nodes.ToList();
                // With includeErrors false, a node that has both a warning and an error is still
                // listed, because its warning alone qualifies it.
                var issueNodes = allNodes
                    .Where(node => Server.Data.Conversions.NodeHasWarning(node) ||
                                   (includeErrors && Server.Data.Conversions.NodeHasError(node)))
                    .Select(node =>
                    {
                        var missingIndices = GetMissingInputPortIndices(node);
                        var state = Server.Data.Conversions.GetNodeExecutionState(node);
                        // Severity follows the execution-state string, not the filter that
                        // selected the node, so such a node is listed as "error".
                        bool hasError = string.Equals(state, "Error", StringComparison.OrdinalIgnoreCase);

                        return new Data.OutputModels.WorkspaceWarningInfo
                        {
                            NodeIdentifier = new Data.OutputModels.NodeIdentifier()
                            {
                                NodeId = node.GUID.ToString(),
                                NodeName = node.Name ?? "Unnamed",
                                NodeType = node.GetType().Name,
                                CreationName = node.CreationName,
                            },
                            Severity = hasError ? "error" : "warning",
                            Message = BuildWarningMessage(node, state),
                            RequiresUserInput = missingIndices.Count > 0,
                            MissingInputPortIndices = missingIndices,
                            SuggestedActions = BuildSuggestedActions(node, state, missingIndices)
                        };
                    }).ToList();

                // The counts cover every node regardless of includeErrors. A node with both a
                // warning and an error is counted in both.
                var warningCount = allNodes.Count(Server.Data.Conversions.NodeHasWarning);
                var errorCount = allNodes.Count(Server.Data.Conversions.NodeHasError);

                var result = new Data.OutputModels.WorkspaceWarningsResult
                {
                    Summary = new Data.OutputModels.WorkspaceWarningsSummary
                    {
                        TotalNodes = allNodes.Count,
                        WarningCount = warningCount,
                        ErrorCount = errorCount,
                        RequiresUserInputCount = issueNodes.Count(node => node.RequiresUserInput)
                    },
                    Warnings = issueNodes
                };

                // When errors are excluded, the hint reports the full error count, including error
                // nodes already listed for a warning.
                int hiddenErrorNodes = includeErrors ? 0 : errorCount;
                string summaryMessage = $"Found {issueNodes.Count} issue node(s) in the current workspace";
                if (hiddenErrorNodes > 0)
                    summaryMessage += $" (excluding {hiddenErrorNodes} error node(s); call again with includeErrors=true to list them)";

                return new Data.OutputResponses.WorkspaceWarningsResponse(true, summaryMessage, result);
            }
            catch (Exception ex)
            {
                return new Data.OutputResponses.WorkspaceWarningsResponse(false, "Error getting workspace warnings: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Gets output values of nodes synchronously
        /// </summary>
        internal static string GetNodeOutputValues(string nodeId, bool shapeOnly, int pageNumber)
        {
            int totalPages;
            List<string> errors;
            try
            {
                errors = new();
                List<NodeModel> targetNodes;

                // Check whether a specific nodeId is passed
                if (!string.IsNullOrEmpty(nodeId))
                {
                    var node = DynamoToolHelper.FindNodeByGuid(nodeId);
                    if (node == null)
                    {
                        return new Data.OutputResponses.NodeOutputValuesResponse(false,
                            "Node " + nodeId + " not found");
                    }

                    targetNodes = new List<NodeModel>() { node };
                }
                else
                {
                    // Otherwise take every node of the current workspace
                    var workspace = DynamoToolHelper.GetCurrentWorkspace();
                    // No workspace, or no node collection, gives an empty list and a successful
                    // response for 0 nodes.
                    targetNodes = workspace?.Nodes?.ToList() ?? new List<NodeModel>();
                }

                // -1 means no node produced page information. Only page-0 requests compute it.
                totalPages = -1;
                var outputInfo = targetNodes?.Select(n =>
                {
                    var ports = BuildOutputPort(n, shapeOnly, pageNumber, out int nodePages);
                    // The largest page count across the nodes is reported, so one long list sets
                    // the count for the whole response.
                    totalPages = Math.Max(totalPages, nodePages);
                    var info = new Data.OutputModels.NodeOutputInfo
                    {
                        NodeIdentifier = new Data.OutputModels.NodeIdentifier
                        {
                            NodeId = n.GUID.ToString(),
                            NodeName = n.Name,
                            NodeType = n.GetType().Name,
                        },
                        OutputPorts = ports,
                        NodeState = new Data.OutputModels.NodeState
                        {
                            State = Server.Data.Conversions.GetNodeExecutionState(n),
                            HasError = n.State == ElementState.Error,
                        }
                    };

                    // errors is filled inside the Select, and ToList below forces that before the
                    // response is built.
                    if (n.State == ElementState.Error)
                        errors.Add($"Node '{n.Name}' ({n.GUID}) has execution error");

                    return info;
                }).ToList();

                // The paged response type is used only when some node reported a page count.
                // Otherwise the plain type leaves TotalPages out.
                Data.OutputResponses.NodeOutputValuesResponse response = totalPages < 0
                    ? new Data.OutputResponses.NodeOutputValuesResponse(
                        true,
                        $"Retrieved output values for {outputInfo?.Count} nodes",
                        outputInfo ?? [])
                    : new Data.OutputResponses.NodeOutputValuesResponseEx(
                        true,
                        $"Retrieved output values for {outputInfo?.Count} nodes",
                        outputInfo ?? [])
                    {
                        TotalPages = totalPages
                    };

                // The stale flag is set by a cancelled run and cleared only by a later clean run,
                // so values read after a cancel are marked.
                response.PotentiallyStale = AreOutputsPotentiallyStale();
                if (response.PotentiallyStale)
                    response.Message += " Values may be stale because a previous run was cancelled.";
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                return new Data.OutputResponses.NodeOutputValuesResponse(false,
                    "Error getting node output values: " + ex.Message);
            }
        }

        internal static List<Data.OutputModels.OutputPortInfo> BuildOutputPort(NodeModel node, bool shapeOnly, int pageNumber, out int totalPages)
        {
            object? computedValue = null;

            totalPages = -1;

            // shapeOnly skips paging entirely, so totalPages stays -1.
            if (!shapeOnly)
            {
                // Page n starts at item n times the page size and reads at most one page. The full
                // size is computed only for page 0 or below.
                WatchTraversalOptions traversalOptions = new WatchTraversalOptions
                {
                    ReturnObject = false,
                    StartIndex = pageNumber * DynamoToolHelper.outputValuePageSize,
                    MaxCount = DynamoToolHelper.outputValuePageSize,
                    ComputeFullSize = pageNumber <= 0
                };

                int lObjSize = -1;

                (computedValue, lObjSize) = WatchNodeHandler.GetNodeValueObject(node, traversalOptions);

                // The page count comes only from page 0 and only when a size came back. It is a
                // ceiling division: 250 items at 100 per page give 2 + 1 = 3 pages, and 0 items
                // give 0.
                if (lObjSize >= 0 && pageNumber == 0)
                {
                    totalPages = (int)lObjSize / DynamoToolHelper.outputValuePageSize;
                    if (lObjSize % DynamoToolHelper.outputValuePageSize != 0)
                        totalPages += 1;
                }
            }
            else
            {
                //only return the shape structure of the node value
                computedValue = WatchNodeHandler.GetAdaptiveStructure(node);
            }

            // Every output port carries the same node-level value. HasValue is false and ValueType
            // is "Unknown" for all of them, whatever was read.
            return node.OutPorts.Select((port, index) => new Data.OutputModels.OutputPortInfo
            {
                PortInfo = new Data.OutputModels.PortInfo
                {
                    PortIndex = index,
                    PortName = port.Name
                },
                HasValue = false,
                Value = computedValue,
                ValueType = "Unknown"
            }).ToList();
        }

        /// <summary>
        /// Builds a map of <c>inputID → canonical JSON Schema</c> for every input node
        /// whose <c>ValueSchema.TypeId</c> refers to a known geometry type. Non-geometry
        /// inputs, and inputs with no ValueSchema, are skipped. Returns null when there
        /// are no geometry inputs at all (so the response can omit the optional field).
        /// </summary>
        /// <remarks>
        /// A geometry input resolves to its element schema; a geometry input of batch
        /// context resolves to an array of them.
        /// </remarks>
        internal static Data.OutputModels.InputSchemasResult? BuildInputSchemas(GraphInfo info)
        {
            if (info?.Inputs == null || info.Inputs.Count == 0)
                return null;

            var definitions = new Dictionary<string, object>();
            var inputTypes = new Dictionary<string, string>();

            foreach (var inputNode in info.Inputs)
            {
                // Inputs with no schema or a blank TypeId are skipped without notice.
                if (inputNode.ValueSchema == null || string.IsNullOrWhiteSpace(inputNode.ValueSchema.TypeId))
                    continue;

                string typeId = inputNode.ValueSchema.TypeId;
                if (!IsGeometryTypeId(typeId))
                    continue;

                var registryEntry = BuildRegistrySchema(typeId);
                if (registryEntry == null)
                    continue;

                // Batch context: emit an array of the element schema, keyed separately so that
                // a single-element geometry input sharing the same TypeId still gets its plain
                // schema.

                bool isBatch = inputNode.ValueSchema.Context == ValueSchemaContext.Batch;
                // For example, a TypeId "x:y" in batch context is stored under "x:y[]". A single
                // input and a batch input of the same type each get their own definition.
                string definitionKey = isBatch ? typeId + "[]" : typeId;

                // Definitions are shared. The first input with a key builds the definition; later
                // inputs only point their id at that key.
                if (!definitions.ContainsKey(definitionKey))
                {
                    if (isBatch)
                    {
                        // BuildRegistrySchema yields values deserialized as JsonElement, which is
                        // why the title is matched as a JsonElement string. Without a title, the
                        // TypeId serves as the label.
                        string elementLabel = registryEntry.GetValueOrDefault("title") is JsonElement title
                            && title.ValueKind == JsonValueKind.String
                            ? title.GetString()!
                            : typeId;
                        definitions[definitionKey] = new Dictionary<string, object>
                        {
                            ["type"] = "array",
                            ["items"] = registryEntry,
                            ["description"] = "Array of " + elementLabel,
                        };
                    }
                    else
                    {
                        definitions[definitionKey] = registryEntry;
                    }
                }

                inputTypes[inputNode.Id.ToString()] = definitionKey;
            }

            // Definitions are only added together with an input mapping, so an empty inputTypes
            // means there is nothing to return.
            return inputTypes.Count > 0 ? new Data.OutputModels.InputSchemasResult(definitions, inputTypes) : null;
        }

        /// <summary>
        /// True if the given value refers to a known geometry type: either a canonical
        /// schema id (one containing a colon, or a Core primitive starting with dynamo.) or a
        /// .NET type name resolved through the registry's reverse map.
        /// </summary>
        /// <param name="typeId">The candidate type id; null, empty, and unresolvable values
        /// return false.</param>
        /// <returns>Whether the value resolves to a registered geometry type.</returns>
        internal static bool IsGeometryTypeId(string? typeId)
        {
            if (string.IsNullOrWhiteSpace(typeId)) return false;
            // A canonical id is accepted without consulting the registry. BuildRegistrySchema may
            // still find no entry, and BuildInputSchemas then skips the input.
            if (IsCanonicalGeometryUrn(typeId)) return true;

            // Colon-less fallback: the host may hand back a .NET type name for a node that
            // declares no canonical id.

            string? canonical = GeometryTypeSchemas.GetTypeIdForDotNetType(typeId);
            // A .NET type name counts only when the reverse map yields a canonical id.
            return canonical != null && IsCanonicalGeometryUrn(canonical);
        }

        /// <summary> Whether a type id is a canonical schema id: one containing a colon, or a
        /// canonical Core primitive (<c>dynamo.*</c>). </summary>
        private static bool IsCanonicalGeometryUrn(string typeId)
        {
            // The prefix test is ordinal and case-sensitive, so "Dynamo." does not match. A colon
            // anywhere qualifies.
            return typeId.Contains(':') || typeId.StartsWith("dynamo.", StringComparison.Ordinal);
        }

        /// <summary> Resolves a geometry type id to its registered JSON Schema as a serializable
        /// dictionary, or null when the registry has no entry for it. </summary>
        internal static Dictionary<string, object>? BuildRegistrySchema(string typeId)
        {
            var schema = GeometryTypeSchemas.GetJsonSchemaForTypeId(typeId);
            // When the direct lookup fails, the same reverse map used by IsGeometryTypeId is
            // tried.
            if (schema == null)
            {
                // A colon-less .NET type name: resolve it through the reverse map before
                // giving up on the response for this input.

                string? canonical = GeometryTypeSchemas.GetTypeIdForDotNetType(typeId);
                if (canonical != null)
                    schema = GeometryTypeSchemas.GetJsonSchemaForTypeId(canonical);
            }

            if (schema == null)
                return null;

            // The round trip turns the registry's schema object into a plain dictionary whose
            // values are JsonElement, which is the form BuildInputSchemas inspects and emits.
            string json = JsonSerializer.Serialize(schema);
            return JsonSerializer.Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// Only the outer shape is checked: any JSON object passes, whether or not it is a Dynamo
        /// graph. error is null on success.
        /// </summary>
        internal static bool IsValidGraphJson(string graphJson, out string error)
        {
            if (string.IsNullOrWhiteSpace(graphJson))
            {
                error = "graphJson is required.";
                return false;
            }

            try
            {
                using var document = JsonDocument.Parse(graphJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    error = "graphJson must be a serialized Dynamo graph (a JSON object).";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "graphJson is not valid JSON: " + ex.Message;
                return false;
            }

            error = null;
            return true;
        }

        internal static void ClearCurrentWorkspaceDirtyState()
        {
            var host = DynamoToolHelper.PlayerHost;
            if (host == null)
                return;

            // The reset goes through the host's RunAction, and .Result blocks the caller until it
            // finishes. Without a host, nothing is reset.
            _ = host.RunAction(() =>
            {
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace != null)
                    workspace.HasUnsavedChanges = false;
                return true;
            }).Result;
        }

        /// <summary>
        /// Parses the inputs JSON into node values.
        /// Inputs format. JSON string formatted as an array of objects with two properties each: nodeId and value.
        /// Example: [{"nodeId":"a1b2c3d4-e5f6-7890-abcd-1234567890ab","value":[1,2,3]},{"nodeId":"11111111-2222-3333-4444-555555555555","value":[{"x":5}]}]
        /// </summary>
        /// <exception cref="ArgumentException">The JSON is not an array, or an element lacks a valid nodeId or a value.</exception>
        internal static List<NodeValue> ParseInputs(string inputsJson)
        {
            // Elements keep their input order, and a nodeId given twice produces two entries.
            var inputs = new List<NodeValue>();
            // Malformed JSON throws JsonException from Parse rather than ArgumentException.
            using (var doc = JsonDocument.Parse(inputsJson))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    throw new ArgumentException("inputs must be a JSON array");
                }

                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    // Extract nodeId
                    if (!element.TryGetProperty("nodeId", out var nodeIdElement))
                    {
                        throw new ArgumentException($"Each input element must have a 'nodeId' property: {element.GetRawText()}");
                    }

                    string nodeIdStr = nodeIdElement.GetString();
                    if (!Guid.TryParse(nodeIdStr, out Guid nodeId))
                    {
                        throw new ArgumentException($"Invalid nodeId: {nodeIdStr}");
                    }

                    // Extract value (required)
                    if (!element.TryGetProperty("value", out var valueElement))
                    {
                        throw new ArgumentException($"Each input element must have a 'value' property: {element.GetRawText()}");
                    }

                    string dataValue;
                    // Object and array values are passed on as raw JSON text, e.g. [1,2,3] stays
                    // "[1,2,3]". Scalars go through ToString, so a JSON string loses its quotes
                    // and a number keeps its literal text.
                    if (valueElement.ValueKind == JsonValueKind.Object || valueElement.ValueKind == JsonValueKind.Array)
                    {
                        dataValue = valueElement.GetRawText();
                    }
                    else
                    {
                        dataValue = valueElement.ToString();
                    }

                    inputs.Add(new NodeValue
                    {
                        NodeId = nodeId,
                        Value = dataValue
                    });
                }

                return inputs;
            }
        }


        internal static string EditGraphFromPathInternal(string fullPath, bool preserveRunMode = false)
        {
            try
            {
                // Check if current workspace has unsaved changes
                var currentWorkspace = DynamoToolHelper.GetCurrentWorkspace();
                if (currentWorkspace == null)
                {
                    return new Data.OutputResponses.WorkspaceEditResponse(
                        false,
                        "Failed to open graph: no active workspace.",
                        null);
                }

                // Check if workspace has content (nodes, notes, or annotations)
                bool hasContent = currentWorkspace.Nodes.Any() ||
                                 currentWorkspace.Notes.Any() ||
                                 currentWorkspace.Annotations.Any();

                // A workspace with content and unsaved changes blocks the open. An empty one is
                // only nominally dirty, and its flag is cleared below.
                if (hasContent && currentWorkspace.HasUnsavedChanges)
                {
                    return new Data.OutputResponses.WorkspaceEditResponse(
                        false,
                        "The current workspace has unsaved changes. Please save or discard changes in Dynamo before opening another graph.",
                        null);
                }

                // If the workspace is empty, clear its dirty flag so it can be replaced
                if (!hasContent && currentWorkspace.HasUnsavedChanges)
                {
                    currentWorkspace.HasUnsavedChanges = false;
                }

                // Trust the file's directory first, or the host refuses to run the graph.
                DynamoToolHelper.EnsureGraphDirectoryIsTrusted(fullPath);

                // savedMode stays null in several cases: when preserveRunMode is set, for a
                // non-.dyn path, for an unreadable file, or when the file holds no mode. Null
                // keeps any restore from being recorded.
                RunType? savedMode = null;

                // Read the run mode the graph was saved with, unless the caller's run mode
                // is to be preserved.
                if (!preserveRunMode && fullPath.EndsWith(".dyn", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Read from disk before the open, because the saved mode is needed
                        // afterwards and the opened workspace's mode may differ from it.
                        savedMode = ReadSavedRunType(File.ReadAllText(fullPath));
                    }
                    catch (IOException)
                    {
                        // Unreadable file: the open below will report the real open error.
                    }
                }

                // A pending auto-switch records its settings here; without clearing it, the NEXT
                // run could restore onto a graph that did not come from this load.
                ClearPendingRunModeRestore();

                // The second argument is the negation of preserveRunMode. The code below covers
                // the opened workspace being Manual while the file held another mode.
                var openC = new Dynamo.Models.DynamoModel.OpenFileCommand(fullPath, !preserveRunMode);
                DynamoToolHelper.ExecuteCommand(openC);

                var newWorkspace = DynamoToolHelper.GetCurrentWorkspace();
                if (newWorkspace == null)
                {
                    return new Data.OutputResponses.WorkspaceEditResponse(
                        false,
                        "Failed to open graph: workspace is null after open.",
                        null);
                }

                // A blank FileName after the open means the file did not become the active
                // workspace.
                if (string.IsNullOrWhiteSpace(newWorkspace.FileName))
                {
                    return new Data.OutputResponses.WorkspaceEditResponse(
                        false,
                        $"Failed to open graph at {fullPath}: workspace has no file path after open.",
                        null);
                }

                string activeWorkspacePath = Path.GetFullPath(newWorkspace.FileName);
                // fullPath must already be absolute and normalized. It is compared, ignoring case,
                // with the full path of the opened workspace, so a relative or unnormalized
                // fullPath fails here even when the open worked.
                if (!string.Equals(activeWorkspacePath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return new Data.OutputResponses.WorkspaceEditResponse(
                        false,
                        $"Failed to open graph at {fullPath}: active workspace path is {activeWorkspacePath}.",
                        null);
                }

                var afterMode = GetCurrentRunMode();

                // The graph was opened in Manual mode; when it was saved with another mode,
                // record that mode so the next run_workspace restores it.
                RunType? switchedFrom = null;
                // A restore is recorded only when the graph is now Manual and the file was saved
                // with a different mode. Recording after the open means the new workspace's
                // settings instance is the one watched.
                if (afterMode == RunType.Manual && newWorkspace is HomeWorkspaceModel openedHome &&
                    openedHome.RunSettings is RunSettings settings &&
                    savedMode is RunType saved && saved != RunType.Manual)
                {
                    RecordPendingRunModeRestore(settings, saved);
                    switchedFrom = saved;
                }

                return new Data.OutputResponses.WorkspaceEditResponse(
                    true,
                    AppendNotice("Workspace edit from path execution completed.", BuildRunModeNotice(switchedFrom, afterMode)),
                    null)
                {
                    // PreviousRunMode reports the file's saved mode even when no switch was
                    // recorded. It is null whenever savedMode is null.
                    RunMode = afterMode?.ToString(),
                    PreviousRunMode = savedMode?.ToString()
                };
            }
            catch (Exception ex)
            {
                return new Data.OutputResponses.WorkspaceEditResponse(
                    false,
                    "Error editing workspace from path " + fullPath + " : " + ex.Message,
                    null);
            }
        }

        /// <summary>
        /// Inserts a graph file into the current workspace as a copy; the current workspace
        /// keeps its own file.
        /// </summary>
        internal static string InsertGraphFromPathInternal(string fullPath)
        {
            try
            {
                var currentWorkspace = DynamoToolHelper.GetCurrentWorkspace();
                if (currentWorkspace == null)
                {
                    return new Data.OutputResponses.WorkspaceEditResponse(
                        false,
                        "Failed to insert graph: no active workspace.",
                        null);
                }

                // Success is judged by the change in node count. A graph that adds only notes or
                // annotations is reported as a failure.
                int nodesBefore = currentWorkspace.Nodes.Count();

                DynamoToolHelper.EnsureGraphDirectoryIsTrusted(fullPath);

                var insertC = new Dynamo.Models.DynamoModel.InsertFileCommand(fullPath, true);
                DynamoToolHelper.ExecuteCommand(insertC);

                int added = currentWorkspace.Nodes.Count() - nodesBefore;
                if (added <= 0)
                {
                    // The command can complete without adding anything (e.g. an empty graph).
                    // Report it instead of claiming success.
                    return new Data.OutputResponses.WorkspaceEditResponse(
                        false,
                        "Insert added no nodes (the graph may be empty or already present): " + fullPath,
                        null);
                }

                return new Data.OutputResponses.WorkspaceEditResponse(
                    true,
                    $"Inserted {added} node(s) into the current workspace. " +
                    "The workspace keeps its existing file (or stays untitled if new); save as usual.",
                    null);
            }
            catch (Exception ex)
            {
                return new Data.OutputResponses.WorkspaceEditResponse(
                    false,
                    "Error inserting graph from path " + fullPath + " : " + ex.Message,
                    null);
            }
        }

        /// <summary>
        /// Creates a new empty workspace in Dynamo.
        /// If the current workspace has unsaved changes, creation is blocked and the user is asked to save first.
        /// </summary>
        internal static string NewWorkspaceInternal()
        {
            try
            {
                var viewModel = DynamoToolHelper.PlayerHost?.DynamoViewModel;
                if (viewModel == null)
                {
                    return new Data.OutputResponses.WorkspaceResponse(
                        false,
                        "DynamoViewModel is not available.",
                        null);
                }

                var currentHome = viewModel.HomeSpace;
                // A missing HomeSpace counts as not empty. Its unsaved state then reads as false,
                // and a new workspace is created.
                bool currentIsEmpty = currentHome != null &&
                                      !currentHome.Nodes.Any() &&
                                      !currentHome.Notes.Any() &&
                                      !currentHome.Annotations.Any();

                // The empty check comes before the unsaved-changes check, so an empty but dirty
                // canvas is reused instead of blocking.
                if (currentIsEmpty)
                {
                    // A restore recorded earlier but never consumed still refers to this
                    // workspace; forget it before reusing the workspace.
                    ClearPendingRunModeRestore();
                    return BuildNewWorkspaceResponse(
                        "Workspace is already empty, using current workspace.",
                        DynamoToolHelper.GetCurrentWorkspace(),
                        currentHome);
                }

                if (currentHome?.HasUnsavedChanges == true)
                {
                    return new Data.OutputResponses.WorkspaceResponse(
                        false,
                        "The current workspace has unsaved changes. Please save or discard changes in Dynamo (File → Save / File → Revert) before creating a new workspace.",
                        null);
                }

                // Cleared before the new workspace replaces the old one, so a restore tied to the
                // old settings cannot linger.
                ClearPendingRunModeRestore();
                DynamoToolHelper.DynamoConsoleLog("Creating new workspace...");
                viewModel.MakeNewHomeWorkspace(null);

                var newWorkspace = DynamoToolHelper.GetCurrentWorkspace();
                if (newWorkspace == null)
                {
                    return new Data.OutputResponses.WorkspaceResponse(
                        false,
                        "Failed to create new workspace: workspace is null after creation.",
                        null);
                }

                return BuildNewWorkspaceResponse(
                    "New workspace created successfully.",
                    newWorkspace,
                    viewModel.HomeSpace);
            }
            catch (Exception ex)
            {
                return new Data.OutputResponses.WorkspaceResponse(
                    false,
                    "Error creating new workspace: " + ex.Message,
                    null);
            }
        }

        /// <summary>
        /// Builds the new-workspace response. Switches the fresh canvas to Manual so building on it
        /// does not run once per added node (see ApplyAuthoringRunMode).
        /// </summary>
        private static Data.OutputResponses.WorkspaceResponse BuildNewWorkspaceResponse(
            string message,
            WorkspaceModel? workspace,
            HomeWorkspaceModel? home)
        {
            // ApplyAuthoringRunMode runs first, so current is already Manual when a switch
            // happened. previous then holds the switched-from mode; otherwise it equals current.
            RunType? switchedFrom = ApplyAuthoringRunMode(home);
            RunType? current = home?.RunSettings?.RunType;
            RunType? previous = switchedFrom ?? current;
            var response = new Data.OutputResponses.WorkspaceResponse(
                true,
                AppendNotice(message, BuildRunModeNotice(switchedFrom, current)),
                new Data.OutputModels.WorkspaceSummary()
                {
                    HostName = DynamoToolHelper.HostName,
                    WorkspaceName = workspace.Name,
                    WorkspaceGuid = workspace.Guid.ToString(),
                    FilePath = workspace.FileName
                });
            response.RunMode = current?.ToString();
            response.PreviousRunMode = previous?.ToString();
            return response;
        }

        /// <summary>
        /// Saves the current workspace using the same code path as Dynamo's File→Save (DynamoViewModel.SaveAs).
        /// Resolves the target file from: explicit filename/directory, then current workspace path, then the Dynamo documents folder.
        /// If filename is provided but no directory, uses the current workspace's directory when available.
        /// </summary>
        internal static string SaveWorkspaceInternal(string? filename = null, string? directory = null)
        {
            try
            {
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                if (workspace == null)
                {
                    return new Data.OutputResponses.WorkspaceResponse(
                        false,
                        "No workspace is currently open",
                        null);
                }

                bool isCustomNode = workspace is CustomNodeWorkspaceModel;
                string expectedExt = isCustomNode ? ".dyf" : ".dyn";
                string defaultFileName = isCustomNode ? "Untitled.dyf" : "Untitled.dyn";

                // Parse filename: extract directory from path if provided in filename (e.g. "C:\temp\file.dyn")
                string? filenameDirectoryPart = null;
                string? filenameNamePart = null;
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    if (!TryResolveSaveFileName(filename, out filenameDirectoryPart, out filenameNamePart, out string fileNameError))
                    {
                        return new Data.OutputResponses.WorkspaceResponse(false, fileNameError, null);
                    }
                }
                // An explicit directory wins over a directory embedded in filename.
                string? effectiveDirectory = !string.IsNullOrWhiteSpace(directory) ? directory : filenameDirectoryPart;

                // Resolve directory
                string resolvedDirectory;
                if (!string.IsNullOrWhiteSpace(effectiveDirectory))
                {
                    if (!TryResolveSaveDirectory(effectiveDirectory, out resolvedDirectory, out string directoryError))
                    {
                        return new Data.OutputResponses.WorkspaceResponse(false, directoryError, null);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(workspace.FileName) && File.Exists(workspace.FileName))
                {
                    // The file must exist on disk. A FileName that points to a deleted file falls
                    // through to the documents folder.
                    resolvedDirectory = Path.GetDirectoryName(workspace.FileName)!;
                }
                else
                {
                    // Default to the Dynamo documents folder if no directory is provided
                    string userDir = SysEnv.GetFolderPath(SysEnv.SpecialFolder.MyDocuments);
                    resolvedDirectory = Path.Combine(userDir, "Dynamo");
                }

                // Resolve filename - use the name part extracted from the filename if present
                string resolvedFileName;
                if (!string.IsNullOrWhiteSpace(filenameNamePart))
                {
                    resolvedFileName = filenameNamePart;
                }
                else if (!string.IsNullOrWhiteSpace(workspace.FileName) && File.Exists(workspace.FileName))
                {
                    resolvedFileName = Path.GetFileName(workspace.FileName);
                }
                else
                {
                    resolvedFileName = defaultFileName;
                }

                // Ensure filename has correct extension
                if (!resolvedFileName.EndsWith(".dyn", StringComparison.OrdinalIgnoreCase)
                    && !resolvedFileName.EndsWith(".dyf", StringComparison.OrdinalIgnoreCase))
                {
                    // A .dyn or .dyf extension is kept as given, even one that does not match the
                    // workspace kind. Any other name gets expectedExt appended, so "plan.txt"
                    // becomes "plan.txt.dyn".
                    resolvedFileName = resolvedFileName + expectedExt;
                }

                // When a filename is given, or the workspace has no valid file, generate a timestamped name
                bool workspaceHasInvalidFile = string.IsNullOrWhiteSpace(workspace.FileName) ||
                                                !File.Exists(workspace.FileName);
                bool noFilenameProvided = string.IsNullOrWhiteSpace(filename);

                // A timestamp is appended whenever a filename is given, or when the workspace has
                // no existing file. Only a plain save of a workspace already on disk keeps, and
                // overwrites, its name. The result has the form name_yyyyMMdd_HHmmss.ext in local
                // time, so two such saves within one second produce the same name.
                if ((noFilenameProvided && workspaceHasInvalidFile) || !string.IsNullOrWhiteSpace(filename))
                {
                    // Generate a unique filename with timestamp
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(resolvedFileName);
                    string extension = Path.GetExtension(resolvedFileName);
                    resolvedFileName = $"{nameWithoutExt}_{timestamp}{extension}";
                }

                // Build full path
                string fullPath = Path.GetFullPath(Path.Combine(resolvedDirectory, resolvedFileName));

                // Create the directory if it doesn't exist
                resolvedDirectory = Path.GetDirectoryName(fullPath)!;
                // The directory is re-derived from the normalized full path, so it is created in
                // exactly the form the save uses.
                try
                {
                    if (!Directory.Exists(resolvedDirectory))
                    {
                        Directory.CreateDirectory(resolvedDirectory);
                    }
                }
                catch (Exception dirEx)
                {
                    return new Data.OutputResponses.WorkspaceResponse(
                        false,
                        $"Cannot create directory '{resolvedDirectory}': {dirEx.Message}. Please ensure you have write permissions for this location.",
                        null);
                }

                string? saveError = WriteWorkspaceWithViewData(workspace, fullPath);
                if (saveError != null)
                {
                    return new Data.OutputResponses.WorkspaceResponse(false, saveError, null);
                }

                return new Data.OutputResponses.WorkspaceResponse(
                    true,
                    "Successfully saved workspace to: " + fullPath,
                    new Data.OutputModels.WorkspaceSummary()
                    {
                        WorkspaceName = workspace.Name,
                        FilePath = fullPath
                    });
            }
            catch (Exception ex)
            {
                return new Data.OutputResponses.WorkspaceResponse(
                    false,
                    "Error saving workspace: " + ex.Message,
                    null);
            }
        }

        /// <summary>
        /// Resolves a caller-supplied save directory to an absolute path. Rejects relative
        /// paths instead of silently rebasing them against the packaged host's working directory,
        /// and accepts quoted absolute Windows paths, shell shorthand such as ~/Desktop, and
        /// well-known folder aliases.
        /// </summary>
        internal static bool TryResolveSaveDirectory(string directory, out string resolvedDirectory, out string error)
        {
            resolvedDirectory = null!;
            error = null!;

            if (string.IsNullOrWhiteSpace(directory))
            {
                error = "Directory is empty. Provide a full path, or omit directory to save under the Dynamo documents folder.";
                return false;
            }

            // Outer whitespace is trimmed before the quotes, and environment variables are
            // expanded afterwards, so a quoted %USERPROFILE% path resolves.
            string candidate = SysEnv.ExpandEnvironmentVariables(directory.Trim().Trim('"'));

            // Only "~" on its own, or "~" followed by a slash or backslash, expands. "~name" is
            // left alone and is later rejected as relative.
            if (candidate.StartsWith('~') && (candidate.Length == 1 || candidate[1] == '/' || candidate[1] == '\\'))
            {
                candidate = Path.Combine(
                    SysEnv.GetFolderPath(SysEnv.SpecialFolder.UserProfile),
                    candidate.Substring(1).TrimStart('/', '\\'));
            }

            // IsPathFullyQualified is false for drive-relative "C:x" and root-relative "\x". Those
            // go through the alias lookup and are then rejected as well.
            if (!Path.IsPathFullyQualified(candidate))
            {
                string[] parts = candidate.Split(new[] { '/', '\\' }, 2);
                // Only the first segment is treated as an alias, case-insensitively.
                // "Desktop/Plans" becomes the desktop folder plus "Plans", while "Desktop" or
                // "Desktop/" gives the folder itself.
                if (WellKnownDirectoryAliases.TryGetValue(parts[0].Trim(), out SysEnv.SpecialFolder alias))
                {
                    string folder = SysEnv.GetFolderPath(alias);
                    // An alias whose folder path comes back empty leaves the candidate relative,
                    // and it is rejected below.
                    if (!string.IsNullOrEmpty(folder))
                    {
                        candidate = parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1])
                            ? Path.Combine(folder, parts[1].TrimStart('/', '\\'))
                            : folder;
                    }
                }
            }

            if (!Path.IsPathFullyQualified(candidate))
            {
                error = $"Directory '{directory}' is not an absolute path. " +
                        "Pass a full path (for example 'C:\\Users\\<user>\\Desktop'), " +
                        "or omit directory to save under the Dynamo documents folder.";
                return false;
            }

            try
            {
                // GetFullPath normalizes segments such as "..". Invalid paths surface as the error
                // message.
                resolvedDirectory = Path.GetFullPath(candidate);
            }
            catch (Exception ex)
            {
                error = $"Directory '{directory}' is not a valid path: {ex.Message}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits a caller-supplied save filename into an optional directory component and a
        /// required stored filename component.
        /// </summary>
        internal static bool TryResolveSaveFileName(
            string filename,
            out string? directoryPart,
            out string? namePart,
            out string error)
        {
            directoryPart = null;
            namePart = null;
            error = null!;

            if (string.IsNullOrWhiteSpace(filename))
            {
                error = "Filename is empty.";
                return false;
            }

            string trimmed = SysEnv.ExpandEnvironmentVariables(filename.Trim().Trim('"'));

            try
            {
                string? filenameDir = Path.GetDirectoryName(trimmed);
                // The directory part is kept only when it is absolute. A relative one, as in
                // "sub\plan.dyn", is dropped without notice, leaving just "plan.dyn".
                if (!string.IsNullOrWhiteSpace(filenameDir) && Path.IsPathFullyQualified(filenameDir))
                {
                    directoryPart = filenameDir;
                }
                namePart = Path.GetFileName(trimmed);
            }
            catch (Exception ex)
            {
                error = $"Filename '{filename}' is not a valid path: {ex.Message}";
                return false;
            }

            // Names made only of dots, such as "." or "..", name no file and are rejected.
            if (string.IsNullOrWhiteSpace(namePart) || namePart.All(character => character == '.'))
            {
                error = $"Filename '{filename}' does not contain a file name.";
                return false;
            }

            if (namePart.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = $"Filename '{filename}' contains characters that are not allowed in a file name.";
                return false;
            }

            return true;
        }

        // Persists the workspace and the host's run-settings/view block (window
        // coords, zoom, RunType) through Dynamo's own save command — the MCP
        // supported boundary for persistence. Returns null on success, otherwise
        // an error message.
        internal static string? WriteWorkspaceWithViewData(WorkspaceModel workspace, string filePath)
        {
            var viewModel = DynamoToolHelper.PlayerHost?.DynamoViewModel;
            // The save goes through the view model's current space, so it proceeds only when that
            // space is this workspace.
            if (viewModel?.CurrentSpaceViewModel?.Model != workspace)
            {
                return "Cannot save workspace: Dynamo's view of the current workspace is unavailable.";
            }

            try
            {
                // Saving through the view model persists the host's view block — window
                // coords, zoom, and RunSettings.RunType — alongside the workspace.
                viewModel.SaveAs(filePath, Dynamo.Graph.SaveContext.SaveAs, false);
            }
            catch (Exception ex)
            {
                return "Failed to save workspace: " + ex.Message;
            }

            // Success is judged after SaveAs returns. The file must exist, the workspace must now
            // carry this path (ignoring case), and its dirty flag must be cleared; if any of these
            // is missing, the save is reported as failed.
            if (!File.Exists(filePath)
                || !string.Equals(workspace.FileName, filePath, StringComparison.OrdinalIgnoreCase)
                || workspace.HasUnsavedChanges)
            {
                return $"Failed to save workspace to '{filePath}'. See the Dynamo log for details.";
            }

            return null;
        }

        private static List<int> GetMissingInputPortIndices(NodeModel node)
        {
            var indices = new List<int>();
            for (int i = 0; i < node.InPorts.Count; i++)
            {
                // A port with no connection and no default value is a missing input.
                var port = node.InPorts[i];
                // A port is satisfied when it is connected, uses its default, or has a non-null
                // default value.
                if (!port.IsConnected && !port.UsingDefaultValue && port.DefaultValue == null)
                {
                    indices.Add(i);
                }
            }

            return indices;
        }

        private static string BuildWarningMessage(NodeModel node, string state)
        {
            // Messages from both warnings and errors are collected, blanks dropped and duplicates
            // collapsed, then joined with " | ".
            var diagnostics = node.NodeInfos?
                .Where(info => info.State == ElementState.Warning || info.State == ElementState.Error)
                .Select(info => info.Message)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct()
                .ToList() ?? new List<string>();

            if (diagnostics.Count == 0)
            {
                return $"Node is currently in {state} state, but Dynamo reported no diagnostic message. " +
                       "Run the workspace with `run_workspace` to populate warnings, then retry.";
            }

            return string.Join(" | ", diagnostics);
        }

        private static List<string> BuildSuggestedActions(NodeModel node, string state, List<int> missingInputPortIndices)
        {
            var actions = new List<string>();

            if (missingInputPortIndices.Count > 0)
            {
                // Indices beyond the current port count are dropped before the names are read.
                var portNames = missingInputPortIndices
                    .Where(i => i < node.InPorts.Count)
                    .Select(i => $"'{node.InPorts[i].Name}' (index {i})");

                actions.Add($"Provide values for unconnected input port(s): {string.Join(", ", portNames)}.");
                actions.Add("Feed these ports with `connect_nodes` from an upstream node, or create an input node (Number/String/Code Block) with `create_nodes` and set its value with `set_node_value`.");
            }

            // state is compared with the name of ElementState.Error, ignoring case.
            if (string.Equals(state, nameof(ElementState.Error), StringComparison.OrdinalIgnoreCase))
            {
                actions.Add("Inspect the node's inputs and parameters and correct invalid syntax, type mismatches, or unsupported values described in the message above.");
            }
            else
            {
                actions.Add("Address the specific condition described in the message above (e.g. null/empty input, type mismatch, out-of-range index) by adjusting the upstream data.");
            }

            actions.Add("After making adjustments, call `run_workspace` and then `get_workspace_warnings` again to confirm the issue is resolved.");

            return actions;
        }
    }
}
