/*
 * Classifies Dynamo nodes and reads their current values for reports by inspecting each node's
 * runtime type with reflection. The first node of a given type triggers BuildShape, whose
 * TypeShape (type flags plus looked-up PropertyInfo handles) is cached in a static concurrent
 * dictionary and reused for every later node of that type. BuildProbe copies those flags into a
 * NodeValueProbe that NodeValueKindResolver turns into a kind; ReadDisplayValue then picks its
 * read path by that kind and fetches the value through the cached properties. TryResolve,
 * ReadDisplayValue, ReadPythonScript and ReadSliderRange catch exceptions, log them to the Dynamo
 * console and return an unclassified or null result, so one failing node does not abort a report.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CoreNodeModels;
using Dynamo.Graph.Nodes;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Tools;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Reads nodes by reflection on the concrete type, matching generic property names. Reflection
    /// results are cached per type in a <see cref="ConcurrentDictionary{TKey, TValue}"/>.
    /// </summary>
    internal static class NodeValueReader
    {
        /// <summary>
        /// Matched against the short Name, so any namespace qualifies, but only a runtime class
        /// named exactly this counts as a Python node.
        /// </summary>
        private const string PythonNodeTypeName = "PythonNode";
        private const string PythonNodeBaseTypeName = "PythonNodeBase";
        /// <summary>
        /// Compared to the full name with an ordinal equality test, so a subclass of this DateTime
        /// node does not set IsDateTime.
        /// </summary>
        private const string DateTimeFullName = "CoreNodeModels.Input.DateTime";
        /// <summary>
        /// A prefix test rather than equality, so any full name that begins with this text also
        /// matches, such as a generic type's backtick-suffixed name.
        /// </summary>
        private const string SliderBaseFullNamePrefix = "CoreNodeModels.Input.SliderBase";

        /// <summary>
        /// Facts about one node type, computed once by BuildShape; each PropertyInfo is null when
        /// the type has no public property of that name.
        /// </summary>
        private sealed class TypeShape
        {
            public bool IsDsDropDownBase { get; set; }
            public bool OverridesParseSelectedIndex { get; set; }
            public bool LooksLikeHostDropdown { get; set; }
            public bool IsSliderBase { get; set; }
            public bool IsCodeBlock { get; set; }
            public bool IsColorPalette { get; set; }
            public bool IsDateTime { get; set; }
            public bool IsPythonNode { get; set; }
            public bool IsPythonNodeBase { get; set; }
            public PropertyInfo SelectedIndexProp { get; set; }
            public PropertyInfo ItemsProp { get; set; }
            public PropertyInfo SelectedStringProp { get; set; }
            public PropertyInfo ValueProp { get; set; }
            public PropertyInfo ScriptProp { get; set; }
            public PropertyInfo DsColorProp { get; set; }
            public PropertyInfo MinProp { get; set; }
            public PropertyInfo MaxProp { get; set; }
            public PropertyInfo StepProp { get; set; }
        }

        /// <summary>
        /// Keyed by runtime type and never cleared, so it holds one entry per distinct node type
        /// seen during the process.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, TypeShape> shapes = new();

        private static TypeShape GetShape(NodeModel node)
        {
            // When threads race on a new type, the factory can run more than once, and only one
            // result is stored. The shape is built from whichever node arrives first, and its
            // instance-based checks are reused for every node of that type.
            return shapes.GetOrAdd(node.GetType(), _ => BuildShape(node));
        }

        private static TypeShape BuildShape(NodeModel node)
        {
            Type type = node.GetType();
            // Script falls back to ScriptContent, so a Python-style node exposing either name gets
            // ScriptProp.
            var shape = new TypeShape
            {
                IsDsDropDownBase = node is DSDropDownBase,
                IsCodeBlock = node is CodeBlockNodeModel,
                IsColorPalette = node is CoreNodeModels.Input.ColorPalette,
                IsDateTime = string.Equals(type.FullName, DateTimeFullName, StringComparison.Ordinal),
                SelectedIndexProp = SafeGetProperty(type, "SelectedIndex"),
                ItemsProp = SafeGetProperty(type, "Items"),
                SelectedStringProp = SafeGetProperty(type, "SelectedString"),
                ValueProp = SafeGetProperty(type, "Value"),
                ScriptProp = SafeGetProperty(type, "Script") ?? SafeGetProperty(type, "ScriptContent"),
                DsColorProp = SafeGetProperty(type, "DsColor"),
                MinProp = SafeGetProperty(type, "Min"),
                MaxProp = SafeGetProperty(type, "Max"),
                StepProp = SafeGetProperty(type, "Step")
            };

            // Walks from the runtime type up to object, so a slider or PythonNodeBase ancestor at
            // any depth sets its flag.
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.FullName != null && t.FullName.StartsWith(SliderBaseFullNamePrefix, StringComparison.Ordinal))
                    shape.IsSliderBase = true;
                // Class-name match on PythonNodeBase anywhere in the inheritance chain.
                if (string.Equals(t.Name, PythonNodeBaseTypeName, StringComparison.Ordinal))
                    shape.IsPythonNodeBase = true;
            }

            // Needs the exact class name plus a readable script property; a differently named
            // PythonNodeBase subclass gets only IsPythonNodeBase.
            shape.IsPythonNode = string.Equals(type.Name, PythonNodeTypeName, StringComparison.Ordinal)
                                 && shape.ScriptProp != null
                                 && shape.ScriptProp.CanRead;

            // IsDropDownNode is the node operation tool's dropdown recognition, reused here.
            shape.LooksLikeHostDropdown = !shape.IsDsDropDownBase
                && NodeOperationToolInternal.IsDropDownNode(node, out _);

            // Only DSDropDownBase types get this check; for every other type the flag stays false.
            if (shape.IsDsDropDownBase)
                shape.OverridesParseSelectedIndex = OverridesParseSelectedIndex(type);

            // The returned shape is shared through the cache, so it is not changed once stored.
            return shape;
        }

        // A derived type re-declaring a name its base also declares makes GetProperty throw
        // AmbiguousMatchException; walk the chain for the most-derived declaration instead.
        private static PropertyInfo SafeGetProperty(Type type, string name)
        {
            // GetProperty without flags searches public instance and static members along the
            // whole chain.
            try
            {
                return type.GetProperty(name);
            }
            catch (AmbiguousMatchException)
            {
                for (Type t = type; t != null; t = t.BaseType)
                {
                    // DeclaredOnly limits each step to the members declared at that level, so the
                    // first hit going upward is the most-derived declaration, e.g. a subclass's
                    // `new Value` hiding its base's Value.
                    var own = t.GetProperty(name,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (own != null) return own;
                }
                return null;
            }
        }

        private static bool OverridesParseSelectedIndex(Type type)
        {
            try
            {
                // For a virtual method that has been overridden, the returned MethodInfo's
                // DeclaringType is the overriding class. A dropdown that overrides reports its own
                // class (true); one that does not reports DSDropDownBase (false).
                MethodInfo method = type.GetMethod("ParseSelectedIndex",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // "overridden" = the MOST-DERIVED declaration is not DSDropDownBase's own.
                return method != null && method.DeclaringType != typeof(DSDropDownBase);
            }
            catch (AmbiguousMatchException)
            {
                // More than one visible ParseSelectedIndex, such as overloads or a hiding
                // redeclaration, is counted as an override.
                return true;
            }
        }

        internal static NodeValueProbe BuildProbe(NodeModel node)
        {
            // The only method here that throws on null; the report-facing readers check for null
            // or catch instead.
            if (node == null) throw new ArgumentNullException(nameof(node));
            TypeShape shape = GetShape(node);
            Type type = node.GetType();
            // InPortCount reads 0 when InPorts is null, and TypeFullName falls back to Name when
            // FullName is null.
            return new NodeValueProbe
            {
                TypeName = type.Name,
                TypeFullName = type.FullName ?? type.Name,
                InPortCount = node.InPorts?.Count ?? 0,
                IsDsDropDownBase = shape.IsDsDropDownBase,
                OverridesParseSelectedIndex = shape.OverridesParseSelectedIndex,
                LooksLikeHostDropdown = shape.LooksLikeHostDropdown,
                HasSelectedIndexProperty = shape.SelectedIndexProp != null,
                HasItemsProperty = shape.ItemsProp != null,
                HasValueProperty = shape.ValueProp != null,
                IsSliderBase = shape.IsSliderBase,
                IsCodeBlock = shape.IsCodeBlock,
                IsColorPalette = shape.IsColorPalette,
                IsDateTime = shape.IsDateTime,
                IsPythonNode = shape.IsPythonNode,
                IsPythonNodeBase = shape.IsPythonNodeBase
            };
        }

        /// <summary>
        /// No exception handling: reflection failures propagate to the caller, which is why report
        /// code goes through TryResolve.
        /// </summary>
        internal static NodeValueResolution Resolve(NodeModel node)
        {
            return NodeValueKindResolver.Resolve(BuildProbe(node));
        }

        /// <summary>
        /// Resolves a node for a tool report, never failing the report over one node: property
        /// access during reflection can throw. On failure the node is reported unclassified,
        /// and the cause is written to the console log.
        /// </summary>
        internal static NodeValueResolution TryResolve(NodeModel node, out string error)
        {
            error = null;
            try
            {
                return Resolve(node);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DynamoToolHelper.DynamoConsoleLog(
                    $"NodeValueReader.TryResolve: could not classify '{node?.GetType().Name}' ({node?.GUID}): {ex.Message}", false);
                // The fallback carries Kind None, so ClassifyKind turns a failed classification
                // into the wire spelling of None.
                return new NodeValueResolution
                {
                    Kind = NodeValueKind.None,
                    IsEditable = false,
                    NotEditableReason = "The node's value could not be classified: " + ex.Message
                };
            }
        }

        /// <summary>Name-only classification: the wire spelling of the node's value kind.</summary>
        internal static string ClassifyKind(NodeModel node)
        {
            return NodeValueKindResolver.ToWireString(TryResolve(node, out _).Kind);
        }

        /// <summary>
        /// The node's current value rendered for report output; null for nodes with no value of
        /// their own. Code block and Python script bodies are cut at
        /// <see cref="NodeValueFormatter.MaxValuePreviewChars"/>; <paramref name="truncated"/>
        /// reports whether the value was cut.
        /// </summary>
        internal static string ReadDisplayValue(NodeModel node, out bool truncated)
        {
            truncated = false;
            if (node == null) return null;
            try
            {
                // Resolve is called inside the try, so a classification failure is also logged and
                // yields null. The GetShape that follows then hits the cache.
                NodeValueResolution resolution = Resolve(node);
                TypeShape shape = GetShape(node);
                switch (resolution.Kind)
                {
                    case NodeValueKind.Dropdown:
                    {
                        var state = ReadDropDownState(node);
                        // An in-range index picks the display name; otherwise the SelectedString
                        // property is used, which may itself be null. With items ["A","B"], index
                        // 1 gives "B", while index -1 or 5 gives SelectedString.
                        return state.selectedIndex >= 0 && state.selectedIndex < state.items.Count
                            ? state.items[state.selectedIndex]
                            : state.selectedString;
                    }
                    case NodeValueKind.CodeBlock:
                    {
                        // Read through the typed CodeBlockNodeModel rather than reflection; a null
                        // code stays null with truncated false.
                        string code = (node as CodeBlockNodeModel)?.Code;
                        var (text, wasTruncated) = NodeValueFormatter.TruncatePreview(code, NodeValueFormatter.MaxValuePreviewChars);
                        truncated = wasTruncated;
                        return text;
                    }
                    case NodeValueKind.Python:
                    {
                        // Uses ScriptProp whenever the resolver chose Python, without checking
                        // IsPythonNode as ReadPythonScript does.
                        string script = shape.ScriptProp?.GetValue(node)?.ToString();
                        var (text, wasTruncated) = NodeValueFormatter.TruncatePreview(script, NodeValueFormatter.MaxValuePreviewChars);
                        truncated = wasTruncated;
                        return text;
                    }
                    case NodeValueKind.Color:
                        return FormatColor(shape.DsColorProp?.GetValue(node));
                    case NodeValueKind.DateTime:
                    {
                        object value = shape.ValueProp?.GetValue(node);
                        // A DateTime is rendered with the round-trip "o" pattern in invariant
                        // culture; any other value type falls back to invariant ToString.
                        return value is System.DateTime dt ? dt.ToString("o", CultureInfo.InvariantCulture) : ToInvariantString(value);
                    }
                    case NodeValueKind.Boolean:
                    {
                        object value = shape.ValueProp?.GetValue(node);
                        // Lower-case spelling, whereas bool.ToString gives "True" or "False".
                        return value is bool b ? (b ? "true" : "false") : ToInvariantString(value);
                    }
                    case NodeValueKind.None:
                        return null;
                    default:
                        // Invariant formatting keeps numbers culture-neutral, e.g. 1.5 prints
                        // "1.5" even when the current culture uses a decimal comma.
                        return ToInvariantString(shape.ValueProp?.GetValue(node));
                }
            }
            catch (Exception ex)
            {
                // node is non-null here because null returned before the try.
                DynamoToolHelper.DynamoConsoleLog(
                    $"NodeValueReader.ReadDisplayValue: could not read value of '{node.GetType().Name}' ({node.GUID}): {ex.Message}", false);
                return null;
            }
        }

        /// <summary>A Python node's full script, or null for any other node shape.</summary>
        internal static string ReadPythonScript(NodeModel node)
        {
            try
            {
                TypeShape shape = GetShape(node);
                // Returns the full, uncut script, unlike ReadDisplayValue's preview.
                return shape.IsPythonNode ? shape.ScriptProp?.GetValue(node)?.ToString() : null;
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"NodeValueReader.ReadPythonScript: could not read script of '{node.GetType().Name}' ({node.GUID}): {ex.Message}", false);
                return null;
            }
        }

        /// <summary>The Min/Max/Step of a range slider, or null for a non-slider node.</summary>
        internal static SliderRangeInfo ReadSliderRange(NodeModel node)
        {
            try
            {
                TypeShape shape = GetShape(node);
                // Each of Min, Max and Step is null when its property is missing, so a partial
                // range is returned rather than none.
                if (!shape.IsSliderBase) return null;
                return new SliderRangeInfo
                {
                    Min = ToInvariantString(shape.MinProp?.GetValue(node)),
                    Max = ToInvariantString(shape.MaxProp?.GetValue(node)),
                    Step = ToInvariantString(shape.StepProp?.GetValue(node))
                };
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"NodeValueReader.ReadSliderRange: could not read range of '{node.GetType().Name}' ({node.GUID}): {ex.Message}", false);
                return null;
            }
        }

        /// <summary>
        /// The shared dropdown read path: item display names (via
        /// <see cref="NodeOperationToolInternal.GetDropDownItemName"/>), the raw items, the selected
        /// index (-1 when none can be read) and the selected string.
        /// </summary>
        internal static (List<string> items, List<object> rawItems, int selectedIndex, string selectedString) ReadDropDownState(NodeModel node)
        {
            // No try/catch here, so reflection failures reach the caller; ReadDisplayValue catches
            // them.
            TypeShape shape = GetShape(node);
            List<object> rawItems;
            IEnumerable enumerable = shape.ItemsProp?.GetValue(node) as IEnumerable;
            // A missing or non-enumerable Items value yields an empty list. The items and rawItems
            // lists share one order, so an index picks the same entry in both.
            rawItems = enumerable != null ? enumerable.Cast<object>().ToList() : new List<object>();
            List<string> items = rawItems.Select(NodeOperationToolInternal.GetDropDownItemName).ToList();
            // Falls back to NotSelectedIndex when the helper cannot read an index.
            int selectedIndex = NodeOperationToolInternal.TryReadSelectedIndex(node, out int idx)
                ? idx
                : NotSelectedIndex;
            // The as-cast leaves selectedString null when the property is missing or not a string.
            string selectedString = shape.SelectedStringProp?.GetValue(node) as string;
            return (items, rawItems, selectedIndex, selectedString);
        }

        /// <summary>
        /// Sentinel for no selection; ReadDisplayValue's range check rejects it and falls back to
        /// SelectedString.
        /// </summary>
        private const int NotSelectedIndex = -1;

        /// <summary>Reads the Red/Green/Blue/Alpha channels of a colour value by name and
        /// formats them as "R,G,B,A"; missing channels read as 0.</summary>
        internal static string FormatColor(object dsColor)
        {
            if (dsColor == null) return null;
            Type type = dsColor.GetType();

            // The channel property is looked up on the colour's runtime type on each call, without
            // the shape cache.
            int Channel(string name)
            {
                object v = SafeGetProperty(type, name)?.GetValue(dsColor);
                // For a colour with Red 255, Green 0 and Blue 0 and no Alpha property, the result
                // is "255,0,0,0".
                return v != null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0;
            }

            return NodeValueFormatter.FormatRgba(Channel("Red"), Channel("Green"), Channel("Blue"), Channel("Alpha"));
        }

        private static string ToInvariantString(object value)
        {
            // Strings pass through unchanged; IFormattable values use the default format with
            // invariant culture, so a double 0.25 prints "0.25". Anything else uses plain
            // ToString.
            string text = value switch
            {
                null => null,
                string s => s,
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
            return text;
        }
    }
}
