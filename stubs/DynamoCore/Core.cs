// Stand-in for the host program's core services (Dynamo.Core, .Configuration, .Engine, .Selection), written from this project's calls.
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using Dynamo.Graph;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Workspaces;

namespace Dynamo
{
    /// <summary>What the library knows of a custom node.</summary>
    public class CustomNodeInfo(Guid functionId, string name, string category)
    {
        public Guid FunctionId { get; } = functionId;
        public string Name { get; } = name;
        public string Category { get; } = category;
    }
}

namespace Dynamo.Core
{
    public class CustomNodeDefinition(Guid functionId, bool isProxy = false)
    {
        public Guid FunctionId { get; } = functionId;
        public bool IsProxy { get; } = isProxy;
        /// <summary>The names of the custom node's inputs and outputs, read from its file.</summary>
        internal IReadOnlyList<string> InputNames { get; init; } = [];
        internal IReadOnlyList<string> OutputNames { get; init; } = [];
    }

    /// <summary>The custom nodes the session knows, by function id.</summary>
    public class CustomNodeManager
    {
        private readonly Dictionary<Guid, (CustomNodeDefinition Definition, CustomNodeInfo Info)> known = new();

        internal void Add(CustomNodeDefinition definition, CustomNodeInfo info) => known[definition.FunctionId] = (definition, info);

        public bool TryGetCustomNodeData(Guid id, string name, bool isTestMode, out CustomNodeDefinition definition, out CustomNodeInfo info)
        {
            var found = known.TryGetValue(id, out var entry);
            definition = entry.Definition;
            info = entry.Info;
            return found;
        }

        public Function CreateCustomNodeInstance(Guid id, string name, bool isTestMode, CustomNodeDefinition def, CustomNodeInfo info)
        {
            if (def == null && !TryGetCustomNodeData(id, name, isTestMode, out def, out info))
                return null;
            return new Function(def, name ?? info?.Name) { Category = info?.Category ?? string.Empty };
        }
    }

    /// <summary>
    /// The host's folders. What the host ships (samples, templates, custom node definitions, and node help
    /// docs in en-US/fallback_docs) sits beside the assembly; what it writes sits under one root folder.
    /// </summary>
    public class PathManager
    {
        public PathManager(string rootDirectory)
        {
            DynamoCoreDirectory = Path.GetDirectoryName(typeof(PathManager).Assembly.Location) ?? AppContext.BaseDirectory;
            UserDataDirectory = Path.Combine(rootDirectory, "UserData");
            LogDirectory = Path.Combine(rootDirectory, "Logs");
            SamplesDirectory = Path.Combine(DynamoCoreDirectory, "samples");
            TemplatesDirectory = Path.Combine(DynamoCoreDirectory, "templates");
            DefinitionsDirectory = Path.Combine(DynamoCoreDirectory, "definitions");
            BuiltinPackagesDirectory = Path.Combine(rootDirectory, "Built-In Packages");
            Directory.CreateDirectory(UserDataDirectory);
            Directory.CreateDirectory(LogDirectory);
            Directory.CreateDirectory(BuiltinPackagesDirectory);
        }

        public static string BuiltinPackagesDirectory { get; private set; }
        public string DynamoCoreDirectory { get; }
        public string UserDataDirectory { get; }
        public string LogDirectory { get; }
        public string SamplesDirectory { get; }
        public string TemplatesDirectory { get; }
        internal string DefinitionsDirectory { get; }
    }

    /// <summary>
    /// Undo and redo of workspace changes. Each step keeps the state of the workspace's models before and
    /// after it; undoing puts back only the models the step changed.
    /// </summary>
    public class UndoRedoRecorder
    {
        private readonly WorkspaceModel workspace;
        private readonly Stack<Step> undoStack = new();
        private readonly Stack<Step> redoStack = new();
        private WorkspaceState groupStart;
        private int depth;

        public UndoRedoRecorder(WorkspaceModel workspace) { this.workspace = workspace; }

        public bool CanUndo => undoStack.Count > 0;
        public bool CanRedo => redoStack.Count > 0;

