// Stand-in for the host program's command execution: what each recordable command does to the current workspace, recorded for undo.
using System.Globalization;
using System.Text.RegularExpressions;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Graph;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Notes;
using Dynamo.Graph.Workspaces;
using Dynamo.Selection;
using Dynamo.Utilities;
using PythonNodeModels;

namespace Dynamo.Models
{
    public partial class DynamoModel
    {
        /// <summary>The output port a connection was begun from, until it is ended or cancelled.</summary>
        private PortModel connectionStart;

        /// <summary>Runs a change to the current workspace as one undo step, then refits the groups around their members.</summary>
        private void Edit(Action<WorkspaceModel> change)
        {
            var workspace = CurrentWorkspace;
            using (workspace.UndoRecorder.BeginActionGroup())
            {
                change(workspace);
                FitGroups(workspace);
            }
            workspace.HasUnsavedChanges = true;
        }

        private static ModelBase FindModel(WorkspaceModel workspace, Guid id)
            => (ModelBase)workspace.nodes.FirstOrDefault(n => n.GUID == id)
               ?? (ModelBase)workspace.notes.FirstOrDefault(n => n.GUID == id)
               ?? workspace.annotations.FirstOrDefault(a => a.GUID == id);

        private static void Disconnect(ConnectorModel connector)
        {
            connector.Start.Connectors.Remove(connector);
            connector.End.Connectors.Remove(connector);
        }

        /// <summary>Places each group's box around its members (title band above them).</summary>
        private static void FitGroups(WorkspaceModel workspace)
        {
            foreach (var group in workspace.annotations)
            {
                var members = group.Nodes.ToList();
                if (members.Count == 0) continue;
                group.X = members.Min(m => m.X) - 10;
                group.Y = members.Min(m => m.Y) - 60;
                group.Width = members.Max(m => m.X + m.Width) + 10 - group.X;
                group.Height = members.Max(m => m.Y + m.Height) + 10 - group.Y;
            }
        }

        /// <summary>Adds models to a group, with the notes pinned to added nodes; a model leaves any other group.</summary>
        private static void AddToGroup(WorkspaceModel workspace, AnnotationModel host, IEnumerable<ModelBase> models)
        {
            var added = models.ToList();
            added.AddRange(workspace.notes.Where(n => n.PinnedNode != null && added.Contains(n.PinnedNode)));
            foreach (var other in workspace.annotations.Where(a => a != host))
                other.Nodes = other.Nodes.Except(added).ToList();
            host.Nodes = host.Nodes.Union(added).ToList();
        }

        public partial class CreateNodeCommand
        {
            internal override void Execute(DynamoModel model) => model.Edit(workspace =>
            {
                Node.X = X;
                Node.Y = Y;
                workspace.nodes.Add(Node);
            });
        }

        public partial class CreateNoteCommand
        {
            internal override void Execute(DynamoModel model)
                => model.Edit(workspace => workspace.notes.Add(new NoteModel(X, Y, NoteText, NodeId)));
        }

        /// <summary>Makes a group of the selected nodes, notes and groups of the workspace.</summary>
        public partial class CreateAnnotationCommand
        {
            internal override void Execute(DynamoModel model) => model.Edit(workspace =>
            {
                var members = DynamoSelection.Instance.Selection.OfType<ModelBase>()
                    .Where(m => FindModel(workspace, m.GUID) == m && m.GUID != AnnotationId).ToList();
                if (members.Count == 0 && DefaultPosition) return;
                var group = new AnnotationModel(Enumerable.Empty<ModelBase>(), AnnotationId)
                {
                    AnnotationText = AnnotationText,
                    AnnotationDescriptionText = AnnotationDescriptionText,
                    X = X,
                    Y = Y,
                };
                workspace.annotations.Add(group);
                AddToGroup(workspace, group, members);
            });
        }

        public partial class AddModelToGroupCommand
        {
            internal override void Execute(DynamoModel model) => model.Edit(workspace =>
            {
                var host = HostGroupGuid != Guid.Empty
                    ? workspace.annotations.FirstOrDefault(a => a.GUID == HostGroupGuid)
                    : DynamoSelection.Instance.Selection.OfType<AnnotationModel>().FirstOrDefault(workspace.annotations.Contains);
                if (host == null) return;
                AddToGroup(workspace, host, ModelGuids.Select(id => FindModel(workspace, id)).Where(m => m is NodeModel or NoteModel));
            });
        }

        public partial class AddGroupToGroupCommand
        {
            internal override void Execute(DynamoModel model) => model.Edit(workspace =>
            {
                var host = workspace.annotations.FirstOrDefault(a => a.GUID == HostGroupGuid);
                if (host == null) return;
                AddToGroup(workspace, host, workspace.annotations.Where(a => a != host && ModelGuids.Contains(a.GUID)));
            });
        }

