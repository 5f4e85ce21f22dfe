/*
 * Builds the read-only value report for a get_node_value request. GetNodeValueInternal validates
 * the id list, finds each node in the current workspace and calls BuildNodeValueInfo for it; a bad
 * id, a missing node or a failing read becomes an error string instead of stopping the batch.
 * BuildNodeValueInfo takes the value kind and edit metadata from NodeValueReader, then branches:
 * dropdowns go through PopulateDropDownFields, sliders get a range, and any other kind gets a
 * display value. The response reports success only when no id produced an error.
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
    /// Read-only node value inspection: given node guids, returns name, type, position, current value,
    /// editability, and for dropdowns and sliders their options or range.
    /// </summary>
    internal static class NodeValueToolInternal
    {
        /// <summary>
        /// Appended to every not-found error so the caller knows to search by name rather than
        /// recreate nodes.
        /// </summary>
        internal const string NotFoundGuidance = "It may have been deleted, or a different workspace is open — re-locate it by name with get_workspace_info. Do not rebuild the graph.";

        /// <summary>
        /// Set by PopulateDropDownFields in place of the resolver's hint when a dropdown has no
        /// options and its options come from a host at run time.
        /// </summary>
        internal const string HostDropDownArgumentHint =
            "value: pass the stored host id in selectedUnderlyingValue (e.g. OST_Walls); the display list is unavailable until the host document is open, and set_node_value will populate the options and match for you.";

        internal const string EmptyDropDownArgumentHint =
            "This dropdown currently has no options at all, so there is nothing to select; tell the user. No tool can add options to it.";

        private const string CoreNodeModelsNamespacePrefix = "CoreNodeModels.";

        /// <summary>
        /// A request with more ids than this is rejected whole; for example, 51 ids return a
        /// failure and no nodes are read.
        /// </summary>
        private const int MaxNodeIdsPerCall = 50;

        /// <summary>
        /// Passed as the second argument of each DynamoConsoleLog call in this class.
        /// </summary>
        private const bool DEBUG_LOGGING = false;

        /// <summary>
        /// True for drop-downs whose options are filled at run time by a host application: nodes that look
        /// like host drop-downs, and DSDropDown-based nodes that are not part of CoreNodeModels.
        /// </summary>
        internal static bool IsRuntimePopulatedDropDown(NodeModel node)
        {
            // The probe is rebuilt on each call, so this check always reflects the node's current
            // type and state.
            var probe = NodeValueReader.BuildProbe(node);
            if (probe.LooksLikeHostDropdown) return true;

            // Ordinal prefix match: a DSDropDownBase subclass under CoreNodeModels is not treated
            // as host-filled, so an empty option list there is reported as truly empty.
            return probe.IsDsDropDownBase
                   && !probe.TypeFullName.StartsWith(CoreNodeModelsNamespacePrefix, StringComparison.Ordinal);
        }

        internal static GetNodeValueResponse GetNodeValueInternal(List<string> nodeIds,
            bool includeAvailableValues, string valueFilter)
        {
            // Returns before the workspace is read, with a null node list.
            if (nodeIds == null || nodeIds.Count == 0)
                return new GetNodeValueResponse(false, "nodeIds must be a non-empty array", null);

            if (nodeIds.Count > MaxNodeIdsPerCall)
                return new GetNodeValueResponse(false, $"nodeIds accepts at most {MaxNodeIdsPerCall} ids per call; split the request", null);

            var currentWorkspace = DynamoToolHelper.GetCurrentWorkspace();
            // The name is used only in messages, so a missing workspace still gives readable text.
            var workspaceName = currentWorkspace?.Name ?? "(unknown)";

            var nodes = new List<NodeValueInfo>();
            var errors = new List<string>();

            foreach (var candidate in nodeIds)
            {
                // Trimming lets padded guids through; a null entry becomes null and is reported as
                // invalid with empty quotes.
                var nodeId = candidate?.Trim();
                // Checking the format first keeps malformed strings away from the workspace lookup
                // and gives them their own error text.
                if (string.IsNullOrEmpty(nodeId) || !Guid.TryParse(nodeId, out _))
                {
                    errors.Add($"Invalid nodeId GUID: '{candidate}'");
                    continue;
                }

                var node = DynamoToolHelper.FindNodeByGuid(nodeId);
                if (node == null)
                {
                    errors.Add($"Node not found: '{nodeId}' in workspace '{workspaceName}'. {NotFoundGuidance}");
                    continue;
                }

                try
                {
                    nodes.Add(BuildNodeValueInfo(node, includeAvailableValues, valueFilter));
                }
                catch (Exception ex)
                {
                    // One unexpected node must not fail the batch.
                    errors.Add($"Could not read node '{nodeId}': {ex.Message}");
                    DynamoToolHelper.DynamoConsoleLog(
                        $"get_node_value: unexpected failure reading node {nodeId}: {ex}", DEBUG_LOGGING);
                }
            }

            // For example, three ids with one invalid give "2 node(s) ... with 1 error(s)" and
            // success false, while the two nodes are still returned.
            var message = errors.Count == 0
                ? $"Returned value information for {nodes.Count} node(s) in workspace '{workspaceName}'"
                : $"Returned value information for {nodes.Count} node(s) in workspace '{workspaceName}' with {errors.Count} error(s)";

            var response = new GetNodeValueResponse(errors.Count == 0, message, nodes);
            response.Errors.AddRange(errors);
            return response;
        }

        internal static NodeValueInfo BuildNodeValueInfo(NodeModel node, bool includeAvailableValues, string valueFilter)
        {
            // resolveError is recorded as ReadError, but the value-read catch below replaces it if
            // that read throws.
            var resolution = NodeValueReader.TryResolve(node, out var resolveError);

            // Boolean flags are stored as true or null, never false.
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
                NotEditableReason = resolution.NotEditableReason,
                Note = resolution.Note,
                RunRequiredAfterEdit = resolution.RunRequiredAfterEdit ? true : null,
                ReadError = resolveError
            };

            try
            {
                // Identity and edit fields are already filled, so a failure in any branch still
                // leaves a usable entry.
                switch (resolution.Kind)
                {
                    case NodeValueKind.Dropdown:
                        PopulateDropDownFields(node, info, includeAvailableValues, valueFilter);
                        break;

                    case NodeValueKind.Slider:
                        // Slider display values ignore the truncation flag; only the default
                        // branch reports ValueTruncated.
                        info.CurrentValue = NodeValueReader.ReadDisplayValue(node, out _);
                        info.SliderRange = NodeValueReader.ReadSliderRange(node);
                        break;

                    default:
                        info.CurrentValue = NodeValueReader.ReadDisplayValue(node, out var truncated);
                        info.ValueTruncated = truncated ? true : null;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A value we cannot render is still reported; keep the identity.
                info.ReadError = ex.Message;
                DynamoToolHelper.DynamoConsoleLog(
                    $"get_node_value: could not read value of node {node.GUID} ({node.GetType().Name}): {ex.Message}",
                    DEBUG_LOGGING);
            }

            // The null-conditional covers a node without NodeInfos; blank and repeated messages
            // are dropped, and Messages stays unset when none remain.
            var infos = node.NodeInfos
                ?.Where(i => i.State == ElementState.Warning || i.State == ElementState.Error
                             || i.State == ElementState.PersistentWarning)
                .Select(i => i.Message)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct()
                .ToList();
            if (infos != null && infos.Count > 0)
                info.Messages = infos;

            return info;
        }

        private static void PopulateDropDownFields(NodeModel node, NodeValueInfo info, bool includeAvailableValues, string valueFilter)
        {
            var (names, items, selectedIndex, displayFallback) = NodeValueReader.ReadDropDownState(node);
            info.SelectedIndex = selectedIndex;

            // An index of -1 or one beyond the items list goes to the fallback branch instead of
            // indexing out of range.
            if (selectedIndex >= 0 && selectedIndex < items.Count)
            {
                string selectedName = names[selectedIndex];
                string itemString = NodeOperationToolInternal.GetDropDownSelectedString(node, items[selectedIndex]);

                // The display name wins, then the item's string form, then the reader's fallback
                // text.
                info.CurrentValue = selectedName ?? itemString ?? displayFallback;
                // The underlying value is exposed only when it differs; for example, name "Walls"
                // with item string "OST_Walls" sets both, while identical strings leave
                // SelectedUnderlyingValue unset.
                if (!string.IsNullOrEmpty(itemString)
                    && !string.Equals(itemString, selectedName, StringComparison.Ordinal))
                {
                    info.SelectedUnderlyingValue = itemString;
                }
            }
            else
            {
                info.CurrentValue = displayFallback;
                // With no valid selection, the fallback text is offered as the underlying value
                // too, unless it is null or empty.
                info.SelectedUnderlyingValue = string.IsNullOrEmpty(displayFallback) ? null : displayFallback;
            }

            // An empty list returns early in both cases, so the filtering below never runs on it.
            if (names.Count == 0)
            {
                // An empty option list: either the host fills it at run time, or there is nothing to select.
                if (includeAvailableValues)
                    info.AvailableValues = new List<string>();
                info.AvailableValuesTotal = 0;
                if (IsRuntimePopulatedDropDown(node))
                {
                    info.AvailableValuesState = "notPopulated";
                    info.HostPopulated = true;
                    info.ArgumentHint = HostDropDownArgumentHint;
                    return;
                }
                // A non-host dropdown with zero options counts as "populated": the empty list is
                // its real state, not a pending one.
                info.AvailableValuesState = "populated";
                info.ArgumentHint = EmptyDropDownArgumentHint;
                return;
            }

            // Null and empty names are dropped, so the reported total can be lower than the raw
            // option count.
            var available = names.Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (includeAvailableValues)
            {
                // Filtering, the size cap and the resulting state string are all decided by
                // NodeValueFormatter.
                info.AvailableValues = NodeValueFormatter.ApplyFilterAndCap(available, valueFilter,
                    out int total, out bool truncated, out string state);
                info.AvailableValuesTotal = total;
                info.AvailableValuesTruncated = truncated ? true : null;
                info.AvailableValuesState = state;
                return;
            }

            // Without the option list, valueFilter is ignored and the total counts every non-empty
            // name.
            info.AvailableValuesTotal = available.Count;
            info.AvailableValuesState = "populated";
        }
    }
}
