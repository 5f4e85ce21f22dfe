// Stand-in for the host program's graph player (DynamoPlayer, DynamoPlayer.Schemas), written from this project's calls.
using System.Collections;
using System.Globalization;
using CoreNodeModels.Input;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.ViewModels;
using DynamoPlayer.Schemas;

namespace DynamoPlayer
{
    /// <summary>The player's log for one component.</summary>
    public class DynamoPlayerLogger<T> { }

    /// <summary>Runs work on the host's behalf, one action at a time.</summary>
    public class PlayerHostDynamo
    {
        private readonly object gate = new();
        // The action in progress (read by name for diagnostics).
        private object _action;

        public PlayerHostDynamo(DynamoModel dynamoModel) { DynamoModel = dynamoModel; }

        public DynamoModel DynamoModel { get; }
        public DynamoViewModel DynamoViewModel { get; set; }

        /// <summary>
        /// Runs the action on the caller's thread, serialised with every other action. An action that
        /// requires the UI starts it first when it is not up: the stand-in has no window, so starting the
        /// UI is creating the view model, which marks the model StartedUI.
        /// </summary>
        public Task<T> RunAction<T>(Func<T> action, bool requiresUI = false)
        {
            lock (gate)
            {
                _action = action;
                try
                {
                    if (requiresUI && DynamoModel.State != DynamoModel.DynamoModelState.StartedUI)
                        DynamoViewModel = new DynamoViewModel(DynamoModel);
                    return Task.FromResult(action());
                }
                catch (Exception ex) { return Task.FromException<T>(ex); }
                finally { _action = null; }
            }
        }
    }

    // The player's loggers and workflows are handed on by the host; the stand-in keeps only the host, which runs the requests.
    public class PlayerHostDynamoDefault : PlayerHostDynamo
    {
        public PlayerHostDynamoDefault(DynamoModel dynamoModel, DynamoPlayerLogger<PlayerHostDynamoDefault> logger) : base(dynamoModel) { }
    }

    public class DynamoModelWorkflows
    {
        public DynamoModelWorkflows(PlayerHostDynamo host, DynamoPlayerLogger<DynamoModelWorkflows> logger) { }
    }

    public class DynamoControllerImplementation
    {
        public DynamoControllerImplementation(PlayerHostDynamo host, DynamoModelWorkflows workflows,
            DynamoPlayerLogger<DynamoControllerImplementation> logger)
        {
            Host = host;
        }

        internal PlayerHostDynamo Host { get; }
    }

    /// <summary>The player's requests: describe a graph, run a graph. Each opens its target into the home workspace.</summary>
    public class DynamoController(DynamoControllerImplementation implementation)
    {
        internal DynamoControllerImplementation Implementation { get; } = implementation;

        public Task<GraphInfo> GetGraphInfo(GraphInfoRequest request)
            => Implementation.Host.RunAction(() => Describe(Load(request.Target), request.Data, null));

        public Task<GraphResult> PostGraphRun(RunGraph request)
            => Implementation.Host.RunAction(() =>
            {
                var workspace = Load(request.Target);
                if (!request.IgnoreInputs)
                    foreach (var input in request.Inputs ?? new())
                        SetInput(workspace, input);
                if (workspace.RunSettings.ForceBlockRun)
                    throw new InvalidOperationException("The graph is blocked from running.");
                var run = workspace.Run();
                if (run.Error != null) throw run.Error;
                return new GraphResult { Info = Describe(workspace, request.ResultData, run) };
            });

        private HomeWorkspaceModel Load(GraphTarget target)
        {
            var model = Implementation.Host.DynamoModel;
            switch (target)
            {
                case PathGraphTarget file:
                    var path = System.IO.Path.GetFullPath(file.Path);
                    if (!File.Exists(path)) throw new FileNotFoundException($"Graph file not found: {file.Path}");
                    if (file.ForceReopen || model.CurrentWorkspace.FileName != path)
                        model.ExecuteCommand(new DynamoModel.OpenFileCommand(path, true));
                    break;
                case JsonGraphTarget json:
                    model.OpenFileFromJson(json.Contents, true);
                    break;
            }
            return model.CurrentWorkspace as HomeWorkspaceModel
                ?? throw new InvalidOperationException("The player runs home workspaces (.dyn) only.");
        }

        private static void SetInput(HomeWorkspaceModel workspace, NodeValue input)
        {
            var node = workspace.Nodes.FirstOrDefault(n => n.GUID == input.NodeId)
                ?? throw new ArgumentException($"Input node {input.NodeId} is not in the graph.");
            switch (node)
            {
                case DoubleInput number:
                    double.Parse(input.Value, CultureInfo.InvariantCulture);
                    number.Value = input.Value;
                    break;
                case BasicInput<string> text: text.Value = input.Value; break;
                case BasicInput<bool> flag: flag.Value = bool.Parse(input.Value); break;
                case BasicInput<double> slider: slider.Value = double.Parse(input.Value, CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException($"Node {input.NodeId} is not an input node.");
            }
            node.MarkNodeAsModified();
        }

        private static GraphInfo Describe(HomeWorkspaceModel workspace, GraphInfoOptions options, EvaluationCompletedEventArgs run)
        {
            var nodes = workspace.Nodes.ToList();
            var issues = nodes.Where(n => n.State is ElementState.Warning or ElementState.PersistentWarning or ElementState.Error)
                .Select(n => new GraphIssue
                {
                    NodeId = n.GUID,
                    NodeName = n.Name,
                    Severity = n.State == ElementState.Error ? "Error" : "Warning",
                    Message = string.Join(" | ", n.NodeInfos.Select(i => i.Message)),
                }).ToList();
            return new GraphInfo
            {
                Name = options?.Metadata == true ? workspace.Name : null,
                Status = options?.Status != true ? null
                    : run?.WasCancelled == true ? "Cancelled"
                    : issues.Any(i => i.Severity == "Error") ? "Error"
                    : issues.Count > 0 ? "Warning" : "Ok",
                Issues = options?.Issues == true ? issues : null,
                Inputs = options?.Inputs == true
                    ? nodes.Where(n => n.IsSetAsInput).Select(n => new GraphInputInfo
                    {
                        Id = n.GUID,
                        Name = n.Name,
                        Value = n.GetType().GetProperty("Value")?.GetValue(n),
                        ValueSchema = new ValueSchema { TypeId = n is DoubleInput or BasicInput<double> ? "number" : n is BasicInput<bool> ? "boolean" : "string" },
                    }).ToList()
                    : new(),
                Outputs = options?.Outputs == true
                    ? nodes.Where(n => n.IsSetAsOutput).Select(n => new GraphOutputInfo
                    {
                        Id = n.GUID,
                        Name = n.Name,
                        Value = WatchNodeHandler.ValueOf(n),
                    }).ToList()
                    : null,
            };
        }
    }

