// Stand-in for the host program's graph-file writer: the JSON form of a workspace, as ToJson returns it and a graph file holds it.
//
// One JSON object. Ids are GUIDs in "N" form (32 hex digits), except Uuid and custom node function ids ("D" form).
//   Uuid, IsCustomNode, Name, Description
//   Inputs:  the nodes set as graph inputs  {Id, Name, Value (text of InputValue)}
//   Outputs: the nodes set as graph outputs {Id, Name}
//   Nodes: {ConcreteType ("Full.Type.Name, Assembly"), NodeType, Id, Replication (lacing name),
//           Inputs, Outputs: ports {Id, Name, Description, UsingDefaultValue, UseLevels}, and by NodeType:
//             NumberInputNode, StringInputNode, BooleanInputNode: InputValue (a slider adds MinimumValue, MaximumValue, StepValue)
//             DropDownNode: SelectedIndex, SelectedString      CodeBlockNode: Code      PythonScriptNode: Code, Engine
//             FunctionNode: FunctionSignature (a library function's creation name, or a custom node's function id)
//             ExtensionNode (watch and the rest): nothing more}
//   Connectors: {Start (output port Id), End (input port Id), Id}
//   Notes: {Id, Text, PinnedNode (node Id or null)}
//   Annotations (groups): {Id, Title, DescriptionText, Nodes (member Ids), GroupStyleId, Background, IsExpanded}
//   ExtensionWorkspaceData (home workspace): {ExtensionGuid, Name, Version, Data {key: text}}
//   View: {Dynamo {ScaleFactor, HasRunWithoutCrash, IsVisibleInDynamoLibrary, Version, RunType, RunPeriod},
//          NodeViews {Id, Name, X, Y, ShowGeometry, Excluded (frozen), IsSetAsInput, IsSetAsOutput, UserDescription},
//          Annotations (groups, then notes) {Id, Title, Left, Top, Width, Height}, X, Y, Zoom}
// Without the host's UI a saved graph leaves the View block out (Write with withView false).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CoreNodeModels;
using Dynamo.Engine;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Notes;
using Dynamo.Models;

namespace Dynamo.Graph.Workspaces
{
    public abstract partial class WorkspaceModel
    {
        /// <summary>The workspace as a graph file holds it, View block included.</summary>
        public string ToJson(EngineController engine) => WorkspaceJson.Write(this, withView: true);

        public string GetStringRepOfWorkspace() => ToJson(null);
    }

    internal static class WorkspaceJson
    {
        private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

        private static string Id(ModelBase model) => model.GUID.ToString("N");

        internal static string Write(WorkspaceModel workspace, bool withView)
        {
            var home = workspace as HomeWorkspaceModel;
            var nodes = workspace.Nodes.Select(n => (Node: n, Json: Node(n))).ToList();
            var graph = new JsonObject
            {
                ["Uuid"] = workspace.Guid.ToString(),
                ["IsCustomNode"] = workspace is CustomNodeWorkspaceModel,
                ["Name"] = workspace.Name,
                ["Description"] = workspace.Description,
                ["Inputs"] = Array(nodes.Where(n => n.Node.IsSetAsInput).Select(n => new JsonObject
                {
                    ["Id"] = Id(n.Node),
                    ["Name"] = n.Node.Name,
                    ["Value"] = n.Json["InputValue"] is JsonValue v && v.TryGetValue(out string text) ? text : n.Json["InputValue"]?.ToJsonString(),
                })),
                ["Outputs"] = Array(nodes.Where(n => n.Node.IsSetAsOutput).Select(n => new JsonObject { ["Id"] = Id(n.Node), ["Name"] = n.Node.Name })),
                ["Nodes"] = Array(nodes.Select(n => n.Json)),
                ["Connectors"] = Array(workspace.Connectors.Select(c => new JsonObject
                {
                    ["Start"] = Id(c.Start),
                    ["End"] = Id(c.End),
                    ["Id"] = Id(c),
                })),
                ["Notes"] = Array(workspace.Notes.Select(n => new JsonObject
                {
                    ["Id"] = Id(n),
                    ["Text"] = n.Text,
                    ["PinnedNode"] = n.PinnedNode == null ? null : Id(n.PinnedNode),
                })),
                ["Annotations"] = Array(workspace.Annotations.Select(g => new JsonObject
                {
                    ["Id"] = Id(g),
                    ["Title"] = g.AnnotationText,
                    ["DescriptionText"] = g.AnnotationDescriptionText,
                    ["Nodes"] = Array(g.Nodes.Select(m => JsonValue.Create(Id(m)))),
                    ["GroupStyleId"] = g.GroupStyleId.ToString(),
                    ["Background"] = g.Background,
                    ["IsExpanded"] = g.IsExpanded,
                })),
            };
            if (home != null)
                graph["ExtensionWorkspaceData"] = Array(home.ExtensionData.Select(e => new JsonObject
                {
                    ["ExtensionGuid"] = e.ExtensionGuid,
                    ["Name"] = e.Name,
                    ["Version"] = e.Version,
                    ["Data"] = new JsonObject((e.Data ?? []).Select(d => KeyValuePair.Create(d.Key, (JsonNode)d.Value))),
                }));
            if (withView)
                graph["View"] = View(workspace, home);
            return graph.ToJsonString(Indented);
        }

