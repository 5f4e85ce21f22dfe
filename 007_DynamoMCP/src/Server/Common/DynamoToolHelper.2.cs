using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Dynamo.Configuration;
using Dynamo.Core;
using Dynamo.Extensions;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Tools;
using Dynamo.Models;
using Dynamo.Selection;
using Dynamo.ViewModels;
using DynamoPlayer;
using static Dynamo.Models.DynamoModel;

namespace Dynamo.MCP.Server.Common
{
    public static class DynamoToolHelper
    {
        // Refuse to run on a Dynamo build older than this.
        private static readonly Version dynamoMinVersion = new Version(4, 0, 0);

        // Detect graph-run cancellation support by inspecting the public API of
        // EvaluationCompletedEventArgs rather than guessing from the Dynamo version.
        private static readonly Lazy<bool> graphRunCancellationSupported = new(() =>
        {
            // A missing type or property gives false rather than throwing. The Lazy runs this
            // check only once per process.
            var eventArgsType = typeof(DynamoModel).Assembly
                .GetType("Dynamo.Models.EvaluationCompletedEventArgs", throwOnError: false);
            var wasCancelled = eventArgsType?.GetProperty("WasCancelled",
                BindingFlags.Public | BindingFlags.Instance);
            // The property must both exist and be a bool. A property with the same name but
            // another type does not count as support.
            return wasCancelled?.PropertyType == typeof(bool);
        });

        // Shared page size for paged output-value reads.
        internal static readonly int outputValuePageSize = 30;

        // How long a tool waits for Dynamo's UI thread to pick up queued work before giving up.
        private static readonly TimeSpan dynamoThreadInvokeTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Returned by <see cref="BeginDelayedGraphExecution"/> when there is no workspace
        /// (e.g. Dynamo not initialized). Disposing it does nothing.
        /// </summary>
        private sealed class NoOpDisposable : IDisposable
        {
            internal static readonly NoOpDisposable Instance = new();

            public void Dispose() { }
        }

        // Cache for auto-layout method
        private static MethodInfo cachedAutoLayoutMethod = null!;
        private static bool autoLayoutMethodInitialized = false;

        // Cache/guard for spacing parameter access via reflection
        private static FieldInfo cachedHorizontalSpacingField = null!;
        private static FieldInfo cachedVerticalSpacingField = null!;
        private static bool spacingFieldsInitialized = false;

        internal static DynamoController PlayerController { get; set; }
        internal static PlayerHostDynamo PlayerHost { get; set; }
        internal static ICommandExecutive CommandExecutive { get; private set; }

        internal static WorkspaceModel GetCurrentWorkspace() =>
            PlayerHost?.DynamoModel?.CurrentWorkspace;

        internal static DynamoModel GetDynamoModel() => PlayerHost?.DynamoModel;

        /// <summary>
        /// True when the active Home workspace has ForceBlockRun set to true. Only applicable to
        /// HomeWorkspaceModel; returns false for all other workspace types or if the workspace is unavailable.
        /// </summary>
        internal static bool IsRunBlocked() =>
            (GetCurrentWorkspace() as HomeWorkspaceModel)?.RunSettings?.ForceBlockRun == true;

        /// <summary>
        /// True when the current Home workspace reports a graph execution in progress.
        /// Custom-node workspaces always return false.
        /// </summary>
        internal static bool IsHomeWorkspaceEvaluating() =>
            (GetCurrentWorkspace() as HomeWorkspaceModel)?.GraphRunInProgress == true;

        /// <summary>
        /// Holds graph re-evaluation off until the returned scope is disposed
        /// (WorkspaceModel.BeginDelayedGraphExecution). Returns a no-op scope when no workspace is available.
        /// </summary>
        internal static IDisposable BeginDelayedGraphExecution(bool requestRunOnDispose = true) =>
            GetCurrentWorkspace()?.BeginDelayedGraphExecution(requestRunOnDispose) ?? NoOpDisposable.Instance;

        /// <summary>
        /// Requests a graph run from the current workspace.
        /// No-op when no workspace is available.
        /// </summary>
        internal static void RequestGraphRun() => GetCurrentWorkspace()?.RequestRun();

