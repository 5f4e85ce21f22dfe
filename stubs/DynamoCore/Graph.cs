// Stand-in for the host program's graph model (Dynamo.Graph.*), written from this project's calls.
using System.Collections.ObjectModel;
using Dynamo.Core;
using Dynamo.Engine;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Selection;
using Dynamo.Utilities;

namespace Dynamo.Graph
{
    public enum SaveContext { SaveAs }

    /// <summary>The base of everything placed on a workspace: an id, a position and a size.</summary>
    public abstract class ModelBase : ISelectable, IDisposable
    {
        public Guid GUID { get; set; } = Guid.NewGuid();
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        public bool IsSelected { get; set; }

        /// <summary>Tells listeners the position changed; the stand-in has no view to tell.</summary>
        public virtual void ReportPosition() { }

        public virtual void Dispose() { }
    }
}

namespace Dynamo.Graph.Nodes
{
    public enum ElementState { Dead, Active, Warning, PersistentWarning, Error, AstBuildBroken }

    public enum LacingStrategy { Disabled, Auto, First, Shortest, Longest, CrossProduct }

    public enum PortType { Input, Output }

    /// <summary>The kind of change an AI edit made to a node.</summary>
    public enum AIChangeKind { Placed, Modified, Moved }

    /// <summary>A message a node shows (warning, error or info).</summary>
    public class Info(string message, ElementState state)
    {
        public readonly string Message = message;
        public readonly ElementState State = state;
    }

    public abstract class NodeModel : ModelBase
    {
        protected NodeModel()
        {
            CreationName = GetType().FullName;
            Name = GetType().Name;
        }

        public event Action<NodeModel> NodeExecutionBegin;
        public event Action<NodeModel> NodeExecutionEnd;

        /// <summary>Raised by the engine around the node's evaluation.</summary>
        internal void OnNodeExecutionBegin() => NodeExecutionBegin?.Invoke(this);
        internal void OnNodeExecutionEnd() => NodeExecutionEnd?.Invoke(this);

        public string Name { get; set; }
        public string CreationName { get; set; }
        public string Category { get; set; } = string.Empty;
        public string UserDescription { get; set; } = string.Empty;
        public string AstIdentifierBase => "var_" + GUID.ToString("N");
        public LacingStrategy ArgumentLacing { get; set; } = LacingStrategy.Auto;
        public ObservableCollection<PortModel> InPorts { get; } = new();
        public ObservableCollection<PortModel> OutPorts { get; } = new();
        public ObservableCollection<Info> NodeInfos { get; } = new();
        public ElementState State { get; set; } = ElementState.Active;
        public bool DisplayLabels { get; set; }
        public bool IsFrozen { get; set; }
        public virtual bool IsInputNode => InPorts.Count == 0;
        public bool IsModified { get; internal set; }
        public bool IsSetAsInput { get; set; }
        public bool IsSetAsOutput { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool PreviewPinned { get; set; }

        /// <summary>Marks the node for re-execution on the next run.</summary>
        public void MarkNodeAsModified(bool forceExecute = false) => IsModified = true;

        /// <summary>
        /// Both this method and MarkNodeAsModified ignore forceExecute here and only set
        /// IsModified. In Dynamo, MarkNodeAsModified also flags the node for forced execution when
        /// forceExecute is true, and OnNodeModified also raises the node's Modified event, which
        /// the workspace uses to schedule a run.
        /// </summary>
        public void OnNodeModified(bool forceExecute = false) => MarkNodeAsModified(forceExecute);

        /// <summary>Drops the transient warning with this text.</summary>
        public void ClearTransientWarning(string message)
        {
            foreach (var info in NodeInfos.Where(i => i.State == ElementState.Warning && i.Message == message).ToList())
                NodeInfos.Remove(info);
            if (State == ElementState.Warning && !NodeInfos.Any(i => i.State == ElementState.Warning))
                State = ElementState.Active;
        }

        protected PortModel AddPort(PortType type, string name, string toolTip = null)
        {
            var port = new PortModel(type, this, name, toolTip);
            (type == PortType.Input ? InPorts : OutPorts).Add(port);
            return port;
        }
    }

    public class PortModel : ModelBase
    {
        private readonly string valueType;

        public PortModel(PortType portType, NodeModel owner, string name, string toolTip = null, string valueType = "var")
        {
            PortType = portType;
            Owner = owner;
            Name = name;
            ToolTip = toolTip ?? name;
            this.valueType = valueType;
        }

