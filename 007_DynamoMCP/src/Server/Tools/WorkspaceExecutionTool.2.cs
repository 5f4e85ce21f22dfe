/*
 * Exposes Dynamo workspace operations as MCP tools: opening, inserting, running and inspecting
 * graphs by path or inline JSON, cancelling runs, run mode, new and save, warnings, output values
 * and auto layout. Most tools hand their work to PlayerHost.RunAction and block on its Result.
 * Inside, they check the Dynamo model state, record an analytics event, and call
 * WorkspaceExecutionInternals or DynamoToolHelper. The run tools instead build a RunGraph request
 * and pass a delegate to RunTrackedGraph. The tools share the open workspace and its run mode:
 * run_workspace may switch the mode back after a successful, non-stale run. Every tool converts
 * its response object to a string before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using Dynamo.Logging;
using DynamoPlayer;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// Thin MCP adapter for workspace execution tools. Business logic lives in
    ///   Dynamo.MCP.Tools.WorkspaceExecutionInternals
    /// </summary>
    [McpServerToolType]
    public sealed class WorkspaceExecutionTool
    {
        /// <summary>
        /// Opens a graph from a file path for editing (forced Manual mode by default).
        /// </summary>
        [McpServerTool(Name = "edit_graph_from_path", ReadOnly = false, Destructive=false, Idempotent=false, OpenWorld=false)]
        [Description("Open the graph In Dynamo from the given path in order to be able to edit it. This will just open the graph in Dynamo without running it. Use this at any time when it is requested for a graph with a valid path to be edited. By default the graph opens in Manual run mode for stability; set preserveRunMode=true to open it in its saved run mode (Manual/Automatic/Periodic) instead. Pass preserveRunMode=true when opening the user's own graph, so their saved mode is kept (it is written back if they save); keep the default for samples and example graphs. The response reports 'runMode' (mode now in effect) and 'previousRunMode' (when the open forced Manual, the mode the .dyn was saved with); a successful run_workspace then switches the graph back to previousRunMode.")]

        public static string EditGraphFromPath(
            [Description("Full path to a .dyn/.dyf file to open for editing.")]
            string graphPath,
            [Description("When true, open the graph in its saved run mode (Manual/Automatic/Periodic) instead of forcing Manual. Default false forces Manual run mode.")]
            bool preserveRunMode = false)
        {
            // Every step below, including path normalisation and the blocking RunAction call, is
            // inside this try, so any exception becomes a failed WorkspaceEditResponse rather than
            // escaping the tool.
            try
            {
                // Empty or whitespace-only paths are rejected before Dynamo is touched; the
                // message echoes the raw argument, so it shows an empty or null path.
                if (string.IsNullOrWhiteSpace(graphPath))
                    return (string)new WorkspaceEditResponse(false, $"Error editing workspace from path {graphPath} : Graph path is required.");

                // Trimming comes first so surrounding spaces do not end up in the resolved name; a
                // relative path such as "graphs\a.dyn" is resolved against the process working
                // directory, and a malformed path throws into the catch below.
                var fullPath = Path.GetFullPath(graphPath.Trim());
                // The existence check runs on the calling thread, so a missing file fails fast
                // without queuing work on the host; the message reports the path as given, not the
                // resolved one.
                if (!File.Exists(fullPath))
                    return (string)new WorkspaceEditResponse(false, $"Error editing workspace from path {graphPath} : File not found.");

                // Model access is marshalled through PlayerHost.RunAction; reading Result blocks
                // until the lambda has returned its string, so the tool stays synchronous.
                return DynamoToolHelper.PlayerHost.RunAction(() =>
                {
                    // Opening a graph for editing requires the StartedUI state, whereas the
                    // read-only and cancel tools below check StartedUIless.
                    if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string validationError))
                        return (string)new WorkspaceEditResponse(false, validationError);

                    // Analytics is recorded only after the state check passes, so calls rejected
                    // for model state are not counted.
                    Analytics.TrackEvent(Actions.Custom, "MCP", "edit_graph_from_path", 1);

                    // The resolved absolute path is handed on, and preserveRunMode is forwarded
                    // unchanged; whether the run mode is forced is decided in the internal method.
                    return WorkspaceExecutionInternals.EditGraphFromPathInternal(fullPath, preserveRunMode);
                }).Result;
            }
            catch (Exception ex)
            {
                // The message uses the original argument, so the caller sees the path exactly as
                // they sent it alongside the exception text.
                return (string)new WorkspaceEditResponse(false, $"Error editing workspace from path {graphPath} : {ex.Message}");
            }
        }

        /// <summary>
        /// Inserts (merges) a DYN/DYF graph from a path into the current workspace without changing the current workspace path.
        /// </summary>
        [McpServerTool(Name = "insert_graph_from_path", ReadOnly = false, Destructive=false, Idempotent=false, OpenWorld=false)]
        [Description("Insert (merge) a .dyn/.dyf graph from the given path INTO the current Dynamo workspace, without changing the current workspace's file. Use this to drop a node-help example graph into the user's active workspace: an untitled/new workspace stays untitled (the next save prompts Save As), and a workspace already backed by a file keeps that file (a save writes there). Prefer this over edit_graph_from_path for node-help example graphs -- edit_graph_from_path replaces the workspace with the file itself, and example graphs live in a shared install folder. Inserted nodes receive fresh ids, so the same example can be inserted more than once. Does not run the graph.")]

        public static string InsertGraphFromPath(
            [Description("Full path to a .dyn/.dyf file to insert into the current workspace (e.g. a node-help exampleGraphPath).")]
            string graphPath)
        {
            // The same guard pattern as the edit tool applies: argument checks, then host work,
            // all under one try so failures come back as a failed WorkspaceEditResponse.
            try
            {
                // Unlike the edit tool, this message does not interpolate the empty argument and
                // simply names the missing parameter.
                if (string.IsNullOrWhiteSpace(graphPath))
                    return (string)new WorkspaceEditResponse(false, "Error inserting graph: graphPath is required.");

                // Surrounding whitespace is trimmed before resolution; relative paths resolve
                // against the working directory and invalid ones throw into the catch.
                var fullPath = Path.GetFullPath(graphPath.Trim());
                // The file is checked before the host is involved, so a bad path never reaches the
                // merge logic.
                if (!File.Exists(fullPath))
                    return (string)new WorkspaceEditResponse(false, $"Error inserting graph from path {graphPath} : File not found.");

                // The merge touches the open workspace, so it runs inside RunAction, and the call
                // blocks on Result until it finishes.
                return DynamoToolHelper.PlayerHost.RunAction(() =>
                {
                    // Inserting needs the StartedUI state, the same requirement as opening a graph
                    // for editing.
                    if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string validationError))
                        return (string)new WorkspaceEditResponse(false, validationError);

                    // The event is counted after validation and before the merge, so a merge that
                    // later fails is still counted.
                    Analytics.TrackEvent(Actions.Custom, "MCP", "insert_graph_from_path", 1);

                    // The merge itself, including what happens to the current workspace file path
                    // and the node ids, is handled by InsertGraphFromPathInternal.
                    return WorkspaceExecutionInternals.InsertGraphFromPathInternal(fullPath);
                }).Result;
            }
            catch (Exception ex)
            {
                // Any exception from path resolution or from the host call is reported with the
                // caller's original path.
                return (string)new WorkspaceEditResponse(false, $"Error inserting graph from path {graphPath} : {ex.Message}");
            }
        }

        /// <summary>
        /// Executes (runs) a graph from a file path with optional input overrides and returns results.
        /// </summary>
        [McpServerTool(Name = "run_graph_from_path", ReadOnly = false, Destructive=false, Idempotent=false, OpenWorld=false)]
        [Description("Execute the graph from the given input path to compute all node values. This triggers the execution engine to evaluate all nodes in the workspace and update their output values. Use this at any time when it is requested with a valid graph path to see the computed results. Optionally provide inputs as a JSON array of {nodeId, value} objects to override graph input values. For geometry/complex inputs, pass a JSON string with $typeid (see schemas://dynamo-types resource).")]

        public static string RunGraphFromPath(
            [Description("Full path to a .dyn/.dyf file.")]
            string graphPath,
            [Description("Optional JSON array of input overrides. Each element: {\"nodeId\": \"<guid>\", \"value\": \"<string-or-json>\"}. For geometry types, pass the $typeid JSON as a string value (e.g. \"{\\\"x\\\":1,\\\"y\\\":2,\\\"z\\\":3,\\\"$typeid\\\":\\\"autodesk.math:point3d-1.0.0\\\"}\"). Use get_graph_info_from_path to discover input node IDs and their expected schemas.")]
            string? inputs = null)
        {
            // One flag drives two choices: whether inputs are parsed and applied, and which
            // success message is reported; a whitespace-only string counts as no inputs.
            var hasInputs = !string.IsNullOrWhiteSpace(inputs);

            // The result flags ask for issues, status, inputs, outputs and metadata but not
            // Dependencies, unlike the graph-info tools; the path is passed unresolved, and
            // ForceReopen is set on the target.
            var body = new RunGraph
            {
                Target = new PathGraphTarget { Path = graphPath, ForceReopen = true },
                IgnoreInputs = !hasInputs, // Use defaults when no inputs provided
                ResultData = new GraphInfoOptions { Issues = true, Status = true, Inputs = true, Outputs = true, Metadata = true }
            };

            // Parsing happens before any run, so malformed inputs return an error without
            // executing the graph.
            if (hasInputs)
            {
                // Parse failures are caught here because they are the caller's mistake and get a
                // tailored message with the expected format.
                try
                {
                    // The null-forgiving operator is sound here because hasInputs is true only for
                    // a non-null, non-blank string.
                    body.Inputs = WorkspaceExecutionInternals.ParseInputs(inputs!);
                }
                catch (Exception ex)
                {
                    // The doubled braces in the interpolated string print as single braces, so the
                    // message ends with a literal example such as {"nodeId": "<guid>", "value":
                    // "<string>"}.
                    return (string)new WorkspaceRunResponse(false, $"Error parsing inputs: {ex.Message}. Expected JSON array of {{\"nodeId\": \"<guid>\", \"value\": \"<string>\"}}.");
                }
            }

            // RunTrackedGraph receives the run as a delegate together with a success message and
            // an error prefix; the delegate blocks on PostGraphRun. This tool has no state check
            // and no RunAction, because the player controller is called directly.
            var response = WorkspaceExecutionInternals.RunTrackedGraph(
                () => DynamoToolHelper.PlayerController.PostGraphRun(body).Result,
                hasInputs ? "Workspace from path execution completed with custom inputs" : "Workspace from path execution completed",
                $"Error running workspace from path {graphPath} : ");

            // The event is recorded after the run returns, whether or not it succeeded; parse
            // failures return earlier and are not counted.
            Analytics.TrackEvent(Actions.Custom, "MCP", "run_graph_from_path", 1);
            // The explicit cast relies on a conversion operator defined on the response type to
            // produce the JSON text returned to the client.
            return (string)response;
        }

        /// <summary>
        /// Executes (runs) a graph from inline DYN JSON content with optional input overrides and returns results.
        /// </summary>
        [McpServerTool(Name = "run_graph_from_json", ReadOnly = false, Destructive=false, Idempotent=false, OpenWorld=false)]
        [Description("Execute a graph supplied inline as a serialized .dyn JSON string (Dynamo workspace JSON, no file on disk) to compute all node values. This triggers the execution engine to evaluate all nodes in the graph and update their output values. Use this when the graph content is available as JSON rather than a file path (see run_graph_from_path for the file-based variant). Optionally provide inputs as a JSON array of {nodeId, value} objects to override graph input values. For geometry/complex inputs, pass a JSON string with $typeid (see schemas://dynamo-types resource).")]

        public static string RunGraphFromJson(
            [Description("The graph as a serialized .dyn JSON string (Dynamo workspace JSON).")]
            string graphJson,
            [Description("Optional JSON array of input overrides. Each element: {\"nodeId\": \"<guid>\", \"value\": \"<string-or-json>\"}. For geometry types, pass the $typeid JSON as a string value (e.g. \"{\\\"x\\\":1,\\\"y\\\":2,\\\"z\\\":3,\\\"$typeid\\\":\\\"autodesk.math:point3d-1.0.0\\\"}\"). Use get_graph_info_from_json to discover input node IDs and their expected schemas.")]
            string? inputs = null)
        {
            // The inline JSON is validated before any request is built, so unparseable content
            // returns the validator's error without reaching the player.
            if (!WorkspaceExecutionInternals.IsValidGraphJson(graphJson, out var jsonError))
            {
                return (string)new WorkspaceRunResponse(false, $"Error running graph from JSON : {jsonError}");
            }

            // As with the path variant, blank inputs mean the graph runs with its own input values
            // and gets the plain success message.
            var hasInputs = !string.IsNullOrWhiteSpace(inputs);

            // The graph travels as raw text in JsonGraphTarget, so no file path is involved and no
            // existence check applies.
            var body = new RunGraph
            {
                Target = new JsonGraphTarget { Contents = graphJson },
                IgnoreInputs = !hasInputs, // Use defaults when no inputs provided
                ResultData = new GraphInfoOptions { Issues = true, Status = true, Inputs = true, Outputs = true, Metadata = true }
            };

            // Input overrides are parsed only when supplied, and a parse failure stops the call
            // before execution.
            if (hasInputs)
            {
                try
                {
                    // hasInputs guarantees inputs is non-null here, which makes the null-forgiving
                    // operator valid.
                    body.Inputs = WorkspaceExecutionInternals.ParseInputs(inputs!);
                }
                catch (Exception ex)
                {
                    // The literal braces in the message come from the doubled braces in the
                    // interpolated string.
                    return (string)new WorkspaceRunResponse(false, $"Error parsing inputs: {ex.Message}. Expected JSON array of {{\"nodeId\": \"<guid>\", \"value\": \"<string>\"}}.");
                }
            }

            // The delegate wraps two steps so that RunTrackedGraph treats them as one tracked unit
            // and handles failure of either one the same way.
            var response = WorkspaceExecutionInternals.RunTrackedGraph(() =>
            {
                // The run result is captured first so the dirty-state reset happens only once the
                // run has returned.
                var graphResult = DynamoToolHelper.PlayerController.PostGraphRun(body).Result;
                // This executes only if PostGraphRun returned; if the run throws, the workspace
                // dirty flag is left as the run set it.
                WorkspaceExecutionInternals.ClearCurrentWorkspaceDirtyState();
                return graphResult;
            },
                hasInputs ? "Graph from JSON execution completed with custom inputs" : "Graph from JSON execution completed",
                "Error running graph from JSON : ");

            // The event is counted after the tracked run regardless of its outcome, but not when
            // JSON validation or input parsing failed earlier.
            Analytics.TrackEvent(Actions.Custom, "MCP", "run_graph_from_json", 1);
            // The response type's conversion operator produces the returned string.
            return (string)response;
        }

        /// <summary>
        /// Gets graph-info for a graph at a path using Dynamo Player graph-info support.
        /// </summary>
        [McpServerTool(Name = "get_graph_info_from_path", ReadOnly = true, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description("Get Dynamo Player graph-info (metadata/inputs/outputs) for a graph at the given path without running it.")]
        public static string GetGraphInfoFromPath(
            [Description("Full path to a .dyn/.dyf file.")]
            string graphPath)
        {
            // Graph-info requests also ask for Dependencies, which the run requests leave out;
            // ForceReopen is set on this target as in run_graph_from_path.
            var request = new GraphInfoRequest
            {
                Target = new PathGraphTarget { Path = graphPath, ForceReopen = true },
                Data = new GraphInfoOptions { Issues = true, Status = true, Inputs = true, Outputs = true, Metadata = true, Dependencies = true }
            };

            // Both the player call and the schema building are guarded, so a failure in either
            // yields a failed WorkspaceGraphInfoResponse with no info attached.
            try
            {
                // Blocking on Result keeps the tool synchronous; this path goes straight to the
                // player controller without RunAction or a state check.
                var info = DynamoToolHelper.PlayerController.GetGraphInfo(request).Result;
                // The event is recorded once info has been retrieved and before schemas are built,
                // so a later schema failure is still counted.
                Analytics.TrackEvent(Actions.Custom, "MCP", "get_graph_info_from_path", 1);

                // Per-input schemas are derived from the retrieved info and returned alongside it,
                // giving callers the shapes to use when sending input overrides.
                var inputSchemas = WorkspaceExecutionInternals.BuildInputSchemas(info);
                var response = new WorkspaceGraphInfoResponse(
                    true,
                    "Graph-info retrieved from Dynamo Player",
                    info,
                    inputSchemas);
                // A success response carries both the raw info and the derived schemas.
                return (string)response;
            }
            catch (Exception ex)
            {
                // The two-argument constructor carries only the success flag and message, so a
                // failure response has no info or schemas.
                return (string)new WorkspaceGraphInfoResponse(
                    false,
                    $"Error getting graph-info from path {graphPath} : {ex.Message}");
            }
        }

        /// <summary>
        /// Gets graph-info for a graph supplied as inline DYN JSON content using Dynamo Player graph-info support.
        /// </summary>
        [McpServerTool(Name = "get_graph_info_from_json", ReadOnly = true, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description("Get Dynamo Player graph-info (metadata/inputs/outputs/issues/status/dependencies) plus per-input JSON schemas for a graph supplied inline as a serialized .dyn JSON string (Dynamo workspace JSON, no file on disk), without running it. Returns the same data as get_graph_info_from_path; use that for the file-based variant.")]
        public static string GetGraphInfoFromJson(
            [Description("The graph as a serialized .dyn JSON string (Dynamo workspace JSON).")]
            string graphJson)
        {
            // Malformed JSON is rejected before the player is asked for anything.
            if (!WorkspaceExecutionInternals.IsValidGraphJson(graphJson, out var jsonError))
            {
                return (string)new WorkspaceGraphInfoResponse(
                        false,
                        $"Error getting graph-info from JSON : {jsonError}");
            }

            // The inline text is the target, and the requested data matches the path variant,
            // Dependencies included.
            var request = new GraphInfoRequest
            {
                Target = new JsonGraphTarget { Contents = graphJson },
                Data = new GraphInfoOptions { Issues = true, Status = true, Inputs = true, Outputs = true, Metadata = true, Dependencies = true }
            };

            // As in the path variant, the player call, dirty-state reset, analytics and schema
            // building all share one error handler.
            try
            {
                // The graph-info read blocks until the player returns.
                var info = DynamoToolHelper.PlayerController.GetGraphInfo(request).Result;
                // The dirty flag is cleared only after a successful info read; if GetGraphInfo
                // throws, this line is skipped.
                WorkspaceExecutionInternals.ClearCurrentWorkspaceDirtyState();
                // Counting happens before schemas are built, so a schema failure does not remove
                // the event.
                Analytics.TrackEvent(Actions.Custom, "MCP", "get_graph_info_from_json", 1);

                // The schemas are built from the same info object that is returned.
                var inputSchemas = WorkspaceExecutionInternals.BuildInputSchemas(info);
                var response = new WorkspaceGraphInfoResponse(
                    true,
                    "Graph-info retrieved from Dynamo Player",
                    info,
                    inputSchemas);
                // The response is converted to its string form for the MCP client.
                return (string)response;
            }
            catch (Exception ex)
            {
                // The failure carries only the exception message, prefixed to identify the JSON
                // variant.
                return (string)new WorkspaceGraphInfoResponse(
                    false,
                    $"Error getting graph-info from JSON : {ex.Message}");
            }
        }

        /// <summary>
        /// Requests stopping of the current graph execution (cooperative).
        /// </summary>
        [McpServerTool(Name = "cancel_run", ReadOnly = false, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description(
            "Stop the current workspace evaluation (run_workspace, run_graph_from_path, run_graph_from_json, or the Run button in Dynamo). " +
            "Requires Dynamo 4.3+ (Core cancel: DYN-10864). Unsupported on older Dynamo — do not use this package there; cancel is not a no-op on 4.2. " +
            "Returns at once; the engine stops after the current instruction or node call. Do not wait for a run tool to finish. " +
            "Always read cancelled: true = stop was sent and later output reads may be potentiallyStale; false = nothing was evaluating. " +
            "Do not tell the user a run was stopped when cancelled is false. A Cancel click in Dynamo's UI is not detected. " +
            "Always read cancellationSupported first. When false, this Dynamo runtime cannot safely cancel runs. ")]
        public static string CancelRun()
        {
            // Support is queried before the state check so that even a state failure reports
            // whether cancellation is available.
            var cancellationSupported = DynamoToolHelper.IsGraphRunCancellationSupported();
            // This check uses StartedUIless, not StartedUI, and unlike most tools it runs on the
            // calling thread rather than inside PlayerHost.RunAction.
            if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out var validationError))
                return (string)new CancelRunResponse(false, validationError, false, cancellationSupported);

            // The event is recorded once the state check passes, including calls that then fail
            // because cancellation is unsupported.
            Analytics.TrackEvent(Actions.Custom, "MCP", "cancel_run", 1);

            // When cancellation is unsupported, the tool returns before any cancel attempt is
            // made.
            if (!cancellationSupported)
                return (string)new CancelRunResponse(false, "Cancel is not supported on this Dynamo version. Use Dynamo 4.3 or later.", false, false);

            // Two helper method groups are passed as delegates, so CancelRunInternal decides from
            // the evaluating check and the cancel attempt what to report.
            return (string)WorkspaceExecutionInternals
                .CancelRunInternal(DynamoToolHelper.TryCancelGraphRun, DynamoToolHelper.IsHomeWorkspaceEvaluating);
        }

        /// <summary>
        /// Sets the Dynamo home workspace run mode.
        /// </summary>
        [McpServerTool(Name = "set_run_mode", ReadOnly = false, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description("Set the current Dynamo home workspace run mode. Valid values: Manual, Automatic (case-insensitive). PREREQUISITE: Dynamo UI is running (view extension) and an open home workspace (.dyn). Custom-node (.dyf) workspaces have no run mode and this tool returns an error. new_workspace and edit_graph_from_path already put the workspace in Manual for a build, and a successful run_workspace switches it back to the previous mode, so you rarely need this. Use it only when the user asks for a mode; calling it cancels that automatic switch-back. Never change the run mode of a graph the user already has open or asked you to open: the mode is saved with their graph. Do not switch to Automatic unless the user asks. Manual: the graph runs only when you call run_workspace. Automatic: with the Dynamo UI up, Dynamo re-evaluates on every change and starts a run immediately when you switch to this mode; run_workspace then returns the current state without triggering another run. Periodic is not settable (timer-driven re-run is not an agent authoring mode); graphs already in Periodic still run via run_workspace. Repeated calls with the same mode succeed with no change (idempotent). Use run_workspace afterwards to inspect computed values; its 'runMode' field reports the mode in effect.")]
        public static string SetRunMode(
            [Description("Target run mode: Manual or Automatic.")]
            string runMode)
        {
            // The lambda returns response objects and the conversion to string is applied to
            // RunAction's Result, so both branches must yield WorkspaceRunModeResponse.
            return (string)DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Changing the run mode requires the StartedUI state.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string validationError))
                    return new WorkspaceRunModeResponse(false, validationError);

                // Only calls that pass the state check are counted.
                Analytics.TrackEvent(Actions.Custom, "MCP", "set_run_mode", 1);

                // The mode text is forwarded unparsed; validation of the value and the handling of
                // repeated identical calls belong to SetRunModeInternal.
                return WorkspaceExecutionInternals.SetRunModeInternal(runMode);
            }).Result;
        }

        /// <summary>
        /// Executes (runs) the workspace and returns results from PostGraphRun.
        /// </summary>
        [McpServerTool(Name = "run_workspace", ReadOnly = false, Destructive=false, Idempotent=false, OpenWorld=false)]
        [Description("Execute/run the current Dynamo workspace to compute all node values. This triggers the execution engine to evaluate all nodes in the workspace and update their output values. Use this after creating or modifying nodes to see the computed results. The detected workspace run mode is reported back in the response 'runMode' field (Manual/Automatic/Periodic): in Manual or Periodic mode the graph is run explicitly (today's behavior) and the message is 'Workspace execution completed'; in Automatic mode the graph already re-evaluates on every change, so the explicit run is skipped to avoid a redundant trigger — the current (already-computed) graph state is returned and the message states that no new run was triggered. In Automatic the returned state already reflects your last edit, so it counts as a run: do not switch the user's graph to Manual to force one (the run mode is saved with their graph). Graphs already in Periodic take the explicit-run path. After building or editing a graph, call this yourself before reporting results; do not ask the user \"Shall I run it?\" (confirm first only when the run writes to the host model or the graph is one you did not build or edit). When the server put the workspace into Manual for a build (new_workspace, create_nodes on an empty canvas, edit_graph_from_path), a successful run switches it back to its previous mode and reports it in 'restoredRunMode'; 'runMode' is the mode the run happened in. A GraphResult is returned in all modes; read node output values via get_node_output_values_shapes / get_node_output_value.")]
        public static string RunWorkspace()
        {
            // One options object is shared by the Automatic-mode read, the run request and the
            // fallback read, so each path returns the same categories of data.
            var resultData = new GraphInfoOptions { Issues = true, Status = true, Inputs = true, Outputs = true, Metadata = true };

            // Without a host, both the block check and mode detection are skipped: runMode stays
            // null, the explicit run path is taken, and the mode is not restored afterwards.
            if (DynamoToolHelper.PlayerHost != null)
            {
                // IsRunBlocked is evaluated on the host; when it returns true, the trust-block
                // response is returned and nothing is run or counted.
                var blocked = DynamoToolHelper.PlayerHost.RunAction(DynamoToolHelper.IsRunBlocked).Result;
                if (blocked)
                    return (string)WorkspaceExecutionInternals.BuildTrustBlockResponse();
            }

            // The mode is read on the host so that the explicit run path and the restore step act
            // on the same reading.
            var runMode = DynamoToolHelper.PlayerHost == null
                ? (global::Dynamo.Models.RunType?)null
                : DynamoToolHelper.PlayerHost.RunAction(() => WorkspaceExecutionInternals.GetCurrentRunMode()).Result;
            // Only Automatic skips the run; Manual, Periodic and a null mode all fall through to
            // the explicit run below.
            if (runMode == global::Dynamo.Models.RunType.Automatic)
            {
                // In this branch the graph is read, not run, and any failure is reported with the
                // detected mode attached.
                try
                {
                    // The current graph is targeted with the shared options, so the returned data
                    // matches what an explicit run would report.
                    var infoRequest = new GraphInfoRequest
                    {
                        Target = new CurrentGraphTarget(),
                        Data = resultData
                    };
                    // This reads the already-computed state; no evaluation is triggered here.
                    var info = DynamoToolHelper.PlayerController.GetGraphInfo(infoRequest).Result;
                    // This branch returns early, so the event below is not reached and each call
                    // is counted exactly once.
                    Analytics.TrackEvent(Actions.Custom, "MCP", "run_workspace", 1);

                    // The console line records that the run was skipped on purpose, not lost.
                    DynamoToolHelper.DynamoConsoleLog(
                        "run_workspace: Run Automatic mode — returning the current graph state without triggering a new run.");

                    // The info is wrapped in a GraphResult so callers receive the same response
                    // shape as from an explicit run.
                    return (string)new WorkspaceRunResponse(true,
                        "Workspace is in Run Automatic mode; returned the current graph state without triggering a new run.",
                        new GraphResult { Info = info })
                    {
                        // runMode has a value here, so this yields "Automatic"; the staleness flag
                        // is still computed, because earlier cancelled runs may have left old
                        // outputs.
                        RunMode = runMode.ToString(),
                        PotentiallyStale = WorkspaceExecutionInternals.AreOutputsPotentiallyStale()
                    };
                }
                catch (Exception ex)
                {
                    // Even on failure, the response reports the mode and staleness, so callers can
                    // tell why no run happened.
                    var modeResponse = new WorkspaceRunResponse(
                        false,
                        $"Error reading workspace state in Run Automatic mode: {ex.Message}");
                    // The mode is set after construction because this constructor takes only the
                    // success flag and message.
                    modeResponse.RunMode = runMode.ToString();
                    // Staleness is checked again here rather than reused, because the successful
                    // path never computed it.
                    modeResponse.PotentiallyStale = WorkspaceExecutionInternals.AreOutputsPotentiallyStale();
                    return (string)modeResponse;
                }
            }

            // The workspace runs with its current input values, since this tool accepts no
            // overrides.
            var body = new RunGraph
            {
                Target = new CurrentGraphTarget(),
                IgnoreInputs = true, // Always ignore inputs for simple run
                ResultData = resultData
            };

            // The run is wrapped in RunTrackedGraph; exceptions the filter below does not match
            // propagate out of the delegate to it.
            var response = WorkspaceExecutionInternals.RunTrackedGraph(
                () =>
                {
                    // The catch is narrowed by a filter, so only exceptions that
                    // WorkspaceExecutionInternals classifies as spurious are swallowed.
                    try
                    {
                        // A normal run result is returned straight to RunTrackedGraph.
                        return DynamoToolHelper.PlayerController.PostGraphRun(body).Result;
                    }
                    catch (Exception ex) when (WorkspaceExecutionInternals.IsSpuriousEvaluationSuccessException(ex))
                    {
                        // Reaching this point means the filter judged the exception spurious and
                        // the evaluation complete, so the outcome is rebuilt from a fresh read
                        // instead of failing the run.
                        DynamoToolHelper.DynamoConsoleLog(
                            "run_workspace: evaluation completed; ignored EvaluationCompletedEventArgs.Error getter throw on success.");
                        // The fallback reads the current graph with the same options the run
                        // requested.
                        var infoRequest = new GraphInfoRequest
                        {
                            Target = new CurrentGraphTarget(),
                            Data = resultData
                        };
                        // This read is unguarded; if it throws, that exception reaches
                        // RunTrackedGraph like any other failure.
                        var info = DynamoToolHelper.PlayerController.GetGraphInfo(infoRequest).Result;
                        // Only Info is filled, matching the shape returned by the Automatic
                        // branch.
                        return new GraphResult { Info = info };
                    }
                },
                "Workspace execution completed",
                "Error running workspace: ");

            // With no host the mode is null and RunMode is left null; otherwise it names the mode
            // the run happened in.
            response.RunMode = runMode?.ToString();

            // Restoring is attempted only after a successful run whose outputs are not flagged
            // stale, and only when a host exists to run it on.
            if (response.Success && !response.PotentiallyStale && DynamoToolHelper.PlayerHost != null)
            {
                // RestoreRunModeAfterRun runs on the host; a null result means nothing was
                // switched back.
                var restored = DynamoToolHelper.PlayerHost.RunAction(() => WorkspaceExecutionInternals.RestoreRunModeAfterRun()).Result;
                // When no mode was restored, RestoredRunMode and RunStatus keep whatever
                // RunTrackedGraph set.
                if (restored != null)
                {
                    // The restored mode is reported separately from RunMode, which still names the
                    // mode the run used.
                    response.RestoredRunMode = restored.ToString();
                    // RunStatus is overwritten with a sentence naming the restored mode, for
                    // example "switched back to Automatic".
                    response.RunStatus = $"The graph ran. Run mode switched back to {restored}, the mode it had before the build.";
                }
            }

            // Counted once per explicit-run call, whether it succeeded or failed; the
            // trust-blocked path returned earlier and is not counted.
            Analytics.TrackEvent(Actions.Custom, "MCP", "run_workspace", 1);

            // The response is converted to its string form for the MCP client.
            return (string)response;
        }

        /// <summary>
        /// Creates a new, empty Dynamo workspace (equivalent to File → New), or reuses
        /// the current one when it is already empty.
        /// </summary>
        [McpServerTool(Name = "new_workspace", ReadOnly = false, Destructive=true, Idempotent=false, OpenWorld=false)]
        [Description("Create a new, empty Dynamo workspace (equivalent to File → New). If the current workspace is already empty, it is reused as-is without resetting. IMPORTANT: Returns an error if the current workspace has unsaved changes — ask the user to save (use save_workspace) or discard changes in Dynamo first, then retry. The workspace is put into Manual run mode (new or reused) so the build does not re-run the graph after every edit; nothing runs until you call run_workspace. The response reports 'runMode' and 'previousRunMode' (for a new canvas, Dynamo's Default Run Settings); a successful run_workspace switches the workspace back to previousRunMode, so the build ends in the user's mode. Returns a workspace summary confirming the canvas is empty.")]

        public static string NewWorkspace()
        {
            // All of the work, including the state check, runs on the host, and the call blocks
            // until the internal method returns its string.
            return DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Creating or reusing a workspace requires the StartedUI state.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string validationError))
                    return (string)new WorkspaceResponse(false, validationError);

                // Calls rejected by the state check are not counted.
                Analytics.TrackEvent(Actions.Custom, "MCP", "new_workspace", 1);

                // The internal method handles unsaved-change refusal, reuse of an empty canvas and
                // the forced run mode.
                return WorkspaceExecutionInternals.NewWorkspaceInternal();
            }).Result;
        }

        /// <summary>
        /// Retrieves warning/error nodes in the current Dynamo workspace.
        /// </summary>
        [McpServerTool(Name = "get_workspace_warnings", ReadOnly = true, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description("Review warning and error nodes in the current Dynamo workspace. Returns problematic node IDs/names, severity, the actual Dynamo warning/error message text, whether user input is likely needed, and suggested next actions to resolve issues. PREREQUISITE: call `run_workspace` first — warning/error text is only populated after the graph executes. This tool is read-only and does NOT fix issues itself; use the returned messages and suggestedActions to drive `set_node_value` / `connect_nodes` / `create_nodes`, then re-run and call this again to verify.")]

        public static string GetWorkspaceWarnings(
            [Description("Include nodes in Error state in addition to Warning state. Default: true.")]
            bool includeErrors = true)
        {
            // The warnings scan runs on the host, where the workspace nodes are read.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Reading warnings only requires StartedUIless, not the UI state the editing tools
                // need.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string validationError))
                    return (string)new WorkspaceWarningsResponse(false, validationError);

                // The event is recorded after the state check, before the scan.
                Analytics.TrackEvent(Actions.Custom, "MCP", "get_workspace_warnings", 1);

                // With includeErrors false, nodes in Error state are excluded and only warnings
                // are reported, as decided inside the internal method.
                return WorkspaceExecutionInternals.GetWorkspaceWarningsInternal(includeErrors);
            }).Result;

            // The lambda already produced the final string, so no conversion is needed here.
            return result;
        }

        /// <summary>
        /// Saves the current workspace to a file.
        /// </summary>
        [McpServerTool(Name = "save_workspace", ReadOnly = false, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description(@"Save the current workspace to a file.

            PREREQUISITES (ALL REQUIRED):
            1. Call 'get_workspace_info' to check if workspace has been saved before and understand workspace content (use options to reduce payload when needed)
            2. Call 'set_workspace_description' with isUserRequest=false to update Tool Description
            3. If filename is not provided or is empty, generate filename from workspace analysis (GraphDescription, ToolDescription, nodes)
            4. Call 'save_workspace' with generated filename (directory defaults to Documents/Dynamo if not provided)

            BEHAVIOR:
            - No parameters: Uses existing file path, or Documents/Dynamo/Untitled.dyn if never saved
            - Filename only: Saves to existing directory (if saved before) or Documents/Dynamo
            - Filename + directory: Saves to specified location
            - Creates directory if it doesn't exist
            - For new saves or when a custom filename is provided, automatically appends date and timestamp to filename (format: yyyyMMdd_HHmmss) to ensure uniqueness
            - Re-saving an existing file without providing a filename will overwrite in place (no timestamp appended)
            - directory must be an absolute path; the aliases 'Desktop' and 'Documents' (optionally with sub-folders) are resolved to the user's real folders. A relative directory is rejected — it would save the graph under the host application's working directory and drop it from Dynamo's Recent Files
            - The absolute path actually written is returned in result.filePath; report that path to the user")]
        public static string SaveWorkspace(
            [Description("Optional: Filename to save as (without path). Generate appropriate filename based on workspace analysis from get_workspace_info. Should not include directory path.")]
            string? filename = null,
            [Description("Optional: Absolute directory path to save the file to, or one of the aliases 'Desktop' / 'Documents' (optionally with sub-folders, e.g. 'Desktop/Graphs'). If not provided, uses existing file's directory (if workspace was saved before) or defaults to Documents/Dynamo folder. Relative paths are rejected.")]
            string? directory = null)
        {
            // Saving runs on the host and blocks until the file operation returns its response
            // string.
            return DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Saving requires the StartedUI state.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string validationError))
                    return (string)new WorkspaceResponse(false, validationError);

                // Calls rejected by the state check are not counted.
                Analytics.TrackEvent(Actions.Custom, "MCP", "save_workspace", 1);

                // Both arguments may be null and are forwarded unchanged; defaults, aliases and
                // timestamped names are resolved in SaveWorkspaceInternal.
                return WorkspaceExecutionInternals.SaveWorkspaceInternal(filename, directory);
            }).Result;
        }

        /// <summary>
        /// Retrieves workspace node output values as structural shapes (counts/dimensions/patterns),
        /// optionally scoping the shape to a single node to reduce context usage.
        /// </summary>
        [McpServerTool(Name = "get_node_output_values_shapes", ReadOnly = true, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description(@"Primary tool to read node output values: returns an adaptive structure (shape/summary) for outputs.
            This reports a node's COMPUTED OUTPUT and requires a prior 'run_workspace'. For the value a node is SET TO -- a dropdown selection, a Number/String value, a Code Block's text -- use 'get_node_value', which needs no run.
            PREREQUISITES: Workspace open; run the graph first when you need up-to-date results.
            FRESHNESS: The response always includes potentiallyStale. If it is true, a previous MCP run was cancelled and these values may be leftovers — do not treat them as fresh until a later run_workspace / run_graph_from_path / run_graph_from_json completes without cancel.
            BEST PRACTICES: Call this first for any node or the full workspace. Large outputs may be truncated or summarized in the shape.
            PAGINATION: If a node's output is too large to fully represent in the shape (many elements), use `get_node_output_value` for that single node only — call it repeatedly with increasing pageNumber to paginate through the full value.")]
        public static string GetNodeOutputValuesShape(
            [Description("Optional: node GUID to scope to one node; if omitted, returns output shapes for all nodes.")]
            string? nodeId = null)
        {
            // The shape read runs on the host, where node values are available.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Reading values requires only StartedUIless.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string validationError))
                    return (string)new NodeOutputValuesResponse(false, validationError);

                // Counting happens after the state check.
                Analytics.TrackEvent(Actions.Custom, "MCP", "get_node_output_values_shapes", 1);

                // A null nodeId means all nodes; pageNumber -1 reaches GetNodeOutputValues only
                // from here, because the single-node tool rejects negative pages itself.
                return WorkspaceExecutionInternals.GetNodeOutputValues(nodeId, shapeOnly: true, pageNumber: -1);
            }).Result;

            return result;
        }

        /// <summary>
        /// Returns the full output value for one specific node (one API page per call), including
        /// pagination metadata when the value is split across multiple pages.
        /// </summary>
        [McpServerTool(Name = "get_node_output_value", ReadOnly = true, Destructive=false, Idempotent=true, OpenWorld=false)]
        [Description(@"Read the full output value for one node, one page at a time. Use only when `get_node_output_values_shapes` shows (or you know, or when the user asks specifically) the value is too large to fit in the shape.
            CONSTRAINTS: Requires a single node GUID — do not use for whole-workspace queries.
            FRESHNESS: The response always includes potentiallyStale. If it is true, a previous MCP run was cancelled and these values may be leftovers — do not treat them as fresh until a later MCP run completes without cancel.
            PAGINATION: Call with pageNumber 0, then 1, 2, … as needed. The response field `totalPages` (on the root object) is set only when you request the first page (pageNumber 0); use it to know how many pages exist before fetching later pages.
            PREREQUISITES: Same as shape tool — workspace open and graph run if needed.
            This reports a node's COMPUTED OUTPUT. For the value a node is SET TO (a dropdown selection, a Number/String value, a Code Block's text) use 'get_node_value', which needs no run.")]
        public static string GetNodeOutputValue(
            [Required]
            [MinLength(1)]
            [Description("GUID of the node to read (required).")]
            string nodeId,
            [Description("Zero-based page index. Default 0. The response's top-level totalPages is only set when this is 0 (first page).")]
            int pageNumber = 0)
        {
            // The full-value read runs on the host and returns the internal method's string
            // unchanged.
            var result = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // The state check comes before page validation, so an invalid page in a bad state
                // reports the state error.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out string validationError))
                    return (string)new NodeOutputValuesResponse(false, validationError);

                // Negative pages are refused before counting, for example pageNumber -2 returns a
                // failure and records no event.
                if (pageNumber < 0)
                    return (string)new NodeOutputValuesResponse(false, "Invalid pageNumber: must be 0 or greater");

                // Only calls that pass both checks are counted.
                Analytics.TrackEvent(Actions.Custom, "MCP", "get_node_output_value", 1);

                // shapeOnly false selects the full value, and the zero-based page index is passed
                // through unchanged.
                return WorkspaceExecutionInternals.GetNodeOutputValues(nodeId, shapeOnly: false, pageNumber: pageNumber);
            }).Result;

            // The string produced on the host is returned as is.
            return result;
        }

        /// <summary>
        /// Auto-arranges nodes in the current workspace using the built-in Dynamo graph auto layout
        /// and returns metrics describing the resulting layout (nodes moved, overlaps, bounding box).
        /// </summary>
        [McpServerTool(Name = "auto_layout_workspace", ReadOnly = false, Destructive=false, Idempotent=false, OpenWorld=false)]
        [Description("Auto-arrange nodes in the current Dynamo workspace using the built-in graph auto layout. Returns metrics describing the result: nodesMoved (count of in-scope nodes whose positions changed), overlapCount (pairs of overlapping node bounding boxes; -1 when not computed because the workspace contains more than 200 nodes), and boundingBox (the canvas extent covered by all nodes after layout). Pass horizontalSpacing/verticalSpacing >= 300 to keep nodes from overlapping when spacing is tight. Use resetPositions=true to snap nodes to (0,0) before layout for a deterministic clean-up; combine with nodeIds to tidy a freshly added subset without disturbing the rest of the canvas.")]
        public static string AutoLayoutWorkspace(
            [Description("When true, snap in-scope nodes to (0, 0) before invoking the layout algorithm. Recommended after batch node creation. Default: false.")]
            bool resetPositions = false,
            [Description("Optional horizontal node spacing override (canvas units). Values >= 300 are recommended to avoid overlap. Ignored with a warning if the underlying Dynamo field is read-only.")]
            double? horizontalSpacing = null,
            [Description("Optional vertical node spacing override (canvas units). Values >= 300 are recommended to avoid overlap. Ignored with a warning if the underlying Dynamo field is read-only.")]
            double? verticalSpacing = null,
            [Description("Optional list of node GUIDs to scope the layout to a subset. When omitted, the entire workspace is laid out. Unknown IDs are reported as warnings but do not fail the call.")]
            List<string>? nodeIds = null)
        {
            // The lambda returns AutoLayoutResponse objects, and the single conversion to string
            // happens after Result.
            var envelope = DynamoToolHelper.PlayerHost.RunAction(() =>
            {
                // Layout needs the StartedUI state; this failure path does not go through the try
                // below.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out string validationError))
                    return new AutoLayoutResponse(false, validationError);

                // The try sits inside the lambda, so a layout exception becomes a failed
                // AutoLayoutResponse on the host rather than surfacing through Result.
                try
                {
                    // The event is counted before the layout runs, so a failed layout is still
                    // counted.
                    Analytics.TrackEvent(Actions.Custom, "MCP", "auto_layout_workspace", 1);
                    // All four arguments are forwarded as received; null spacing means no override
                    // and null nodeIds means the whole workspace.
                    var response = DynamoToolHelper.ExecuteAutoLayout(resetPositions, horizontalSpacing, verticalSpacing, nodeIds);
                    return response;
                }
                catch (Exception ex)
                {
                    // The message prefix tells layout failures apart from state-validation
                    // failures.
                    return new AutoLayoutResponse(false, $"Auto layout failed: {ex.Message}");
                }
            }).Result;

            // The response type's conversion operator produces the returned JSON text.
            return (string)envelope;
        }
    }
}