        /// <summary>
        /// Runs <paramref name="action"/> on Dynamo's UI thread and waits for it to complete,
        /// returning false without running the action if it cannot be scheduled (no Dynamo, or
        /// the thread hop fails). Gives up after <see cref="dynamoThreadInvokeTimeout"/> so a
        /// wedged UI thread cannot hang the caller forever; a timed-out action's effects
        /// may still land on Dynamo's UI thread later.
        /// </summary>
        internal static bool InvokeOnDynamoThread(Action action)
        {
            if (action == null || PlayerHost == null)
            {
                return false;
            }

            try
            {
                var task = PlayerHost.RunAction(() =>
                {
                    action();
                    return true;
                });

                // A timeout returns false while the action may still be queued. It can then run
                // later, after the caller has treated the call as failed.
                if (!task.Wait(dynamoThreadInvokeTimeout))
                {
                    DynamoConsoleLog($"Timed out after {dynamoThreadInvokeTimeout.TotalSeconds:0}s waiting for Dynamo's thread.", isError: true);
                    return false;
                }

                return task.Result;
            }
            catch (Exception ex)
            {
                // Task.Wait wraps failures in an AggregateException. Flattening it shows the first
                // real cause in the log instead of the wrapper message.
                var inner = ex is AggregateException agg ? agg.Flatten().InnerException ?? ex : ex;
                DynamoConsoleLog("Failed to run an action on Dynamo's thread: " + inner.Message, isError: true);
                return false;
            }
        }

