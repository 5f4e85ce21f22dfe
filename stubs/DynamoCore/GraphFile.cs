// Stand-in for the host program's graph files: reads and writes the JSON form (nodes, wires, view), opens and inserts graphs.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CoreNodeModels.Input;
using Dynamo.Engine;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Notes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.Selection;

namespace Dynamo.Graph.Workspaces
{
    internal static class GraphFile
    {
        /// <summary>Writes the graph (with or without its View block); rebinding makes the file the workspace's own.</summary>
        internal static bool Write(WorkspaceModel workspace, string path, bool withView, bool rebind)
        {
            File.WriteAllText(path, WorkspaceJson.Write(workspace, withView));
            if (rebind)
            {
                workspace.FileName = path;
                workspace.HasUnsavedChanges = false;
            }
            return true;
        }

        /// <summary>Replaces the home workspace with the graph; its saved run mode applies unless Manual is forced.</summary>
        internal static void Open(Models.DynamoModel model, string contents, string filePath, bool forceManualExecutionMode)
        {
            var root = Parse(contents);
            WorkspaceModel workspace = root["IsCustomNode"]?.GetValue<bool>() == true
                ? new CustomNodeWorkspaceModel()
                : new HomeWorkspaceModel(model.EngineController);
            workspace.Name = (string)root["Name"] ?? Path.GetFileNameWithoutExtension(filePath) ?? "Home";
            workspace.Description = (string)root["Description"] ?? string.Empty;
            Read(model, workspace, root, freshIds: false);

            var home = workspace as HomeWorkspaceModel;
            var settings = root["View"]?["Dynamo"];
            if (home != null)
            {
                if (int.TryParse((string)settings?["RunPeriod"], out var period)) home.RunSettings.RunPeriod = period;
                home.RunSettings.RunType = forceManualExecutionMode ? RunType.Manual
                    : Enum.TryParse((string)settings?["RunType"], true, out RunType saved) ? saved : RunType.Automatic;
            }
            DynamoSelection.Instance.ClearSelection();
            workspace.FileName = filePath ?? string.Empty;
            // A graph opened from text has no file yet, so it counts as unsaved.
            workspace.HasUnsavedChanges = filePath == null;
            model.CurrentWorkspace = workspace;
            if (home?.RunSettings.RunType == RunType.Automatic) home.Run();
        }

        /// <summary>Adds the graph's nodes, wires, notes and groups to the current workspace with fresh ids, right of its nodes.</summary>
        internal static void Insert(Models.DynamoModel model, string contents)
        {
            var root = Parse(contents);
            var workspace = model.CurrentWorkspace;
            var existing = workspace.Nodes.ToList();
            var added = Read(model, workspace, root, freshIds: true);
            if (added.Count == 0) return;
            double dx = existing.Count == 0 ? 0
                : existing.Max(n => n.X + n.Width) + GraphLayout.Graph.HorizontalNodeDistance - added.Min(n => n.X);
            double dy = existing.Count == 0 ? 0 : existing.Min(n => n.Y) - added.Min(n => n.Y);
            foreach (var item in added)
            {
                item.X += dx;
                item.Y += dy;
            }
            workspace.HasUnsavedChanges = true;
            workspace.RequestRun();
        }

        private static JsonObject Parse(string contents)
            => JsonNode.Parse(contents)?.AsObject() ?? throw new InvalidDataException("The graph file is empty.");