        /// <summary>Opens an action group: every change until Dispose undoes as one.</summary>
        public IDisposable BeginActionGroup()
        {
            if (depth++ == 0)
                groupStart = Snapshot();
            return new Scope(EndActionGroup);
        }

        /// <summary>Records the workspace before a change made outside any group, as a step of its own.</summary>
        internal void RecordModification()
        {
            if (depth > 0) return;
            Push(new Step(Snapshot()));
        }

        /// <summary>The workspace's state now; it also ends the last step when that was left open.</summary>
        private WorkspaceState Snapshot()
        {
            var now = new WorkspaceState(workspace);
            if (undoStack.TryPeek(out var last))
                last.After ??= now;
            return now;
        }

        /// <summary>Drops the last recorded step.</summary>
        public void PopFromUndoGroup() => undoStack.TryPop(out _);

        internal void Undo()
        {
            if (!undoStack.TryPop(out var step)) return;
            step.After ??= new WorkspaceState(workspace);
            step.Before.RestoreChanged(step.After);
            redoStack.Push(step);
        }

        internal void Redo()
        {
            if (!redoStack.TryPop(out var step)) return;
            step.After.RestoreChanged(step.Before);
            undoStack.Push(step);
        }

        private void EndActionGroup()
        {
            if (--depth > 0) return;
            var end = new WorkspaceState(workspace);
            if (!end.SameAs(groupStart))
                Push(new Step(groupStart) { After = end });
            groupStart = null;
        }

        private void Push(Step step)
        {
            undoStack.Push(step);
            redoStack.Clear();
        }

        private sealed class Step(WorkspaceState before)
        {
            public WorkspaceState Before { get; } = before;
            public WorkspaceState After { get; set; }
        }
    }

    /// <summary>Runs an action once, when first disposed.</summary>
    internal sealed class Scope(Action onDispose) : IDisposable
    {
        public void Dispose()
        {
            onDispose?.Invoke();
            onDispose = null;
        }
    }

    /// <summary>
    /// The state of a workspace's models at one moment: the workspace's lists and every field of each
    /// node, port, note and group (list fields by their items). Selection and event handlers are left out.
    /// </summary>
    internal sealed class WorkspaceState
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldsByType = new();
        private readonly Dictionary<object, object[]> states = new(ReferenceEqualityComparer.Instance);

        public WorkspaceState(WorkspaceModel workspace)
        {
            states[workspace] = new object[] { Copy(workspace.nodes), Copy(workspace.notes), Copy(workspace.annotations) };
            var models = workspace.nodes.SelectMany(n => n.InPorts.Concat(n.OutPorts).Prepend<ModelBase>(n))
                .Concat(workspace.notes).Concat(workspace.annotations);
            foreach (var model in models)
                states[model] = Fields(model.GetType()).Select(f => Copy(f.GetValue(model))).ToArray();
        }

        /// <summary>True when no model differs from its state in <paramref name="other"/>.</summary>
        public bool SameAs(WorkspaceState other)
            => states.Count == other.states.Count && states.All(s => other.states.TryGetValue(s.Key, out var o) && Same(s.Value, o));

        /// <summary>Puts back this state on every model whose state differs in <paramref name="other"/>.</summary>
        public void RestoreChanged(WorkspaceState other)
        {
            foreach (var (model, values) in states)
            {
                if (other.states.TryGetValue(model, out var otherValues) && Same(values, otherValues))
                    continue;
                if (model is WorkspaceModel workspace)
                {
                    Restore(workspace.nodes, values[0]);
                    Restore(workspace.notes, values[1]);
                    Restore(workspace.annotations, values[2]);
                    continue;
                }
                var fields = Fields(model.GetType());
                for (int i = 0; i < fields.Length; i++)
                {
                    if (values[i] is ListCopy list)
                    {
                        fields[i].SetValue(model, list.List);
                        Restore(list.List, list);
                    }
                    else
                        fields[i].SetValue(model, values[i]);
                }
            }
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (fieldsByType)
            {
                if (fieldsByType.TryGetValue(type, out var fields)) return fields;
                var all = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    all.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.Name.Contains(nameof(ModelBase.IsSelected))));
                return fieldsByType[type] = all.ToArray();
            }
        }

        private static object Copy(object value)
            => value is IList list and not Array ? new ListCopy(list, list.Cast<object>().ToArray()) : value;

        private static void Restore(IList target, object copy)
        {
            target.Clear();
            foreach (var item in ((ListCopy)copy).Items)
                target.Add(item);
        }

        private static bool Same(object[] a, object[] b) => a.Length == b.Length && a.Zip(b).All(p => Same(p.First, p.Second));

        private static bool Same(object a, object b)
            => a is ListCopy x && b is ListCopy y ? x.List == y.List && x.Items.SequenceEqual(y.Items) : Equals(a, b);

        private sealed record ListCopy(IList List, object[] Items);
    }
}

