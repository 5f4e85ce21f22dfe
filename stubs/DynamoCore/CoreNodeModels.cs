// Stand-in for the host program's built-in nodes (CoreNodeModels, PythonNodeModels), written from this project's calls and lookups.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using Dynamo.Graph.Nodes;

namespace CoreNodeModels
{
    /// <summary>Shows the value that reaches its input.</summary>
    public class Watch : NodeModel
    {
        public Watch()
        {
            AddPort(PortType.Input, "");
            AddPort(PortType.Output, "");
        }
    }

    /// <summary>An item of a dropdown node: what it shows and what it stands for.</summary>
    public class DynamoDropDownItem(string name, object item)
    {
        public string Name { get; } = name;
        public object Item { get; } = item;

        public override string ToString() => Name;
    }

    /// <summary>A node whose value is one item picked from a list.</summary>
    public abstract class DSDropDownBase : NodeModel
    {
        protected DSDropDownBase(string outputName)
        {
            AddPort(PortType.Output, outputName);
            PopulateItems();
        }

        public ObservableCollection<DynamoDropDownItem> Items { get; } = new();
        public int SelectedIndex { get; set; } = -1;

        public string SelectedString
        {
            get => SelectedIndex >= 0 && SelectedIndex < Items.Count ? GetSelectedStringFromItem(Items[SelectedIndex]) : string.Empty;
            set => SelectedIndex = Items.ToList().FindIndex(i => GetSelectedStringFromItem(i) == value);
        }

        /// <summary>Refills the items, keeping the selected one when it is still there.</summary>
        public void PopulateItems()
        {
            var selected = SelectedString;
            Items.Clear();
            PopulateItemsCore(selected);
            if (!string.IsNullOrEmpty(selected)) SelectedString = selected;
        }

        protected virtual void PopulateItemsCore(string currentSelection) { }

        protected virtual string GetSelectedStringFromItem(DynamoDropDownItem item) => item?.Name ?? string.Empty;

        /// <summary>Reads a selection written as "index" or "index:name" (name XML-escaped, preferred when found).</summary>
        protected virtual int ParseSelectedIndex(string index, IList<DynamoDropDownItem> items)
        {
            var parts = index.Split(':', 2);
            var byName = parts.Length == 2 ? items.ToList().FindIndex(i => i.Name == WebUtility.HtmlDecode(parts[1])) : -1;
            if (byName >= 0) return byName;
            return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i < items.Count ? i : -1;
        }

        /// <summary>Selects the item a written value names.</summary>
        internal void SelectFromValue(string value) => SelectedIndex = ParseSelectedIndex(value, Items);
    }

    /// <summary>A dropdown of the days of the week.</summary>
    public class DayOfWeek : DSDropDownBase
    {
        public DayOfWeek() : base("day") { }

        protected override void PopulateItemsCore(string currentSelection)
        {
            foreach (var day in Enum.GetValues<System.DayOfWeek>())
                Items.Add(new DynamoDropDownItem(day.ToString(), day));
        }
    }
}

namespace CoreNodeModels.Input
{
    /// <summary>An input node: no inputs, one output holding its value.</summary>
    public abstract class BasicInput<T> : NodeModel
    {
        protected BasicInput() { AddPort(PortType.Output, ""); }

        public T Value { get; set; }
    }

    public class DoubleInput : BasicInput<string>
    {
        public DoubleInput()
        {
            Name = "Number";
            Value = "0";
        }
    }

    public class StringInput : BasicInput<string>
    {
        public StringInput() { Value = string.Empty; }
    }

    public class BoolSelector : BasicInput<bool> { }

    public abstract class FileSystemBrowser : BasicInput<string> { }

    public class Filename : FileSystemBrowser { }

    public class Directory : FileSystemBrowser { }

    public class DateTime : BasicInput<System.DateTime> { }

    public abstract class SliderBase<T> : BasicInput<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
        public T Step { get; set; }
    }

    public class DoubleSlider : SliderBase<double>
    {
        public DoubleSlider()
        {
            Name = "Number Slider";
            Max = 100;
            Step = 0.1;
        }
    }

    public class ColorPalette : NodeModel
    {
        public ColorPalette() { AddPort(PortType.Output, "Color"); }

        public DSCore.Color DsColor { get; set; } = new(255, 0, 0, 0);
    }
}

namespace DSCore
{
    public record Color(byte Alpha, byte Red, byte Green, byte Blue);
}

namespace PythonNodeModels
{
    /// <summary>A node that runs a script on a named Python engine.</summary>
    public abstract class PythonNodeBase : VariableInputNode
    {
        protected PythonNodeBase()
        {
            AddPort(PortType.Input, "IN[0]");
            AddPort(PortType.Output, "OUT");
        }

        public string EngineName { get; set; } = Dynamo.PythonServices.PythonEngineManager.DefaultEngineName;

        protected internal override string GetInputName(int index) => $"IN[{index}]";
    }

    public class PythonNode : PythonNodeBase
    {
        public string Script { get; set; } = string.Empty;

        /// <summary>True while an open script editor holds edits not yet applied; the stand-in has no editor.</summary>
        public bool HasUnsavedEditorChanges { get; set; }

        /// <summary>Tells the open editor a script write was refused; the stand-in has no editor to tell.</summary>
        public void NotifyScriptUpdateBlocked(string proposedScript) { }

        /// <summary>Shows the user a refused change for review; the stand-in has no window to show.</summary>
        public void NotifyScriptChangeReview(string currentScript, string proposedScript) { }
    }
}
