// Stand-in for the host program's graph engine and scheduler: evaluates the stand-in's node kinds in dependency order (no language behind it).
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.Scheduler;

namespace Dynamo.Scheduler
{
    /// <summary>The host's task queue: graph runs, one at a time.</summary>
    public class DynamoScheduler
    {
        private readonly object runLock = new();
        private int waiting;

        public bool HasPendingTasks { get; internal set; }
        public bool HasTaskInProgress { get; internal set; }

        /// <summary>Runs one task at a time; the flags tell whether one is waiting or running.</summary>
        internal void Execute(Action task)
        {
            HasPendingTasks = Interlocked.Increment(ref waiting) > 0;
            lock (runLock)
            {
                HasPendingTasks = Interlocked.Decrement(ref waiting) > 0;
                HasTaskInProgress = true;
                try { task(); }
                finally { HasTaskInProgress = false; }
            }
        }
    }
}

namespace Dynamo.Engine
{
    /// <summary>The engine of a home workspace: it evaluates the graph and keeps the profiling switch.</summary>
    public class EngineController
    {
        internal DynamoScheduler Scheduler { get; set; } = new();
        public bool IsProfilingEnabled { get; private set; }
        public ExecutionTimeData ExecutionTimeData { get; } = new();

        public void EnableProfiling(bool enable, WorkspaceModel workspace, IEnumerable<NodeModel> nodes)
        {
            IsProfilingEnabled = enable;
            if (!enable)
                ExecutionTimeData.TotalExecutionTime = null;
        }

        /// <summary>The values each node computed in its last evaluation, one per output port.</summary>
        private static readonly ConditionalWeakTable<NodeModel, object[]> values = new();

        internal static object[] GetValues(NodeModel node) => values.TryGetValue(node, out var v) ? v : null;

        /// <summary>Evaluates the nodes in dependency order; false when the run was cancelled.</summary>
        internal bool Evaluate(IEnumerable<NodeModel> graph, Func<bool> cancelled)
        {
            var total = Stopwatch.StartNew();
            var nodes = graph.ToList();
            var done = new HashSet<NodeModel>();
            var order = new List<NodeModel>();
            void Visit(NodeModel node, int depth)
            {
                if (done.Contains(node) || depth > nodes.Count) return;
                foreach (var up in node.InPorts.SelectMany(p => p.Connectors).Select(c => c.Start.Owner).Where(nodes.Contains))
                    Visit(up, depth + 1);
                if (done.Add(node)) order.Add(node);
            }
            nodes.ForEach(n => Visit(n, 0));

            foreach (var node in order)
            {
                if (cancelled()) return false;
                if (node.IsFrozen) continue;
                node.OnNodeExecutionBegin();
                try { values.AddOrUpdate(node, EvaluateNode(node)); }
                finally { node.OnNodeExecutionEnd(); }
                node.IsModified = false;
            }
            if (IsProfilingEnabled)
                ExecutionTimeData.TotalExecutionTime = total.Elapsed;
            return true;
        }

        private static object[] EvaluateNode(NodeModel node)
        {
            foreach (var info in node.NodeInfos.Where(i => i.State is ElementState.Warning or ElementState.Error).ToList())
                node.NodeInfos.Remove(info);
            node.State = ElementState.Active;
            var outputs = new object[node.OutPorts.Count];

            var inputs = new object[node.InPorts.Count];
            var missing = new List<string>();
            for (int i = 0; i < inputs.Length; i++)
            {
                var port = node.InPorts[i];
                var wire = port.Connectors.FirstOrDefault();
                inputs[i] = wire != null ? GetValues(wire.Start.Owner)?.ElementAtOrDefault(wire.Start.Index) : port.DefaultValue;
                if (wire == null && !port.UsingDefaultValue && port.DefaultValue == null)
                    missing.Add(port.Name);
            }
            if (missing.Count > 0)
                return Fail(node, outputs, ElementState.Warning, $"Input(s) {string.Join(", ", missing)} not connected: the node was not evaluated.");

