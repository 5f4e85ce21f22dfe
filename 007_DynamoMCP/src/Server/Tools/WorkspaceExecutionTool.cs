/*
 * Exposes Dynamo graph operations as MCP tools: opening or merging graph files, running graphs
 * from a path, inline JSON or the current workspace, reading graph info and node outputs,
 * cancelling runs, setting run mode, saving and auto layout. Most tools follow one pattern: check
 * that the Dynamo model is in the required state with DynamoToolHelper.IsDynamoStateValid, record
 * an analytics event, delegate the real work to WorkspaceExecutionInternals or a related internals
 * class, and return the response object's ToString text. Work on the model runs inside
 * DynamoToolHelper.RunAction. Player-based tools build RunGraph or GraphInfoRequest bodies and
 * send them through RunPlayerCall to PlayerController. Run mode is shared state across the tools:
 * opening or creating a workspace can force Manual, and a successful, non-stale run_workspace asks
 * RestoreRunModeAfterRun to switch it back.
 */
using DynamoPlayer;
using Dynamo.Logging;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using ModelContextProtocol.Server;
using Dynamo.Models;
using static Dynamo.Models.DynamoModel;


namespace Dynamo.MCP.Server.Tools;

/// <summary>
/// Provides tools for executing workspace operations such as running graphs.
/// </summary>
[McpServerToolType]
public sealed class WorkspaceExecutionTool
{
    /// <summary>
    /// Checks the path on the calling thread first, so a missing or blank path fails without
    /// touching Dynamo. Only then does it enter RunAction, where the model state is checked and the
    /// open is delegated. The result string comes back through RunAction's Result. When
    /// preserveRunMode is false, the internals open the graph in Manual and report the saved mode
    /// as previousRunMode.
    /// </summary>
    [McpServerTool(Name = "edit_graph_from_path", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Open the graph In Dynamo from the given path in order to be able to edit it. This will just open the graph in Dynamo without running it. Use this at any time when it is requested for a graph with a valid path to be edited. By default the graph opens in Manual run mode for stability; set preserveRunMode=true to open it in its saved run mode (Manual/Automatic/Periodic) instead. Pass preserveRunMode=true when opening the user's own graph, so their saved mode is kept (it is written back if they save); keep the default for samples and example graphs. The response reports 'runMode' (mode now in effect) and 'previousRunMode' (when the open forced Manual, the mode the .dyn was saved with); a successful run_workspace then switches the graph back to previousRunMode.")]
    public static string EditGraphFromPath(
        [Description("Full path to a .dyn/.dyf file to open for editing.")] string graphPath,
        [Description("When true, open the graph in its saved run mode (Manual/Automatic/Periodic) instead of forcing Manual. Default false forces Manual run mode.")] bool preserveRunMode = false)
    {
        try
        {
            // Null, empty and whitespace-only paths stop here. The message interpolates the raw
            // argument, so a null path shows as an empty gap in the text.
            if (string.IsNullOrWhiteSpace(graphPath))
            {
                return new WorkspaceEditResponse(false, $"Error editing workspace from path {graphPath} : Graph path is required.").ToString();
            }

            // Trim removes stray spaces before resolution. GetFullPath resolves a relative path
            // against the process's current directory, so "graphs\a.dyn" with a current directory
            // of C:\work becomes C:\work\graphs\a.dyn. GetFullPath throws on malformed paths, and
            // the catch below turns that into a failure response.
            string fullPath = Path.GetFullPath(graphPath.Trim());
            // File.Exists is false for directories and for paths the process cannot read, so both
            // are reported as "File not found".
            if (!File.Exists(fullPath))
            {
                return new WorkspaceEditResponse(false, $"Error editing workspace from path {graphPath} : File not found.").ToString();
            }

            // The state check and the open both run inside the action, so the check sees the model
            // exactly as the open will find it.
            var result = DynamoToolHelper.RunAction(() =>
            {
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModelState.StartedUIless, true, out var stateError))
                {
                    return new WorkspaceEditResponse(false, stateError).ToString();
                }
                // Analytics is recorded only after the state check passes, so rejected calls leave
                // no event.
                Analytics.TrackEvent(Actions.Click, "MCP", "edit_graph_from_path");
                // The already-resolved full path is passed on, not the raw argument, so the
                // internals never see leading or trailing spaces or relative segments.
                return WorkspaceExecutionInternals.EditGraphFromPathInternal(fullPath, preserveRunMode);
            }).Result;

            return result;
        }
        catch (Exception ex)
        {
            // This catches path-resolution errors and any exception surfacing from the RunAction
            // result. Both become an unsuccessful WorkspaceEditResponse instead of an exception
            // thrown to the MCP caller.
            return new WorkspaceEditResponse(false, $"Error editing workspace from path {graphPath} : {ex.Message}").ToString();
        }
    }

