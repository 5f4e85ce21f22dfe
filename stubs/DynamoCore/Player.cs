// Stand-in for the host program's graph player (DynamoPlayer, DynamoPlayer.Schemas), written from this project's calls.
using Dynamo.Graph.Nodes;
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

    public class PlayerHostDynamoDefault(DynamoModel dynamoModel, DynamoPlayerLogger<PlayerHostDynamoDefault> logger)
        : PlayerHostDynamo(dynamoModel)
    {
        internal DynamoPlayerLogger<PlayerHostDynamoDefault> Logger { get; } = logger;
    }

    public class DynamoModelWorkflows(PlayerHostDynamo host, DynamoPlayerLogger<DynamoModelWorkflows> logger)
    {
        internal PlayerHostDynamo Host { get; } = host;
        internal DynamoPlayerLogger<DynamoModelWorkflows> Logger { get; } = logger;
    }

    public class DynamoControllerImplementation(PlayerHostDynamo host, DynamoModelWorkflows workflows,
        DynamoPlayerLogger<DynamoControllerImplementation> logger)
    {
        internal PlayerHostDynamo Host { get; } = host;
        internal DynamoModelWorkflows Workflows { get; } = workflows;
        internal DynamoPlayerLogger<DynamoControllerImplementation> Logger { get; } = logger;
    }

    /// <summary>The player's requests: describe a graph, run a graph.</summary>
    public class DynamoController(DynamoControllerImplementation implementation)
    {
        internal DynamoControllerImplementation Implementation { get; } = implementation;

        /// <summary>Placeholder: describing a graph is not written yet.</summary>
        public Task<GraphInfo> GetGraphInfo(GraphInfoRequest request)
            => Task.FromException<GraphInfo>(new NotSupportedException("Graph info is not supported by this stand-in yet."));

        /// <summary>Placeholder: running a graph is not written yet.</summary>
        public Task<GraphResult> PostGraphRun(RunGraph request)
            => Task.FromException<GraphResult>(new NotSupportedException("Graph runs are not supported by this stand-in yet."));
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
        public ValueSchema ValueSchema { get; set; }
    }

    public class GraphInfo
    {
        public List<GraphInputInfo> Inputs { get; set; } = new();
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

    /// <summary>Reads a node's computed value. The stand-in has no engine yet, so no node has one.</summary>
    public static class WatchNodeHandler
    {
        public static (object Value, int Size) GetNodeValueObject(NodeModel node, WatchTraversalOptions options) => (null, 0);

        public static object GetAdaptiveStructure(NodeModel node) => null;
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

    /// <summary>The registry of geometry value schemas. Placeholder: it holds no schema yet.</summary>
    public static class GeometryTypeSchemas
    {
        private static readonly Dictionary<string, Dictionary<string, object>> schemas = new();
        private static readonly Dictionary<string, string> typeIdsByDotNetType = new();

        public static Dictionary<string, object> GetJsonSchemaForTypeId(string typeId)
            => typeId != null && schemas.TryGetValue(typeId, out var schema) ? schema : null;

        public static string GetTypeIdForDotNetType(string dotNetType)
            => dotNetType != null && typeIdsByDotNetType.TryGetValue(dotNetType, out var id) ? id : null;

        public static object GetSchemaResource() => new { types = schemas };
    }
}