        /// <summary>Deletes a node (with its wires), a wire, a note or a group (its members stay).</summary>
        public partial class DeleteModelCommand
        {
            internal override void Execute(DynamoModel model) => model.Edit(workspace =>
            {
                var connector = workspace.Connectors.FirstOrDefault(c => c.GUID == ModelGuid);
                if (connector != null)
                {
                    Disconnect(connector);
                    return;
                }
                var target = FindModel(workspace, ModelGuid);
                if (target is NodeModel node)
                {
                    foreach (var wire in node.InPorts.Concat(node.OutPorts).SelectMany(p => p.Connectors).ToList())
                        Disconnect(wire);
                    foreach (var note in workspace.notes.Where(n => n.PinnedNode == node))
                        note.PinnedNode = null;
                    workspace.nodes.Remove(node);
                }
                else if (target is NoteModel note)
                    workspace.notes.Remove(note);
                else if (target is AnnotationModel group)
                    workspace.annotations.Remove(group);
                else
                    return;
                foreach (var group in workspace.annotations)
                    group.Nodes = group.Nodes.Where(m => m != target).ToList();
                DynamoSelection.Instance.Selection.Remove(target);
            });
        }

        public partial class SelectModelCommand
        {
            internal override void Execute(DynamoModel model)
            {
                var selection = DynamoSelection.Instance;
                if (Modifiers == ModifierKeys.None)
                    selection.ClearSelection();
                foreach (var selected in ModelGuids.Select(id => FindModel(model.CurrentWorkspace, id)).Where(m => m != null))
                {
                    if (Modifiers == ModifierKeys.Control && selected.IsSelected)
                        selection.Selection.Remove(selected);
                    else if (!selected.IsSelected)
                        selection.Selection.Add(selected);
                }
            }
        }

        /// <summary>Begin picks the output port; End wires it to the input port, replacing the wire that fed it.</summary>
        public partial class MakeConnectionCommand
        {
            internal override void Execute(DynamoModel model)
            {
                var node = model.CurrentWorkspace.nodes.FirstOrDefault(n => n.GUID == NodeId);
                var ports = Type == PortType.Input ? node?.InPorts : node?.OutPorts;
                var port = ports != null && PortIndex >= 0 && PortIndex < ports.Count ? ports[PortIndex] : null;
                if (ConnectionMode == Mode.Begin)
                {
                    model.connectionStart = port;
                    return;
                }
                var start = model.connectionStart;
                model.connectionStart = null;
                if (start == null || port == null || start.PortType == port.PortType)
                    return;
                var (output, input) = start.PortType == PortType.Output ? (start, port) : (port, start);
                model.Edit(workspace =>
                {
                    foreach (var old in input.Connectors.ToList())
                        Disconnect(old);
                    _ = new ConnectorModel(output, input, Guid.NewGuid());
                });
            }
        }

        /// <summary>Adds or removes the last input of a node whose inputs the user sets.</summary>
        public partial class ModelEventCommand
        {
            internal override void Execute(DynamoModel model) => model.Edit(workspace =>
            {
                if (FindModel(workspace, ModelGuid) is not VariableInputNode node) return;
                if (EventName == "AddInPort")
                    node.InPorts.Add(new PortModel(PortType.Input, node, node.GetInputName(node.InPorts.Count)));
                else if (EventName == "RemoveInPort" && node.InPorts.Count > 1)
                {
                    var last = node.InPorts[^1];
                    foreach (var wire in last.Connectors.ToList())
                        Disconnect(wire);
                    node.InPorts.Remove(last);
                }
                node.OnNodeModified();
            });
        }

        public partial class UndoRedoCommand
        {
            internal override void Execute(DynamoModel model)
            {
                var recorder = model.CurrentWorkspace.UndoRecorder;
                if (CmdOperation == Operation.Undo) recorder.Undo();
                else recorder.Redo();
                FitGroups(model.CurrentWorkspace);
            }
        }

        /// <summary>Sets a property of a node, note or group from text; the keys with a format of their own are handled first.</summary>
        public partial class UpdateModelValueCommand
        {
            private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

            internal override void Execute(DynamoModel model) => model.Edit(workspace =>
            {
                var target = FindModel(workspace, ModelGuid)
                    ?? throw new InvalidOperationException($"No model with id {ModelGuid} in the workspace.");
                Update(workspace, target);
                (target as NodeModel)?.OnNodeModified();
            });