    /// <summary>Which graph a request is about.</summary>
    public abstract class GraphTarget { }

    public class CurrentGraphTarget : GraphTarget { }

    public class PathGraphTarget : GraphTarget
    {
        public string Path { get; set; }
        public bool ForceReopen { get; set; }
    }

    public class JsonGraphTarget : GraphTarget
    {
        public string Contents { get; set; }
    }

    /// <summary>Which parts of a graph's description to return.</summary>
    public class GraphInfoOptions
    {
        public bool Metadata { get; set; }
        public bool Inputs { get; set; }
        public bool Outputs { get; set; }
        public bool Status { get; set; }
        public bool Issues { get; set; }
        public bool Dependencies { get; set; }
    }

    public class GraphInfoRequest
    {
        public GraphTarget Target { get; set; }
        public GraphInfoOptions Data { get; set; }
    }

    public class NodeValue
    {
        public Guid NodeId { get; set; }
        public string Value { get; set; }
    }

    public class RunGraph
    {
        public GraphTarget Target { get; set; }
        public bool IgnoreInputs { get; set; }
        public List<NodeValue> Inputs { get; set; }
        public GraphInfoOptions ResultData { get; set; }
    }

    public class GraphInputInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public ValueSchema ValueSchema { get; set; }
    }

    public class GraphOutputInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>A node that ended its last run with a warning or an error.</summary>
    public class GraphIssue
    {
        public Guid NodeId { get; set; }
        public string NodeName { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
    }

    /// <summary>What a graph takes and gives; parts not asked for stay null (Inputs empty).</summary>
    public class GraphInfo
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public List<GraphIssue> Issues { get; set; }
        public List<GraphInputInfo> Inputs { get; set; } = new();
        public List<GraphOutputInfo> Outputs { get; set; }
    }

    public class GraphResult
    {
        public GraphInfo Info { get; set; }
    }

    public class WatchTraversalOptions
    {
        public bool ReturnObject { get; set; }
        public int StartIndex { get; set; }
        public int MaxCount { get; set; }
        public bool ComputeFullSize { get; set; }
    }

    /// <summary>Reads a node's computed value: one port's value, or the list of its ports' values.</summary>
    public static class WatchNodeHandler
    {
        internal static object ValueOf(NodeModel node)
        {
            var values = EngineController.GetValues(node);
            return values == null ? null : values.Length == 1 ? values[0] : values.ToList();
        }

        /// <summary>A list is read one window at a time (StartIndex, MaxCount); the size is its length, 1 for a single value.</summary>
        public static (object Value, int Size) GetNodeValueObject(NodeModel node, WatchTraversalOptions options)
        {
            if (EngineController.GetValues(node) == null) return (null, 0);
            var value = ValueOf(node);
            if (value is not IList list) return (options.StartIndex == 0 ? value : null, 1);
            return (list.Cast<object>().Skip(options.StartIndex).Take(options.MaxCount).ToList(), list.Count);
        }

        /// <summary>The shape of the value: a single value as it is, a list as its count and its first items.</summary>
        public static object GetAdaptiveStructure(NodeModel node)
        {
            var value = ValueOf(node);
            return value is IList list
                ? new Dictionary<string, object> { ["count"] = list.Count, ["first"] = list.Cast<object>().Take(10).ToList() }
                : value;
        }
    }
}

namespace DynamoPlayer.Schemas
{
    public enum ValueSchemaContext { Single, Batch }

    public class ValueSchema
    {
        public string TypeId { get; set; }
        public ValueSchemaContext Context { get; set; }
    }

    /// <summary>The registry of value schemas: the stand-in's engine computes only the core primitives, so it holds those.</summary>
    public static class GeometryTypeSchemas
    {
        private static readonly Dictionary<string, Dictionary<string, object>> schemas = new()
        {
            ["dynamo.number"] = new() { ["type"] = "number" },
            ["dynamo.string"] = new() { ["type"] = "string" },
            ["dynamo.boolean"] = new() { ["type"] = "boolean" },
        };
        private static readonly Dictionary<string, string> typeIdsByDotNetType = new()
        {
            ["System.Double"] = "dynamo.number",
            ["System.String"] = "dynamo.string",
            ["System.Boolean"] = "dynamo.boolean",
        };

        public static Dictionary<string, object> GetJsonSchemaForTypeId(string typeId)
            => typeId != null && schemas.TryGetValue(typeId, out var schema) ? schema : null;

        public static string GetTypeIdForDotNetType(string dotNetType)
            => dotNetType != null && typeIdsByDotNetType.TryGetValue(dotNetType, out var id) ? id : null;

        public static object GetSchemaResource() => new { types = schemas };
    }
}