        private static JsonArray Array(IEnumerable<JsonNode> items) => new(items.ToArray());

        private static JsonObject Node(NodeModel node)
        {
            var json = new JsonObject
            {
                ["ConcreteType"] = $"{node.GetType().FullName}, {node.GetType().Assembly.GetName().Name}",
                ["NodeType"] = "ExtensionNode",
                ["Id"] = Id(node),
                ["Replication"] = node.ArgumentLacing.ToString(),
                ["Inputs"] = Array(node.InPorts.Select(Port)),
                ["Outputs"] = Array(node.OutPorts.Select(Port)),
            };
            switch (node)
            {
                case CoreNodeModels.Input.DoubleSlider slider:
                    json["NodeType"] = "NumberInputNode";
                    json["InputValue"] = slider.Value;
                    json["MinimumValue"] = slider.Min;
                    json["MaximumValue"] = slider.Max;
                    json["StepValue"] = slider.Step;
                    break;
                case CoreNodeModels.Input.DoubleInput number:
                    json["NodeType"] = "NumberInputNode";
                    json["InputValue"] = double.TryParse(number.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                        ? (JsonNode)d : number.Value;
                    break;
                case CoreNodeModels.Input.StringInput text:
                    json["NodeType"] = "StringInputNode";
                    json["InputValue"] = text.Value;
                    break;
                case CoreNodeModels.Input.BoolSelector boolean:
                    json["NodeType"] = "BooleanInputNode";
                    json["InputValue"] = boolean.Value;
                    break;
                case DSDropDownBase dropDown:
                    json["NodeType"] = "DropDownNode";
                    json["SelectedIndex"] = dropDown.SelectedIndex;
                    json["SelectedString"] = dropDown.SelectedString;
                    break;
                case CodeBlockNodeModel codeBlock:
                    json["NodeType"] = "CodeBlockNode";
                    json["Code"] = codeBlock.Code;
                    break;
                case PythonNodeModels.PythonNode python:
                    json["NodeType"] = "PythonScriptNode";
                    json["Code"] = python.Script;
                    json["Engine"] = python.EngineName;
                    break;
                case Function custom:
                    json["NodeType"] = "FunctionNode";
                    json["FunctionSignature"] = custom.Definition?.FunctionId.ToString();
                    break;
                case DSFunctionBase function:
                    json["NodeType"] = "FunctionNode";
                    json["FunctionSignature"] = function.CreationName;
                    break;
            }
            return json;
        }

        private static JsonObject Port(PortModel port) => new()
        {
            ["Id"] = Id(port),
            ["Name"] = port.Name,
            ["Description"] = port.ToolTip,
            ["UsingDefaultValue"] = port.UsingDefaultValue,
            ["UseLevels"] = port.UseLevels,
        };

        private static JsonObject View(WorkspaceModel workspace, HomeWorkspaceModel home)
        {
            JsonObject Box(ModelBase model, string title) => new()
            {
                ["Id"] = Id(model),
                ["Title"] = title,
                ["Left"] = model.X,
                ["Top"] = model.Y,
                ["Width"] = model.Width,
                ["Height"] = model.Height,
            };

            return new JsonObject
            {
                ["Dynamo"] = new JsonObject
                {
                    ["ScaleFactor"] = workspace.ScaleFactor,
                    ["HasRunWithoutCrash"] = home?.HasRunWithoutCrash ?? false,
                    ["IsVisibleInDynamoLibrary"] = (workspace as CustomNodeWorkspaceModel)?.IsVisibleInDynamoLibrary ?? true,
                    ["Version"] = DynamoModel.Version,
                    ["RunType"] = (home?.RunSettings.RunType ?? RunType.Manual).ToString(),
                    ["RunPeriod"] = (home?.RunSettings.RunPeriod ?? 1000).ToString(CultureInfo.InvariantCulture),
                },
                ["NodeViews"] = Array(workspace.Nodes.Select(n => new JsonObject
                {
                    ["Id"] = Id(n),
                    ["Name"] = n.Name,
                    ["X"] = n.X,
                    ["Y"] = n.Y,
                    ["ShowGeometry"] = n.IsVisible,
                    ["Excluded"] = n.IsFrozen,
                    ["IsSetAsInput"] = n.IsSetAsInput,
                    ["IsSetAsOutput"] = n.IsSetAsOutput,
                    ["UserDescription"] = n.UserDescription,
                })),
                ["Annotations"] = Array(workspace.Annotations.Select(g => Box(g, g.AnnotationText))
                    .Concat(workspace.Notes.Select(n => Box(n, n.Text)))),
                ["X"] = workspace.X,
                ["Y"] = workspace.Y,
                ["Zoom"] = workspace.Zoom,
            };
        }
    }
}
