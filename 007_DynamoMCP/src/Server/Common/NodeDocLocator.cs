using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Dynamo.Core;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.PackageManager;
using Dynamo.Search.SearchElements;
using Dynamo.Utilities;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Resolves a node name to the documentation target Dynamo itself uses.
    /// </summary>
    /// <remarks>
    /// The creationName a caller supplies is resolved case-insensitively against
    /// the search model's entries, either exactly or by its name without the
    /// <c>@signature</c> suffix. The node's <b>documentation name</b> is a
    /// property of the live node model: it is probed by instantiating the
    /// resolved node. A probe that cannot be built yields the
    /// "could not be instantiated" error.
    /// </remarks>
    internal static class NodeDocLocator
    {
        public const string WorkspaceChangedError =
            "The current workspace changed during the export (another tab or graph became current). " +
            "Keep the graph open and current, then retry.";

        /// <summary>
        /// How many candidates an ambiguous-name error inlines before eliding
        /// the rest.
        /// </summary>
        public const int MaxAmbiguousCandidatesListed = 10;

        /// <summary>
        /// Error raised when nothing in the search model matches the requested name.
        /// </summary>
        public const string NodeNotFoundErrorFormat =
            "No node with creationName '{0}' is loaded in this session.";

        /// <summary>
        /// Error raised when a bare name matches several node types / overloads.
        /// The caller must supply the full creationName (including any @signature).
        /// </summary>
        public const string AmbiguousNodeErrorFormat =
            "'{0}' matches several overloads; pass the full creationName with @signature (from get_nodes_info). " +
            "Candidates: {1}";

        /// <summary>
        /// Error raised when a node was matched but could not be instantiated to
        /// read its documentation name. Template for string.Format.
        /// </summary>
        public const string NodeNotCreatableErrorFormat =
            "The node '{0}' could not be instantiated to read its documentation name.";

        /// <summary>
        /// Resolve a caller-supplied creationName to the search entry's own
        /// creationName, or return null and set <paramref name="error"/> when
        /// there is no resolution.
        /// </summary>
        /// <param name="entries">(creationName, isVisibleInSearch) pairs from the search model.</param>
        /// <param name="nodeName">The caller-supplied node name or creationName.</param>
        /// <param name="error">On failure, a message naming the requested node.</param>
        public static string ResolveCreationName(
            IEnumerable<(string CreationName, bool IsVisibleInSearch)> entries,
            string nodeName,
            out string error)
        {
            // Callers that need to tell "not found" apart from "ambiguous" use the overload below.
            return ResolveCreationName(entries, nodeName, out error, out _);
        }

        /// <param name="ambiguous">True only when several node types / overloads match.
        /// False means nothing matched.</param>
        public static string ResolveCreationName(
            IEnumerable<(string CreationName, bool IsVisibleInSearch)> entries,
            string nodeName,
            out string error,
            out bool ambiguous)
        {
            error = null;
            ambiguous = false;
            var name = (nodeName ?? string.Empty).Trim();
            var all = (entries ?? Enumerable.Empty<(string CreationName, bool IsVisibleInSearch)>())
                .Where(e => !string.IsNullOrWhiteSpace(e.CreationName))
                .ToList();
            if (name.Length == 0)
            {
                // The raw nodeName is echoed here because the trimmed name is empty. A null shows
                // as an empty string in the message.
                error = string.Format(CultureInfo.InvariantCulture, NodeNotFoundErrorFormat, nodeName);
                return null;
            }

            // An exact creationName short-circuits the signature match, which also
            // keeps a non-visible entry resolvable when named exactly.
            //
            // A visible match anywhere outranks every non-visible one — pass 1 sweeps
            // all visible entries before pass 2 considers any of them.
            var passes = new[]
            {
                all.Where(e => e.IsVisibleInSearch).ToList(),
                all
            };

            foreach (var pass in passes)
            {
                var exact = pass.FirstOrDefault(e =>
                    string.Equals(e.CreationName, name, StringComparison.OrdinalIgnoreCase));
                // A default tuple has a null CreationName, and the empty and whitespace entries
                // were already filtered out, so null here means there was no exact match.
                if (exact.CreationName != null) return exact.CreationName;

                // Match by the selector-significant root ("Foo@signature" -> "Foo").
                var matches = pass
                    .Select(e => e.CreationName)
                    .Where(cn => string.Equals(StripSignature(cn), name, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // A match that is unique within a pass wins, even when the wider pass 2 would have
                // found more overloads. A visible overload therefore hides invisible ones that
                // share its root.
                if (matches.Count == 1) return matches[0];
                if (matches.Count > 1)
                {
                    // With 12 matches, 10 are listed, followed by ", ... (12 in total)".
                    var listed = string.Join(", ", matches.Take(MaxAmbiguousCandidatesListed));
                    if (matches.Count > MaxAmbiguousCandidatesListed)
                    {
                        listed += $", ... ({matches.Count} in total)";
                    }
                    error = string.Format(
                        CultureInfo.InvariantCulture,
                        AmbiguousNodeErrorFormat,
                        name,
                        listed);
                    ambiguous = true;
                    return null;
                }
            }

            // Reached only when neither pass matched anything. The ambiguous flag stays false, so
            // Resolve goes on to try the name as a type name.
            error = string.Format(CultureInfo.InvariantCulture, NodeNotFoundErrorFormat, name);
            return null;
        }

        /// <summary>
        /// The search entry a probed node is an instance of: the probe's
        /// creationName, then its type name, matched case-insensitively with
        /// visible entries first. When neither is a search entry, the probe's
        /// creationName, else its type name, is returned as is.
        /// </summary>
        public static string ResolveProbedCreationName(
            IEnumerable<(string CreationName, bool IsVisibleInSearch)> entries,
            string probeCreationName,
            string probeTypeName)
        {
            var all = (entries ?? Enumerable.Empty<(string CreationName, bool IsVisibleInSearch)>())
                .Where(e => !string.IsNullOrWhiteSpace(e.CreationName))
                .ToList();

            // Visible entries first, mirroring ResolveCreationName, so a visible
            // match outranks an invisible one anywhere in the list.
            foreach (var candidate in new[] { probeCreationName, probeTypeName })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;

                // OrderByDescending is a stable sort, so visible entries come first, and among
                // entries of equal visibility the original search order is kept.
                var verified = all
                    .OrderByDescending(e => e.IsVisibleInSearch)
                    .FirstOrDefault(e => string.Equals(e.CreationName, candidate, StringComparison.OrdinalIgnoreCase));
                if (verified.CreationName != null)
                {
                    return verified.CreationName;
                }
            }

            // Neither probe field is itself a search entry: hand back what the probe reports.
            if (!string.IsNullOrWhiteSpace(probeCreationName)) return probeCreationName;

            // Null is returned only when both probe fields are blank. Resolve then disposes the
            // probe and reports the original not-found error.
            return string.IsNullOrWhiteSpace(probeTypeName) ? null : probeTypeName;
        }

        /// <summary>
        /// Whether a search entry is an instance of the probed node.
        /// </summary>
        /// <remarks>
        /// A creationName match is the primary test, then a matching custom node
        /// function id. "Same runtime type" is only usable as a fallback when the
        /// probe is <i>not</i> a call node, since call nodes and custom nodes
        /// share their CLR types.
        /// </remarks>
        public static bool IsInstanceOfNode(
            string candidateCreationName, Type candidateType, Guid? candidateFunctionId,
            string creationName, Type probeType, Guid? probeFunctionId, bool probeIsFunctionCall)
        {
            if (!string.IsNullOrEmpty(candidateCreationName) &&
                string.Equals(candidateCreationName, creationName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // A candidate with no function id compares as null against a value, so only custom
            // nodes with the same definition match here.
            if (probeFunctionId.HasValue && candidateFunctionId == probeFunctionId.Value)
            {
                return true;
            }
            // Call nodes and custom nodes share their CLR types across all functions, so for them
            // a type match would tie unrelated nodes together. Type equality only counts for other
            // probes.
            return !probeIsFunctionCall && candidateType == probeType;
        }

        /// <summary>
        /// Compose the minimum qualified name: the bare name, or the name with
        /// its input names in parentheses when <paramref name="appendInputs"/> is set.
        /// </summary>
        public static string ComposeMinimumQualifiedName(string baseName, bool appendInputs, IEnumerable<string> inputNames)
        {
            if (!appendInputs) return baseName;
            return baseName + "(" + string.Join(", ", inputNames ?? Enumerable.Empty<string>()) + ")";
        }

        /// <summary>
        /// The first segment of a dotted category, or an empty string.
        /// </summary>
        public static string GetMainCategory(string category)
        {
            // A null or empty category gives an empty string, and "A.B.C" gives "A".
            return (category ?? string.Empty).Split('.').FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Whether a custom node name collides in its package.
        /// </summary>
        /// <param name="packageFound">Whether the owning package was found.</param>
        /// <param name="loadedNodesWithSameName">How many loaded custom nodes carry it.</param>
        public static bool CustomNodeNameCollides(bool packageFound, int loadedNodesWithSameName)
        {
            // Any count other than exactly one counts as a collision, zero included. When the
            // package is known but the name is not among its loaded custom nodes, input names are
            // still appended.
            return packageFound && loadedNodesWithSameName != 1;
        }

        /// <summary>
        /// Whether <paramref name="path"/> lies under <paramref name="root"/>,
        /// compared case-insensitively on full paths.
        /// </summary>
        public static bool IsUnderDirectory(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
            try
            {
                // Both sides get a trailing separator so that a root like "C:\Pkg" does not match
                // a sibling like "C:\Pkgs\x". Only a whole path segment counts as a prefix.
                var full = WithTrailingSeparator(Path.GetFullPath(path));
                var r = WithTrailingSeparator(Path.GetFullPath(root));
                return full.StartsWith(r, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath rejects (invalid characters, or too long) counts as not
                // under the root, so the caller falls back to reporting no directory.
                return false;
            }
        }

        /// <summary>
        /// Resolve <paramref name="nodeName"/> against the live Dynamo model and
        /// derive everything the local export needs.
        /// </summary>
        /// <returns>The resolution, or a null resolution with the failure reason.</returns>
        public static (NodeDocResolution Resolution, string Error) Resolve(string nodeName)
        {
            try
            {
                var model = DynamoToolHelper.GetDynamoModel();
                if (model == null)
                {
                    return (null, "Dynamo is not started.");
                }

                var entries = model.SearchModel?.Entries?
                    .Where(e => e != null)
                    .Select(e => (e.CreationName, e.IsVisibleInSearch))
                    .ToList() ?? new List<(string CreationName, bool IsVisibleInSearch)>();

                var creationName = ResolveCreationName(entries, nodeName, out var error, out var ambiguous);
                NodeModel node;
                if (creationName != null)
                {
                    // A fresh Guid keeps the probe distinct from any node already in the
                    // workspace.
                    node = DynamoToolHelper.CreateNodeInstance(model, Guid.NewGuid(), creationName);
                    if (node == null)
                    {
                        return (null, string.Format(CultureInfo.InvariantCulture, NodeNotCreatableErrorFormat, creationName));
                    }
                }
                else
                {
                    // An ambiguous name is not retried as a type name, so the overload list
                    // reaches the caller.
                    if (ambiguous) return (null, error);

                    // Nothing in search matched: try the name as a node type name directly.
                    node = TryCreateProbe(model, (nodeName ?? string.Empty).Trim());
                    // The not-found error from ResolveCreationName is returned, so the message
                    // names what the caller asked for rather than the type-name attempt.
                    if (node == null) return (null, error);

                    creationName = ResolveProbedCreationName(entries, node.CreationName, node.GetType().FullName);
                    if (creationName == null)
                    {
                        DisposeProbe(node);
                        return (null, error);
                    }
                }
                // The probe is disposed on every path after this point, including the early return
                // for a blank documentation name.
                try
                {
                    // Derived from the live node — never synthesized from the creationName,
                    // whose "Foo@signature" form is not a valid documentation file name.
                    var minimumName = GetMinimumQualifiedName(model, node);
                    if (string.IsNullOrWhiteSpace(minimumName))
                    {
                        return (null, $"Could not determine the documentation name of '{creationName}'.");
                    }

                    // The node's name, or the minimum name when it has none.
                    var documentationKey = string.IsNullOrWhiteSpace(node.Name) ? minimumName : node.Name;

                    // The workspace Guid captured here is what GetWorkspaceJson later checks
                    // against, so a switch of tabs before serialization is reported instead of
                    // exported.
                    var workspace = model.CurrentWorkspace;
                    (var packageName, var packageDirectory) = ResolveOwningPackage(model, workspace, node);

                    var paths = model.PathManager;
                    return (new NodeDocResolution(
                        creationName,
                        minimumName,
                        documentationKey,
                        packageName,
                        packageDirectory,
                        paths?.UserDataDirectory,
                        paths?.DynamoCoreDirectory,
                        Thread.CurrentThread.CurrentCulture.Name,
                        workspace is HomeWorkspaceModel,
                        WorkspaceContains(workspace, creationName, node),
                        workspace?.Guid ?? Guid.Empty), null);
                }
                finally
                {
                    DisposeProbe(node);
                }
            }
            catch (Exception ex)
            {
                // This catch also covers failures inside the inner try, and the finally has
                // already disposed the probe by the time it runs.
                return (null, $"Could not resolve the node '{nodeName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Build a probe from a name that matched no search entry, treating it
        /// as a node type name. Returns null, after logging, when that fails.
        /// </summary>
        private static NodeModel TryCreateProbe(DynamoModel model, string name)
        {
            if (name.Length == 0) return null;
            try
            {
                return DynamoToolHelper.CreateNodeInstance(model, Guid.NewGuid(), name);
            }
            catch (Exception ex)
            {
                // Logged as a non-error, because falling back from a search name to a type name is
                // expected to fail for most inputs.
                DynamoToolHelper.DynamoConsoleLog($"export_node_help_doc: '{name}' is not a node type name ({ex.Message})", false);
                return null;
            }
        }

        /// <summary>
        /// Dispose a <see cref="Function"/> probe; a probe this component created
        /// and owns must not survive the resolve.
        /// </summary>
        private static void DisposeProbe(NodeModel probe)
        {
            // Only custom node probes are disposed. Other node kinds are left as they are.
            if (probe is not Function functionProbe) return;
            try
            {
                functionProbe.Dispose();
            }
            catch (Exception)
            {
                // An unloaded probe's disposal has nothing of ours in it to leak.
            }
        }

        /// <summary>
        /// Serialize the home workspace the probe was created in.
        /// </summary>
        /// <remarks>
        /// The current workspace is checked against the expected one before
        /// serializing, so a switch of tabs between the node creation and the
        /// JSON read is reported rather than exported.
        /// </remarks>
        public static (string Json, string Error) GetWorkspaceJson(Guid expectedWorkspaceGuid)
        {
            try
            {
                var current = DynamoToolHelper.GetCurrentWorkspace();
                if (current == null)
                {
                    return (null, "No workspace is open in Dynamo.");
                }
                // A custom node workspace, or a different home workspace, counts as a change even
                // when it is open.
                if (current is not HomeWorkspaceModel || current.Guid != expectedWorkspaceGuid)
                {
                    return (null, WorkspaceChangedError);
                }

                var json = current.GetStringRepOfWorkspace();
                return string.IsNullOrWhiteSpace(json)
                    ? (null, "Dynamo returned an empty workspace serialization.")
                    : (json, null);
            }
            catch (Exception ex)
            {
                return (null, $"Dynamo could not serialize the workspace: {ex.Message}");
            }
        }

        /// <summary>
        /// Strip the selector <c>@...</c> suffix, which is not part of the
        /// node's name. A leading '@' is kept.
        /// </summary>
        private static string StripSignature(string creationName)
        {
            // A leading '@' gives index 0, so the whole string is kept, which means a name made
            // only of a signature never strips to an empty root.
            var at = creationName.IndexOf('@');
            return at > 0 ? creationName.Substring(0, at) : creationName;
        }

        /// <summary>
        /// The probed node's documentation name.
        /// </summary>
        /// <remarks>
        /// <list type="bullet">
        /// <item>Custom nodes: <c>Category.Name</c>, with input names appended
        /// when the name collides in its package.</item>
        /// <item>Function call nodes: the descriptor's <c>QualifiedName</c>, with
        /// input names appended when overloaded.</item>
        /// <item>Other nodes: the type's full name, with input names appended when
        /// several search entries carry it.</item>
        /// </list>
        /// </remarks>
        public static string GetMinimumQualifiedName(DynamoModel model, NodeModel node)
        {
            var inputNames = node.InPorts.Select(p => p.Name);
            switch (node)
            {
                case Function customNode:
                {
                    var category = customNode.Category;
                    return ComposeMinimumQualifiedName(
                        $"{category}.{customNode.Name}",
                        CustomNodeHasCollisions(model, customNode.Name, GetMainCategory(category)),
                        inputNames);
                }
                case DSFunctionBase functionCall:
                {
                    // Function call nodes take their name and overload flag from the controller's
                    // descriptor, not from the search entries.
                    var descriptor = functionCall.Controller.Definition;
                    return ComposeMinimumQualifiedName(
                        descriptor.QualifiedName,
                        descriptor.IsOverloaded,
                        inputNames);
                }
                // The null case comes after the typed cases and only returns for a null node. Note
                // that InPorts has already been read above.
                case null:
                    return string.Empty;
            }

            var typeName = node.GetType().FullName ?? string.Empty;
            // Type names are compared ordinally here, unlike the case-insensitive lookups
            // elsewhere. Two or more entries with the same type name cause input names to be
            // appended.
            var sameTypeCount = model.SearchModel?.Entries?
                .Count(e => e != null && e.CreationName == typeName) ?? 0;
            return ComposeMinimumQualifiedName(typeName, sameTypeCount > 1, inputNames);
        }

        private static bool CustomNodeHasCollisions(DynamoModel model, string nodeName, string packageName)
        {
            var loader = model.GetPackageManagerExtension()?.PackageLoader;
            if (loader?.LocalPackages == null) return false;

            // The main category, meaning the first dotted segment, is used as the package name,
            // and it is matched ordinally.
            var package = loader.LocalPackages.FirstOrDefault(p => p != null && p.Name == packageName);
            var collisions = package?.LoadedCustomNodes?.Count(c => c != null && c.Name == nodeName) ?? 0;
            return CustomNodeNameCollides(package != null, collisions);
        }

        /// <summary>
        /// The package that owns the probed node, and the directory its
        /// documentation comes from. A package under
        /// <see cref="PathManager.BuiltinPackagesDirectory"/>, or one without a
        /// root directory, is reported with no directory.
        /// </summary>
        /// <remarks>
        /// The owner comes from the workspace's <c>GetNodePackage</c>; the
        /// package itself is then looked up by name among the local packages
        /// that are neither unloaded nor in error.
        /// </remarks>
        private static (string Name, string NodeDocumentationDirectory) ResolveOwningPackage(
            DynamoModel model, WorkspaceModel workspace, NodeModel probe)
        {
            PackageInfo info = null;
            try
            {
                info = workspace?.GetNodePackage(probe);
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"export_node_help_doc: package attribution unavailable ({ex.Message})", true);
            }

            // With no attribution, or an unnamed one, both the name and the directory are null.
            if (info == null || string.IsNullOrWhiteSpace(info.Name)) return (null, null);

            try
            {
                var loader = model.GetPackageManagerExtension()?.PackageLoader;

                // A null LoadState is accepted, so only packages explicitly marked Unloaded or
                // Error are skipped.
                var package = loader?.LocalPackages?.FirstOrDefault(p =>
                    p != null && string.Equals(p.Name, info.Name, StringComparison.Ordinal) &&
                    (p.LoadState == null || p.LoadState.State != PackageLoadState.StateTypes.Unloaded) &&
                    (p.LoadState == null || p.LoadState.State != PackageLoadState.StateTypes.Error));
                // Built-in packages and packages without a root directory keep their name, but the
                // directory is reported as null.
                if (package == null || string.IsNullOrWhiteSpace(package.RootDirectory) ||
                    IsUnderDirectory(package.RootDirectory, PathManager.BuiltinPackagesDirectory))
                {
                    return (info.Name, null);
                }
                return (info.Name, package.NodeDocumentaionDirectory);
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"export_node_help_doc: package lookup failed ({ex.Message})", true);
                // The package name from the attribution is still returned when the directory
                // lookup throws.
                return (info.Name, null);
            }
        }

        /// <summary>
        /// Whether the workspace already contains an instance of the probed node,
        /// as decided by <see cref="IsInstanceOfNode"/>.
        /// </summary>
        private static bool WorkspaceContains(WorkspaceModel workspace, string creationName, NodeModel probe)
        {
            if (workspace?.Nodes == null) return false;

            var functionId = (probe as Function)?.Definition?.FunctionId;
            var probeType = probe.GetType();
            // Custom nodes count as function calls here too, which turns off the type fallback in
            // IsInstanceOfNode for both kinds.
            var probeIsFunctionCall = probe is DSFunctionBase || probe is Function;
            return workspace.Nodes.Any(n => n != null &&
                IsInstanceOfNode(n.CreationName, n.GetType(), (n as Function)?.Definition?.FunctionId,
                    creationName, probeType, functionId, probeIsFunctionCall));
        }

        private static string WithTrailingSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
                ? path
                : path + Path.DirectorySeparatorChar;
        }
    }
}