            try
            {
                switch (node)
                {
                    case DoubleInput number:
                        outputs[0] = double.Parse(number.Value, CultureInfo.InvariantCulture);
                        break;
                    case BasicInput<string> text:
                        outputs[0] = text.Value;
                        break;
                    case BasicInput<bool> flag:
                        outputs[0] = flag.Value;
                        break;
                    case DoubleSlider slider:
                        outputs[0] = slider.Value;
                        break;
                    case Watch:
                        outputs[0] = inputs[0];
                        break;
                    case DSFunctionBase function:
                        if (inputs.Any(v => v == null))
                            return Fail(node, outputs, ElementState.Warning, "An input is null: the function was not applied.");
                        // The function's name is mapped to one of + - * / and no library code is
                        // called. The host's engine calls the library function that the descriptor
                        // names.
                        outputs[0] = Apply(function.Controller.Definition.QualifiedName, inputs);
                        break;
                    case CodeBlockNodeModel codeBlock:
                        // Code blocks go to the small evaluator below and are not compiled as
                        // DesignScript the way the host compiles them. Code outside that subset
                        // ends in a FormatException and an error state here, where the host could
                        // run it.
                        var results = CodeBlockEvaluator.Evaluate(codeBlock.Code,
                            codeBlock.InPorts.Select((p, i) => (p.Name, inputs[i])).ToDictionary(p => p.Name, p => p.Item2));
                        for (int i = 0; i < outputs.Length && i < results.Count; i++)
                            outputs[i] = results[i];
                        break;
                    default:
                        // Every node kind not listed gets a warning and empty outputs here. The
                        // host's engine evaluates such nodes, Python nodes among them.
                        return Fail(node, outputs, ElementState.Warning, "The stand-in engine does not evaluate this kind of node.");
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or DivideByZeroException)
            {
                return Fail(node, outputs, ElementState.Error, ex.Message);
            }
            return outputs;
        }

        private static object[] Fail(NodeModel node, object[] outputs, ElementState state, string message)
        {
            node.State = state;
            node.NodeInfos.Add(new Info(message, state));
            return outputs;
        }

        /// <summary>The library's functions, by the name before '@' (the last part of a dotted name).</summary>
        private static object Apply(string qualifiedName, object[] args)
        {
            var name = qualifiedName.Split('@')[0];
            name = name[(name.LastIndexOf('.') + 1)..];
            string op = name switch { "Add" => "+", "Subtract" => "-", "Multiply" => "*", "Divide" => "/", _ => name };
            if (args.Length != 2 || op.Length != 1 || !"+-*/".Contains(op))
                throw new InvalidOperationException($"'{qualifiedName}' is not a function of the stand-in engine.");
            return CodeBlockEvaluator.Binary(op[0], args[0], args[1]);
        }
    }

    public class ExecutionTimeData
    {
        public TimeSpan? TotalExecutionTime { get; internal set; }
    }
}

namespace Dynamo.Graph.Nodes
{
    /// <summary>A code block's statements: numbers, "strings", [lists], names of earlier statements or inputs, and + - * /.</summary>
    internal static class CodeBlockEvaluator
    {
        /// <summary>A code block's comments and "strings", for the evaluator and for the port builder.</summary>
        internal static readonly Regex CommentOrString = new(@"//[^\n]*|/\*.*?\*/|""(\\.|[^""\\])*""", RegexOptions.Singleline);

