// Stand-in for the host program's workspaces (Dynamo.Graph.Workspaces), written from this project's calls.
using Dynamo.Core;
using Dynamo.Engine;
using Dynamo.Graph;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Notes;
using Dynamo.Models;

namespace Dynamo.Graph.Workspaces
{
    /// <summary>A graph: nodes (whose ports hold the connectors), notes and groups.</summary>
    public abstract partial class WorkspaceModel
    {
        internal readonly List<NodeModel> nodes = new();
        internal readonly List<NoteModel> notes = new();
        internal readonly List<AnnotationModel> annotations = new();

        protected WorkspaceModel() { UndoRecorder = new UndoRedoRecorder(this); }

        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; set; } = "Home";
        public string Description { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public bool HasUnsavedChanges { get; set; }
        public double ScaleFactor { get; set; } = 1.0;
        public double X { get; set; }
        public double Y { get; set; }
        public double Zoom { get; set; } = 1.0;

        public IEnumerable<NodeModel> Nodes => nodes;
        public IEnumerable<NoteModel> Notes => notes;
        public IEnumerable<AnnotationModel> Annotations => annotations;
        public IEnumerable<ConnectorModel> Connectors =>
            nodes.SelectMany(n => n.OutPorts).SelectMany(p => p.Connectors).Distinct();

        /// <summary>Places a node on the workspace (as file opening and node creation do).</summary>
        public void AddNode(NodeModel node) => nodes.Add(node);

        public UndoRedoRecorder UndoRecorder { get; }
        public bool CanUndo => UndoRecorder.CanUndo;
        public bool CanRedo => UndoRecorder.CanRedo;

        /// <summary>Asks the engine to run the graph; only a home workspace runs (see HomeWorkspaceModel).</summary>
        public virtual void RequestRun() { }

        /// <summary>Holds back graph runs until disposed; then requests one run if asked to.</summary>
        public IDisposable BeginDelayedGraphExecution(bool requestRunOnDispose = true)
            => new Scope(() => { if (requestRunOnDispose) RequestRun(); });

        /// <summary>The package a node comes from; the stand-in's nodes come from none.</summary>
        public PackageInfo GetNodePackage(NodeModel node) => null;

        /// <summary>Records the workspace for undo before a model is changed outside a command.</summary>
        public static void RecordModelForModification(ModelBase model, UndoRedoRecorder recorder) => recorder.RecordModification();

        public void RecordModelsForModification(IEnumerable<ModelBase> models) => UndoRecorder.RecordModification();

        /// <summary>Opens an undo action group: the changes until Dispose undo as one step.</summary>
        internal IDisposable BeginUndoActionGroup() => UndoRecorder.BeginActionGroup();

        /// <summary>Writes the graph file without its view block; a backup keeps the workspace's own file.</summary>
        public bool Save(string filePath, bool isBackup, EngineController engine)
            => GraphFile.Write(this, filePath, withView: false, rebind: !isBackup);

        // AI edit tracking: which nodes and wires an assistant turn changed.
        private readonly List<AITurnSummary> turns = new();

        public bool IsAIEditInProgress { get; set; }

        public IDisposable BeginAIEdit()
        {
            IsAIEditInProgress = true;
            return new Scope(() => IsAIEditInProgress = false);
        }

        public void StartAITurn(string turnId) => Turn(turnId);

        public AITurnSummary GetAITurnSummary(string turnId) => turns.FirstOrDefault(t => t.TurnId == turnId);

        public void RecordAINodeChange(Guid nodeId, AIChangeKind kind, string turnId, string inputName, string before, string after)
        {
            var turn = Turn(turnId);
            var node = turn.Nodes.FirstOrDefault(n => n.NodeId == nodeId);
            if (node == null)
                turn.Nodes.Add(node = new AINodeChange { NodeId = nodeId, Kind = kind });
            else if (kind == AIChangeKind.Modified && node.Kind == AIChangeKind.Moved)
                node.Kind = kind;
            if (inputName != null)
                node.InputChanges.Add(new AIInputChange { InputName = inputName, Before = before, After = after });
        }

        public void RecordAINodeDeleted(Guid nodeId, string turnId)
        {
            var turn = Turn(turnId);
            turn.Nodes.RemoveAll(n => n.NodeId == nodeId);
            turn.DeletedNodeCount++;
        }

        public void RecordAIConnectorAdded(Guid startNode, int startIndex, Guid endNode, int endIndex, string turnId) => Turn(turnId);

        public void RecordAIConnectorRemoved(Guid startNode, int startIndex, Guid endNode, int endIndex, string turnId)
            => Turn(turnId).RemovedConnectorCount++;

        private AITurnSummary Turn(string turnId)
        {
            var turn = GetAITurnSummary(turnId);
            if (turn == null)
                turns.Add(turn = new AITurnSummary { TurnId = turnId, TurnNumber = turns.Count + 1 });
            return turn;
        }
    }