namespace Dynamo.Configuration
{
    /// <summary>A named group colour.</summary>
    public class GroupStyleItem(string name, string hexColorString, Guid groupStyleId, bool isDefault)
    {
        public string Name { get; } = name;
        public string HexColorString { get; } = hexColorString;
        public Guid GroupStyleId { get; } = groupStyleId;
        public bool IsDefault { get; } = isDefault;

        public static List<GroupStyleItem> DefaultGroupStyleItems { get; } = new()
        {
            new(Properties.Resources.GroupStyleDefaultActions, "FFB9F9E1", new Guid("507bae2f-22e8-4541-b171-8b4f4ade7c1a"), true),
            new(Properties.Resources.GroupStyleDefaultInputs, "FFFFB8D8", new Guid("f08830a1-84be-46d4-86f6-79aaf3f4dd63"), true),
            new(Properties.Resources.GroupStyleDefaultOutputs, "FFFFC999", new Guid("e9de5426-d4ee-40ca-94c3-eebd0aae8d6a"), true),
            new(Properties.Resources.GroupStyleDefaultReview, "FFA4E1FF", new Guid("f7b50f33-494b-4c1c-ae04-533730207093"), true),
        };
    }

    public class PreferenceSettings
    {
        public List<GroupStyleItem> GroupStyleItemsList { get; } = new(GroupStyleItem.DefaultGroupStyleItems);
        public List<string> TrustedLocations { get; } = new();
    }
}

namespace Dynamo.Properties
{
    /// <summary>The host's user-facing strings that the project reads.</summary>
    public static class Resources
    {
        public static string GroupStyleDefaultActions => "Actions";
        public static string GroupStyleDefaultInputs => "Inputs";
        public static string GroupStyleDefaultOutputs => "Outputs";
        public static string GroupStyleDefaultReview => "Review";
        public static string NothingIsSelectedWarning => "Nothing is selected.";
    }
}

namespace Dynamo.Engine
{
    /// <summary>A library function a node calls.</summary>
    public class FunctionDescriptor(string qualifiedName, bool isOverloaded = false)
    {
        public string QualifiedName { get; } = qualifiedName;
        public bool IsOverloaded { get; } = isOverloaded;
        internal IReadOnlyList<string> Parameters { get; init; } = [];
        internal string ReturnName { get; init; } = string.Empty;
    }
}

namespace Dynamo.Selection
{
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }

    /// <summary>The one selection of the session; its items know they are selected.</summary>
    public class DynamoSelection
    {
        private DynamoSelection()
        {
            Selection.CollectionChanged += (_, e) =>
            {
                foreach (ISelectable item in e.OldItems ?? Array.Empty<ISelectable>())
                    item.IsSelected = false;
                foreach (ISelectable item in e.NewItems ?? Array.Empty<ISelectable>())
                    item.IsSelected = true;
            };
        }

        public static DynamoSelection Instance { get; } = new();

        public ObservableCollection<ISelectable> Selection { get; } = new();

        public void ClearSelection()
        {
            foreach (var item in Selection.ToList())
                Selection.Remove(item);
        }
    }
}

namespace Dynamo.Utilities
{
    public enum ModifierKeys { None, Control }

    public struct Point2D(double x, double y)
    {
        public double X = x;
        public double Y = y;
    }
}
