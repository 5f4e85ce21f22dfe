using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Linq;
using System.Runtime.CompilerServices;
using Dynamo.Graph.Nodes;
using Dynamo.ViewModels;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Write ownership for Python Script nodes.
    ///
    /// An open PythonNodeModels.ScriptEditorWindow buffers its own copy of
    /// the script, so an MCP write behind an editor with unsaved edits could
    /// be lost on a later Save. While an editor holds unsaved edits for a
    /// node, MCP python writes are refused with guidance to Save/Revert and
    /// retry — the user keeps ownership; the assistant does not dismiss the
    /// window.
    ///
    /// Where the node supports it, Dynamo can be asked to show its own
    /// script review window for a refused change (NotifyScriptChangeReview).
    /// If the user Accepts, Dynamo writes it; confirm with get_node_value.
    /// If they Reject (or close without Accept) the assistant stops and does
    /// not re-apply.
    /// </summary>
    internal static class PythonScriptWriteGuard
    {
        // PythonNodeModels.ScriptEditorWindow, matched by type name without a
        // reference to its assembly.
        private const string EditorTypeName = "ScriptEditorWindow";

        // Error codes the agent must not read as "blocked or rejected": the
        // script was not written (or its write did not stand) and the node
        // is in its pre-write, recoverable state.
        internal const string ErrorEditorUnsavedChanges = "editorUnsavedChanges";
        internal const string ErrorEditorOpenLegacy = "editorOpenLegacy";

        /// <summary>
        /// Reads <c>PythonNodeModels.PythonNode.Script</c> reflectively.
        /// Null when the node is null or has no such property.
        /// </summary>
        internal static string ReadScript(NodeModel node)
        {
            PropertyInfo property = node?.GetType().GetProperty("Script",
                BindingFlags.Public | BindingFlags.Instance);
            return property?.GetValue(node) as string;
        }

        /// <summary>
        /// Ownership check run immediately before every script write. When
        /// a ScriptEditorWindow holds unsaved edits (HasUnsavedEditorChanges),
        /// the write is refused with an actionable result instead of racing
        /// the editor.
        ///
        /// proposedScript: passed on to the node's own blocked-update notice.
        /// </summary>
        internal static Ownership CheckOwnership(NodeModel node, string proposedScript = null)
        {
            // Only PythonNode is guarded.
            if (!IsPythonScriptNode(node))
            {
                // Nodes other than PythonNode are always writable, including a null node.
                return new Ownership(true, null);
            }

            // HasUnsavedEditorChanges is PythonNode's own session-dirty flag.
            bool? hasUnsavedChanges = ReadHasUnsavedEditorChanges(node);
            if (!hasUnsavedChanges.HasValue)
            {
                // Builds without HasUnsavedEditorChanges: "editor open" is
                // the best available proxy for "unsaved typing" — but it
                // also refuses while the editor is merely open with nothing
                // pending.
                if (FindEditors(node).Count > 0)
                {
                    return new Ownership(false,
                        OpenEditorMessage(node),
                        ErrorEditorOpenLegacy);
                }

                return new Ownership(true, null);
            }

            if (hasUnsavedChanges.GetValueOrDefault())
            {
                // The node is notified before the refusal is returned, so any review it offers
                // carries the proposed text.
                NotifyScriptUpdateBlocked(node, proposedScript);
                return new Ownership(false,
                    UnsavedEditorMessage(node),
                    ErrorEditorUnsavedChanges);
            }

            return new Ownership(true, null);
        }

        /// <summary>
        /// Tells the node, when it supports it, that a script write was
        /// refused because its editor holds unsaved edits.
        /// </summary>
        private static void NotifyScriptUpdateBlocked(NodeModel node, string proposedScript)
        {
            try
            {
                MethodInfo method = node.GetType().GetMethod(
                    "NotifyScriptUpdateBlocked", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(string) }, null);
                // Null is sent as an empty string so a method that takes a string gets a value.
                method?.Invoke(node, new object[] { proposedScript ?? string.Empty });
            }
            catch (Exception ex)
            {
                // A failed notice is logged, and the caller still returns the refusal.
                DynamoToolHelper.DynamoConsoleLog("Python editor conflict notice failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Reads back the node's CURRENT Script and compares it to what the
        /// caller wrote. Null is treated as empty on both sides.
        /// </summary>
        internal static bool ScriptEquals(NodeModel node, string expected)
        {
            return string.Equals(
                ReadScript(node) ?? string.Empty,
                expected ?? string.Empty,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Writable ownership when the script matches what the caller wrote;
        /// otherwise a refusal, carrying the unsaved-editor code when the
        /// editor holds unsaved edits.
        /// </summary>
        internal static Ownership FailIfScriptMismatch(NodeModel node, string expected)
        {
            if (ScriptEquals(node, expected))
            {
                return new Ownership(true, null);
            }

            // An unsaved-editor block leaves the script unchanged, so report
            // it as such rather than as a mismatch.
            if (ReadHasUnsavedEditorChanges(node) == true)
            {
                return new Ownership(false,
                    UnsavedEditorMessage(node),
                    ErrorEditorUnsavedChanges);
            }

            // This refusal carries no error code, which sets it apart from the unsaved-editor
            // result.
            return new Ownership(false,
                "The script on node '" + node.GUID + "' (" + node.Name
                + ") does not match the text that was written. Read it with get_node_value.");
        }

        /// <summary>
        /// Asks Dynamo to show its own script review window for a change
        /// that was not applied because a ScriptEditorWindow had unsaved
        /// changes. Best effort: does nothing when the node lacks the hook,
        /// and never throws.
        /// </summary>
        internal static void NotifyScriptChangeReview(NodeModel node, string previousScript, string newScript)
        {
            try
            {
                MethodInfo method = node.GetType().GetMethod(
                    "NotifyScriptChangeReview",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(string), typeof(string) },
                    null);
                method?.Invoke(node, new object[] { previousScript, newScript });
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog("Python editor review notice failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Whether a computed script change is worth showing to the user:
        /// the prior script must be real authored text (non-blank), must
        /// differ from the new script, and must DIFFER from what a fresh
        /// PythonNodeModels.PythonNode() would contain.
        /// A pristine editor whose Script still equals a new node's template
        /// is not real graph content, and blank priors are never shown
        /// either.
        /// </summary>
        internal static bool ShouldOfferScriptReview(
            [NotNullWhen(true)] string priorScript,
            // newScript is compared against the prior script, not required
            // non-blank: blanking a script is a change the user should be
            // asked about.
            string newScript,
            Func<string> readNewNodeTemplate)
        {
            // The order of these checks does not change the outcome. All three cases reject the
            // review.
            if (priorScript == null || string.Equals(priorScript, newScript, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(priorScript))
            {
                return false;
            }

            // With no template to compare against, any non-blank prior that differs from the new
            // script is offered for review.
            string template = readNewNodeTemplate();
            return template == null || !string.Equals(
                NormalizeForCompare(priorScript), NormalizeForCompare(template), StringComparison.Ordinal);
        }

        /// <summary>
        /// Instantiates a fresh node of the same type (not parented to
        /// any workspace) and reads its default Script. Null when the node
        /// is not a Python node or the instance cannot be created.
        /// </summary>
        internal static string ReadNewNodeTemplate(NodeModel node)
        {
            if (!IsPythonScriptNode(node))
            {
                return null;
            }

            try
            {
                // This needs a public parameterless constructor. A failure lands in the catch
                // below and is treated as "no template".
                if (Activator.CreateInstance(node.GetType()) is not NodeModel fresh)
                {
                    return null;
                }

                try
                {
                    return ReadScript(fresh);
                }
                finally
                {
                    // The fresh node is disposed even when reading its script throws.
                    fresh.Dispose();
                }
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog("Python template read failed: " + ex.Message, true);
                return null;
            }
        }

        private static string NormalizeForCompare(string script)
        {
            // Line endings and trailing whitespace are render noise, not
            // authored content; everything else compares verbatim.
            return script.Replace("\r\n", "\n").TrimEnd();
        }

        /// <summary>
        /// Reads PythonNode.HasUnsavedEditorChanges. Null when the member is
        /// absent (older Dynamo builds).
        /// </summary>
        private static bool? ReadHasUnsavedEditorChanges(NodeModel node)
        {
            PropertyInfo property = node.GetType().GetProperty(
                "HasUnsavedEditorChanges", BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                return null;
            }

            // A property of another type, or a null value, gives null, which callers treat the
            // same as an absent property.
            return property.GetValue(node) as bool?;
        }

        private static string UnsavedEditorMessage(NodeModel node)
        {
            // Agent-facing contract: a write is pending human review, not
            // failed and not blocked.
            return "The Python script editor for node '" + node.GUID + "' (" + node.Name
                + ") has unsaved edits. The script was not changed. Dynamo may show the user "
                + "a review window for this change. If it does and the user Accepts, Dynamo writes "
                + "the assistant script — confirm with get_node_value; do not call set_node_value again. "
                + "If they Reject or close the window without Accept, they kept their typing; do not retry "
                + "unless they ask. If no review window appears, ask them to Save or Revert in the editor, then "
                + "retry. Do not retry while a review window is still open. Do not ask them to close the editor, "
                + "and do not delete the node.";
        }

        /// <summary>
        /// Wording for builds without PythonNode.HasUnsavedEditorChanges,
        /// where any open editor blocks the write.
        /// </summary>
        private static string OpenEditorMessage(NodeModel node)
        {
            return "The Python script editor is open for node '" + node.GUID + "' (" + node.Name
                + "). The script was not changed. Ask the user to close the editor, then retry. "
                + "On this Dynamo build an open editor keeps its own copy of the script; a later "
                + "Save would write that copy over this change.";
        }

        /// <summary>
        /// Lists open PythonNodeModels.ScriptEditorWindow instances whose
        /// node is the one written. Empty when Dynamo exposes none
        /// (headless) or the reflection surface changed.
        ///
        /// Both the sidebar tab items and Application.Windows are scanned.
        /// </summary>
        private static List<object> FindEditors(NodeModel node)
        {
            List<object> found = new List<object>();

            DynamoViewModel viewModel = TryGetViewModel();
            if (viewModel != null)
            {
                IEnumerable sideBarTabItems = viewModel.GetType()
                    .GetProperty("SideBarTabItems")?.GetValue(viewModel) as IEnumerable;
                if (sideBarTabItems != null)
                {
                    foreach (object item in sideBarTabItems)
                    {
                        // The editor sits in the tab item's Tag.
                        ConsiderEditor(item?.GetType().GetProperty("Tag")?.GetValue(item), node, found);
                    }
                }
            }

            // Looked up by name so the code carries no WPF reference. This gives null when
            // PresentationFramework is not loaded.
            Type applicationType = Type.GetType("System.Windows.Application, PresentationFramework");
            object application = applicationType?.GetProperty("Current")?.GetValue(null);
            if (application != null)
            {
                IEnumerable windows = application.GetType().GetProperty("Windows")?.GetValue(application) as IEnumerable;
                if (windows != null)
                {
                    foreach (object window in windows)
                    {
                        ConsiderEditor(window, node, found);
                    }
                }
            }

            return found;
        }

        private static bool IsPythonScriptNode(NodeModel node)
        {
            return string.Equals(node?.GetType().Name, "PythonNode", StringComparison.Ordinal);
        }

        /// <summary>
        /// NoInlining keeps DynamoViewModel-related code in its own method, so a failure to load it
        /// is confined here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DynamoViewModel TryGetViewModel()
        {
            // Some hosts throw instead of returning a null view model.
            try
            {
                return DynamoToolHelper.PlayerHost?.DynamoViewModel;
            }
            catch (ApplicationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds <paramref name="candidate"/> when it is a ScriptEditorWindow
        /// bound to <paramref name="node"/> and not already listed.
        /// </summary>
        private static void ConsiderEditor(object candidate, NodeModel node, List<object> found)
        {
            if (candidate == null || candidate.GetType().Name != EditorTypeName)
            {
                return;
            }

            NodeModel editorNode = candidate.GetType().GetProperty("NodeModel")?.GetValue(candidate) as NodeModel;
            // Matching is by GUID, not reference. found.Contains removes duplicates when the same
            // editor appears both in a tab and in Windows.
            if (editorNode == null || editorNode.GUID != node.GUID || found.Contains(candidate))
            {
                return;
            }

            found.Add(candidate);
        }

        internal readonly record struct Ownership(bool CanWrite, string Message, string ErrorCode = null);
    }
}