            private void Update(WorkspaceModel workspace, ModelBase target)
            {
                var node = target as NodeModel;
                switch (Name)
                {
                    case "Position":
                        var xy = Value.Split(';');
                        double x = double.Parse(xy[0], Invariant), y = double.Parse(xy[1], Invariant);
                        foreach (var note in workspace.notes.Where(n => n.PinnedNode == target))
                        {
                            note.X += x - target.X;
                            note.Y += y - target.Y;
                        }
                        target.X = x;
                        target.Y = y;
                        break;
                    case "Value" when target is DSDropDownBase dropDown:
                        dropDown.SelectFromValue(Value);
                        break;
                    case "Value" when target is SliderBase<double> slider:
                        var number = double.Parse(Value, Invariant);
                        slider.Min = Math.Min(slider.Min, number);
                        slider.Max = Math.Max(slider.Max, number);
                        slider.Value = number;
                        break;
                    case "Code" when target is CodeBlockNodeModel codeBlock:
                        SetCode(codeBlock, Value);
                        break;
                    case "ScriptContent" when target is PythonNode python:
                        python.Script = Value;
                        break;
                    case "DsColor" when target is ColorPalette palette:
                        var rgba = Value.Split(',').Select(c => byte.Parse(c.Trim(), Invariant)).ToArray();
                        palette.DsColor = new DSCore.Color(rgba[3], rgba[0], rgba[1], rgba[2]);
                        break;
                    case "UseLevels" when node != null:
                        var (useIndex, use) = PortArgument(Value);
                        node.InPorts[useIndex].UseLevels = bool.Parse(use);
                        break;
                    case "ChangeLevel" when node != null:
                        var (levelIndex, level) = PortArgument(Value);
                        node.InPorts[levelIndex].Level = int.Parse(level, Invariant);
                        break;
                    default:
                        // Any name without a case above sets a public property by reflection here,
                        // whereas in Dynamo each model's UpdateValueCore accepts only the names it
                        // handles and reports any other as not handled.
                        var property = target.GetType().GetProperty(Name);
                        if (property?.SetMethod?.IsPublic != true)
                            throw new InvalidOperationException($"{target.GetType().Name} has no settable property '{Name}'.");
                        property.SetValue(target, Parse(Value, property.PropertyType));
                        break;
                }
            }

            private static (int Index, string Value) PortArgument(string value)
            {
                var parts = value.Split(':', 2);
                return (int.Parse(parts[0], Invariant), parts[1]);
            }

            private static object Parse(string value, Type type)
            {
                if (type == typeof(string)) return value;
                if (type.IsEnum) return Enum.Parse(type, value, ignoreCase: true);
                if (type == typeof(Guid)) return Guid.Parse(value);
                return Convert.ChangeType(value, type, Invariant);
            }

            /// <summary>
            /// Sets a code block's code and rebuilds its ports: one input per identifier the code reads before defining,
            /// in order of first use, and one output per statement. Inputs that keep their name keep their wires.
            /// </summary>
            private static void SetCode(CodeBlockNodeModel codeBlock, string code)
            {
                // Ports are found here with regular expressions over the text, with comments and
                // strings blanked out, whereas Dynamo compiles a code block's code with the
                // DesignScript parser to find its inputs and outputs.
                var text = CodeBlockEvaluator.CommentOrString.Replace(code, " ");
                var defined = new HashSet<string>();
                var inputs = new List<string>();
                var outputs = new List<(string Name, string ToolTip)>();
                foreach (var statement in text.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    var assignment = Regex.Match(statement, @"^\s*([A-Za-z_]\w*)\s*=(?!=)(.*)$", RegexOptions.Singleline);
                    var expression = assignment.Success ? assignment.Groups[2].Value : statement;
                    foreach (Match identifier in Regex.Matches(expression, @"(?<![\w.])[A-Za-z_]\w*\b(?!\s*\()(?!\.[A-Z])"))
                    {
                        if (!defined.Contains(identifier.Value) && !Keywords.Contains(identifier.Value) && !inputs.Contains(identifier.Value))
                            inputs.Add(identifier.Value);
                    }
                    if (assignment.Success)
                        defined.Add(assignment.Groups[1].Value);
                    outputs.Add(assignment.Success ? (assignment.Groups[1].Value, assignment.Groups[1].Value) : (string.Empty, statement.Trim()));
                }

                var oldInputs = codeBlock.InPorts.ToList();
                codeBlock.InPorts.Clear();
                foreach (var input in inputs)
                    codeBlock.InPorts.Add(oldInputs.FirstOrDefault(p => p.Name == input) ?? new PortModel(PortType.Input, codeBlock, input));
                foreach (var dropped in oldInputs.Except(codeBlock.InPorts))
                    dropped.Connectors.ToList().ForEach(Disconnect);

                while (codeBlock.OutPorts.Count > outputs.Count)
                {
                    codeBlock.OutPorts[^1].Connectors.ToList().ForEach(Disconnect);
                    codeBlock.OutPorts.RemoveAt(codeBlock.OutPorts.Count - 1);
                }
                for (int i = 0; i < outputs.Count; i++)
                {
                    if (i == codeBlock.OutPorts.Count)
                        codeBlock.OutPorts.Add(new PortModel(PortType.Output, codeBlock, outputs[i].Name));
                    codeBlock.OutPorts[i].Name = outputs[i].Name;
                    codeBlock.OutPorts[i].ToolTip = outputs[i].ToolTip;
                }
                codeBlock.Code = code;
            }

            private static readonly HashSet<string> Keywords = new()
            {
                "true", "false", "null", "return", "if", "else", "elseif", "for", "while", "in", "def", "break", "continue",
                "Associative", "Imperative",
            };
        }
    }
}