    public class AITurnSummary
    {
        public string TurnId { get; set; }
        public int TurnNumber { get; set; }
        public int DeletedNodeCount { get; set; }
        public int RemovedConnectorCount { get; set; }
        public List<AINodeChange> Nodes { get; } = new();
    }

    public class AINodeChange
    {
        public Guid NodeId { get; set; }
        public AIChangeKind Kind { get; set; }
        public List<AIInputChange> InputChanges { get; } = new();
    }

    public class AIInputChange
    {
        public string InputName { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
    }

    /// <summary>The main graph of a session: it runs, and keeps extension data.</summary>
    public partial class HomeWorkspaceModel : WorkspaceModel
    {
        public HomeWorkspaceModel(EngineController engineController)
        {
            EngineController = engineController;
            RunSettings.PropertyChanged += OnRunSettingsChanged;
        }

        public EngineController EngineController { get; }
        public RunSettings RunSettings { get; } = new();
        public bool GraphRunInProgress { get; internal set; }
        public bool HasRunWithoutCrash { get; internal set; } = true;
        public List<ExtensionData> ExtensionData { get; } = new();

        public void CreateNewExtensionData(string uniqueId, string name, string version, Dictionary<string, string> data)
            => ExtensionData.Add(new ExtensionData(uniqueId, name, version, data));

        public void UpdateExtensionData(string uniqueId, Dictionary<string, string> data)
        {
            var existing = ExtensionData.FirstOrDefault(x => x.ExtensionGuid == uniqueId);
            if (existing != null)
                existing.Data = data;
        }

        public bool TryGetMatchingWorkspaceData(string uniqueId, out Dictionary<string, string> data)
        {
            data = ExtensionData.FirstOrDefault(x => x.ExtensionGuid == uniqueId)?.Data;
            return data != null;
        }
    }

    /// <summary>The graph that defines a custom node.</summary>
    public class CustomNodeWorkspaceModel : WorkspaceModel
    {
        public bool IsVisibleInDynamoLibrary { get; set; } = true;
    }

    /// <summary>Data an extension stores in a graph file.</summary>
    public class ExtensionData(string extensionGuid, string name, string version, Dictionary<string, string> data)
    {
        public string ExtensionGuid { get; } = extensionGuid;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public Dictionary<string, string> Data { get; set; } = data;
    }

    /// <summary>The host's settings block of a saved graph.</summary>
    public class DynamoPreferencesData(double scaleFactor, bool hasRunWithoutCrash, bool isVisibleInDynamoLibrary,
        string version, string runType, string runPeriod)
    {
        public double ScaleFactor { get; } = scaleFactor;
        public bool HasRunWithoutCrash { get; } = hasRunWithoutCrash;
        public bool IsVisibleInDynamoLibrary { get; } = isVisibleInDynamoLibrary;
        public string Version { get; } = version;
        public string RunType { get; } = runType;
        public string RunPeriod { get; } = runPeriod;
    }

    public class PackageInfo(string name)
    {
        public string Name { get; } = name;
    }

    /// <summary>Automatic layout: nodes in columns by their depth along the wires, from the corner of the nodes laid out.
    /// When nodes are selected, only they are laid out.</summary>
    internal static class LayoutExtensions
    {
        internal static List<NodeModel> DoGraphAutoLayout(WorkspaceModel workspace)
        {
            var selected = Selection.DynamoSelection.Instance.Selection.OfType<NodeModel>().Where(workspace.Nodes.Contains).ToList();
            var nodes = selected.Count > 0 ? selected : workspace.Nodes.ToList();
            if (nodes.Count == 0) return nodes;
            double left = nodes.Min(n => n.X), top = nodes.Min(n => n.Y);
            var depth = new Dictionary<NodeModel, int>();
            int Depth(NodeModel node, int guard)
            {
                if (depth.TryGetValue(node, out var d)) return d;
                var upstream = node.InPorts.SelectMany(p => p.Connectors).Select(c => c.Start.Owner).Where(nodes.Contains).ToList();
                d = guard > nodes.Count || upstream.Count == 0 ? 0 : upstream.Max(u => Depth(u, guard + 1)) + 1;
                return depth[node] = d;
            }

            double x = left;
            foreach (var column in nodes.GroupBy(n => Depth(n, 0)).OrderBy(g => g.Key))
            {
                double y = top;
                foreach (var node in column)
                {
                    node.X = x;
                    node.Y = y;
                    y += node.Height + GraphLayout.Graph.VerticalNodeDistance;
                }
                x += column.Max(n => n.Width) + GraphLayout.Graph.HorizontalNodeDistance;
            }
            return nodes;
        }
    }
}

namespace Dynamo.Graph.Workspaces.GraphLayout
{
    /// <summary>Spacing used by the automatic layout.</summary>
    internal class Graph
    {
        internal static double HorizontalNodeDistance = 100;
        internal static double VerticalNodeDistance = 50;
    }
}