        /// <summary>Reads nodes, wires and the view into the workspace; returns the nodes, notes and groups added.</summary>
        private static List<ModelBase> Read(Models.DynamoModel model, WorkspaceModel workspace, JsonObject root, bool freshIds)
        {
            var ids = new Dictionary<Guid, Guid>();
            Guid Map(JsonNode id)
            {
                var original = Guid.TryParse((string)id, out var parsed) ? parsed : Guid.NewGuid();
                if (!freshIds) return original;
                if (!ids.TryGetValue(original, out var fresh)) ids[original] = fresh = Guid.NewGuid();
                return fresh;
            }

            var added = new List<ModelBase>();
            var ports = new Dictionary<Guid, PortModel>();
            foreach (var item in root["Nodes"]?.AsArray() ?? new JsonArray())
            {
                var typeName = ((string)item["ConcreteType"] ?? string.Empty).Split(',')[0].Trim();
                var signature = (string)item["FunctionSignature"] ?? string.Empty;
                var node = typeName == typeof(Function).FullName && Guid.TryParse(signature, out var functionId)
                    ? model.CustomNodeManager.CreateCustomNodeInstance(functionId, null, false, null, null)
                    : typeName == typeof(DSFunction).FullName
                    ? model.CreateNodeFromNameOrType(Guid.Empty, signature) ?? new DSFunction(new FunctionDescriptor(signature))
                    : model.CreateNodeFromNameOrType(Guid.Empty, typeName);
                // This stub logs an unresolved type and leaves the node out, so any wire to its
                // ports is dropped too. Dynamo instead keeps a placeholder (dummy) node in its
                // place, so the graph keeps its shape and wires.
                if (node == null)
                {
                    model.Logger.Log($"Skipped node {item["Id"]}: the node type '{typeName}' is not known.", Logging.LogLevel.Warning);
                    continue;
                }
                node.GUID = Map(item["Id"]);
                if (node is DSFunctionBase && signature.Length > 0) node.CreationName = signature;
                ReadValue(node, item);
                ReadPorts(node, PortType.Input, item["Inputs"]?.AsArray(), ports, Map);
                ReadPorts(node, PortType.Output, item["Outputs"]?.AsArray(), ports, Map);
                node.MarkNodeAsModified();
                workspace.nodes.Add(node);
                added.Add(node);
            }

            foreach (var wire in root["Connectors"]?.AsArray() ?? new JsonArray())
            {
                if (ports.TryGetValue(Map(wire["Start"]), out var start) && ports.TryGetValue(Map(wire["End"]), out var end)
                    && start.PortType == PortType.Output && end.PortType == PortType.Input)
                    new ConnectorModel(start, end, Map(wire["Id"]));
            }

            var view = root["View"];
            foreach (var nodeView in view?["NodeViews"]?.AsArray() ?? new JsonArray())
            {
                var id = Map(nodeView["Id"]);
                if (added.FirstOrDefault(n => n.GUID == id) is not NodeModel node) continue;
                node.X = nodeView["X"]?.GetValue<double>() ?? 0;
                node.Y = nodeView["Y"]?.GetValue<double>() ?? 0;
                node.Name = (string)nodeView["Name"] ?? node.Name;
                node.IsVisible = nodeView["ShowGeometry"]?.GetValue<bool>() ?? true;
                node.IsFrozen = nodeView["Excluded"]?.GetValue<bool>() ?? false;
                node.IsSetAsInput = nodeView["IsSetAsInput"]?.GetValue<bool>() ?? false;
                node.IsSetAsOutput = nodeView["IsSetAsOutput"]?.GetValue<bool>() ?? false;
            }

            // Notes and groups take their place from the view's boxes; a group can hold nodes, notes and earlier groups.
            var boxes = (view?["Annotations"]?.AsArray() ?? new JsonArray()).ToDictionary(b => Map(b["Id"]));
            void Place(ModelBase item)
            {
                if (!boxes.TryGetValue(item.GUID, out var box)) return;
                item.X = box["Left"]?.GetValue<double>() ?? 0;
                item.Y = box["Top"]?.GetValue<double>() ?? 0;
            }
            foreach (var entry in root["Notes"]?.AsArray() ?? new JsonArray())
            {
                var pinned = entry["PinnedNode"] == null ? Guid.Empty : Map(entry["PinnedNode"]);
                var note = new NoteModel(0, 0, (string)entry["Text"] ?? string.Empty, Map(entry["Id"]))
                {
                    PinnedNode = added.OfType<NodeModel>().FirstOrDefault(n => n.GUID == pinned),
                };
                Place(note);
                workspace.notes.Add(note);
                added.Add(note);
            }
            foreach (var entry in root["Annotations"]?.AsArray() ?? new JsonArray())
            {
                var members = (entry["Nodes"]?.AsArray() ?? new JsonArray()).Select(Map).ToHashSet();
                var group = new AnnotationModel(added.Where(m => members.Contains(m.GUID)), Map(entry["Id"]))
                {
                    AnnotationText = (string)entry["Title"] ?? string.Empty,
                    AnnotationDescriptionText = (string)entry["DescriptionText"] ?? string.Empty,
                    Background = (string)entry["Background"] ?? "#FFC1D676",
                };
                Place(group);
                workspace.annotations.Add(group);
                added.Add(group);
            }
            return added;
        }

        private static void ReadValue(NodeModel node, JsonNode item)
        {
            var value = item["InputValue"];
            switch (node)
            {
                case DoubleInput number when value != null:
                    number.Value = value.GetValueKind() == JsonValueKind.Number
                        ? value.GetValue<double>().ToString(CultureInfo.InvariantCulture) : (string)value;
                    break;
                case BasicInput<string> text when value != null: text.Value = (string)value; break;
                case BasicInput<bool> flag when value != null: flag.Value = value.GetValue<bool>(); break;
                case BasicInput<double> slider when value != null: slider.Value = value.GetValue<double>(); break;
                // This stub only stores the text and does not compile it. The block's ports come
                // from the file's Inputs and Outputs through ReadPorts. Dynamo instead parses the
                // code, which builds the code block's ports.
                case CodeBlockNodeModel code: code.Code = (string)item["Code"] ?? string.Empty; break;
            }
        }

        /// <summary>Gives the node's ports the file's ids (and names); ports the node does not make itself are added.</summary>
        private static void ReadPorts(NodeModel node, PortType type, JsonArray items, Dictionary<Guid, PortModel> ports, Func<JsonNode, Guid> map)
        {
            var list = type == PortType.Input ? node.InPorts : node.OutPorts;
            for (int i = 0; i < (items?.Count ?? 0); i++)
            {
                var name = (string)items[i]["Name"] ?? string.Empty;
                if (i >= list.Count) list.Add(new PortModel(type, node, name));
                list[i].Name = name;
                list[i].GUID = map(items[i]["Id"]);
                ports[list[i].GUID] = list[i];
            }
        }
    }
}

namespace Dynamo.Models
{
    public partial class DynamoModel
    {
        public partial class OpenFileCommand
        {
            internal override void Execute(DynamoModel model)
                => GraphFile.Open(model, File.ReadAllText(FilePath), Path.GetFullPath(FilePath), ForceManualExecutionMode);
        }

        public partial class InsertFileCommand
        {
            internal override void Execute(DynamoModel model) => GraphFile.Insert(model, File.ReadAllText(FilePath));
        }

        /// <summary>Cancels the run in progress, or (with cancelRun false) runs the home workspace now.</summary>
        public partial class ForceRunCancelCommand
        {
            internal override void Execute(DynamoModel model)
            {
                if (model.CurrentWorkspace is not HomeWorkspaceModel home) return;
                if (CancelRun) home.CancelRun();
                else home.Run();
            }
        }
    }
}
