/*
 * Reads the current value of nodes in the active workspace by GUID and describes how each one can
 * be edited. GetNodeValueInternal validates the id list, looks up each GUID and passes each found
 * node to BuildNodeValueInfo, collecting per-id errors instead of stopping at the first.
 * BuildNodeValueInfo takes the value kind and edit guidance from NodeValueReader.TryResolve, then
 * fills kind-specific fields. Dropdowns go through PopulateDropDownFields, which uses
 * IsRuntimePopulatedDropDown to tell a list not yet loaded from one that is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Graph.Nodes;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Core logic for the node value read.
    /// </summary>
    internal static class NodeValueToolInternal
    {
        /// <summary>
        /// Generic per-node message shared by single-node and batch read responses.
        /// </summary>
        internal const string NotFoundGuidance =
            "It may have been deleted, or a different workspace is open — re-locate it by name with " +
            "get_workspace_info. Do not rebuild the graph.";

        /// <summary>
        /// Set as ArgumentHint on an empty dropdown that IsRuntimePopulatedDropDown accepts,
        /// replacing the hint that came from the resolution.
        /// </summary>
        internal const string HostDropDownArgumentHint =
            "value: pass the stored host id in selectedUnderlyingValue (e.g. OST_Walls); the display " +
            "list is unavailable until the host document is open, and set_node_value will populate " +
            "the options and match for you.";
        /// <summary>
        /// Set as ArgumentHint on an empty dropdown that is not runtime populated.
        /// </summary>
        internal const string EmptyDropDownArgumentHint =
            "This dropdown currently has no options at all, so there is nothing to select; tell the " +
            "user. No tool can add options to it.";

        /// <summary>
        /// The trailing dot makes the ordinal prefix test match only types inside the
        /// CoreNodeModels namespace or its sub-namespaces, not a namespace such as
        /// CoreNodeModelsExtra.
        /// </summary>
        private const string CoreNodeModelsNamespacePrefix = "CoreNodeModels.";

        /// <summary>
        /// Whether a dropdown node is populated at runtime: one that looks like a host dropdown,
        /// or a DS.DropDownBase node whose type lies outside CoreNodeModels.
        /// </summary>
        internal static bool IsRuntimePopulatedDropDown(NodeModel node)
        {
            var probe = NodeValueReader.BuildProbe(node);
            // A host-looking dropdown counts as runtime populated whatever its type or namespace.
            if (probe.LooksLikeHostDropdown) return true;
            return probe.IsDsDropDownBase &&
                   !probe.TypeFullName.StartsWith(CoreNodeModelsNamespacePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Read value information for the given node GUIDs in the current workspace.
        /// </summary>
        internal static GetNodeValueResponse GetNodeValueInternal(
                List<string> nodeIds, bool includeAvailableValues, string valueFilter)
        {
            // Null and empty lists are refused before the workspace is read.
            if (nodeIds == null || nodeIds.Count == 0)
                return new GetNodeValueResponse(false, "nodeIds must be a non-empty array");
            // The limit is all or nothing: exactly 50 ids are served, while 51 return a failure
            // with no node entries at all.
            if (nodeIds.Count > 50)
                return new GetNodeValueResponse(
                    false, $"nodeIds accepts at most {50} ids per call; split the request");

            // Read once and used only in messages; with no workspace the text names "(unknown)".
            string workspaceName = DynamoToolHelper.GetCurrentWorkspace()?.Name ?? "(unknown)";
            var nodeInfos = new List<NodeValueInfo>();
            var errors = new List<string>();
            foreach (var id in nodeIds)
            {
                // Trimming lets padded ids parse; a null id stays null and is reported below as
                // invalid, with the raw id echoed in the error.
                string normalized = id?.Trim();
                // The parsed GUID is discarded and the trimmed string is what gets looked up. Ids
                // are not de-duplicated, so a GUID given twice yields two entries.
                if (string.IsNullOrEmpty(normalized) || !Guid.TryParse(normalized, out Guid _))
                {
                    errors.Add("Invalid nodeId GUID: '" + id + "'");
                    continue;
                }

                var node = DynamoToolHelper.FindNodeByGuid(normalized);
                if (node == null)
                {
                    errors.Add($"Node not found: '{normalized}' in workspace '{workspaceName}'. {NotFoundGuidance}");
                    continue;
                }

                // BuildNodeValueInfo already absorbs value-read failures, so this catch covers
                // failures elsewhere in it; the id becomes an error and the loop goes on.
                try
                {
                    nodeInfos.Add(BuildNodeValueInfo(node, includeAvailableValues, valueFilter));
                }
                catch (Exception nodeEx)
                {
                    errors.Add("Could not read node '" + normalized + "': " + nodeEx.Message);
                    DynamoToolHelper.DynamoConsoleLog(
                        $"get_node_value: unexpected failure reading node {normalized}: {nodeEx}");
                }
            }

            // Success means no errors at all. For three ids with one malformed, two entries come
            // back, the message ends "with 1 error(s)", and success is false.
            string message = errors.Count == 0
                ? $"Returned value information for {nodeInfos.Count} node(s) in workspace '{workspaceName}'"
                : $"Returned value information for {nodeInfos.Count} node(s) in workspace '{workspaceName}' with {errors.Count} error(s)";
            var response = new GetNodeValueResponse(errors.Count == 0, message, nodeInfos);
            response.Errors.AddRange(errors);
            return response;
        }

        /// <summary>
        /// Resolve one node's value and assemble its payload. A failure to read the value itself
        /// is reported in readError rather than propagated.
        /// </summary>
        internal static NodeValueInfo BuildNodeValueInfo(
                NodeModel node, bool includeAvailableValues, string valueFilter)
        {
            // The resolution supplies kind and edit guidance, and code becomes ReadError; a later
            // exception while reading the value overwrites it.
            var resolution = NodeValueReader.TryResolve(node, out string code);
            var info = new NodeValueInfo
            {
                NodeIdentifier = new NodeIdentifier
                {
                    NodeId = node.GUID.ToString(),
                    NodeType = node.GetType().Name,
                    CreationName = node.CreationName,
                    NodeName = node.Name ?? "Unnamed"
                },
                Position = new Position { X = node.X, Y = node.Y },
                ValueKind = NodeValueKindResolver.ToWireString(resolution.Kind),
                IsEditable = resolution.IsEditable,
                EditWith = resolution.EditWith,
                ArgumentHint = resolution.ArgumentHint,
                RunRequiredAfterEdit = resolution.RunRequiredAfterEdit ? true : (bool?)null,
                NotEditableReason = resolution.NotEditableReason,
                Note = resolution.Note,
                ReadError = code
            };

            try
            {
                // Only the dropdown and slider kinds get special fields; every other kind gets a
                // display value and a truncation flag.
                switch (resolution.Kind)
                {
                    case NodeValueKind.Dropdown:
                        PopulateDropDownFields(node, info, includeAvailableValues, valueFilter);
                        break;
                    case NodeValueKind.Slider:
                        // Sliders ignore the clipped flag and report their range instead.
                        info.CurrentValue = NodeValueReader.ReadDisplayValue(node, out _);
                        info.SliderRange = NodeValueReader.ReadSliderRange(node);
                        break;
                    default:
                        info.CurrentValue = NodeValueReader.ReadDisplayValue(node, out bool clipped);
                        // Null rather than false, so the field is absent unless the value was
                        // clipped.
                        info.ValueTruncated = clipped ? true : (bool?)null;
                        break;
                }
            }
            catch (Exception valueEx)
            {
                // Present clean JSON even when the value itself cannot be read.
                info.ReadError = valueEx.Message;
                DynamoToolHelper.DynamoConsoleLog(
                    $"get_node_value: could not read value of node {node.GUID} ({node.GetType().Name}): {valueEx.Message}");
            }

            // Plain-language form of the node's warnings and errors; present only when there is
            // something to say.
            var messages = node.NodeInfos?.Where(
                    i => i.State == ElementState.Warning
                      || i.State == ElementState.Error
                      || i.State == ElementState.PersistentWarning)
                .Select(i => i.Message).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().ToList();
            // Messages stays unset when NodeInfos is null or holds no non-blank warning or error
            // text; Distinct keeps a repeated warning to one line.
            if (messages != null && messages.Count > 0) info.Messages = messages;

            return info;
        }

        private static void PopulateDropDownFields(
                NodeModel node, NodeValueInfo info, bool includeAvailableValues, string valueFilter)
        {
            var (names, underlyingValues, selectedIndex, stored) = NodeValueReader.ReadDropDownState(node);

            // Copied as read, even when it is -1 or out of range, so a caller sees the raw
            // selection.
            info.SelectedIndex = selectedIndex;
            // The index must fall inside underlyingValues before the selection is used; otherwise
            // the stored value is reported.
            if (selectedIndex >= 0 && selectedIndex < underlyingValues.Count)
            {
                string displayName = names[selectedIndex];
                string underlyingString = NodeOperationToolInternal.GetDropDownSelectedString(
                    node, underlyingValues[selectedIndex]);
                // Fall back through the selection before the stored value.
                info.CurrentValue = displayName ?? underlyingString ?? stored;
                // The underlying value is reported only when it differs from the shown name:
                // display "Walls" with underlying "OST_Walls" reports both, while equal strings
                // report only CurrentValue.
                if (!string.IsNullOrEmpty(underlyingString) &&
                    !string.Equals(underlyingString, displayName, StringComparison.Ordinal))
                    info.SelectedUnderlyingValue = underlyingString;
            }
            else
            {
                // With no usable selection the stored value becomes the current value, and an
                // empty stored value yields a null SelectedUnderlyingValue.
                info.CurrentValue = stored;
                info.SelectedUnderlyingValue = string.IsNullOrEmpty(stored) ? null : stored;
            }

            if (names.Count == 0)
            {
                // An empty list is returned only if the caller asked for values; the total of zero
                // is always set.
                if (includeAvailableValues) info.AvailableValues = new List<string>();
                info.AvailableValuesTotal = 0;
                // Distinguish a runtime-populated dropdown from one that is simply empty, so a
                // caller can tell "not loaded yet" from "nothing stored".
                if (IsRuntimePopulatedDropDown(node))
                {
                    // Marks a list that may gain options once its host document is loaded, as
                    // opposed to one with no options.
                    info.AvailableValuesState = "notPopulated";
                    info.HostPopulated = true;
                    info.ArgumentHint = HostDropDownArgumentHint;
                }
                else
                {
                    // A plain dropdown with no options is reported as populated with zero options.
                    info.AvailableValuesState = "populated";
                    info.ArgumentHint = EmptyDropDownArgumentHint;
                }
                return;
            }

            // Null and empty names are dropped before counting or filtering, so totals count only
            // named options.
            var nonNull = names.Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (includeAvailableValues)
            {
                // Cap/truncate and wildcard filtering live in NodeValueFormatter.
                info.AvailableValues = NodeValueFormatter.ApplyFilterAndCap(
                    nonNull, valueFilter,
                    out int total, out bool truncated, out string state);
                // The total and state come from ApplyFilterAndCap; truncated is turned into null
                // when false so the field is omitted.
                info.AvailableValuesTotal = total;
                info.AvailableValuesTruncated = truncated ? true : (bool?)null;
                info.AvailableValuesState = state;
                return;
            }

            // Keep responses compact: report only the count of available values.
            info.AvailableValuesTotal = nonNull.Count;
            // Without available values only the count of non-empty names is returned, keeping
            // responses small.
            info.AvailableValuesState = "populated";
        }
    }
}