        /// <summary>
        /// Dynamo's samples directory, or null.
        /// </summary>
        internal static string GetSamplesDirectory()
        {
            try
            {
                // Unlike InvokeOnDynamoThread, .Result here has no timeout, so a blocked UI thread
                // blocks this call too. Any failure becomes null.
                return PlayerHost?.RunAction(() => PlayerHost.DynamoModel?.PathManager?.SamplesDirectory).Result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Dynamo's template directory, or null.
        /// </summary>
        internal static string GetTemplatesDirectory()
        {
            try
            {
                return PlayerHost?.RunAction(() => PlayerHost.DynamoModel?.PathManager?.TemplatesDirectory).Result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Dynamo's core directory, or null.
        /// </summary>
        internal static string GetDynamoCoreDirectory()
        {
            try
            {
                return PlayerHost?.RunAction(() => PlayerHost.DynamoModel?.PathManager?.DynamoCoreDirectory).Result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Returns the host name reported by Dynamo. If host name is unavailable, returns a default "Dynamo Sandbox" name.
        internal static string HostName
        {
            get
            {
                if (!string.IsNullOrEmpty(DynamoModel.HostAnalyticsInfo.HostName))
                {
                    return DynamoModel.HostAnalyticsInfo.HostName;
                }
                return "Dynamo Sandbox"; // If host name is unavailable(null or empty), use Dynamo Sandbox as the default name.
            }
        }

        private static void InitDynamoContext(DynamoModel dynamoModel, object dynamoViewModel)
        {
            PlayerHost = new PlayerHostDynamoDefault(
                dynamoModel,
                new DynamoPlayerLogger<PlayerHostDynamoDefault>());
            // The undo-group scope is wired to the same thread hop used by tools, so its work also
            // runs on Dynamo's UI thread.
            UndoGroupScope.DynamoThreadInvoker = InvokeOnDynamoThread;
            PlayerController = new DynamoController(new DynamoControllerImplementation(
                PlayerHost,
                new DynamoModelWorkflows(PlayerHost, new DynamoPlayerLogger<DynamoModelWorkflows>()),
                new DynamoPlayerLogger<DynamoControllerImplementation>()));

            if (dynamoViewModel != null)
            {
                AttachDynamoViewModel(dynamoViewModel);
            }
        }

        /// <summary>
        /// Isolated so <see cref="DynamoViewModel"/> (which pulls in the WPF assembly) is only
        /// resolved when a view model was actually passed to <see cref="Initialize"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AttachDynamoViewModel(object dynamoViewModel)
        {
            // The parameter is typed object so that callers without WPF never load
            // DynamoViewModel. A view model of the wrong type is logged and then ignored.
            if (dynamoViewModel is not DynamoViewModel vm)
            {
                // Not fatal: tools that dispatch through the Dynamo view model report a clear
                // failure of their own when it is unavailable.
                DynamoConsoleLog(
                    $"Expected a DynamoViewModel but received '{dynamoViewModel.GetType().FullName}'. Continuing without a view model; tools that require one will report it.",
                    isError: false);
                return;
            }

            PlayerHost.DynamoViewModel = vm;
        }

        /// <summary>
        /// Isolated so <see cref="DynamoViewModel"/> (which pulls in the WPF assembly) is only
        /// resolved when a view-model round trip is actually requested.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryExecuteCommandOnViewModel(DynamoModel.RecordableCommand command)
        {
            if (PlayerHost?.DynamoViewModel is null)
            {
                DynamoConsoleLog($"Failed to execute command {command}: DynamoViewModel is unavailable.", isError: false);
                return false;
            }

            PlayerHost.DynamoViewModel.ExecuteCommand(command);
            return true;
        }

        /// <summary>
        /// The single write-execution entry point. Notifies the active undo group of the executed
        /// command, then executes it.
        /// </summary>
        internal static void ExecuteCommand(DynamoModel.RecordableCommand command)
        {
            // The undo group is notified before the command runs. If the command then fails, the
            // group has still counted it; TryExecuteCommand's result is discarded.
            UndoGroupScope.NotifyCommandExecuted(command?.GetType().Name);
            TryExecuteCommand(command);
        }

        /// <summary>
        /// Performs the actual command execution without touching undo-group accounting.
        /// </summary>
        internal static bool TryExecuteCommand(DynamoModel.RecordableCommand command)
        {
            // A command executive supplied by the host takes priority over both Dynamo model
            // states.
            if (CommandExecutive is not null)
            {
                CommandExecutive.ExecuteCommand(command, "DynamoMCP", "Dynamo MCP Extension");
                return true;
            }

            // With Dynamo's UI running, route the command through the Dynamo view model.
            if (PlayerHost?.DynamoModel?.State == DynamoModelState.StartedUI)
            {
                return TryExecuteCommandOnViewModel(command);
            }

            // Otherwise (headless) fall back to the model-level command driver.
            if (PlayerHost?.DynamoModel?.State == DynamoModelState.StartedUIless)
            {
                PlayerHost.DynamoModel.ExecuteCommand(command);
                return true;
            }

            DynamoConsoleLog($"Failed to execute command {command}: Dynamo command infrastructure is unavailable.", isError: false);
            return false;
        }

        internal static bool CheckDynamoVersion(Version dynamoVersion)
        {
            if (dynamoVersion < dynamoMinVersion)
            {
                DynamoConsoleLog($"Dynamo MCP Extension is incompatible with this version of Dynamo. You need Dynamo Version {dynamoMinVersion} or higher to connect to the MCP Server\"", isError: false);
                return false; // If Dynamo's version doesn't meet the minimum version then we disable MCP Server
            }
            return true;
        }

        // Initializes the helper's Dynamo context.
        public static (bool, string) Initialize(
            ICommandExecutive commandExecutive,
            DynamoModel dynamoModel,
            Version dynamoVersion,
            object dynamoViewModel)
        {
            if (dynamoModel == null)
            {
                return (false, "Cannot Load DynamoModel.");
            }

            if (!CheckDynamoVersion(dynamoVersion))
            {
                // An empty message is returned on purpose, because CheckDynamoVersion has already
                // written the reason to the console.
                return (false, ""); // The version check already logged the reason
            }

            // Set before InitDynamoContext, so any command issued during initialization already
            // uses the host executive.
            CommandExecutive = commandExecutive;

            InitDynamoContext(dynamoModel, dynamoViewModel);
            DynamoLogToolInternal.AttachToLogger(dynamoModel.Logger);

            return (true, "DynamoMCP Initialized Successfully.");
        }

        public static NodeModel FindNodeByGuid(string guidString)
        {
            if (GetCurrentWorkspace() == null || !Guid.TryParse(guidString, out var guid))
            {
                return null;
            }

            // Only the current workspace is searched. A GUID from another open workspace returns
            // null.
            return GetCurrentWorkspace().Nodes.FirstOrDefault(n => n.GUID == guid);
        }

        /// <summary>
        /// Creates a graph node by registered type name / creation name, or instantiates a custom
        /// node from its function (definition) GUID when the name does not resolve.
        /// </summary>
        internal static NodeModel CreateNodeInstance(DynamoModel dynamoModel, Guid nodeId, string creationName)
        {
            if (dynamoModel is null || string.IsNullOrWhiteSpace(creationName))
            {
                return null;
            }

            // The name or type lookup is tried first. The text is read as a custom-node function
            // GUID only when that lookup fails.
            NodeModel node = dynamoModel.CreateNodeFromNameOrType(nodeId, creationName);
            if (node is not null)
            {
                return node;
            }

            if (!Guid.TryParse(creationName, out var functionId))
            {
                return null;
            }

            return CreateCustomNodeInstance(dynamoModel, nodeId, functionId);
        }

        /// <summary>
        /// Instantiates the custom node registered under <paramref name="functionId"/>, or null when
        /// that GUID is not a loaded custom node definition or resolves to a proxy definition.
        /// </summary>
        private static NodeModel CreateCustomNodeInstance(DynamoModel dynamoModel, Guid nodeId, Guid functionId)
        {
            CustomNodeManager manager = dynamoModel.CustomNodeManager;
            if (manager is null)
            {
                return null;
            }

            bool found = manager.TryGetCustomNodeData(functionId, null, false, out CustomNodeDefinition definition, out CustomNodeInfo userInstance);
            if (!found)
            {
                return null;
            }

            Function functionNode = manager.CreateCustomNodeInstance(functionId, null, false, definition, userInstance);
            if (functionNode is null)
            {
                return null;
            }

            // A proxy definition means the custom node's source did not load. The half-built
            // instance is disposed, and a disposal error is ignored, so the caller gets just null.
            if (functionNode.Definition is null || functionNode.Definition.IsProxy)
            {
                try
                {
                    functionNode.Dispose();
                }
                catch (Exception)
                {
                }

                return null;
            }

            // The instance takes the caller's node id so that later commands can refer to it by
            // that GUID.
            functionNode.GUID = nodeId;
            return functionNode;
        }

        /// <summary>
        /// Returns all nodes in the current workspace.
        /// Returns empty sequence if workspace is unavailable.
        /// Useful for LINQ queries: GetAllNodes().Where(n => n.Name == "foo")
        /// </summary>
        public static IEnumerable<NodeModel> GetAllNodes()
        {
            return GetCurrentWorkspace()?.Nodes ?? Enumerable.Empty<NodeModel>();
        }

        /// <summary>
        /// Returns all connectors in the current workspace.
        /// Returns empty sequence if workspace is unavailable.
        /// </summary>
        public static IEnumerable<ConnectorModel> GetAllConnectors()
        {
            return GetCurrentWorkspace()?.Connectors ?? Enumerable.Empty<ConnectorModel>();
        }

        public static void DynamoConsoleLog(string msg, bool isError = false)
        {
            if (string.IsNullOrWhiteSpace(msg))
                return;

            // The prefix marks these lines in Dynamo's console. Logging must never throw into a
            // caller, so every failure here is swallowed.
            msg = "MCP: " + msg;
            try
            {
                var logger = GetDynamoModel()?.Logger;
                if (logger == null)
                    return;

                if (isError)
                    logger.LogError(msg);
                else
                    logger.Log(msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Protect against exceptions around the Custom Node UI / VariableInputNode port count mismatch
        /// </summary>
        internal static bool HandleVariableInPortInteraction(NodeModel nodeModel, int numPorts, out object response)
        {
            try
            {
                response = null;
                // Only counts above 1 are handled. A request for 0 or 1 port returns false without
                // changing anything.
                if (nodeModel is VariableInputNode && (numPorts > 1)) // Custom node with dynamic port count and UI manipulation (i.e. "Count" input) is detected and aligned with API request
                {
                    var removeAddedPorts = nodeModel.InPorts.Count;
                    // The difference between the requested and current port counts. For example,
                    // requesting 5 ports on a node with 3 issues two AddInPort commands, and
                    // requesting 2 issues one RemoveInPort.
                    var MatchNumPorts = numPorts - removeAddedPorts;

                    if (MatchNumPorts == 0)
                    {
                        // port mismatch exists, but the Custom Node UI displays the necessary amount by default
                        return true;
                    }

                    var action = MatchNumPorts > 0 ? "AddInPort" : "RemoveInPort";
                    MatchNumPorts = Math.Abs(MatchNumPorts);

                    for (int i = 0; i < MatchNumPorts; i++)
                    {
                        var addPortCommand = new DynamoModel.ModelEventCommand(nodeModel.GUID, action);
                        // Each port change goes through ExecuteCommand, so every one is recorded
                        // in the active undo group.
                        ExecuteCommand(addPortCommand);
                    }

                    DynamoConsoleLog($"Handled custom node UI for '{nodeModel.Name}'", isError: false);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                response = new { success = false, message = $"Error handling custom node UI: {ex.Message}" };
                return false;
            }
        }

        /// <summary>
        /// Adds the graph's directory (or the path itself when it is not an existing file) to
        /// Dynamo's PreferenceSettings.TrustedLocations when absent.
        /// No-op when the preference settings are unavailable.
        /// </summary>
        internal static void EnsureGraphDirectoryIsTrusted(string graphPath)
        {
            var preferenceSettings = GetDynamoModel()?.PreferenceSettings;
            if (preferenceSettings?.TrustedLocations is null)
            {
                return;
            }

            string filePath = Path.GetFullPath(graphPath);
            // A path that is not an existing file, including a directory or a missing path, is
            // trusted as it stands.
            string directory = File.Exists(filePath) ? Path.GetDirectoryName(filePath) : filePath;
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            directory = Path.GetFullPath(directory);

            // Locations are compared as full paths and ignoring case, so "C:\A" and "c:\a\..\a"
            // match and no duplicate is added. A malformed stored entry makes GetFullPath throw
            // out of this method.
            bool alreadyTrusted = preferenceSettings.TrustedLocations.Any(location =>
                !string.IsNullOrWhiteSpace(location) &&
                string.Equals(Path.GetFullPath(location), directory, StringComparison.OrdinalIgnoreCase));

            if (!alreadyTrusted)
            {
                preferenceSettings.TrustedLocations.Add(directory);
            }
        }

        internal static bool IsDynamoStateValid(DynamoModel.DynamoModelState minState, bool mustHaveWorkspace, out string errMessage)
        {
            errMessage = String.Empty;

            switch (minState)
            {
                // Tool has no state requirement
                case DynamoModel.DynamoModelState.NotStarted:
                    {
                        // Unlike the other branches, this one sets errMessage to null, and it
                        // returns before the workspace check.
                        errMessage = null;
                        return true;
                    }
                // Tool requires at least state STARTED
                case DynamoModel.DynamoModelState.StartedUIless:
                    {
                        if (GetDynamoModel() == null || GetDynamoModel().State == DynamoModelState.NotStarted)
                        {
                            errMessage = "Dynamo is not started.";
                            return false;
                        }
                        break;
                    }
                // Tool requires state OPENED
                case DynamoModel.DynamoModelState.StartedUI:
                    {
                        // A headless model fails this check even though it has started. The same
                        // "not started" message is used here.
                        if (GetDynamoModel() == null || GetDynamoModel().State != DynamoModelState.StartedUI)
                        {
                            errMessage = "Dynamo is not started.";
                            return false;
                        }
                        break;
                    }
            }

            // Tool requires a current workspace.
            if (mustHaveWorkspace && GetCurrentWorkspace() == null)
            {
                errMessage = "WorkspaceTools not initialized. currentWorkspace is null.";
                return false;
            }

            return true;
        }
        /// <summary>
        /// Initialize and cache the auto-layout method via reflection
        /// </summary>
        private static void InitializeAutoLayoutMethod()
        {
            if (autoLayoutMethodInitialized)
                return;

            try
            {
                // Look for the DoGraphAutoLayout method in the LayoutExtensions class
                var dynamoCoreAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "DynamoCore");

                if (dynamoCoreAssembly != null)
                {
                    var layoutExtensionsType = dynamoCoreAssembly.GetType("Dynamo.Graph.Workspaces.LayoutExtensions");
                    if (layoutExtensionsType != null)
                    {
                        cachedAutoLayoutMethod = layoutExtensionsType.GetMethod(
                            "DoGraphAutoLayout",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }
            }
            finally
            {
                // The flag is set in finally, so a failed lookup is never retried. It also lets
                // ExecuteAutoLayout report "not found" for the rest of the process.
                autoLayoutMethodInitialized = true;
            }
        }

        /// <summary>
        /// Initialize and cache spacing field references
        /// </summary>
        private static void InitializeSpacingFields()
        {
            if (spacingFieldsInitialized)
                return;

            try
            {
                var dynamoCoreAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "DynamoCore");

                if (dynamoCoreAssembly != null)
                {
                    var graphType = dynamoCoreAssembly.GetType("Dynamo.Graph.Workspaces.GraphLayout.Graph");
                    if (graphType != null)
                    {
                        cachedHorizontalSpacingField = graphType.GetField(
                            "HorizontalNodeDistance",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                        cachedVerticalSpacingField = graphType.GetField(
                            "VerticalNodeDistance",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }
            }
            finally
            {
                // As with the layout method, the lookup is tried only once. A field that is
                // missing stays null, and IsMutableStaticField then rejects it.
                spacingFieldsInitialized = true;
            }
        }

        /// <summary>
        /// Determine whether a static reflection field is writable/patchable
        /// </summary>
        private static bool IsMutableStaticField(FieldInfo field)
        {
            // Const fields (IsLiteral) and readonly fields (IsInitOnly) cannot be set safely
            // through reflection, so overrides on them are reported as ignored.
            return field != null && !field.IsLiteral && !field.IsInitOnly;
        }

        /// <summary>
        /// Returns the identifiers of the three manipulator gizmos derived from
        /// <paramref name="astIdentifierBase"/>.
        /// </summary>
        internal static IReadOnlyList<string> GetManipulatorGizmoIdentifiers(string astIdentifierBase)
        {
            // The three prefixes are fixed. Changing them breaks the match with gizmo identifiers
            // created elsewhere from the same base.
            return new[] { "B0C5DE5EB5CA_" + astIdentifierBase,
                "C4F6AC80953B_" + astIdentifierBase,
                "E75B2B0E31F1_" + astIdentifierBase, };
        }

        /// <summary>
        /// Schedules cleanup of orphaned manipulator-gizmo entries for the given nodes.
        /// No-op unless Dynamo is running with its UI.
        /// </summary>
        internal static void SweepOrphanManipulatorGizmos(IEnumerable<NodeModel> nodes)
        {
            try
            {
                var nodeIds = nodes?.Where(n => n != null).ToList();
                if (nodeIds == null || nodeIds.Count == 0)
                    return;

                var dynamoModel = GetDynamoModel();
                // Gizmos exist only when the UI is running, so the sweep is skipped headless.
                if (dynamoModel == null || dynamoModel.State != DynamoModelState.StartedUI)
                    return;

                ManipulatorGizmoInterop.ScheduleOrphanGizmoSweep(nodeIds);
            }
            catch (Exception ex)
            {
                DynamoConsoleLog($"Failed to schedule manipulator gizmo cleanup: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Counts unordered pairs of node bounding boxes that intersect. Gated above 200 nodes (O(n²)):
        /// returns -1 there.
        /// </summary>
        private static int ComputeOverlapCount(IReadOnlyList<NodeModel> nodes)
        {
            // The pair check grows quadratically: 200 nodes already need 19,900 comparisons. Above
            // that size, -1 tells the caller the overlap count was not computed.
            if (nodes.Count > 200)
            {
                return -1;
            }

            var overlaps = 0;
            for (var i = 0; i < nodes.Count; i++)
            {
                var a = nodes[i];
                double aLeft = a.X, aTop = a.Y, aRight = a.X + a.Width, aBottom = a.Y + a.Height;
                for (var j = i + 1; j < nodes.Count; j++)
                {
                    var b = nodes[j];
                    double bLeft = b.X, bTop = b.Y, bRight = b.X + b.Width, bBottom = b.Y + b.Height;
                    // Comparisons are strict, so boxes that only touch at an edge, such as a.Right
                    // == b.Left, do not count as overlapping.
                    var intersects = aLeft < bRight && aRight > bLeft && aTop < bBottom && aBottom > bTop;
                    if (intersects)
                    {
                        overlaps++;
                    }
                }
            }
            return overlaps;
        }

        /// <summary>
        /// Bounding box over all nodes at their current canvas coordinate range (x, y plus width/height).
        /// Not an occupied-area measurement: it ignores wires, notes, and whitespace within the box.
        /// </summary>
        private static BoundingBox ComputeBoundingBox(IReadOnlyList<NodeModel> nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return null;
            }

            // The bounds start at the infinities so the first node sets all four of them. An empty
            // list returns earlier, so infinite bounds never reach the result.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var n in nodes)
            {
                if (n.X < minX) minX = n.X;
                if (n.Y < minY) minY = n.Y;
                var right = n.X + n.Width;
                var bottom = n.Y + n.Height;
                if (right > maxX) maxX = right;
                if (bottom > maxY) maxY = bottom;
            }
            return new BoundingBox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }

        /// <summary>
        /// Executes auto-layout on the nodes in the current workspace.
        /// </summary>
        internal static AutoLayoutResponse ExecuteAutoLayout(
            bool resetPositions = false,
            double? horizontalSpacing = null,
            double? verticalSpacing = null,
            IReadOnlyList<string>? nodeIds = null)
        {
            try
            {
                var workspace = GetCurrentWorkspace();
                if (workspace == null)
                    return new AutoLayoutResponse(false, "No workspace available");

                // Get nodes to layout (target resolution)
                var allNodes = workspace.Nodes.ToList();
                var requestedNodeIds = new List<string>();
                List<NodeModel> nodesToLayout;
                if (nodeIds != null)
                {
                    nodesToLayout = new List<NodeModel>();
                    var unresolvedIds = new List<string>();
                    foreach (var id in nodeIds)
                    {
                        // A duplicate id adds the same node twice. For example, the list "a","a"
                        // gives two entries, which then count twice in NodesMoved and add a
                        // self-overlap pair.
                        var requestedNode = Guid.TryParse(id, out var guid)
                            ? allNodes.FirstOrDefault(n => n.GUID == guid)
                            : null;
                        if (requestedNode != null)
                        {
                            nodesToLayout.Add(requestedNode);
                        }
                        else
                        {
                            unresolvedIds.Add(id);
                        }
                    }
                    if (unresolvedIds.Count > 0)
                    {
                        // An id that is not a GUID, or is a GUID of no node in this workspace, is
                        // skipped instead of failing the request. Here requestedNodeIds holds
                        // notes for the final message, not ids.
                        requestedNodeIds.Add($"Unknown nodeIds ignored: {string.Join(", ", unresolvedIds)}");
                    }
                }
                else
                {
                    nodesToLayout = allNodes;
                }

                // This checks the whole workspace, and the requested subset only for being empty.
                // With two or more nodes in the graph, a request that resolves to one node still
                // goes on to run the layout.
                if (allNodes.Count < 2 || nodesToLayout.Count == 0)
                {
                    var noop = new AutoLayoutMetrics
                    {
                        NodesMoved = 0,
                        OverlapCount = 0,
                        BoundingBox = ComputeBoundingBox(allNodes)
                    };
                    return new AutoLayoutResponse(true, "No auto-layout performed (fewer than 2 nodes)", noop);
                }

                // Initialize cached method if needed
                InitializeAutoLayoutMethod();

                if (cachedAutoLayoutMethod == null)
                {
                    return new AutoLayoutResponse(false, "Auto-layout method not found in DynamoCore assembly");
                }

                InitializeSpacingFields();

                {
                    // The selection is snapshotted before it is cleared, so the finally block can
                    // put it back. A null DynamoSelection yields an empty list.
                    var previousSelection = DynamoSelection.Instance?.Selection?
                        .OfType<ISelectable>()
                        .ToList() ?? new List<ISelectable>();

                    // Save/patch/restore spacing parameters if provided
                    object originalHSpacing = null;
                    object originalVSpacing = null;
                    bool hPatched = false;
                    bool vPatched = false;

                    try
                    {
                        if (horizontalSpacing.HasValue)
                        {
                            if (IsMutableStaticField(cachedHorizontalSpacingField))
                            {
                                originalHSpacing = cachedHorizontalSpacingField.GetValue(null);
                                // SetValue boxes a double, so this only works when the field's
                                // type accepts a double; other types throw, and the outer catch
                                // turns that into a failure response.
                                cachedHorizontalSpacingField.SetValue(null, horizontalSpacing.Value);
                                hPatched = true;
                            }
                            else
                            {
                                requestedNodeIds.Add("horizontalSpacing override ignored: field is read-only in this Dynamo build");
                            }
                        }

                        if (verticalSpacing.HasValue)
                        {
                            if (IsMutableStaticField(cachedVerticalSpacingField))
                            {
                                originalVSpacing = cachedVerticalSpacingField.GetValue(null);
                                cachedVerticalSpacingField.SetValue(null, verticalSpacing.Value);
                                vPatched = true;
                            }
                            else
                            {
                                requestedNodeIds.Add("verticalSpacing override ignored: field is read-only in this Dynamo build");
                            }
                        }

                        // Handle resetPositions if requested
                        if (resetPositions)
                        {
                            foreach (var node in nodesToLayout)
                            {
                                node.X = 0;
                                node.Y = 0;
                            }
                        }

                        // The selection is cleared before the layout so that only the requested
                        // nodes are selected, if any. When no ids were given, the selection is
                        // left empty.
                        DynamoSelection.Instance?.ClearSelection();

                        if (nodeIds != null)
                        {
                            // Select the requested nodes so the layout is limited to them.
                            foreach (var nodeModel in nodesToLayout)
                            {
                                DynamoSelection.Instance?.Selection.Add(nodeModel);
                            }
                        }

                        // Metrics cover only the requested nodes when ids were given. The bounding
                        // box below still spans every node, so the caller sees the whole canvas
                        // extent.
                        var metricSubject = nodeIds != null ? nodesToLayout : allNodes;
                        // Positions are snapshotted before the layout because the layout moves
                        // nodes in place. Nothing else records where they started.
                        var beforeLayout = metricSubject.Select(n => new { id = n.GUID, x = n.X, y = n.Y }).ToList();

                        // Execute auto-layout - Pass the current workspace model that will be altered
                        var result = cachedAutoLayoutMethod.Invoke(null, new object[] { workspace });

                        if (result == null)
                        {
                            return new AutoLayoutResponse(false, "Auto-layout method could not be executed");
                        }

                        var nodesMoved = metricSubject.Count(n =>
                        {
                            var before = beforeLayout.FirstOrDefault(b => b.id == n.GUID);
                            if (before == null) return false;
                            // A node counts as moved only when it shifts more than 0.1 on either
                            // axis. For example, a move from x=100.00 to x=100.05 does not count,
                            // but a move to x=100.2 does.
                            return Math.Abs(before.x - n.X) > 0.1 || Math.Abs(before.y - n.Y) > 0.1;
                        });

                        var overlapCount = ComputeOverlapCount(metricSubject);
                        var boundingBox = ComputeBoundingBox(allNodes);
                        var metrics = new AutoLayoutMetrics
                        {
                            NodesMoved = nodesMoved,
                            OverlapCount = overlapCount,
                            BoundingBox = boundingBox
                        };
                        var baseMessage = nodesMoved > 0
                            ? "Auto-layout completed successfully"
                            : "Auto-layout completed (nodes already optimally positioned)";
                        // Admit ignored optional parameters in the same message envelope as ignored nodeIds.
                        var message = requestedNodeIds.Count > 0
                            ? $"{baseMessage} ({string.Join("; ", requestedNodeIds)})"
                            : baseMessage;
                        return new AutoLayoutResponse(true, message, metrics);
                    }
                    finally
                    {
                        // Restore spacing if we patched it
                        if (hPatched && cachedHorizontalSpacingField != null)
                        {
                            try { cachedHorizontalSpacingField.SetValue(null, originalHSpacing); }
                            catch (Exception ex) { DynamoConsoleLog($"Failed to restore HorizontalNodeDistance: {ex.Message}", isError: true); }
                        }

                        if (vPatched && cachedVerticalSpacingField != null)
                        {
                            try { cachedVerticalSpacingField.SetValue(null, originalVSpacing); }
                            catch (Exception ex) { DynamoConsoleLog($"Failed to restore VerticalNodeDistance: {ex.Message}", isError: true); }
                        }

                        // The saved selection is restored even after an exception, so running a
                        // layout does not leave the user's selection changed.
                        try
                        {
                            DynamoSelection.Instance?.ClearSelection();
                            if (DynamoSelection.Instance != null)
                            {
                                foreach (var item in previousSelection)
                                    DynamoSelection.Instance.Selection.Add(item);
                            }
                        }
                        catch (Exception ex)
                        {
                            DynamoConsoleLog($"Failed to restore selection after auto-layout: {ex.Message}", isError: true);
                        }

                        // Gizmo cleanup runs only for an explicit id list, and it is given only
                        // the nodes that resolved from that list.
                        if (nodeIds != null)
                        {
                            SweepOrphanManipulatorGizmos(nodesToLayout);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new AutoLayoutResponse(false, $"Auto layout execution failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks whether the loaded DynamoCore exposes graph-run cancellation.
        /// </summary>
        internal static bool IsGraphRunCancellationSupported() => graphRunCancellationSupported.Value;

        /// <summary>
        /// Requests cancellation of an in-progress graph evaluation.
        /// </summary>
        internal static bool TryCancelGraphRun()
        {
            if (!IsGraphRunCancellationSupported())
            {
                DynamoConsoleLog(
                    "Cannot cancel the graph run: this Dynamo build predates the Core cancel change (DYN-10864, https://github.com/SolraRio/Dynamo/pull/17332).",
                    isError: true);
                return false;
            }

            var dynamoModel = PlayerHost?.DynamoModel;
            if (dynamoModel == null)
            {
                DynamoConsoleLog("Failed to cancel run: Dynamo model is unavailable.", isError: false);
                return false;
            }

            // The request goes directly to the model, not through ExecuteCommand, so it is never
            // recorded in an undo group.
            dynamoModel.ExecuteCommand(new DynamoModel.ForceRunCancelCommand(false, true));
            return true;
        }
    }
}