    /// <summary>
    /// Uses the same guard sequence as EditGraphFromPath, but has no run-mode parameter. Merging
    /// into the open workspace is left to InsertGraphFromPathInternal, which receives only the
    /// resolved full path.
    /// </summary>
    [McpServerTool(Name = "insert_graph_from_path", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Insert (merge) a .dyn/.dyf graph from the given path INTO the current Dynamo workspace, without changing the current workspace's file. Use this to drop a node-help example graph into the user's active workspace: an untitled/new workspace stays untitled (the next save prompts Save As), and a workspace already backed by a file keeps that file (a save writes there). Prefer this over edit_graph_from_path for node-help example graphs -- edit_graph_from_path replaces the workspace with the file itself, and example graphs live in a shared install folder. Inserted nodes receive fresh ids, so the same example can be inserted more than once. Does not run the graph.")]
    public static string InsertGraphFromPath(
        [Description("Full path to a .dyn/.dyf file to insert into the current workspace (e.g. a node-help exampleGraphPath).")] string graphPath)
    {
        try
        {
            // The blank-path message omits the path itself, unlike the other error messages in
            // this method.
            if (string.IsNullOrWhiteSpace(graphPath))
            {
                return new WorkspaceEditResponse(false, "Error inserting graph: graphPath is required.").ToString();
            }

            // Relative paths resolve against the process current directory, exactly as in
            // EditGraphFromPath.
            string fullPath = Path.GetFullPath(graphPath.Trim());
            if (!File.Exists(fullPath))
            {
                return new WorkspaceEditResponse(false, $"Error inserting graph from path {graphPath} : File not found.").ToString();
            }

            var result = DynamoToolHelper.RunAction(() =>
            {
                // The required state is StartedUIless, so inserting works without the Dynamo UI,
                // just as editing does.
                if (!DynamoToolHelper.IsDynamoStateValid(DynamoModelState.StartedUIless, true, out var stateError))
                {
                    return new WorkspaceEditResponse(false, stateError).ToString();
                }
                Analytics.TrackEvent(Actions.Click, "MCP", "insert_graph_from_path");
                // The inserted graph's file path is passed only as the source. What happens to the
                // current workspace's own file is decided inside InsertGraphFromPathInternal.
                return WorkspaceExecutionInternals.InsertGraphFromPathInternal(fullPath);
            }).Result;

            return result;
        }
        catch (Exception ex)
        {
            // Any exception from path resolution or the action becomes a failed
            // WorkspaceEditResponse that carries the original graphPath text.
            return new WorkspaceEditResponse(false, $"Error inserting graph from path {graphPath} : {ex.Message}").ToString();
        }
    }
    
    
    /// <summary>
    /// Runs a file through Dynamo Player rather than through RunAction. It builds a RunGraph
    /// request that targets the path with ForceReopen set, optionally attaches parsed input
    /// overrides, and hands the player call to RunTrackedGraph as a delegate along with a success
    /// message and an error prefix. Path existence is not checked here. A bad path surfaces as
    /// whatever the player call reports.
    /// </summary>
    [McpServerTool(Name = "run_graph_from_path", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Execute the graph from the given input path to compute all node values. This triggers the execution engine to evaluate all nodes in the workspace and update their output values. Use this at any time when it is requested with a valid graph path to see the computed results. Optionally provide inputs as a JSON array of {nodeId, value} objects to override graph input values. For geometry/complex inputs, pass a JSON string with $typeid (see schemas://dynamo-types resource).")]
    public static string RunGraphFromPath(
        [Description("Full path to a .dyn/.dyf file.")] string graphPath,
        [Description("Optional JSON array of input overrides. Each element: {\"nodeId\": \"<guid>\", \"value\": \"<string-or-json>\"}. For geometry types, pass the $typeid JSON as a string value (e.g. \"{\\\"x\\\":1,\\\"y\\\":2,\\\"z\\\":3,\\\"$typeid\\\":\\\"autodesk.math:point3d-1.0.0\\\"}\"). Use get_graph_info_from_path to discover input node IDs and their expected schemas.")] string? inputs = null)
    {
        // Called before any validation, so even a call with bad inputs has already announced that
        // Dynamo may be started on demand.
        DynamoToolHelper.DeclareStartsDynamoOnDemand();
        // Whitespace-only inputs count as no inputs. For example, inputs = "   " gives
        // hasCustomInputs false, IgnoreInputs true, and ParseInputs is never called.
        bool hasCustomInputs = !string.IsNullOrWhiteSpace(inputs);

        // ResultData asks for metadata, issues, status, inputs and outputs, but not Dependencies,
        // which only the graph-info tools request. IgnoreInputs is true whenever no overrides are
        // given.
        var body = new RunGraph
        {
            Target = new PathGraphTarget { Path = graphPath, ForceReopen = true },
            IgnoreInputs = !hasCustomInputs,
            ResultData = new DynamoPlayer.GraphInfoOptions { Metadata = true, Issues = true, Status = true, Inputs = true, Outputs = true }
        };

        // Overrides are parsed before the run, so malformed input JSON returns early and the graph
        // is never posted.
        if (hasCustomInputs)
        {
            try
            {
                body.Inputs = WorkspaceExecutionInternals.ParseInputs(inputs);
            }
            catch (Exception ex)
            {
                // The doubled braces in this interpolated string produce literal { and } in the
                // message, so the caller sees the expected element shape verbatim.
                return new WorkspaceRunResponse(false,
                    $"Error parsing inputs: {ex.Message}. Expected JSON array of {{\"nodeId\": \"<guid>\", \"value\": \"<string>\"}}.").ToString();
            }
        }

        // The player call is wrapped in a lambda, so RunTrackedGraph decides when it runs and
        // handles its outcome. The message is chosen from hasCustomInputs, and the error prefix
        // ends in " : " ready for the failure text.
        var response = WorkspaceExecutionInternals.RunTrackedGraph(
            () => DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController.PostGraphRun(body)).Result,
            hasCustomInputs
                ? "Workspace from path execution completed with custom inputs"
                : "Workspace from path execution completed",
            $"Error running workspace from path {graphPath} : ");

        // This event is recorded after the run whatever its outcome, unlike the state-gated tools
        // that record only after validation passes.
        Analytics.TrackEvent(Actions.Click, "MCP", "run_graph_from_path");
        return response.ToString();
    }

    /// <summary>
    /// This is the inline-JSON counterpart of RunGraphFromPath. The JSON is validated before any
    /// request is built, the target is a JsonGraphTarget with no reopen flag, and the current
    /// workspace's dirty state is cleared after the player call returns.
    /// </summary>
    [McpServerTool(Name = "run_graph_from_json", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Execute a graph supplied inline as a serialized .dyn JSON string (Dynamo workspace JSON, no file on disk) to compute all node values. This triggers the execution engine to evaluate all nodes in the graph and update their output values. Use this when the graph content is available as JSON rather than a file path (see run_graph_from_path for the file-based variant). Optionally provide inputs as a JSON array of {nodeId, value} objects to override graph input values. For geometry/complex inputs, pass a JSON string with $typeid (see schemas://dynamo-types resource).")]
    public static string RunGraphFromJson(
        [Description("The graph as a serialized .dyn JSON string (Dynamo workspace JSON).")] string graphJson,
        [Description("Optional JSON array of input overrides. Each element: {\"nodeId\": \"<guid>\", \"value\": \"<string-or-json>\"}. For geometry types, pass the $typeid JSON as a string value (e.g. \"{\\\"x\\\":1,\\\"y\\\":2,\\\"z\\\":3,\\\"$typeid\\\":\\\"autodesk.math:point3d-1.0.0\\\"}\"). Use get_graph_info_from_json to discover input node IDs and their expected schemas.")] string? inputs = null)
    {
        // As with the path variant, this runs even when the JSON later proves invalid.
        DynamoToolHelper.DeclareStartsDynamoOnDemand();

        // IsValidGraphJson rejects the graph before it reaches the player. Its error text is
        // appended after a fixed prefix.
        if (!WorkspaceExecutionInternals.IsValidGraphJson(graphJson, out string graphJsonError))
        {
            return new WorkspaceRunResponse(false, $"Error running graph from JSON : {graphJsonError}").ToString();
        }

        // The same whitespace rule as RunGraphFromPath applies: blank inputs mean the graph's own
        // input values are used.
        bool hasCustomInputs = !string.IsNullOrWhiteSpace(inputs);

        var body = new RunGraph
        {
            Target = new JsonGraphTarget { Contents = graphJson },
            IgnoreInputs = !hasCustomInputs,
            ResultData = new DynamoPlayer.GraphInfoOptions { Metadata = true, Issues = true, Status = true, Inputs = true, Outputs = true }
        };

        if (hasCustomInputs)
        {
            try
            {
                // Parse failures return a WorkspaceRunResponse without running the graph, matching
                // the path variant.
                body.Inputs = WorkspaceExecutionInternals.ParseInputs(inputs);
            }
            catch (Exception ex)
            {
                return new WorkspaceRunResponse(false,
                    $"Error parsing inputs: {ex.Message}. Expected JSON array of {{\"nodeId\": \"<guid>\", \"value\": \"<string>\"}}.").ToString();
            }
        }

        var response = WorkspaceExecutionInternals.RunTrackedGraph(
            () =>
            {
                // The call blocks on Result inside the tracked delegate. If PostGraphRun throws,
                // the next line is skipped and RunTrackedGraph sees the exception.
                var result = DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController.PostGraphRun(body)).Result;
                // The clear is placed after the run and before returning, so it happens only once
                // the player call has completed without throwing.
                WorkspaceExecutionInternals.ClearCurrentWorkspaceDirtyState();
                return result;
            },
            hasCustomInputs
                ? "Graph from JSON execution completed with custom inputs"
                : "Graph from JSON execution completed",
            "Error running graph from JSON : ");

        // Analytics is recorded once the tracked run has returned, whether it succeeded or failed.
        Analytics.TrackEvent(Actions.Click, "MCP", "run_graph_from_json");
        return response.ToString();
    }
    
    /// <summary>
    /// Reads graph info for a file without running it. Unlike the run tools, the request also asks
    /// for Dependencies. The result is combined with per-input schemas built from the returned
    /// info. The request is built outside the try block, and only the player call and response
    /// building are guarded.
    /// </summary>
    [McpServerTool(Name = "get_graph_info_from_path", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get Dynamo Player graph-info (metadata/inputs/outputs) for a graph at the given path without running it.")]
    public static string GetGraphInfoFromPath(
        [Description("Full path to a .dyn/.dyf file.")] string graphPath)
    {
        // Declared before the request is built, matching the run tools.
        DynamoToolHelper.DeclareStartsDynamoOnDemand();
        // The target uses ForceReopen = true, the same as the run-from-path request.
        var request = new GraphInfoRequest
        {
            Target = new PathGraphTarget { Path = graphPath, ForceReopen = true },
            Data = new GraphInfoOptions { Metadata = true, Issues = true, Status = true, Inputs = true, Outputs = true, Dependencies = true }
        };
        try
        {
            // Blocks on the player call. Any exception from it or from schema building lands in
            // the catch below.
            var info = DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController.GetGraphInfo(request)).Result;
            
            // Recorded only when the info call succeeded, so failed lookups leave no event.
            Analytics.TrackEvent(Actions.Click, "MCP", "get_graph_info_from_path");
            
            // Append per-input JSON schema (type, required, $anchor:<type>) for each input
            var inputSchemas = WorkspaceExecutionInternals.BuildInputSchemas(info);
            // A success response carries both the raw info and the schemas. The failure response
            // below carries neither.
            var response = new WorkspaceGraphInfoResponse(true, "Graph-info retrieved from Dynamo Player", info, inputSchemas);
            
            return response.ToString();
        }
        catch (Exception ex)
        {
            // The error message keeps the caller's original path text, not a resolved path.
            return new WorkspaceGraphInfoResponse(false, $"Error getting graph-info from path {graphPath} : {ex.Message}").ToString();
        }
    }

    /// <summary>
    /// This is the inline-JSON counterpart of GetGraphInfoFromPath. It validates the JSON first,
    /// requests the same data including Dependencies, and clears the workspace dirty state after a
    /// successful info call, as RunGraphFromJson does after a run.
    /// </summary>
    [McpServerTool(Name = "get_graph_info_from_json", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get Dynamo Player graph-info (metadata/inputs/outputs/issues/status/dependencies) plus per-input JSON schemas for a graph supplied inline as a serialized .dyn JSON string (Dynamo workspace JSON, no file on disk), without running it. Returns the same data as get_graph_info_from_path; use that for the file-based variant.")]
    public static string GetGraphInfoFromJson(
        [Description("The graph as a serialized .dyn JSON string (Dynamo workspace JSON).")] string graphJson)
    {
        DynamoToolHelper.DeclareStartsDynamoOnDemand();
        
        // Invalid JSON returns a failure without contacting the player, so no dirty-state clear or
        // analytics happens.
        if (!WorkspaceExecutionInternals.IsValidGraphJson(graphJson, out string graphJsonError))
        {
            return new WorkspaceGraphInfoResponse(false, $"Error getting graph-info from JSON : {graphJsonError}").ToString();
        }

        var request = new GraphInfoRequest
        {
            Target = new JsonGraphTarget { Contents = graphJson },
            Data = new GraphInfoOptions { Metadata = true, Issues = true, Status = true, Inputs = true, Outputs = true, Dependencies = true }
        };
        try
        {
            var info = DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController.GetGraphInfo(request)).Result;
            // Runs only when GetGraphInfo returned normally. If it throws, the catch responds and
            // the dirty state is left as it was.
            WorkspaceExecutionInternals.ClearCurrentWorkspaceDirtyState();
            
            Analytics.TrackEvent(Actions.Click, "MCP", "get_graph_info_from_json");
            
            // Append per-input JSON schema (type, required, $anchor:<type>) for each input
            var inputSchemas = WorkspaceExecutionInternals.BuildInputSchemas(info);
            // The response is built the same way as the path variant, so callers can treat both
            // outputs alike.
            var response = new WorkspaceGraphInfoResponse(true, "Graph-info retrieved from Dynamo Player", info, inputSchemas);

            return response.ToString();
        }
        catch (Exception ex)
        {
            return new WorkspaceGraphInfoResponse(false, $"Error getting graph-info from JSON : {ex.Message}").ToString();
        }
    }

    /// <summary>
    /// Not wrapped in RunAction. The support flag is read first so that every response, including
    /// the state-error one, reports whether cancellation is possible. The cancel itself is
    /// delegated to CancelRunInternal with two callbacks, one that attempts the cancel and one that
    /// asks whether the home workspace is evaluating. The internals decide how to combine them into
    /// the cancelled verdict.
    /// </summary>
    [McpServerTool(Name = "cancel_run", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [DoesNotRecordUndo]
    [Description(
        "Stop the current workspace evaluation (run_workspace, run_graph_from_path, run_graph_from_json, or the Run button in Dynamo). " +
        "Requires Dynamo 4.3+ (Core cancel: DYN-10864). Unsupported on older Dynamo — do not use this package there; cancel is not a no-op on 4.2. " +
        "Returns at once; the engine stops after the current instruction or node call. Do not wait for a run tool to finish. " +
        "Always read cancelled: true = stop was sent and later output reads may be potentiallyStale; false = nothing was evaluating. Do not tell the user a run was stopped when cancelled is false. " +
        "A Cancel click in Dynamo's UI is not detected. " +
        "Always read cancellationSupported first. When false, this Dynamo runtime cannot safely cancel runs. ")]
    public static string CancelRun() 
    {
        // Read before the state check. For example, with Dynamo not started and support available,
        // the reply is CancelRunResponse(false, stateError, false, true), which still tells the
        // caller cancel would be possible.
        bool cancellationSupported = DynamoToolHelper.IsGraphRunCancellationSupported();
        
        if (!DynamoToolHelper.IsDynamoStateValid(DynamoModelState.StartedUIless, true, out string stateError))
        {
            // The failure carries the support flag read above, so callers get it even when the
            // model state is invalid.
            return new CancelRunResponse(false, stateError, false, cancellationSupported).ToString();
        }

        Analytics.TrackEvent(Actions.Click, "MCP", "cancel_run");
        
        // Cancel shipped in Dynamo 4.3.
        if (!cancellationSupported)
        {
            // An unsupported runtime returns before TryCancelGraphRun is ever called. Both flags
            // are false here.
            return new CancelRunResponse(false, "Cancel is not supported on this Dynamo version. Use Dynamo 4.3 or later.", false, false).ToString();
        }
        // Passing delegates instead of results lets CancelRunInternal choose when, and in what
        // order, to attempt the cancel and to query evaluation.
        return WorkspaceExecutionInternals.CancelRunInternal(
            () => DynamoToolHelper.TryCancelGraphRun(),
            () => DynamoToolHelper.IsHomeWorkspaceEvaluating()).ToString();
    }

    /// <summary>
    /// Unlike most tools here, this one requires StartedUI, not StartedUIless. It returns the
    /// response object out of RunAction and calls ToString afterwards. Parsing the mode string,
    /// rejecting unsupported values and any effect on the automatic switch-back are left to
    /// SetRunModeInternal.
    /// </summary>
    [McpServerTool(Name = "set_run_mode", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description("Set the current Dynamo home workspace run mode. Valid values: Manual, Automatic (case-insensitive). PREREQUISITE: Dynamo UI is running (view extension) and an open home workspace (.dyn). Custom-node (.dyf) workspaces have no run mode and this tool returns an error. new_workspace and edit_graph_from_path already put the workspace in Manual for a build, and a successful run_workspace switches it back to the previous mode, so you rarely need this. Use it only when the user asks for a mode; calling it cancels that automatic switch-back. Never change the run mode of a graph the user already has open or asked you to open: the mode is saved with their graph. Do not switch to Automatic unless the user asks. Manual: the graph runs only when you call run_workspace. Automatic: with the Dynamo UI up, Dynamo re-evaluates on every change and starts a run immediately when you switch to this mode; run_workspace then returns the current state without triggering another run. Periodic is not settable (timer-driven re-run is not an agent authoring mode); graphs already in Periodic still run via run_workspace. Repeated calls with the same mode succeed with no change (idempotent). Use run_workspace afterwards to inspect computed values; its 'runMode' field reports the mode in effect.")]
    public static string SetRunMode([Description("Target run mode: Manual or Automatic.")] string runMode)
    {
        var result = DynamoToolHelper.RunAction(() =>
        {
            if (!DynamoToolHelper.IsDynamoStateValid(DynamoModelState.StartedUI, true, out var stateError))
            {
                return new WorkspaceRunModeResponse(false, stateError);
            }
            Analytics.TrackEvent(Actions.Click, "MCP", "set_run_mode");
            // The raw runMode string is passed unchanged, so case handling and validation happen
            // entirely inside the internals.
            return WorkspaceExecutionInternals.SetRunModeInternal(runMode);
        }).Result;
        return result.ToString();
    }

    /// <summary>
    /// Runs the current workspace in four steps. It refuses a blocked run, reads the run mode,
    /// returns the already-computed state without running when the mode is Automatic, and otherwise
    /// posts an explicit run through RunTrackedGraph. After a successful, non-stale explicit run it
    /// may restore the run mode that was in effect before the build.
    /// </summary>
    [McpServerTool(Name = "run_workspace", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Execute/run the current Dynamo workspace to compute all node values. This triggers the execution engine to evaluate all nodes in the workspace and update their output values. Use this after creating or modifying nodes to see the computed results. The detected workspace run mode is reported back in the response 'runMode' field (Manual/Automatic/Periodic): in Manual or Periodic mode the graph is run explicitly (today's behavior) and the message is 'Workspace execution completed'; in Automatic mode the graph already re-evaluates on every change, so the explicit run is skipped to avoid a redundant trigger — the current (already-computed) graph state is returned and the message states that no new run was triggered. In Automatic the returned state already reflects your last edit, so it counts as a run: do not switch the user's graph to Manual to force one (the run mode is saved with their graph). Graphs already in Periodic take the explicit-run path. After building or editing a graph, call this yourself before reporting results; do not ask the user \"Shall I run it?\" (confirm first only when the run writes to the host model or the graph is one you did not build or edit). When the server put the workspace into Manual for a build (new_workspace, create_nodes on an empty canvas, edit_graph_from_path), a successful run switches it back to its previous mode and reports it in 'restoredRunMode'; 'runMode' is the mode the run happened in. A GraphResult is returned in all modes; read node output values via get_node_output_values_shapes / get_node_output_values / get_node_output_value.")]
    public static string RunWorkspace()
    {
        // One options object is shared by the Automatic read and the explicit run, so both paths
        // return the same sections of graph info.
        var resultData = new DynamoPlayer.GraphInfoOptions
        {
            Metadata = true,
            Issues = true,
            Status = true,
            Inputs = true,
            Outputs = true
        };

        // The && short-circuits: with no PlayerHost, RunAction is not called and the run is never
        // treated as blocked.
        bool runBlocked = DynamoToolHelper.PlayerHost != null
            && DynamoToolHelper.RunAction(() => DynamoToolHelper.IsRunBlocked()).Result;
        if (runBlocked)
        {
            // A blocked run returns the response built by BuildTrustBlockResponse, with no run, no
            // mode read and no analytics event.
            return WorkspaceExecutionInternals.BuildTrustBlockResponse().ToString();
        }

        // The mode is null when there is no PlayerHost. A null mode never equals Automatic, so
        // that case takes the explicit-run path and RunMode is reported as null.
        RunType? currentMode = DynamoToolHelper.PlayerHost == null
            ? null
            : DynamoToolHelper.RunAction(() => WorkspaceExecutionInternals.GetCurrentRunMode()).Result;

        if (currentMode == RunType.Automatic)
        {
            // Automatic already re-evaluates on every change; skip the redundant explicit run.
            // Build the same GraphInfo result the normal flow returns from the already-computed
            // current graph, so the response's GraphResult payload stays non-null.
            try
            {
                // Reads the current graph rather than running it, with the same resultData as the
                // explicit path.
                var infoRequest = new GraphInfoRequest
                {
                    Target = new CurrentGraphTarget(),
                    Data = resultData
                };

                var info = DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController.GetGraphInfo(infoRequest)).Result;

                // In the Automatic path, analytics is recorded only when the state read succeeds.
                // The catch below records nothing.
                Analytics.TrackEvent(Actions.Click, "MCP", "run_workspace");
                DynamoToolHelper.DynamoConsoleLog("run_workspace: Run Automatic mode — returning the current graph state without triggering a new run.");
                // Reported as success even though nothing was run. PotentiallyStale comes from
                // AreOutputsPotentiallyStale, so a cancelled earlier run still shows up here.
                return new WorkspaceRunResponse(true,
                    "Workspace is in Run Automatic mode; returned the current graph state without triggering a new run.",
                    new GraphResult { Info = info })
                { RunMode = currentMode.ToString(), PotentiallyStale = WorkspaceExecutionInternals.AreOutputsPotentiallyStale() }
                    .ToString();
            }
            catch (Exception ex)
            {
                // A failed read returns no GraphResult, but still reports the mode and the
                // staleness flag.
                return new WorkspaceRunResponse(false,
                    $"Error reading workspace state in Run Automatic mode: {ex.Message}")
                { RunMode = currentMode.ToString(), PotentiallyStale = WorkspaceExecutionInternals.AreOutputsPotentiallyStale() }
                    .ToString();
            }
        }

        // IgnoreInputs is true, so the current graph runs with the input values already set on its
        // nodes.
        var body = new RunGraph
        {
            Target = new CurrentGraphTarget(),
            IgnoreInputs = true,
            ResultData = resultData
        };

        var response = WorkspaceExecutionInternals.RunTrackedGraph(
            () =>
            {
                try
                {
                    // Blocks on the player call inside the tracked delegate. Exceptions that fail
                    // the filter below propagate to RunTrackedGraph.
                    return DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController.PostGraphRun(body)).Result;
                }
                catch (Exception ex) when (WorkspaceExecutionInternals.IsSpuriousEvaluationSuccessException(ex))
                {
                    // The evaluation succeeded but the run call threw; read the current graph state instead.
                    DynamoToolHelper.DynamoConsoleLog(
                        "run_workspace: evaluation completed; ignored EvaluationCompletedEventArgs.Error getter throw on success.");

                    // The fallback re-reads the current graph with the same options, so its result
                    // has the same shape as a normal run result. If this read throws too, the
                    // exception reaches RunTrackedGraph as a run failure.
                    var infoRequest = new GraphInfoRequest
                    {
                        Target = new CurrentGraphTarget(),
                        Data = resultData
                    };

                    var info = DynamoToolHelper.RunPlayerCall(() => DynamoToolHelper.PlayerController.GetGraphInfo(infoRequest)).Result;

                    // Only Info is filled, which is the same field the Automatic path fills.
                    return new GraphResult { Info = info };
                }
            },
            "Workspace execution completed",
            "Error running workspace: ");
        // Set after the tracked run, so it reports the mode the run happened in, before any
        // restore below changes it.
        response.RunMode = currentMode?.ToString();

        // A run that actually evaluated puts the graph back where it started: the switch to
        // Manual made for the build is undone here. Skipped when the run did not succeed or
        // its outputs may be stale.
        if (response.Success && !response.PotentiallyStale && DynamoToolHelper.PlayerHost != null)
        {
            // Runs only for a successful, non-stale run with a PlayerHost. A null result means
            // nothing was restored, which leaves RestoredRunMode unset and RunStatus as
            // RunTrackedGraph produced it.
            var restored = DynamoToolHelper.RunAction(() => WorkspaceExecutionInternals.RestoreRunModeAfterRun()).Result;
            if (restored.HasValue)
            {
                // When a mode was restored, it is reported separately from RunMode, and RunStatus
                // is replaced with a message naming the restored mode.
                response.RestoredRunMode = restored.ToString();
                response.RunStatus = $"The graph ran. Run mode switched back to {restored}, the mode it had before the build.";
            }
        }

        // Recorded for every explicit-path outcome, success or failure. Only the blocked and
        // Automatic-failure returns skip it.
        Analytics.TrackEvent(Actions.Click, "MCP", "run_workspace");
        return response.ToString();
    }

    /// <summary>
    /// Checks the model state inside RunAction and delegates to NewWorkspaceInternal. Refusing
    /// unsaved changes, reusing an empty workspace and forcing Manual are all left to the
    /// internals, which return the final response text.
    /// </summary>
    [McpServerTool(Name = "new_workspace", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Create a new, empty Dynamo workspace (equivalent to File → New). If the current workspace is already empty, it is reused as-is without resetting. IMPORTANT: Returns an error if the current workspace has unsaved changes — ask the user to save (use save_workspace) or discard changes in Dynamo first, then retry. The workspace is put into Manual run mode (new or reused) so the build does not re-run the graph after every edit; nothing runs until you call run_workspace. The response reports 'runMode' and 'previousRunMode' (for a new canvas, Dynamo's Default Run Settings); a successful run_workspace switches the workspace back to previousRunMode, so the build ends in the user's mode. Returns a workspace summary confirming the canvas is empty.")]
    public static string NewWorkspace()
    {
        var result = DynamoToolHelper.RunAction<string>(() =>
        {
            // When the check fails, error is expected to be set, which is why the null-forgiving
            // operator below is used.
            bool valid = DynamoToolHelper.IsDynamoStateValid(DynamoModelState.StartedUIless, true, out string? error);

            if (!valid)
            {
                return new WorkspaceResponse(false, error!).ToString();
            }

            Analytics.TrackEvent(Actions.Click, "MCP", "new_workspace");
            return WorkspaceExecutionInternals.NewWorkspaceInternal();
        }).Result;
        return result;
    }

    /// <summary>
    /// A thin wrapper: checks the state, records analytics and forwards includeErrors unchanged to
    /// GetWorkspaceWarningsInternal, which builds the warning summary.
    /// </summary>
    [McpServerTool(Name = "get_workspace_warnings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Review warning and error nodes in the current Dynamo workspace. Returns problematic node IDs/names, severity, the actual Dynamo warning/error message text, whether user input is likely needed, and suggested next actions to resolve issues. PREREQUISITE: call `run_workspace` first — warning/error text is only populated after the graph executes. This tool is read-only and does NOT fix issues itself; use the returned messages and suggestedActions to drive `set_node_value` / `connect_nodes` / `create_nodes`, then re-run and call this again to verify.")]
    public static string GetWorkspaceWarnings(
        [Description("Include nodes in Error state in addition to Warning state. Default: true.")] bool includeErrors = true)
    {
        var result = DynamoToolHelper.RunAction<string>(() =>
        {
            bool valid = DynamoToolHelper.IsDynamoStateValid(DynamoModelState.StartedUIless, true, out var error);

            if (!valid)
            {
                // Even a failed state check returns a WorkspaceWarningsResponse, so callers always
                // get the same response type.
                return new WorkspaceWarningsResponse(false, error!).ToString();
            }
            
            Analytics.TrackEvent(Actions.Click, "MCP", "get_workspace_warnings");
            return WorkspaceExecutionInternals.GetWorkspaceWarningsInternal(includeErrors);
        }).Result;

        return result;
    }

    /// <summary>
    /// Requires StartedUI, unlike save_workspace_to_path, which accepts StartedUIless. Choosing the
    /// filename and directory, resolving aliases and timestamping are all delegated to
    /// SaveWorkspaceInternal. Both arguments may be null and are passed on as given.
    /// </summary>
    [McpServerTool(Name = "save_workspace", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [DoesNotRecordUndo]
    [Description("Save the current workspace to a file.\r\n\r\n            PREREQUISITES (ALL REQUIRED):\r\n            1. Call 'get_workspace_info' to check if workspace has been saved before and understand workspace content (use options to reduce payload when needed)\r\n            2. Call 'set_workspace_description' with isUserRequest=false to update Tool Description\r\n            3. If filename is not provided or is empty, generate filename from workspace analysis (GraphDescription, ToolDescription, nodes)\r\n            4. Call 'save_workspace' with generated filename (directory defaults to Documents/Dynamo if not provided)\r\n\r\n            BEHAVIOR:\r\n            - No parameters: Uses existing file path, or Documents/Dynamo/Untitled.dyn if never saved\r\n            - Filename only: Saves to existing directory (if saved before) or Documents/Dynamo\r\n            - Filename + directory: Saves to specified location\r\n            - Creates directory if it doesn't exist\r\n            - For new saves or when a custom filename is provided, automatically appends date and timestamp to filename (format: yyyyMMdd_HHmmss) to ensure uniqueness\r\n            - Re-saving an existing file without providing a filename will overwrite in place (no timestamp appended)\r\n            - directory must be an absolute path; the aliases 'Desktop' and 'Documents' (optionally with sub-folders) are resolved to the user's real folders. A relative directory is rejected — it would save the graph under the host application's working directory and drop it from Dynamo's Recent Files\r\n            - The absolute path actually written is returned in result.filePath; report that path to the user")]
    public static string SaveWorkspace(
        [Description("Optional: Filename to save as (without path). Generate appropriate filename based on workspace analysis from get_workspace_info. Should not include directory path.")] string? filename = null,
        [Description("Optional: Absolute directory path to save the file to, or one of the aliases 'Desktop' / 'Documents' (optionally with sub-folders, e.g. 'Desktop/Graphs'). If not provided, uses existing file's directory (if workspace was saved before) or defaults to Documents/Dynamo folder. Relative paths are rejected.")] string? directory = null)
    {
        var result = DynamoToolHelper.RunAction<string>(() =>
        {
            bool valid = DynamoToolHelper.IsDynamoStateValid(
                DynamoModelState.StartedUI, true, out var error);

            if (!valid)
            {
                return new WorkspaceResponse(false, error!).ToString();
            }

            Analytics.TrackEvent(Actions.Click, "MCP", "save_workspace");
            // Arguments are passed in the declared order: filename first, then directory.
            return WorkspaceExecutionInternals.SaveWorkspaceInternal(filename, directory);
        }).Result;
        return result;
    }

    /// <summary>
    /// Works in the UI-less state and delegates to WorkspaceSaveToPathInternal rather than
    /// WorkspaceExecutionInternals. Default folder, naming and clash handling are left to that
    /// class.
    /// </summary>
    [McpServerTool(Name = "save_workspace_to_path", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [DoesNotRecordUndo]
    [Description("Save the current workspace to a file in a folder the user chooses, without showing a Save dialog. Works with or without the Dynamo UI (for example in Revit before Dynamo is opened).\r\n\r\n            PREREQUISITES:\r\n            - A workspace is open.\r\n            - Ask the user where to save before calling this tool. If they name a folder, pass it as 'directory'. If they have no preference, or say to use the default, omit 'directory': the file goes to C:\\temp, or to %TEMP%\\DynamoMCP if C:\\temp cannot be created (the response says where it went).\r\n            - Do NOT ask for a file name. One is generated. Pass 'filename' only when the user gave one.\r\n\r\n            BEHAVIOR:\r\n            - The file is named {name}_{yyyyMMdd_HHmmss}.dyn ('DynamoGraph' when no filename is given; .dyf for a custom node). The timestamp is always added, and a number is added on a clash, so an existing file is never overwritten.\r\n            - Creates the folder if it does not exist.\r\n            - 'directory' must be an absolute path; the aliases 'Desktop' and 'Documents' (optionally with sub-folders) are resolved to the user's real folders. A relative directory is rejected.\r\n            - The workspace is marked as saved and takes the new file as its path, like a normal save.\r\n            - Without the Dynamo UI the file keeps node positions, groups and notes, but the 3D camera is saved as Dynamo's default.\r\n            - The absolute path actually written is returned in result.filePath; report that path to the user.\r\n            - To re-save an already saved graph in place, use 'save_workspace' (needs the Dynamo UI).")]
    public static string SaveWorkspaceToPath(
        [Description("Optional: Absolute folder to save into, or one of the aliases 'Desktop' / 'Documents' (optionally with sub-folders, e.g. 'Desktop/Graphs'). Ask the user first. Omit to save to C:\\temp. Relative paths are rejected.")] string? directory = null,
        [Description("Optional: File name stem, without a folder. Omit to use 'DynamoGraph'. A timestamp is always appended, and .dyn (or .dyf for a custom node) is added when missing.")] string? filename = null)
    {
        var result = DynamoToolHelper.RunAction<string>(() =>
        {
            bool valid = DynamoToolHelper.IsDynamoStateValid(DynamoModelState.StartedUIless, true, out var error);

            if (!valid)
            {
                return new WorkspaceResponse(false, error!).ToString();
            }

            Analytics.TrackEvent(Actions.Click, "MCP", "save_workspace_to_path");
            // The method declares directory before filename, but the internals take filename
            // first. The arguments are swapped here to match.
            return WorkspaceSaveToPathInternal.SaveWorkspaceToPathInternal(filename, directory);
        }).Result;
        return result;
    }

    /// <summary>
    /// Returns output shapes, not full values, by calling the shared GetNodeOutputValues internals
    /// in shape mode. A null nodeId is passed straight through, which stands for all nodes.
    /// </summary>
    [McpServerTool(Name = "get_node_output_values_shapes", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Primary tool to read node output values: returns an adaptive structure (shape/summary) for outputs.\r\n            " +
        "This reports a node's COMPUTED OUTPUT and requires a prior 'run_workspace'. For the value a node is SET TO -- a dropdown selection, a Number/String value, a Code Block's text -- use 'get_node_value', which needs no run.\r\n            " +
        "PREREQUISITES: Workspace open; run the graph first when you need up-to-date results.\r\n            " +
        "FRESHNESS: The response always includes potentiallyStale. If it is true, a previous MCP run was cancelled and these values may be leftovers — do not treat them as fresh until a later run_workspace / run_graph_from_path / run_graph_from_json completes without cancel.\r\n            " +
        "BEST PRACTICES: Call this first for any node or the full workspace. Large outputs may be truncated or summarized in the shape.\r\n            " +
        "PAGINATION: If a node's output is too large to fully represent in the shape (many elements), use `get_node_output_value` for that single node only — call it repeatedly with increasing pageNumber to paginate through the full value.\r\n            " +
        "BATCH: To read the full values of several specific nodes at once, use `get_node_output_values`.")]
    public static string GetNodeOutputValuesShape(
        [Description("Optional: node GUID to scope to one node; if omitted, returns output shapes for all nodes.")] string? nodeId = null)
    {
        var result = DynamoToolHelper.RunAction<string>(() =>
        {
            bool valid = DynamoToolHelper.IsDynamoStateValid(
                DynamoModelState.StartedUIless, true, out var error);

            if (!valid)
            {
                return new NodeOutputValuesResponse(false, error!).ToString();
            }

            Analytics.TrackEvent(Actions.Click, "MCP", "get_node_output_values_shapes");

            // true selects shape mode. The page argument is -1, a value the paged tool never
            // passes because it rejects negative pages.
            return WorkspaceExecutionInternals.GetNodeOutputValues(nodeId, true, -1);
        }).Result;
        return result;
    }

    /// <summary>
    /// Reads one page of one node's full output through the same internals as the shape tool, in
    /// non-shape mode. The page index is checked here before delegating. Checking that nodeId is a
    /// valid GUID in the workspace is left to the internals.
    /// </summary>
    [McpServerTool(Name = "get_node_output_value", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Read the full output value for one node, one page at a time. Use only when `get_node_output_values_shapes` shows (or you know, or when the user asks specifically) the value is too large to fit in the shape.\r\n            " +
        "CONSTRAINTS: Requires a single node GUID — do not use for whole-workspace queries. To read several nodes, call `get_node_output_values` once instead of calling this per node; use this tool to page past the first page.\r\n            " +
        "FRESHNESS: The response always includes potentiallyStale. If it is true, a previous MCP run was cancelled and these values may be leftovers — do not treat them as fresh until a later MCP run completes without cancel.\r\n            " +
        "PAGINATION: Call with pageNumber 0, then 1, 2, … as needed. The response field `totalPages` (on the root object) is set only when you request the first page (pageNumber 0); use it to know how many pages exist before fetching later pages.\r\n            " +
        "PREREQUISITES: Same as shape tool — workspace open and graph run if needed.\r\n            " +
        "This reports a node's COMPUTED OUTPUT. For the value a node is SET TO (a dropdown selection, a Number/String value, a Code Block's text) use 'get_node_value', which needs no run.")]
    public static string GetNodeOutputValue(
        [Required][MinLength(1)][Description("GUID of the node to read (required).")] string nodeId,
        [Description("Zero-based page index. Default 0. The response's top-level totalPages is only set when this is 0 (first page).")] int pageNumber = 0)
    {
        var result = DynamoToolHelper.RunAction<string>(() =>
        {
            bool valid = DynamoToolHelper.IsDynamoStateValid(
                DynamoModelState.StartedUIless, true, out var error);

            if (!valid)
            { 
                return new NodeOutputValuesResponse(false, error!).ToString();
            }

            // The state check runs before the page check, so a stopped model is reported first. A
            // page of -1 is rejected here, 0 reads the first page, and invalid pages record no
            // analytics event.
            if (pageNumber < 0)
            {
                return new NodeOutputValuesResponse(false, "Invalid pageNumber: must be 0 or greater").ToString();
            }
            
            Analytics.TrackEvent(Actions.Click, "MCP", "get_node_output_value");

            // false selects full-value mode, with the caller's page number.
            return WorkspaceExecutionInternals.GetNodeOutputValues(nodeId, false, pageNumber);
        }).Result;
        return result;
    }

    /// <summary>
    /// A batch read of several nodes. The id list is forwarded unchanged to
    /// NodeOutputValuesBatchInternal, which owns normalization, per-id errors and staleness. Unlike
    /// the single-node tools, RunAction returns the response object and ToString is applied
    /// afterwards.
    /// </summary>
    [McpServerTool(Name = "get_node_output_values", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Read the computed OUTPUT values of several nodes in one call -- use this instead of calling 'get_node_output_value' once per node, e.g. to check the results of a run across many nodes.\r\n            " +
        "Returns 'result' as an object keyed by node GUID in its standard lowercase form (different spellings of one GUID, e.g. with braces or upper case, give one entry). Each entry has 'found'; found entries carry 'outputPorts' (rendered exactly like 'get_node_output_value' page 0), 'nodeState', 'potentiallyStale' and, when stale, 'staleReasons'. An id that is invalid or not in the workspace gets its own entry with found=false and 'error' -- the other ids are still read. 'success' is false when any id fails; the readable entries are still in 'result', and each failed id has its own entry with found=false and 'error'.\r\n            " +
        "FRESHNESS (read this before using any value): values are whatever the LAST COMPLETED run produced, not necessarily the current graph. Never report a value whose potentiallyStale is true as the current result. staleReasons:\r\n            " +
        "- 'editedSinceLastRun': this node or a node upstream of it changed after the last run. Call run_workspace, then read again.\r\n            " +
        "- 'runCancelled': a run was cancelled with cancel_run, so values may be leftovers from an earlier run. Run again before trusting them.\r\n            " +
        "- 'runInProgress': a run is evaluating right now (for example in Automatic mode, or a Run click in Dynamo), so values are from the previous run. Read again after it finishes.\r\n            " +
        "A successful run clears all three. The top-level potentiallyStale is true when any entry is stale or a run was cancelled.\r\n            " +
        "NOT FLAGGED (check these yourself): a node whose nodeState has hasError=true failed in the last run, and any value shown for it may be from an earlier run -- do not report it as the current result; use get_workspace_warnings to see why. A frozen node is not re-evaluated, so its value predates the freeze. A Cancel click in Dynamo's own UI is not detected.\r\n            " +
        "TRUNCATION: each value includes only its first page. When an entry has valueTruncated=true, read the remaining pages with 'get_node_output_value' (pageNumber 1 .. totalPages-1) for that node. That tool flags only cancelled runs, so apply this entry's potentiallyStale verdict to every page of the value.\r\n            " +
        "Up to 100 node ids per call. This reports a node's COMPUTED OUTPUT. For the value a node is SET TO (a dropdown selection, a Number/String value, a Code Block's text) use 'get_node_value', which needs no run.")]
    public static string GetNodeOutputValues(
        [Required][MinLength(1)][Description("List of node GUID strings to read (1-100). Batch every node you care about into one call.")] List<string> nodeIds)
    {
        var result = DynamoToolHelper.RunAction(() =>
        {
            bool valid = DynamoToolHelper.IsDynamoStateValid(
                DynamoModelState.StartedUIless, true, out var error);

            if (!valid)
            { 
                // State failures use the batch response type, so the reply has the same shape
                // whether or not the model is running.
                return new NodeOutputValuesBatchResponse(false, error!);
            }

            // The id count goes with the event. A null list is counted as 0 instead of throwing.
            Analytics.TrackEvent(Actions.Click, "MCP", "get_node_output_values", nodeIds?.Count ?? 0);
            // A null or oversized list is passed on as is. Any limit or per-id check happens
            // inside the batch internals.
            return NodeOutputValuesBatchInternal.GetNodeOutputValuesInternal(nodeIds);
        }).Result;
        return result.ToString();
    }

    /// <summary>
    /// Requires StartedUI, since layout works on the UI workspace. Unlike most tools, the work has
    /// its own try/catch inside the RunAction callback, so a layout exception becomes an
    /// AutoLayoutResponse failure rather than escaping through Result.
    /// </summary>
    [McpServerTool(Name = "auto_layout_workspace", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description(
        "Auto-arrange nodes in the current Dynamo workspace using the built-in graph auto layout. " +
        "Returns metrics describing the result: nodesMoved (count of in-scope nodes whose positions changed), " +
        "overlapCount (pairs of overlapping node bounding boxes; -1 when not computed because the workspace contains more than 200 nodes), " +
        "and boundingBox (the canvas extent covered by all nodes after layout). " +
        "Node spacing is fixed by Dynamo's layout algorithm and cannot be configured. " +
        "Use resetPositions=true to snap nodes to (0,0) before layout for a deterministic clean-up; " +
        "combine with nodeIds to tidy a freshly added subset without disturbing the rest of the canvas.")]
    public static string AutoLayoutWorkspace(
        [Description("When true, snap in-scope nodes to (0, 0) before invoking the layout algorithm. Recommended after batch node creation. Default: false.")] bool resetPositions = false,
        [Description("Optional list of node GUIDs to scope the layout to a subset. When omitted, the entire workspace is laid out. Unknown IDs are reported as warnings but do not fail the call.")] List<string>? nodeIds = null)
    {
        var result = DynamoToolHelper.RunAction(() =>
        {
            bool valid = DynamoToolHelper.IsDynamoStateValid(
                DynamoModelState.StartedUI, true, out var error);

            if (!valid)
            {
                return new AutoLayoutResponse(false, error!);
            }

            try
            {
                // Recorded before ExecuteAutoLayout, so layouts that then fail are still counted.
                Analytics.TrackEvent(Actions.Click, "MCP", "auto_layout_workspace");

                // resetPositions and nodeIds go straight to ExecuteAutoLayout. A null nodeIds lays
                // out the whole workspace, and unknown ids are reported there.
                var response = DynamoToolHelper.ExecuteAutoLayout(resetPositions, nodeIds);
                return response;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept in the failure. The state check above
                // produces its own failure without reaching this catch.
                return new AutoLayoutResponse(false, $"Auto layout failed: {ex.Message}");
            }
        }).Result;
        return result.ToString();
    }
}
