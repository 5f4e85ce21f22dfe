// Stand-in for the host program's node library: the node kinds it offers, their search entries and their creation by name.
using System.Text.Json;
using Dynamo.Core;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Dynamo.Search.SearchElements;

namespace Dynamo.Search
{
    /// <summary>
    /// Fills the library: one node of each kind the project treats apart (number, string, boolean, slider,
    /// dropdown, code block, watch, Python script, a library function), and the custom nodes defined in
    /// the definitions folder.
    /// </summary>
    internal static class NodeLibrary
    {
        internal static void Load(DynamoModel model)
        {
            void Add(string name, string category, string description, Func<NodeModel> create, string creationName = null)
            {
                var sample = create();
                model.SearchModel.entries.Add(new LibraryNodeSearchElement(create)
                {
                    Name = name,
                    CreationName = creationName ?? sample.GetType().FullName,
                    FullName = category + "." + name,
                    FullCategoryName = category,
                    Description = description,
                    Assembly = sample.GetType().Assembly.Location,
                    InputParameters = sample.InPorts.Select(p => Tuple.Create(p.Name, "var")).ToList(),
                });
            }

            Add("Number", "Core.Input", "Creates a number.", () => new CoreNodeModels.Input.DoubleInput());
            Add("String", "Core.Input", "Creates a string.", () => new CoreNodeModels.Input.StringInput());
            Add("Boolean", "Core.Input", "Selects true or false.", () => new CoreNodeModels.Input.BoolSelector());
            Add("Number Slider", "Core.Input", "A slider that gives a number between its minimum and maximum.",
                () => new CoreNodeModels.Input.DoubleSlider());
            Add("Day Of Week", "Core.Input", "Selects a day of the week.", () => new CoreNodeModels.DayOfWeek());
            Add("Code Block", "Core.Input", "Runs DesignScript code written in the node.", () => new CodeBlockNodeModel());
            Add("Watch", "Core.View", "Shows the value that reaches its input.", () => new CoreNodeModels.Watch());
            Add("Python Script", "Core.Scripting", "Runs a Python script on its inputs.", () => new PythonNodeModels.PythonNode());
            Add("Add", "Math.Actions", "Adds two numbers: x + y.",
                () => new Graph.Nodes.ZeroTouch.DSFunction(new FunctionDescriptor("DSCore.Math.Add") { Parameters = ["x", "y"], ReturnName = "number" }),
                "DSCore.Math.Add");

            var definitions = model.PathManager.DefinitionsDirectory;
            foreach (var file in Directory.Exists(definitions) ? Directory.GetFiles(definitions, "*.dyf") : [])
                LoadCustomNode(model, file);
        }

        /// <summary>Registers a custom node from its file: its id, name, category and the names of its inputs and outputs.</summary>
        private static void LoadCustomNode(DynamoModel model, string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            string Text(string key) => root.TryGetProperty(key, out var value) ? value.GetString() : string.Empty;
            List<string> Names(string key) => root.TryGetProperty(key, out var items)
                ? items.EnumerateArray().Select(i => i.GetProperty("Name").GetString()).ToList()
                : [];

            var id = Guid.Parse(Text("Uuid"));
            var inputs = Names("Inputs");
            var info = new CustomNodeInfo(id, Text("Name"), Text("Category"));
            model.CustomNodeManager.Add(new CustomNodeDefinition(id) { InputNames = inputs, OutputNames = Names("Outputs") }, info);
            model.SearchModel.entries.Add(new CustomNodeSearchElement(id, path)
            {
                Name = info.Name,
                CreationName = id.ToString(),
                FullName = info.Category + "." + info.Name,
                FullCategoryName = info.Category,
                Description = Text("Description"),
                InputParameters = inputs.Select(n => Tuple.Create(n, "var")).ToList(),
            });
        }

        /// <summary>Makes the library node whose creation name this is, or null when the library has none.</summary>
        internal static NodeModel Create(DynamoModel model, string creationName)
            => model.SearchModel.entries.OfType<LibraryNodeSearchElement>()
                .FirstOrDefault(e => e.CreationName == creationName)?.CreateNode();
    }
}

namespace Dynamo.Search.SearchElements
{
    /// <summary>A library entry that makes its own node.</summary>
    internal sealed class LibraryNodeSearchElement(Func<NodeModel> create) : NodeSearchElement
    {
        internal NodeModel CreateNode()
        {
            var node = create();
            node.Name = Name;
            node.CreationName = CreationName;
            node.Category = FullCategoryName;
            return node;
        }
    }
}

namespace Dynamo.Graph.Nodes.ZeroTouch
{
    /// <summary>A node that calls a library function: one input per parameter, one output for the result.</summary>
    public class DSFunction : DSFunctionBase
    {
        public DSFunction(FunctionDescriptor descriptor) : base(descriptor)
        {
            foreach (var parameter in descriptor.Parameters)
                AddPort(PortType.Input, parameter);
            AddPort(PortType.Output, descriptor.ReturnName);
        }
    }
}
