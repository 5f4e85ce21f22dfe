// Stand-in for the host program's core services (Dynamo.Core, .Configuration, .Engine, .Selection), written from this project's calls.
using System.Collections.ObjectModel;
using Dynamo.Graph.Nodes;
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
            return new Function(def, name ?? info?.Name);
        }
    }

    /// <summary>The host's folders; all but the core folder sit under one root folder.</summary>
    public class PathManager
    {
        public PathManager(string rootDirectory)
        {
            DynamoCoreDirectory = Path.GetDirectoryName(typeof(PathManager).Assembly.Location) ?? AppContext.BaseDirectory;
            UserDataDirectory = Path.Combine(rootDirectory, "UserData");
            LogDirectory = Path.Combine(rootDirectory, "Logs");
            SamplesDirectory = Path.Combine(rootDirectory, "samples");
            TemplatesDirectory = Path.Combine(rootDirectory, "templates");
            BuiltinPackagesDirectory = Path.Combine(rootDirectory, "Built-In Packages");
            Directory.CreateDirectory(UserDataDirectory);
            Directory.CreateDirectory(LogDirectory);
        }

        public static string BuiltinPackagesDirectory { get; private set; }
        public string DynamoCoreDirectory { get; }
        public string UserDataDirectory { get; }
        public string LogDirectory { get; }
        public string SamplesDirectory { get; }
        public string TemplatesDirectory { get; }
    }

    /// <summary>Undo and redo of workspace changes. Placeholder: it records nothing yet.</summary>
    public class UndoRedoRecorder
    {
        public bool CanUndo { get; internal set; }
        public bool CanRedo { get; internal set; }

        /// <summary>Opens an action group: every change until Dispose undoes as one.</summary>
        public IDisposable BeginActionGroup() => new Group();

        public void PopFromUndoGroup() { }

        private sealed class Group : IDisposable
        {
            public void Dispose() { }
        }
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
            new(Properties.Resources.GroupStyleDefaultActions, "#FFB9F9E1", new Guid("507bae2f-22e8-4541-b171-8b4f4ade7c1a"), true),
            new(Properties.Resources.GroupStyleDefaultInputs, "#FFFFB8D8", new Guid("f08830a1-84be-46d4-86f6-79aaf3f4dd63"), true),
            new(Properties.Resources.GroupStyleDefaultOutputs, "#FFFFC999", new Guid("e9de5426-d4ee-40ca-94c3-eebd0aae8d6a"), true),
            new(Properties.Resources.GroupStyleDefaultReview, "#FFA4E1FF", new Guid("f7b50f33-494b-4c1c-ae04-533730207093"), true),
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
    /// <summary>The engine of a home workspace (its evaluation is in Engine.cs); it keeps the profiling switch.</summary>
    public partial class EngineController
    {
        public bool IsProfilingEnabled { get; private set; }
        public ExecutionTimeData ExecutionTimeData { get; } = new();

        public void EnableProfiling(bool enable, WorkspaceModel workspace, IEnumerable<NodeModel> nodes)
        {
            IsProfilingEnabled = enable;
            if (!enable)
                ExecutionTimeData.TotalExecutionTime = null;
        }
    }

    public class ExecutionTimeData
    {
        public TimeSpan? TotalExecutionTime { get; internal set; }
    }

    /// <summary>A library function a node calls.</summary>
    public class FunctionDescriptor(string qualifiedName, bool isOverloaded = false)
    {
        public string QualifiedName { get; } = qualifiedName;
        public bool IsOverloaded { get; } = isOverloaded;
    }
}

namespace Dynamo.Scheduler
{
    /// <summary>The host's task queue: graph runs, one at a time (see Engine.cs).</summary>
    public partial class DynamoScheduler
    {
        public bool HasPendingTasks { get; internal set; }
        public bool HasTaskInProgress { get; internal set; }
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
    public enum ModifierKeys { None, Alt, Control, Shift }

    public struct Point2D(double x, double y)
    {
        public double X = x;
        public double Y = y;
    }
}