        public PortType PortType { get; }
        public NodeModel Owner { get; }
        public string Name { get; set; }
        public string ToolTip { get; set; }
        public int Index => (PortType == PortType.Input ? Owner.InPorts : Owner.OutPorts).IndexOf(this);
        public List<ConnectorModel> Connectors { get; } = new();
        public bool IsConnected => Connectors.Count > 0;
        public object DefaultValue { get; set; }
        public bool UsingDefaultValue { get; set; }
        public bool UseLevels { get; set; }
        /// <summary>The list level the input works at, when it uses levels.</summary>
        public int Level { get; set; } = 1;

        public string GetInputPortType() => PortType == PortType.Input ? valueType : null;
        public string GetOutPortType() => PortType == PortType.Output ? valueType : null;
    }

    public class CodeBlockNodeModel : NodeModel
    {
        public string Code { get; set; } = string.Empty;
    }

    /// <summary>A node whose inputs the user adds and removes.</summary>
    public abstract class VariableInputNode : NodeModel
    {
        /// <summary>The name of the input added at this index.</summary>
        protected internal virtual string GetInputName(int index) => "item" + index;
    }
}

namespace Dynamo.Graph.Nodes.CustomNodes
{
    /// <summary>An instance of a custom node (a graph used as a node).</summary>
    public class Function : NodeModel
    {
        public Function(CustomNodeDefinition definition, string name)
        {
            Definition = definition;
            Name = name;
            CreationName = definition?.FunctionId.ToString();
            foreach (var input in definition?.InputNames ?? [])
                AddPort(PortType.Input, input);
            foreach (var output in definition?.OutputNames ?? [])
                AddPort(PortType.Output, output);
        }

        public CustomNodeDefinition Definition { get; }
    }
}

namespace Dynamo.Graph.Nodes.ZeroTouch
{
    public class FunctionCallNodeController(FunctionDescriptor definition)
    {
        public FunctionDescriptor Definition { get; } = definition;
    }

    /// <summary>A node that calls a library function.</summary>
    public abstract class DSFunctionBase : NodeModel
    {
        protected DSFunctionBase(FunctionDescriptor descriptor) { Controller = new FunctionCallNodeController(descriptor); }

        public FunctionCallNodeController Controller { get; }
    }
}

namespace Dynamo.Graph.Connectors
{
    /// <summary>A wire from an output port to an input port; it registers itself with both.</summary>
    public class ConnectorModel : ModelBase
    {
        public ConnectorModel(PortModel start, PortModel end, Guid guid)
        {
            Start = start;
            End = end;
            GUID = guid;
            start.Connectors.Add(this);
            end.Connectors.Add(this);
        }

        public PortModel Start { get; }
        public PortModel End { get; }
        public List<ConnectorPinModel> ConnectorPinModels { get; } = new();
    }

    /// <summary>A bend point on a wire.</summary>
    public class ConnectorPinModel(Guid connectorId) : ModelBase
    {
        public Guid ConnectorId { get; } = connectorId;
        public Point2D Position => new Point2D(X, Y);
    }
}

namespace Dynamo.Graph.Notes
{
    public class NoteModel : ModelBase
    {
        public NoteModel(double x, double y, string text, Guid guid)
        {
            X = x;
            Y = y;
            Text = text;
            GUID = guid;
        }

        public string Text { get; set; }
        public NodeModel PinnedNode { get; set; }
    }
}

namespace Dynamo.Graph.Annotations
{
    /// <summary>A group: a titled box around nodes, notes and other groups.</summary>
    public class AnnotationModel : ModelBase
    {
        public AnnotationModel(IEnumerable<ModelBase> models, Guid guid)
        {
            Nodes = models.ToList();
            GUID = guid;
        }

        public IEnumerable<ModelBase> Nodes { get; set; }
        public string AnnotationText { get; set; } = string.Empty;
        public string AnnotationDescriptionText { get; set; } = string.Empty;
        public string Background { get; set; } = "#FFC1D676";
        public double FontSize { get; set; } = 36;
        public Guid GroupStyleId { get; set; }
        public bool HasNestedGroups => Nodes.OfType<AnnotationModel>().Any();
        public bool IsExpanded { get; set; } = true;
        public bool IsOptionalInPortsCollapsed { get; set; }
        public bool IsUnconnectedOutPortsCollapsed { get; set; }
        public bool HasToggledOptionalInPorts { get; set; }
        public bool HasToggledUnconnectedOutPorts { get; set; }
        public double HeightAdjustment { get; set; }
        public double WidthAdjustment { get; set; }
        public double InitialHeight { get; set; }
        public double InitialTop { get; set; }
        public double TextBlockHeight { get; set; }
        public double UserSetHeight { get; set; }
        public double UserSetWidth { get; set; }

        public bool ContainsModel(ModelBase model) => Nodes.Contains(model);
    }
}
