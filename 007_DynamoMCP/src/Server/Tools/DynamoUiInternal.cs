using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dynamo.Models;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// Opens the Dynamo application and its UI within the host the MCP server is running in.
    /// </summary>
    internal static class DynamoUiInternal
    {
        /// <summary>
        /// A snapshot of the workspace that decides how Dynamo is opened.
        /// </summary>
        private readonly record struct WorkspaceSnapshot(
            bool HasWorkspace,
            bool IsCustomNode,
            string? FileName,
            bool HasUnsavedChanges,
            string Name,
            int NodeCount);

        /// <summary>Only one <c>open_dynamo</c> may be in flight at any time, see <see cref="TryEnter"/>.</summary>
        private static int openInFlight;

        /// <summary>
        /// Decides how Dynamo is opened, from the model's state, the host and the current workspace.
        /// </summary>
        internal static OpenDynamoPlan DecidePlan(
            DynamoModel.DynamoModelState? modelState,
            bool hostSupported,
            bool hasWorkspace,
            bool isCustomNode,
            string? fileName,
            bool fileExists,
            bool hasUnsavedChanges)
        {
            // This check comes first, so an open UI is reported as open even on an unsupported
            // host.
            if (modelState == DynamoModel.DynamoModelState.StartedUI)
            {
                return OpenDynamoPlan.AlreadyOpen;
            }

            if (!hostSupported)
            {
                return OpenDynamoPlan.UnsupportedHost;
            }

            if (!hasWorkspace)
            {
                return OpenDynamoPlan.OpenWithoutGraph;
            }

            // A custom node is refused only after the host is known to be supported and a
            // workspace exists.
            if (isCustomNode)
            {
                return OpenDynamoPlan.UnsupportedWorkspace;
            }

            // Here the graph cannot be rebuilt from its file: there is no name, the file is gone,
            // or it has changes. It needs a recovery copy.
            if (string.IsNullOrWhiteSpace(fileName) || !fileExists || hasUnsavedChanges)
            {
                return OpenDynamoPlan.OpenUnsavedGraph;
            }

            return OpenDynamoPlan.OpenSavedGraph;
        }

        /// <summary>
        /// Opens the Dynamo application and its UI, keeping the current graph: a saved graph is
        /// reopened from its file, an unsaved one from a recovery copy, and without a graph an
        /// empty one is shown.
        /// </summary>
        internal static string OpenDynamoInternal()
        {
            // The slot is claimed only if it was 0. A second concurrent call returns at once
            // instead of waiting.
            if (!TryEnter())
            {
                return (string)new WorkspaceResponse(false,
                    "open_dynamo is already running. Wait for it to finish; Dynamo is being restarted.");
            }

            try
            {
                return OpenDynamoCore();
            }
            finally
            {
                // The slot is released on every path, so a failure cannot leave open_dynamo
                // refused forever.
                Exit();
            }
        }

        /// <summary>Claims the single in-flight slot. See the comment on <see cref="openInFlight"/>.</summary>
        internal static bool TryEnter() => Interlocked.CompareExchange(ref openInFlight, 1, 0) == 0;

        /// <summary>Releases the slot.</summary>
        internal static void Exit() => Volatile.Write(ref openInFlight, 0);

        private static string OpenDynamoCore()
        {
            // This is declared outside the try so the catch can still keep or delete a copy made
            // before the failure.
            WorkspaceSaveToPathInternal.CapturedWorkspace? captured = null;
            try
            {
                // Recovery copies made by an earlier open_dynamo that exited without cleaning them up.
                WorkspaceSaveToPathInternal.PruneRecoveryCopies(
                    WorkspaceSaveToPathInternal.RecoveryDirectory, staleRecoveryAge, DateTime.Now);

                // Any state other than StartedUIless leaves the snapshot at its default, with
                // HasWorkspace false. The plan is then AlreadyOpen, UnsupportedHost or
                // OpenWithoutGraph.
                var modelState = DynamoToolHelper.GetDynamoModel()?.State;
                var hostName = DynamoToolHelper.HostName;
                var launcher = DynamoUiLaunchers.Find(hostName);

                // The graph is read on the Dynamo thread, and only while Dynamo runs without its UI.
                var snapshot = modelState == DynamoModel.DynamoModelState.StartedUIless
                    ? DynamoToolHelper.RunAction(TakeSnapshot).Result
                    : default;

                // This is true only when the snapshot names a file that exists at this moment.
                var needsFileCheck = !string.IsNullOrWhiteSpace(snapshot.FileName)
                    && File.Exists(snapshot.FileName);

                var plan = DecidePlan(
                    modelState,
                    launcher is not null,
                    snapshot.HasWorkspace,
                    snapshot.IsCustomNode,
                    snapshot.FileName,
                    needsFileCheck,
                    snapshot.HasUnsavedChanges);

                switch (plan)
                {
                    case OpenDynamoPlan.AlreadyOpen:
                        return (string)new WorkspaceResponse(true, "Dynamo is already open with its UI.");

                    case OpenDynamoPlan.UnsupportedHost:
                        return (string)new WorkspaceResponse(false,
                            $"Opening the Dynamo UI from the assistant is not supported for '{hostName}' yet. " +
                            $"Supported hosts: {string.Join(", ", DynamoUiLaunchers.All.Select(l => l.DisplayName))}. " +
                            "A session without a window (CLI) has no UI to open.");

                    case OpenDynamoPlan.UnsupportedWorkspace:
                        return (string)new WorkspaceResponse(false,
                            "The current workspace is a custom node. open_dynamo reopens graphs (.dyn) only. " +
                            "Save the custom node, then open it from Dynamo.");
                }

                // An unsaved graph is kept in a recovery copy before Dynamo is restarted.
                if (plan == OpenDynamoPlan.OpenUnsavedGraph)
                {
                    // The capture runs on the Dynamo thread. `captured` is set only when the
                    // capture succeeds, so after a failure no copy is released or reported.
                    var error = DynamoToolHelper.RunAction(() =>
                    {
                        var workspace = DynamoToolHelper.GetCurrentWorkspace();
                        if (workspace is null)
                        {
                            return "No workspace is currently open.";
                        }

                        var captureError = WorkspaceSaveToPathInternal.TryCaptureWorkspace(
                            workspace, DynamoToolHelper.GetDynamoModel(), out var copy);
                        if (captureError is null)
                        {
                            captured = copy;
                        }
                        return captureError;
                    }).Result;

                    // Stopping before RequestUi means Dynamo is never restarted while the open
                    // graph has not been kept.
                    if (error is not null)
                    {
                        return (string)new WorkspaceResponse(false,
                            $"Dynamo was not opened, because the graph could not be kept and would be lost: {error}");
                    }
                }

                // The launcher is not null here. A null launcher made the plan UnsupportedHost,
                // which has already returned.
                var launchError = launcher!.RequestUi(out var timedOut);
                if (launchError is not null)
                {
                    // On a timeout Dynamo may still restart later, so the copy is kept and its
                    // path is named.
                    return (string)new WorkspaceResponse(false, launchError + ReleaseRecoveryCopy(captured, timedOut || HasRestarted()));
                }

                DynamoModel? model = DynamoToolHelper.GetDynamoModel();
                // A null error from RequestUi is not taken as proof; the model state has to
                // confirm the UI.
                if (model is null || model.State != DynamoModel.DynamoModelState.StartedUI)
                {
                    return (string)new WorkspaceResponse(false,
                        $"{launcher.DisplayName} did not start Dynamo with its UI.{ReleaseRecoveryCopy(captured, HasRestarted())}");
                }

                if (plan == OpenDynamoPlan.OpenWithoutGraph)
                {
                    return (string)new WorkspaceResponse(true,
                        $"Dynamo is open with its UI. No graph was open before, so it shows an empty graph.");
                }

                if (plan == OpenDynamoPlan.OpenSavedGraph)
                {
                    return ReopenSavedGraph(snapshot);
                }

                // `captured` is set here, because only OpenUnsavedGraph remains and a failed
                // capture has already returned.
                return ReopenUnsavedGraph(snapshot, captured!.Value);
            }
            catch (Exception ex)
            {
                return (string)new WorkspaceResponse(false,
                    $"Error opening Dynamo: {ex.GetBaseException().Message}{ReleaseRecoveryCopy(captured, HasRestarted())}");
            }
        }

        /// <summary>
        /// When Dynamo restarted, names where the graph was kept; otherwise removes the copy,
        /// because the graph is still open as it was.
        /// </summary>
        internal static string ReleaseRecoveryCopy(WorkspaceSaveToPathInternal.CapturedWorkspace? captured, bool dynamoRestarted)
        {
            // Without a copy there is nothing to report or delete.
            if (captured is not { } copy) return string.Empty;

            if (dynamoRestarted)
            {
                return $" The graph is kept at '{copy.RecoveryPath}'.";
            }

            // Nothing was reloaded; the graph is open exactly as it was before we started.
            WorkspaceSaveToPathInternal.TryDelete(copy.RecoveryPath);
            return " Dynamo was not restarted, so the graph is still open as it was.";
        }

        private static bool HasRestarted()
        {
            try
            {
                var model = DynamoToolHelper.GetDynamoModel();
                // Anything other than still running without the UI counts as restarted. That
                // includes a missing model or an exception, so the copy is kept rather than
                // deleted.
                return model is null || model.State != DynamoModel.DynamoModelState.StartedUIless;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Reopens the graph from its file under the new UI.
        /// </summary>
        private static string ReopenSavedGraph(WorkspaceSnapshot snapshot)
        {
            var graphPath = snapshot.FileName!;

            var openError = DynamoToolHelper.RunAction(() =>
            {
                // The Start page is hidden only when the reply reports success, so a refused open
                // leaves the UI as it is.
                var outcome = WorkspaceExecutionInternals.EditGraphFromPathInternal(graphPath, true);
                if (TryReadOutcome(outcome, out _))
                {
                    HideStartPage();
                }
                return outcome;
            }).Result;

            if (!TryReadOutcome(openError, out var openMessage))
            {
                return (string)new WorkspaceResponse(false,
                    $"Dynamo is open, but the graph could not be reopened from '{graphPath}': {openMessage} " +
                    "Open it from File > Open.");
            }

            // The suffix is added only when an automatic layout ran and succeeded.
            return (string)new WorkspaceResponse(true,
                $"Dynamo is open with its UI and shows your graph, reopened from '{graphPath}'." +
                TidyOverlappingNodes(" The graph now has unsaved changes, because of that layout."),
                new WorkspaceSummary { WorkspaceName = snapshot.Name, FilePath = graphPath });
        }

        /// <summary>
        /// Reopens the graph from the recovery copy that was captured before Dynamo was restarted.
        /// </summary>
        private static string ReopenUnsavedGraph(
            WorkspaceSnapshot snapshot, WorkspaceSaveToPathInternal.CapturedWorkspace captured)
        {
            // The file is checked again at reopen time, so a file deleted during the restart is
            // not named as the graph's file.
            var originalFile = !string.IsNullOrWhiteSpace(snapshot.FileName) && File.Exists(snapshot.FileName)
                ? snapshot.FileName
                : null;

            var openError = DynamoToolHelper.RunAction(() =>
            {
                var model = DynamoToolHelper.GetDynamoModel();
                if (model is null) return "Dynamo has no model.";

                model.OpenFileFromJson(captured.Json, false);

                // The captured graph had this many nodes, so fewer means the load dropped some.
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                // The comparison uses !=, so more nodes than were captured also counts as a failed
                // load.
                var droppedNodes = workspace is null
                    || workspace.Nodes.Count() != snapshot.NodeCount;
                if (droppedNodes)
                {
                    return "Dynamo did not load the whole graph.";
                }

                // The graph keeps the file it had when it was kept.
                if (originalFile is not null)
                {
                    // Restoring the name lets Save write back to the original file instead of
                    // asking for a new one.
                    workspace!.FileName = originalFile;
                }
                // The graph is marked unsaved, so its content is not taken to match the file on
                // disk.
                workspace!.HasUnsavedChanges = true;
                HideStartPage();
                return null;
            }).Result;

            // On failure the recovery copy is kept and its path is named, so the graph can still
            // be opened by hand.
            if (openError is not null)
            {
                return (string)new WorkspaceResponse(false,
                    $"Dynamo is open, but the graph could not be reopened: {openError} " +
                    $"The graph is kept at '{captured.RecoveryPath}'; " +
                    "open it from File > Open.");
            }

            // The copy is deleted only after the graph has loaded with every node.
            WorkspaceSaveToPathInternal.TryDelete(captured.RecoveryPath);

            var state = originalFile is not null
                ? $"It is open as unsaved changes to '{originalFile}', which was not changed; Save writes back to it."
                : "It was not saved: it is open as unsaved changes, and Save asks for a file name.";

            return (string)new WorkspaceResponse(true,
                $"Dynamo is open with its UI and shows your graph. {state}{TidyOverlappingNodes(string.Empty)}",
                new WorkspaceSummary { WorkspaceName = snapshot.Name, FilePath = originalFile });
        }

        /// <summary>
        /// The age at which a recovery copy from an earlier open_dynamo is removed.
        /// </summary>
        private static readonly TimeSpan staleRecoveryAge = TimeSpan.FromDays(7);

        /// <summary>How long to wait for the nodes to have their actual size.</summary>
        private static readonly TimeSpan nodeSizeWait = TimeSpan.FromSeconds(8);

        /// <summary>How often the node sizes are measured while waiting.</summary>
        private static readonly TimeSpan nodeSizePoll = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Lays the graph out automatically when its nodes overlap, and returns a sentence
        /// to append to the reply.
        /// </summary>
        private static string TidyOverlappingNodes(string laidOutSuffix)
        {
            try
            {
                // The graph is already open at this point, so any failure here only adds a
                // sentence to the reply.
                return TidyOverlaps(
                    () => DynamoToolHelper.RunAction(DynamoToolHelper.MeasureNodeOverlaps).Result,
                    () => DynamoToolHelper.RunAction(
                        () => DynamoToolHelper.ExecuteAutoLayout()).Result,
                    nodeSizeWait, nodeSizePoll, laidOutSuffix);
            }
            catch (Exception ex)
            {
                return " Overlaps could not be checked: " + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Measures the overlaps, retrying until every node has its actual size, and when
        /// there are any, lays the graph out once.
        /// </summary>
        internal static string TidyOverlaps(
            Func<(bool AllActualSizes, int Overlaps)> measure,
            Func<AutoLayoutResponse> layout,
            TimeSpan timeout, TimeSpan pollInterval, string laidOutSuffix = "")
        {
            var sw = Stopwatch.StartNew();
            (bool AllActualSizes, int Overlaps) measured;

            // The deadline is checked only after a measurement lacks sizes. At least one
            // measurement always runs, and one taken at the deadline that has all sizes still
            // counts.
            while (!(measured = measure()).AllActualSizes)
            {
                if (sw.Elapsed >= timeout)
                {
                    return " The nodes were not measured in time, so overlaps were not checked.";
                }
                Thread.Sleep(pollInterval);
            }

            // The value counts overlapping pairs. Zero adds nothing and triggers no layout.
            if (measured.Overlaps <= 0)
            {
                return string.Empty;
            }

            // The layout runs at most once, and the overlaps are not measured again afterwards.
            var laidOut = layout();
            return laidOut.Success
                ? $" {measured.Overlaps} pair(s) of nodes overlapped, so the graph was laid out automatically." +
                    laidOutSuffix
                : $" {measured.Overlaps} pair(s) of nodes overlap, and the automatic layout failed: " +
                    laidOut.Message;
        }

        /// <summary>
        /// Hides Dynamo's Start page, so the reopened graph is shown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HideStartPage()
        {
            try
            {
                // When no player host or view model exists, nothing is changed.
                var viewModel = DynamoToolHelper.PlayerHost?.DynamoViewModel;
                if (viewModel is not null)
                {
                    viewModel.ShowStartPage = false;
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, because the graph is already open and the call should
                // not fail over the Start page.
                DynamoToolHelper.DynamoConsoleLog($"open_dynamo: could not hide the Start page: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the success flag and the message of a JSON reply, so a refusal is reported as one,
        /// not as a success.
        /// </summary>
        private static bool TryReadOutcome(string json, out string message)
        {
            message = string.Empty;

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                if (root.TryGetProperty("message", out var text) &&
                    text.ValueKind == JsonValueKind.String)
                {
                    message = text.GetString() ?? string.Empty;
                }

                // Only a JSON true counts as success. A missing "success", false, or the string
                // "true" all count as failure, while the message is still read.
                return root.TryGetProperty("success", out var success) &&
                    success.ValueKind == JsonValueKind.True;
            }
            catch (JsonException)
            {
                message = "Unreadable response.";
                return false;
            }
        }

        private static WorkspaceSnapshot TakeSnapshot()
        {
            var workspace = DynamoToolHelper.GetCurrentWorkspace();
            // The default snapshot has HasWorkspace false, which leads to OpenWithoutGraph.
            if (workspace is null) return default;

            var isCustomNode = workspace is Dynamo.Graph.Workspaces.CustomNodeWorkspaceModel;
            // A graph whose content differs from its file counts as unsaved even when the flag is
            // clear. Custom nodes skip this comparison.
            var hasUnsavedChanges = workspace.HasUnsavedChanges
                || (!isCustomNode
                    && !string.IsNullOrWhiteSpace(workspace.FileName)
                    && File.Exists(workspace.FileName)
                    && LiveGraphDiffersFromFile(workspace, workspace.FileName));

            return new WorkspaceSnapshot(
                true,
                isCustomNode,
                workspace.FileName,
                hasUnsavedChanges,
                workspace.Name,
                workspace.Nodes.Count());
        }

        /// <summary>
        /// Whether the open graph differs from its file.
        /// </summary>
        private static bool LiveGraphDiffersFromFile(
            Dynamo.Graph.Workspaces.WorkspaceModel workspace, string filePath)
        {
            // This is initialized so the finally block can read RecoveryPath on every path, even
            // when the capture throws.
            WorkspaceSaveToPathInternal.CapturedWorkspace captured = default;
            try
            {
                if (WorkspaceSaveToPathInternal.TryCaptureWorkspace(
                    workspace, DynamoToolHelper.GetDynamoModel(), out captured) is not null)
                {
                    // A failed capture counts as a difference, so the graph is kept.
                    return true;
                }

                return ContentDiffers(captured.Json, File.ReadAllText(filePath));
            }
            catch (Exception)
            {
                // Treated as changed, so the graph is kept rather than lost.
                return true;
            }
            finally
            {
                // The capture only ran to compare it; there is nothing to reopen from.
                WorkspaceSaveToPathInternal.TryDelete(captured.RecoveryPath);
            }
        }

        /// <summary>
        /// Whether two graphs differ in their nodes, connectors, annotations or node positions.
        /// Missing either way counts as a difference.
        /// </summary>
        internal static bool ContentDiffers(string liveJson, string fileJson)
        {
            try
            {
                using var live = JsonDocument.Parse(liveJson);
                using var file = JsonDocument.Parse(fileJson);

                foreach (var key in new[] { "Nodes", "Connectors", "Annotations" })
                {
                    var hasLive = live.RootElement.TryGetProperty(key, out var liveValue);
                    var hasFile = file.RootElement.TryGetProperty(key, out var fileValue);

                    if (hasLive != hasFile) return true;
                    // Raw text is compared, so any change in formatting or property order within
                    // these sections also counts as a difference.
                    if (hasLive && liveValue.GetRawText() != fileValue.GetRawText()) return true;
                }

                // Node positions are compared after sorting, so the order of node views does not
                // matter.
                return !NodePositions(live.RootElement)
                    .SequenceEqual(NodePositions(file.RootElement));
            }
            catch (Exception)
            {
                // Unparsable JSON counts as different, so the graph goes to a recovery copy
                // instead of being reopened from its file.
                return true;
            }
        }

        /// <summary>
        /// One <c>Id|X|Y</c> entry per node view, in a fixed order.
        /// </summary>
        private static IEnumerable<string> NodePositions(JsonElement root)
        {
            var positions = new List<string>();
            if (root.TryGetProperty("View", out var view) &&
                view.TryGetProperty("NodeViews", out var nodeViews) &&
                nodeViews.ValueKind == JsonValueKind.Array)
            {
                foreach (var nodeView in nodeViews.EnumerateArray())
                {
                    // A missing field becomes empty, so a node "a" at X 10, Y 20 gives "a|10|20".
                    // X and Y are raw text, so 10 and 10.0 differ.
                    var id = nodeView.TryGetProperty("Id", out var idElement) ? idElement.ToString() : string.Empty;
                    var x = nodeView.TryGetProperty("X", out var xElement) ? xElement.GetRawText() : string.Empty;
                    var y = nodeView.TryGetProperty("Y", out var yElement) ? yElement.GetRawText() : string.Empty;
                    positions.Add($"{id}|{x}|{y}");
                }
            }
            // An ordinal sort gives the same order whatever the culture or the order in the file.
            positions.Sort(StringComparer.Ordinal);
            return positions;
        }
    }
}