        internal static List<object> Evaluate(string code, Dictionary<string, object> inputs)
        {
            var names = new Dictionary<string, object>(inputs);
            var results = new List<object>();
            // Comments go before the statements are read; a "string" stays as it is.
            code = CommentOrString.Replace(code ?? string.Empty, m => m.Value[0] == '"' ? m.Value : " ");
            foreach (var statement in code.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                var eq = statement.IndexOf('=');
                var target = eq > 0 ? statement[..eq].Trim() : null;
                if (target != null && !target.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                    (eq, target) = (-1, null);
                var parser = new Parser(eq > 0 ? statement[(eq + 1)..] : statement, names);
                var value = parser.Expression();
                if (!parser.AtEnd)
                    throw new FormatException($"Cannot read '{statement}'.");
                if (target != null) names[target] = value;
                results.Add(value);
            }
            return results;
        }

        internal static object Binary(char op, object a, object b)
        {
            if (op == '+' && (a is string || b is string))
                return Text(a) + Text(b);
            if (a is not double x || b is not double y)
                throw new InvalidOperationException($"'{op}' needs two numbers.");
            return op switch
            {
                '+' => x + y,
                '-' => x - y,
                '*' => x * y,
                _ => y == 0 ? throw new DivideByZeroException("Division by zero.") : x / y,
            };
        }

        private static string Text(object v) => v is double d ? d.ToString(CultureInfo.InvariantCulture) : v?.ToString();

        private sealed class Parser(string text, Dictionary<string, object> names)
        {
            private int pos;

            internal bool AtEnd { get { Skip(); return pos == text.Length; } }

            internal object Expression()
            {
                var value = Term();
                while (Peek() is '+' or '-')
                    value = Binary(text[pos++], value, Term());
                return value;
            }

            private object Term()
            {
                var value = Factor();
                while (Peek() is '*' or '/')
                    value = Binary(text[pos++], value, Factor());
                return value;
            }

            private object Factor()
            {
                var c = Peek();
                int start = pos;
                if (c == '"')
                {
                    var end = text.IndexOf('"', pos + 1);
                    if (end < 0) throw new FormatException("Unclosed string.");
                    pos = end + 1;
                    return text[(start + 1)..end];
                }
                if (c == '[')
                {
                    pos++;
                    var list = new List<object>();
                    while (Peek() != ']')
                    {
                        list.Add(Expression());
                        if (Peek() == ',') pos++;
                        else if (Peek() != ']') throw new FormatException("Expected ',' or ']'.");
                    }
                    pos++;
                    return list;
                }
                if (c == '-')
                {
                    pos++;
                    return Binary('*', -1.0, Factor());
                }
                if (char.IsDigit(c) || c == '.')
                {
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                    return double.TryParse(text[start..pos], NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        ? number : throw new FormatException($"'{text[start..pos]}' is not a number.");
                }
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
                var name = text[start..pos];
                if (name.Length == 0) throw new FormatException($"Unexpected '{c}'.");
                return names.TryGetValue(name, out var value) ? value : throw new FormatException($"'{name}' is not defined.");
            }

            private char Peek()
            {
                Skip();
                return pos < text.Length ? text[pos] : '\0';
            }

            private void Skip()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }
        }
    }
}

namespace Dynamo.Graph.Workspaces
{
    public partial class HomeWorkspaceModel
    {
        private volatile bool cancelRequested;
        private Timer periodicTimer;

        /// <summary>Runs the graph now unless runs are blocked; returns how the run ended.</summary>
        public EvaluationCompletedEventArgs Run()
        {
            EvaluationCompletedEventArgs result = null;
            if (RunSettings.ForceBlockRun) return new EvaluationCompletedEventArgs();
            EngineController.Scheduler.Execute(() =>
            {
                cancelRequested = false;
                GraphRunInProgress = true;
                try
                {
                    var finished = EngineController.Evaluate(Nodes, () => cancelRequested);
                    result = new EvaluationCompletedEventArgs(wasCancelled: !finished);
                }
                catch (Exception ex)
                {
                    result = new EvaluationCompletedEventArgs(ex);
                }
                finally
                {
                    GraphRunInProgress = false;
                    cancelRequested = false;
                }
            });
            return result;
        }

        /// <summary>Asks the run in progress to stop after the node it is evaluating.</summary>
        internal void CancelRun()
        {
            if (GraphRunInProgress) cancelRequested = true;
        }

        /// <summary>In Automatic mode a change runs the graph.</summary>
        public override void RequestRun()
        {
            if (RunSettings.RunType == RunType.Automatic) Run();
        }

        /// <summary>Switching to Automatic runs at once; Periodic runs on a timer of RunPeriod milliseconds.</summary>
        private void OnRunSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            StopPeriodicRuns();
            if (RunSettings.RunType == RunType.Periodic)
                periodicTimer = new Timer(_ => Run(), null, RunSettings.RunPeriod, RunSettings.RunPeriod);
            else if (e.PropertyName == nameof(RunSettings.RunType) && RunSettings.RunType == RunType.Automatic)
                Run();
        }

        internal void StopPeriodicRuns()
        {
            periodicTimer?.Dispose();
            periodicTimer = null;
        }
    }
}
