using Dynamo.Configuration;
using Dynamo.Core;
using Dynamo.Extensions;
using Dynamo.Graph;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.Selection;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Tools;
using PlayerHost = DynamoPlayer.PlayerHostDynamo;
using PlayerHostDefault = DynamoPlayer.PlayerHostDynamoDefault;
using DynamoPlayer;
using DynamoViewModel = Dynamo.ViewModels.DynamoViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dynamo.MCP.Server.Common
{
    public static class DynamoToolHelper
    {
        private static readonly Version dynamoMinVersion = new Version(4, 0, 0);
        internal const string dynamoNotStartedMessage = "Dynamo is not started.";

        // Cache for the AutoLayout method via reflection
        private static MethodInfo cachedAutoLayoutMethod = null;
        private static bool autoLayoutMethodInitialized = false;

        private sealed class NoOpDisposable : IDisposable
        {
            internal static readonly NoOpDisposable Instance = new NoOpDisposable();
            public void Dispose() { }
        }

        // Whether the Dynamo Core supports cancelling a running graph. Detected once by
        // reflection: the Core change added an `EvaluationCompletedEventArgs.WasCancelled`
        // property, and the MCP server cannot be referenced against such a Core because it has
        // to stay compatible with older ones.
        private static readonly Lazy<bool> graphRunCancellationSupported = new Lazy<bool>(() =>
        {
            // throwOnError: false makes an older Core yield false rather than throw. The Lazy runs
            // this probe once per process.
            Type args = typeof(DynamoModel).Assembly.GetType("Dynamo.Models.EvaluationCompletedEventArgs", throwOnError: false);
            PropertyInfo wasCancelled = args?.GetProperty(
                "WasCancelled",
                BindingFlags.Public | BindingFlags.Instance);
            // The property must exist and be a bool. Any other shape counts as unsupported.
            return wasCancelled?.PropertyType == typeof(bool);
        });

        internal static DynamoPlayer.DynamoController PlayerController { get; set; }
        internal static PlayerHost PlayerHost { get; set; }

        // Supplied by Dynamo at startup (ViewExtensionLoaded): the Core's menu/command
        // infrastructure, which increments the save-tracker's ModificationCounter so MCP
        // edits mark the file as unsaved.
        internal static ICommandExecutive CommandExecutive { get; private set; }

        #region GetConversion

        internal static WorkspaceModel GetCurrentWorkspace()
        {
            return PlayerHost?.DynamoModel?.CurrentWorkspace;
        }
        internal static DynamoModel GetDynamoModel()
        {
            return PlayerHost?.DynamoModel;
        }

        // True when the home workspace has run settings that block graph execution.
        internal static bool IsRunBlocked()
        {
            // "== true" maps a missing workspace, a non-home workspace or missing run settings to
            // false.
            return (GetCurrentWorkspace() as HomeWorkspaceModel)?.RunSettings?.ForceBlockRun == true;
        }

        // True while the home workspace is evaluating its nodes.
        internal static bool IsHomeWorkspaceEvaluating()
        {
            return (GetCurrentWorkspace() as HomeWorkspaceModel)?.GraphRunInProgress == true;
        }

        // Begin a delayed-graph-execution scope on the current workspace (disposed together
        // with the tool's RunAction gate lock). See WorkspaceModel.BeginDelayedGraphExecution.
        internal static IDisposable BeginDelayedGraphExecution(bool requestRunOnDispose = true)
        {
            var workspace = GetCurrentWorkspace();
            // A no-op scope is returned when there is no workspace, so callers can dispose the
            // result unconditionally.
            return workspace == null
                ? NoOpDisposable.Instance
                : workspace.BeginDelayedGraphExecution(requestRunOnDispose);
        }

        // Request a re-run when there is no active delayed-execution scope.
        internal static void RequestGraphRun()
        {
            GetCurrentWorkspace()?.RequestRun();
        }

        // True when the scheduler has nothing running or pending — the widget ForceRun
        // round-trip (an async scheduler task) has drained. Vacuously true before Dynamo starts.
        private static bool IsDynamoIdle()
        {
            var scheduler = PlayerHost?.DynamoModel?.Scheduler;
            // Without a scheduler, the player counts as idle. It is busy only while a task is
            // pending or in progress.
            return scheduler == null || (!scheduler.HasPendingTasks && !scheduler.HasTaskInProgress);
        }

        // Gate diagnostics: reads the player's private action slot to capture the description
        // (e.g. "ForceRun via widget") of whatever is occupying it.
        internal static object ReadPlayerSlot(PlayerHost host)
            => playerSlotField?.GetValue(host);
        private static readonly PlayerActionGate playerActionGate = new PlayerActionGate(
            isDynamoIdle: () => IsDynamoIdle(),
            slotContent: () =>
            {
                var host = PlayerHost;
                return host == null ? null : ReadPlayerSlot(host);
            });
        /// <summary>
        /// Declared after playerActionGate, yet the gate's slotContent lambda reads this field
        /// only when it is called, not when the gate is built. If the private "_action" field is
        /// absent, ReadPlayerSlot returns null instead of throwing.
        /// </summary>
        private static readonly FieldInfo playerSlotField
            = typeof(PlayerHost).GetField("_action", BindingFlags.Instance | BindingFlags.NonPublic);

        /// How long a tool waits for the previous MCP action to release the player/scheduler.
        internal static TimeSpan DynamoCallTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// How long a tool waits for a running graph (widget ForceRun) before reporting busy.
        internal static TimeSpan PlayerCallTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// How long a UI-start action waits for the player Start to complete (its widget warm-up).
        internal static TimeSpan DynamoUiStartTimeout { get; set; } = TimeSpan.FromMinutes(2);

        /// Runs on the Dynamo scheduler (actions) — graph mutation (no UI needed) and
        /// playback / evaluation. The player starts Dynamo as needed.
        internal static Task<T> RunAction<T>(Func<T> action)
        {
            // The scheduler thread is off the handler's stack: reinstate the turn's edit scope
            // here so every node/connector change the action makes is stamped with the AI turn
            // (restored afterwards) instead of image-history drift recording it.
            var turnId = AiChangeRecorder.EditingTurnId;
            var guarded = turnId == null
                ? action
                : () => AiChangeRecorder.RunAsAIEdit(turnId, action);

            return playerActionGate.RunAction(
                player => PlayerHost.RunAction(player, false),
                guarded,
                DynamoCallTimeout,
                PlayerCallTimeout);
        }

        /// Runs an action that touches Dynamo UI, so the player opens the Dynamo window first.
        internal static Task<T> RunActionRequiringUI<T>(Func<T> action)
        {
            // See RunAction: reinstate the turn's edit scope on the Dynamo thread.
            var turnId = AiChangeRecorder.EditingTurnId;
            var guarded = turnId == null
                ? action
                : () => AiChangeRecorder.RunAsAIEdit(turnId, action);

            return playerActionGate.RunAction(
                player => PlayerHost.RunAction(player, true),
                guarded,
                DynamoUiStartTimeout,
                PlayerCallTimeout);
        }

        /// Drives an arbitrary PlayerHost call on Dynamo's worker thread through the action gate
        /// (preserving Start/Run serialization). Used by tools that need a raw player capability,
        /// such as capturing an offscreen/PNG screenshot without replicating the gate.
        ///
        /// NOTE: no turn edit-scope hop — callers must capture the AI turn id themselves if their
        /// work needs to run inside the turn scope on the Dynamo thread.
        internal static Task<T> RunPlayerCall<T>(Func<Task<T>> call)
            => playerActionGate.Run(call, PlayerCallTimeout);

        /// <summary>
        /// Run external-thread work on the Dynamo scheduler thread (Dynamo's UI thread), waiting
        /// for it to finish.
        ///
        /// Returns false on any failure so callers can fall back to direct execution; never blocks
        /// longer than the invoke timeout, so an unresponsive scheduler does not deadlock the MCP server.
        /// </summary>
        internal static bool InvokeOnDynamoThread(Action action)
        {
            if (action == null || PlayerHost == null)
                return false;

            try
            {
                // Wait for the action to run on the scheduler, up to the timeout.
                var run = RunAction(() =>
                {
                    action();
                    return true;
                });
                // A timed-out action is not cancelled. It may still run on Dynamo's thread after
                // this method has returned false.
                if (!run.Wait(dynamoThreadInvokeTimeout))
                {
                    DynamoConsoleLog($"Timed out after {dynamoThreadInvokeTimeout.TotalSeconds:0}s waiting for Dynamo's thread.", true);
                    return false;
                }
                // The wait has already completed here, so Result does not block. A faulted action
                // surfaces as an AggregateException, which the catch below unwraps.
                return run.Result; // rethrows the action's own exception, if any
            }
            catch (Exception e)
            {
                // Flatten collapses nested AggregateExceptions so the logged message is the first
                // real failure rather than the wrapper's text.
                var inner = (e as AggregateException)?.Flatten().InnerException ?? e;
                DynamoConsoleLog($"Failed to run an action on Dynamo's thread: {inner.Message}", true);
                return false;
            }
        }
        private static readonly TimeSpan dynamoThreadInvokeTimeout = TimeSpan.FromSeconds(30);
        // Default capacity for paging output values (MCP.OutputValue{Get,GetAll}); the
        // caller's `offset`/`limit` pick the window. Keeps payloads bounded regardless of
        // graph size.
        internal static readonly int outputValuePageSize = 30;

        // Dynamo's PathManager directories. Powers the MCP resources that surface Dynamo's
        // Samples and Templates folders and resolves MCP.DynamoDefinitions/
        // MCP.DynamoGraph names — queried via the player because the MCP server can run on an
        // external HTTP thread, where reading the model directly is unsafe.
        internal static string GetSamplesDirectory()
        {
            try
            {
                if (PlayerHost == null) return null;
                // Result blocks this thread until the gate runs the read. Any failure, including a
                // gate timeout, yields null rather than throwing.
                return RunAction(() => PlayerHost.DynamoModel?.PathManager?.SamplesDirectory).Result;
            }
            catch
            {
                return null;
            }
        }
        internal static string GetTemplatesDirectory()
        {
            try
            {
                if (PlayerHost == null) return null;
                return RunAction(() => PlayerHost.DynamoModel?.PathManager?.TemplatesDirectory).Result;
            }
            catch
            {
                return null;
            }
        }
        internal static string GetDynamoCoreDirectory()
        {
            try
            {
                if (PlayerHost == null) return null;
                return RunAction(() => PlayerHost.DynamoModel?.PathManager?.DynamoCoreDirectory).Result;
            }
            catch
            {
                return null;
            }
        }

        // Host application name for Dynamo/application preference arguments. Core populates
        // HostAnalyticsInfo.HostName after the model initializes (Revit sets "Revit-<year>" as
        // a command-line arg, others set it in their Dynamo startup hook). Headless/test
        // startup leaves it null/empty — fall back away from null (ArgumentNullException).
        internal static string HostName
        {
            get
            {
                // This reads the static HostAnalyticsInfo, so it does not depend on PlayerHost
                // being set.
                return string.IsNullOrEmpty(DynamoModel.HostAnalyticsInfo.HostName)
                    ? "Dynamo Sandbox"
                    : DynamoModel.HostAnalyticsInfo.HostName;
            }
        }

        private static void InitDynamoContext(DynamoModel dynamoModel, object dynamoViewModel)
        {
            // Each Initialize call replaces PlayerHost and PlayerController, so nothing is kept
            // from a previous model.
            PlayerHost = new PlayerHostDefault(dynamoModel, new DynamoPlayerLogger<PlayerHostDynamoDefault>());

            // Let UndoGroupScope hop onto Dynamo's scheduler thread to drive DynamoModel.OpenUndoGroup/CloseUndoGroup
            // (which asserts it runs there). Wired here — the host layer depends on DynamoCore, the scope does not.
            UndoGroupScope.DynamoThreadInvoker = InvokeOnDynamoThread;

            var modelWorkflow = new DynamoModelWorkflows(PlayerHost, new DynamoPlayerLogger<DynamoModelWorkflows>());

            PlayerController = new DynamoController(
                new DynamoControllerImplementation(PlayerHost, modelWorkflow, new DynamoPlayerLogger<DynamoControllerImplementation>()));

            if (dynamoViewModel != null)
            {
                AttachDynamoViewModel(dynamoViewModel);
            }
        }

        // DynamoViewModel references resolve only when the viewloader has brought in the current
        // Dynamo.ViewModels. It is non-critical host context, so NoInlining keeps any load failure
        // from tearing down initialization independently of that assembly requirement.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AttachDynamoViewModel(object dynamoViewModel)
        {
            // Callers reach this method only with a non-null object, so GetType is always defined
            // here.
            if (!(dynamoViewModel is DynamoViewModel typedViewModel))
            {
                DynamoConsoleLog(
                    $"Expected a DynamoViewModel but received '{dynamoViewModel.GetType().FullName}'. " +
                    "Continuing without a view model; tools that require one will report it.",
                    isError: false);
                return;
            }

            PlayerHost.DynamoViewModel = typedViewModel;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryExecuteCommandOnViewModel(DynamoModel.RecordableCommand command)
        {
            if (PlayerHost?.DynamoViewModel == null)
            {
                DynamoConsoleLog(
                    $"Failed to execute command {command}: DynamoViewModel is unavailable.",
                    isError: false);
                return false;
            }

            // The view model's own command path is used here rather than the model's, because
            // Dynamo is running with its UI.
            PlayerHost.DynamoViewModel.ExecuteCommand(command);
            return true;
        }

        internal static void ExecuteCommand(DynamoModel.RecordableCommand command)
        {
            // Notify the undo group scope of every command any tool issues.
            UndoGroupScope.NotifyCommandExecuted(command?.GetType().Name);
            // The undo scope is notified even when the command then fails to execute, or when
            // command is null, in which case a null name is passed.
            TryExecuteCommand(command);
        }

        internal static bool TryExecuteCommand(DynamoModel.RecordableCommand command)
        {
            // Prefer the Core's menu/command infrastructure (ICommandExecutive, supplied in
            // ViewExtensionLoaded): it increments the save-tracker's ModificationCounter so MCP
            // edits mark the graph as unsaved — the same path the Package Manager uses.
            if (CommandExecutive != null)
            {
                CommandExecutive.ExecuteCommand(command, "DynamoMCP", "Dynamo MCP Extension");
                return true;
            }

            // No command executive: route through the captured DynamoViewModel when Dynamo runs
            // with its UI, else straight to the model when it runs without one.
            if (PlayerHost?.DynamoModel?.State == DynamoModel.DynamoModelState.StartedUI)
            {
                return TryExecuteCommandOnViewModel(command);
            }

            if (PlayerHost?.DynamoModel?.State == DynamoModel.DynamoModelState.StartedUIless)
            {
                PlayerHost.DynamoModel.ExecuteCommand(command);
                return true;
            }

            DynamoConsoleLog(
                $"Failed to execute command {command}: Dynamo command infrastructure is unavailable.",
                isError: false);
            return false;
        }

        internal static bool CheckDynamoVersion(Version dynamoVersion)
        {
            if (dynamoVersion < dynamoMinVersion)
            {
                DynamoConsoleLog($"Dynamo MCP Extension is incompatible with this version of Dynamo. You need Dynamo Version {dynamoMinVersion} or higher to connect to the MCP Server\"", isError: false);
                return false;
            }
            return true;
        }

        public static (bool Success, string Message) Initialize(ICommandExecutive commandExecutive, DynamoModel dynamoModel, Version dynamoVersion, object dynamoViewModel)
        {
            if (dynamoModel == null)
            {
                return (false, "Cannot Load DynamoModel.");
            }

            if (!CheckDynamoVersion(dynamoVersion))
            {
                // The message is empty because CheckDynamoVersion has already logged the reason. A
                // null version compares below the minimum and is rejected.
                return (false, "");
            }

            // Set before InitDynamoContext so commands issued during initialisation already go
            // through the executive.
            CommandExecutive = commandExecutive;
            InitDynamoContext(dynamoModel, dynamoViewModel);

            // Wire the extension's diagnostic stream to Dynamo's own log viewer (System Log in
            // the Logs tab, alongside the PackageManager/FileLogUpdater categories).
            DynamoLogToolInternal.AttachToLogger(dynamoModel.Logger);

            return (true, "DynamoMCP Initialized Successfully.");
        }

        #endregion

        #region General Utility
        public static NodeModel FindNodeByGuid(string guidString)
        {
            if (GetCurrentWorkspace() == null) return null;
            // A missing workspace and an unparsable id both yield null, the same result as an
            // unknown GUID.
            if (!Guid.TryParse(guidString, out Guid guid)) return null;

            return GetCurrentWorkspace().Nodes.FirstOrDefault(n => n.GUID == guid);
        }

        internal static NodeModel CreateNodeInstance(DynamoModel dynamoModel, Guid nodeId, string creationName)
        {
            if (dynamoModel == null || string.IsNullOrWhiteSpace(creationName))
                return null;

            // allowAmbiguity is false, so a name that matches several nodes yields null here. Only
            // then is creationName tried as the function GUID of a custom node.
            var node = dynamoModel.CreateNodeFromNameOrType(nodeId, creationName, allowAmbiguity: false);
            if (node != null)
                return node;

            return Guid.TryParse(creationName, out var functionId)
                ? CreateCustomNodeInstance(dynamoModel, nodeId, functionId)
                : null;
        }

        private static NodeModel CreateCustomNodeInstance(DynamoModel dynamoModel, Guid nodeId, Guid functionId)
        {
            var manager = dynamoModel.CustomNodeManager;
            if (manager == null)
                return null;

            // An unknown function id yields null rather than a proxy node.
            if (!manager.TryGetCustomNodeData(functionId, null, false, out var definition, out var info))
                return null;

            // A proxy or unresolved definition is detected only after instantiation, so the node
            // created here may be disposed and discarded below.
            var node = manager.CreateCustomNodeInstance(functionId, null, false, definition, info);
            if (node == null)
                return null;

            var instantiatedDefinition = node is Function function ? function.Definition : null;
            if (instantiatedDefinition == null || instantiatedDefinition.IsProxy)
            {
                // Proxy custom nodes mean Dynamo could not resolve the definition from the current environment.
                try
                {
                    node.Dispose();
                }
                catch (Exception)
                {
                    // The proxy node was never added to a workspace; disposal is cleanup-only.
                }

                return null;
            }

            // Assign the caller-supplied ID only after proving this is a real custom node.
            node.GUID = nodeId;
            return node;
        }

        public static IEnumerable<NodeModel> GetAllNodes()
        {
            return GetCurrentWorkspace()?.Nodes ?? Enumerable.Empty<NodeModel>();
        }

        public static IEnumerable<ConnectorModel> GetAllConnectors()
        {
            return GetCurrentWorkspace()?.Connectors ?? Enumerable.Empty<ConnectorModel>();
        }

        public static void DynamoConsoleLog(string msg, bool isError = false)
        {
            if (string.IsNullOrWhiteSpace(msg))
            {
                return;
            }
            // The activity log receives the message before redaction. Only the copy sent to
            // Dynamo's log goes through Redact and gets the "MCP: " prefix.
            McpActivityLog.Write(isError ? "ERROR: " + msg : msg);
            msg = "MCP: " + McpActivityLog.Redact(msg);
            // Errors add a pointer to the activity log — with its scrubbing settings and
            // disk budget — so Dynamo's log stays small while the full detail stays captured.
            if (isError)
            {
                if (McpActivityLog.LogPath is string logPath)
                {
                    msg += $" (details in the MCP activity log: {logPath})";
                }
            }
            // Logging must never throw into a tool. A missing model or logger drops only the
            // Dynamo-log copy; the activity-log copy is already written.
            try
            {
                var logger = GetDynamoModel()?.Logger;
                if (logger == null) return;
                if (isError)
                {
                    logger.LogError(msg);
                }
                else
                {
                    logger.Log(msg);
                }
            }
            catch
            {
                // Swallow errors to prevent breaking the main flow
            }
        }

        public static void DynamoFileLog(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg))
            {
                return;
            }
            McpActivityLog.Write(msg);
            msg = "MCP: " + McpActivityLog.Redact(msg);
            try
            {
                var logger = GetDynamoModel()?.Logger;
                if (logger == null) return;
                // LogLevel.File keeps this message out of the console view and writes it only to
                // the log file.
                logger.Log(msg, LogLevel.File);
            }
            catch
            {
                // Swallow errors to prevent breaking the main flow
            }
        }

        internal static bool HandleVariableInPortInteraction(NodeModel nodeModel, int numPorts, out object response)
        {
            try
            {
                response = null;
                // Only variable-input nodes with a target above 1 are handled; for anything else
                // the result is false and nothing changes. One command is issued per port, so
                // going from 2 to 5 ports issues three AddInPort commands. On these paths response
                // stays null.
                if (nodeModel is VariableInputNode && numPorts > 1)
                {
                    int currentPortCount = nodeModel.InPorts.Count;
                    int difference = numPorts - currentPortCount;
                    if (difference == 0)
                        return true;

                    string eventName = difference > 0 ? "AddInPort" : "RemoveInPort";
                    difference = Math.Abs(difference);
                    for (int i = 0; i < difference; i++)
                    {
                        var command = new DynamoModel.ModelEventCommand(nodeModel.GUID, eventName);
                        ExecuteCommand(command);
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
        /// Paths of the graph being modified are routinely outside Dynamo's trusted
        /// locations; adding the directory keeps the save/load guard from rejecting
        /// MCP edits of such graphs.
        /// </summary>
        internal static void EnsureGraphDirectoryIsTrusted(string graphPath)
        {
            var settings = GetDynamoModel()?.PreferenceSettings;
            if (settings?.TrustedLocations == null)
                return;

            // Path.GetFullPath throws on a null or empty path, and that exception is not caught
            // here. An existing file contributes its folder; any other path, including a missing
            // file, is trusted as a directory itself. For example, an existing ".../Graphs/a.dyn"
            // adds ".../Graphs".
            string full = Path.GetFullPath(graphPath);
            // Path.GetDirectoryName returns null for a root path, which the check below stops.
            string directory = File.Exists(full) ? Path.GetDirectoryName(full) : full;
            if (string.IsNullOrWhiteSpace(directory))
                return;
            directory = Path.GetFullPath(directory);

            // Existing entries are normalised before comparing, and the match ignores case, so the
            // same folder is never added twice in different spellings.
            bool already = settings.TrustedLocations.Any(location =>
                !string.IsNullOrWhiteSpace(location) &&
                string.Equals(Path.GetFullPath(location), directory, StringComparison.OrdinalIgnoreCase));
            if (!already)
                settings.TrustedLocations.Add(directory);
        }

        /// Start Dynamo (without a UI) on demand for tools whose work doesn't otherwise touch
        /// the player, so the first MCP call applies to the running instance rather than being
        /// swallowed as the player's Start. Dynamo is expected to stay open afterwards.
        internal static void DeclareStartsDynamoOnDemand()
        {
            IsDynamoStateValid(DynamoModel.DynamoModelState.NotStarted, false, out _);
        }

        internal static bool IsDynamoStateValid(DynamoModel.DynamoModelState state, bool dynamoView, out string errMessage)
        {
            return EvaluateDynamoState(
                GetDynamoModel()?.State,
                hasWorkspace: GetCurrentWorkspace() != null,
                state,
                dynamoView,
                out errMessage);
        }

        /// <summary>
        /// Pure validity check against a model-state snapshot; <c>modelState</c> is null while
        /// no DynamoModel exists.
        /// </summary>
        internal static bool EvaluateDynamoState(
            DynamoModel.DynamoModelState? modelState,
            bool hasWorkspace,
            DynamoModel.DynamoModelState minState,
            bool mustHaveWorkspace,
            out string errMessage)
        {
            errMessage = string.Empty;
            // Only StartedUI rejects a null state. Under StartedUIless a null state passes this
            // switch and is caught only when mustHaveWorkspace is set. On success errMessage is
            // empty, except in the NotStarted case, where it is null.
            switch (minState)
            {
                case DynamoModel.DynamoModelState.NotStarted:
                    // No requirement: the player starts Dynamo as needed for whatever runs.
                    errMessage = null;
                    return true;
                case DynamoModel.DynamoModelState.StartedUIless:
                    if (modelState == DynamoModel.DynamoModelState.NotStarted)
                    {
                        errMessage = dynamoNotStartedMessage;
                        return false;
                    }
                    break;
                case DynamoModel.DynamoModelState.StartedUI:
                    if (modelState == null || modelState == DynamoModel.DynamoModelState.NotStarted)
                    {
                        errMessage = dynamoNotStartedMessage;
                        return false;
                    }
                    // Any other state means Dynamo runs without the UI this tool needs.
                    if (modelState != DynamoModel.DynamoModelState.StartedUI)
                    {
                        errMessage = $"Dynamo is running without its UI (state: {modelState}). This tool needs the Dynamo UI.";
                        return false;
                    }
                    break;
            }
            if (mustHaveWorkspace && !hasWorkspace)
            {
                // A missing model is reported as "not started" rather than as a missing workspace,
                // because there is nothing a workspace could belong to yet.
                errMessage = modelState == null
                    ? dynamoNotStartedMessage
                    : "WorkspaceTools not initialized. currentWorkspace is null.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Initializes the cached AutoLayout method reference using reflection.
        /// This method is called once to avoid repeated reflection calls.
        /// </summary>
        private static void InitializeAutoLayoutMethod()
        {
            // The flag is set in finally, so a failed or empty lookup is not retried. A null
            // method stays cached for the rest of the process and every later layout reports "not
            // found".
            if (autoLayoutMethodInitialized)
                return;

            try
            {
                var dynamoCoreAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "DynamoCore");

                if (dynamoCoreAssembly != null)
                {
                    var layoutExtensionsType = dynamoCoreAssembly.GetType("Dynamo.Graph.Workspaces.LayoutExtensions");
                    if (layoutExtensionsType != null)
                    {
                        cachedAutoLayoutMethod = layoutExtensionsType.GetMethod("DoGraphAutoLayout",
                            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    }
                }
            }
            finally
            {
                autoLayoutMethodInitialized = true;
            }
        }

        internal static AutoLayoutResponse ExecuteAutoLayout(bool resetPositions = false, IReadOnlyList<string> nodeIds = null)
        {
            try
            {
                var currentWorkspace = GetCurrentWorkspace();
                if (currentWorkspace == null)
                {
                    return new AutoLayoutResponse(false, "No workspace available");
                }

                // This snapshot keeps the lookups, the metrics and the early return below
                // independent of workspace changes made by the layout call.
                var allNodes = currentWorkspace.Nodes.ToList();
                var warnings = new List<string>();
                List<NodeModel> targetNodes;

                // Resolve the optional scope: only the listed nodes are laid out, the rest keep
                // their positions.
                if (nodeIds != null)
                {
                    targetNodes = new List<NodeModel>();
                    var unknownIds = new List<string>();
                    foreach (var rawId in nodeIds)
                    {
                        // Ids that fail to parse and GUIDs with no node are both reported as
                        // unknown. A duplicate id adds the same node twice, which also counts it
                        // twice in NodesMoved.
                        var match = Guid.TryParse(rawId, out var guid)
                            ? allNodes.FirstOrDefault(n => n.GUID == guid)
                            : null;
                        if (match != null)
                            targetNodes.Add(match);
                        else
                            unknownIds.Add(rawId);
                    }
                    if (unknownIds.Count > 0)
                        warnings.Add($"Unknown nodeIds ignored: {string.Join(", ", unknownIds)}");
                }
                else
                {
                    targetNodes = allNodes;
                }

                // If the graph has fewer than 2 nodes, or none of the listed nodes is in it, there
                // is nothing to do: an empty selection would lay out the whole workspace.
                if (allNodes.Count < 2 || targetNodes.Count == 0)
                {
                    var metricsEarly = new AutoLayoutMetrics
                    {
                        NodesMoved = 0,
                        OverlapCount = 0,
                        BoundingBox = ComputeBoundingBox(allNodes)
                    };
                    return new AutoLayoutResponse(true, allNodes.Count < 2 ? "No auto-layout performed (fewer than 2 nodes)" : "No auto-layout performed (none of the listed nodes is in the workspace)", metricsEarly);
                }

                // Ensure method is initialized (uses cached value after first call)
                InitializeAutoLayoutMethod();

                // Check if method was successfully found
                if (cachedAutoLayoutMethod == null)
                {
                    return new AutoLayoutResponse(false, "Auto-layout method not found in DynamoCore assembly");
                }

                // Snapshot the current selection so it can be restored afterwards — the
                // auto-layout tools mutate selection to scope the layout to specific nodes.
                var previousSelection = DynamoSelection.Instance?.Selection
                    .OfType<ISelectable>()
                    .ToList() ?? new List<ISelectable>();

                try
                {
                    // Reset positions is opt-in: callers can ask for a full topological rebuild.
                    if (resetPositions)
                    {
                        foreach (var node in targetNodes)
                        {
                            // Positions are zeroed before the before-layout snapshot is taken.
                            // NodesMoved therefore counts movement away from (0,0), not away from
                            // the caller's original positions.
                            node.X = 0;
                            node.Y = 0;
                        }
                    }

                    // Without nodeIds the selection is left empty rather than filled.
                    DynamoSelection.Instance?.ClearSelection();

                    if (nodeIds != null)
                    {
                        // Select only the requested nodes so the layout is scoped to them.
                        foreach (var node in targetNodes)
                        {
                            DynamoSelection.Instance?.Selection.Add(node);
                        }
                    }

                    // Snapshot original positions so we can report how many nodes moved.
                    var beforeLayout = targetNodes
                        .Select(n => new { id = n.GUID, x = n.X, y = n.Y })
                        .ToList();

                    var finalResult = cachedAutoLayoutMethod.Invoke(null, new object[] { currentWorkspace });
                    var success = finalResult != null;

                    if (!success)
                    {
                        return new AutoLayoutResponse(false, "Auto-layout method could not be executed");
                    }

                    // Post metrics
                    // nodesMoved: count nodes whose position changed by more than a small epsilon.
                    var nodesMoved = targetNodes.Count(n =>
                    {
                        var b = beforeLayout.FirstOrDefault(bb => bb.id == n.GUID);
                        if (b == null) return false;
                        // The 0.1 tolerance ignores sub-pixel drift. A node shifted by 0.05 on
                        // both axes counts as unmoved, while one shifted by 0.2 on either axis
                        // counts as moved.
                        return Math.Abs(b.x - n.X) > 0.1 || Math.Abs(b.y - n.Y) > 0.1;
                    });

                    // overlapCount: count pairs of nodes whose bounding boxes intersect.
                    // Overlap is measured over the laid-out nodes only; accumulating it over
                    // the whole graph would re-flag non-targeted pairs we were told to keep.
                    var overlapCount = ComputeOverlapCount(nodeIds != null ? targetNodes : allNodes);

                    // Post layout bounding box across all nodes.
                    var bbox = ComputeBoundingBox(allNodes);

                    var metrics = new AutoLayoutMetrics
                    {
                        NodesMoved = nodesMoved,
                        OverlapCount = overlapCount,
                        BoundingBox = bbox
                    };

                    var baseMessage = nodesMoved > 0
                        ? "Auto-layout completed successfully"
                        : "Auto-layout completed (nodes already optimally positioned)";

                    var message = warnings.Count > 0
                        ? $"{baseMessage} ({string.Join("; ", warnings)})"
                        : baseMessage;

                    return new AutoLayoutResponse(true, message, metrics);
                }
                finally
                {
                    // Restore the user's selection state.
                    try
                    {
                        // This runs on every exit from the try, including the early failure
                        // return. A failure to restore is logged and does not replace the layout
                        // response.
                        DynamoSelection.Instance?.ClearSelection();
                        if (DynamoSelection.Instance != null)
                        {
                            foreach (var sel in previousSelection)
                            {
                                DynamoSelection.Instance.Selection.Add(sel);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DynamoConsoleLog($"Failed to restore selection after auto-layout: {ex.Message}", isError: true);
                    }
                    // Gizmo cleanup is scheduled only for scoped layouts, and only for the nodes
                    // that were targeted.
                    if (nodeIds != null)
                    {
                        SweepOrphanManipulatorGizmos(targetNodes);
                    }
                }
            }
            catch (Exception ex)
            {
                return new AutoLayoutResponse(false, $"Auto layout execution failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Well-known NodeIds of Geometric Manipulation placement gizmos (see
        /// <see cref="ManipulatorGizmoInterop"/>) for a node's AST identifier.
        /// </summary>
        internal static IReadOnlyList<string> GetManipulatorGizmoIdentifiers(string astIdentifierBase)
        {
            const string geometricManipulationNamespace = "B0C5DE5EB5CA";
            const string symbolicManipulationNamespace = "C4F6AC80953B";
            const string compositionManipulationNamespace = "E75B2B0E31F1";
            // Each prefix is joined to the identifier with an underscore, so "abc" yields three
            // ids of the form "<prefix>_abc", in this fixed order.
            return new[]
            {
                geometricManipulationNamespace + "_" + astIdentifierBase,
                symbolicManipulationNamespace + "_" + astIdentifierBase,
                compositionManipulationNamespace + "_" + astIdentifierBase,
            };
        }

        /// <summary>
        /// Schedules cleanup of residual Geometric Manipulation placement gizmos of the given
        /// nodes. Only does work while Dynamo runs with its UI.
        /// </summary>
        internal static void SweepOrphanManipulatorGizmos(IEnumerable<NodeModel> nodes)
        {
            try
            {
                var nodeList = nodes?.Where(n => n != null).ToList();
                if (nodeList == null || nodeList.Count == 0)
                    return;

                var host = GetDynamoModel();
                // Any state other than StartedUI, including a missing model, skips scheduling
                // without logging.
                if (host == null || host.State != DynamoModel.DynamoModelState.StartedUI)
                    return;

                ManipulatorGizmoInterop.ScheduleOrphanGizmoSweep(nodeList);
            }
            catch (Exception ex)
            {
                DynamoConsoleLog($"Failed to schedule manipulator gizmo cleanup: {ex.Message}", isError: true);
            }
        }

        // Read-only overlap measurement for assertions: (ok, overlap count) using the same
        // bounding-box predicate as ExecuteAutoLayout.
        internal static (bool ok, int overlapCount) MeasureNodeOverlaps()
        {
            var nodes = GetCurrentWorkspace()?.Nodes.ToList();
            if (nodes == null || nodes.Count < 2) return (true, 0);
            // A node with a zero or negative size has no measurable box, so the result is (false,
            // 0) rather than a count that could miss overlaps.
            if (nodes.Any(node => node.Width <= 0 || node.Height <= 0)) return (false, 0);
            return (true, ComputeOverlapCount(nodes));
        }

        private static int ComputeOverlapCount(IReadOnlyList<NodeModel> nodes)
        {
            // Skip the quadratic check on large graphs.
            if (nodes.Count > 200) return -1;

            int count = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                var a = nodes[i];
                double ax = a.X, ay = a.Y;
                double ax2 = a.X + a.Width, ay2 = a.Y + a.Height;

                for (int j = i + 1; j < nodes.Count; j++)
                {
                    var b = nodes[j];
                    double bx = b.X, by = b.Y;
                    double bx2 = b.X + b.Width, by2 = b.Y + b.Height;

                    // Axis-Aligned Bounding Box (AABB) test
                    bool intersects = ax < bx2 && ax2 > bx && ay < by2 && ay2 > by;
                    if (intersects) count++;
                }
            }
            return count;
        }

        private static BoundingBox ComputeBoundingBox(IReadOnlyList<NodeModel> nodes)
        {
            // An empty or null list has no extent, so the result is null rather than a box of
            // infinities.
            if (nodes == null || nodes.Count == 0) return null;

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var n in nodes)
            {
                if (n.X < minX) minX = n.X;
                if (n.Y < minY) minY = n.Y;
                double x2 = n.X + n.Width, y2 = n.Y + n.Height;
                if (x2 > maxX) maxX = x2;
                if (y2 > maxY) maxY = y2;
            }
            return new BoundingBox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }
        #endregion

        #region run_cancellation
        /// <summary>
        /// True when the loaded Dynamo Core implements graph-run cancellation.
        /// </summary>
        internal static bool IsGraphRunCancellationSupported() => graphRunCancellationSupported.Value;

        /// <summary>
        /// Cancels the home workspace's in-flight graph run through a
        /// ForceRunCancelCommand(false, true) on the Dynamo model.
        /// </summary>
        internal static bool TryCancelGraphRun()
        {
            if (!IsGraphRunCancellationSupported())
            {
                DynamoConsoleLog(
                    "Cannot cancel the graph run: this Dynamo build predates the Core cancel " +
                    "change (DYN-10864, https://github.com/DynamoDS/Dynamo/pull/17332).", isError: true);
                return false;
            }

            var model = PlayerHost?.DynamoModel;
            // If the model is missing, this returns false and logs a non-error message. An
            // unsupported Core, by contrast, is logged as an error.
            if (model == null)
            {
                DynamoConsoleLog("Failed to cancel run: Dynamo model is unavailable.", isError: false);
                return false;
            }

            // This is issued on the model directly, not through ExecuteCommand, so UndoGroupScope
            // is not notified and CommandExecutive is not used.
            model.ExecuteCommand(new DynamoModel.ForceRunCancelCommand(false, true));
            return true;
        }
        #endregion
    }
}
