using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Data;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Core logic for the batch node value read. Factored out so the fan-out, ordered error
    /// reporting and the per-workspace stale check can be exercised on plain GUID lists without
    /// constructing MCP request objects.
    /// </summary>
    internal static class NodeOutputValuesBatchInternal
    {
        /// <summary>
        /// These strings are sent as staleReasons values, and StaleReasonsFor always emits them in
        /// this order.
        /// </summary>
        internal const string StaleReasonRunInProgress = "runInProgress";
        internal const string StaleReasonRunCancelled = "runCancelled";
        internal const string StaleReasonEditedSinceLastRun = "editedSinceLastRun";

        internal const int MaxNodeIdsPerCall = 100;

        /// <summary>
        /// Answer a batch read for node GUIDs resolved against Dynamo's current workspace.
        /// </summary>
        internal static NodeOutputValuesBatchResponse GetNodeOutputValuesInternal(List<string> nodeIds)
        {
            if (nodeIds == null || nodeIds.Count == 0)
                return new NodeOutputValuesBatchResponse(
                    false, "nodeIds must be a non-empty array");
            // The limit is checked on the raw list, so duplicate and invalid ids count toward it.
            if (nodeIds.Count > MaxNodeIdsPerCall)
                return new NodeOutputValuesBatchResponse(
                    false, $"nodeIds accepts at most {MaxNodeIdsPerCall} ids per call; split the request");

            try
            {
                // The workspace and run flags are read once, before the loop, so every entry and
                // the header judge staleness against the same snapshot.
                var workspace = DynamoToolHelper.GetCurrentWorkspace();
                string workspaceName = workspace?.Name ?? "(unknown)";
                bool evaluating = DynamoToolHelper.IsHomeWorkspaceEvaluating();
                bool cancelLatched = WorkspaceExecutionInternals.AreOutputsPotentiallyStale();

                // One walk over the workspace covers every entry that follows.
                var laggedNodes = FindNodesAtOrDownstreamOf(workspace?.Nodes, n => n.IsModified);

                // Entries are keyed by their verbatim input id so duplicates fill in once and every
                // reply entry echoes the id as given, in first-seen order.
                var entries = new Dictionary<string, NodeOutputBatchItem>(StringComparer.Ordinal);
                var errors = new List<string>();
                int foundCount = 0, staleCount = 0, truncatedCount = 0;

                foreach (var rawId in nodeIds)
                {
                    // A null id trims to the empty string, so every null or blank id shares one
                    // entry and one error, and the message quotes the first raw form seen.
                    string id = rawId?.Trim() ?? string.Empty;

                    // GUID string format is not workspace-scoped; malformed ids can be recorded at once.
                    if (string.IsNullOrEmpty(id) || !Guid.TryParse(id, out Guid guid))
                    {
                        if (!entries.ContainsKey(id))
                        {
                            var message = $"Invalid nodeId GUID: '{rawId}'";
                            entries[id] = new NodeOutputBatchItem { Found = false, Error = message };
                            errors.Add(message);
                        }
                        continue;
                    }

                    // The normalised GUID string is the response key, so "<guid>", the same GUID with
                    // braces and the braced form in caps share one entry.
                    string guidKey = guid.ToString();
                    // Duplicate GUIDs are skipped here, so entries.Count counts distinct ids.
                    // Three inputs with one repeated give "2 of 2" in the header, not "of 3".
                    if (entries.ContainsKey(guidKey))
                        continue;

                    var node = DynamoToolHelper.FindNodeByGuid(guidKey);
                    if (node == null)
                    {
                        string message = $"Node not found: '{guidKey}' in workspace '{workspaceName}'. " +
                                         $"{NodeValueToolInternal.NotFoundGuidance}";
                        entries[guidKey] = new NodeOutputBatchItem { Found = false, Error = message };
                        errors.Add(message);
                        continue;
                    }

                    // A failure reading one node becomes that entry's error instead of ending the
                    // batch. The counters below are only bumped once the item has been built and
                    // stored.
                    try
                    {
                        var reasons = StaleReasonsFor(evaluating, cancelLatched, laggedNodes.Contains(node.GUID));
                        var item = BuildItem(node, reasons);
                        entries[guidKey] = item;
                        foundCount++;
                        if (item.PotentiallyStale == true) staleCount++;
                        if (item.ValueTruncated == true) truncatedCount++;
                    }
                    catch (Exception nodeEx)
                    {
                        string message = $"Could not read output of node '{guidKey}': {nodeEx.Message}";
                        entries[guidKey] = new NodeOutputBatchItem { Found = false, Error = message };
                        errors.Add(message);
                        // Only the exception message reaches the response; the full exception goes
                        // to the Dynamo console.
                        DynamoToolHelper.DynamoConsoleLog(
                            $"get_node_output_values: unexpected failure reading node {guidKey}: {nodeEx}");
                    }
                }

                string workspaceMessage = BuildMessage(
                    foundCount, entries.Count, workspaceName,
                    errors.Count, staleCount, truncatedCount,
                    evaluating, cancelLatched);
                // Success is false when any id failed, even if others were read. The
                // response-level flag is set by the run flags alone even when no node was found.
                var response = new NodeOutputValuesBatchResponse(errors.Count == 0, workspaceMessage, entries)
                {
                    PotentiallyStale = evaluating || cancelLatched || staleCount > 0
                };
                response.Errors.AddRange(errors);
                return response;
            }
            catch (Exception ex)
            {
                // A failure outside the per-node guard discards any entries already built.
                return new NodeOutputValuesBatchResponse(
                    false, $"Error getting node output values: {ex.Message}");
            }
        }

        /// <summary>
        /// Render one found node's envelope from the same helpers the single-node read uses.
        /// </summary>
        private static NodeOutputBatchItem BuildItem(NodeModel node, List<string> reasons)
        {
            var outputPorts = WorkspaceExecutionInternals.BuildOutputPort(
                node, shapeOnly: false, pageNumber: 0, out int maxOutputPages);
            return new NodeOutputBatchItem
            {
                Found = true,
                NodeIdentifier = new NodeIdentifier
                {
                    NodeId = node.GUID.ToString(),
                    NodeName = node.Name,
                    NodeType = node.GetType().Name
                },
                NodeState = new NodeState
                {
                    State = Conversions.GetNodeExecutionState(node),
                    HasError = Conversions.NodeHasError(node) ? true : (bool?)null
                },
                OutputPorts = outputPorts,
                // totalPages is present even when it is 1, so "this entry is complete" is stated
                // rather than inferred from an absence; a negative page count leaves it out.
                TotalPages = maxOutputPages < 0 ? (int?)null : maxOutputPages,
                ValueTruncated = maxOutputPages > 1 ? true : (bool?)null,
                // Present on every found entry: true when any staleness reason applies, false
                // otherwise. This is what an agent branches on.
                PotentiallyStale = reasons != null,
                StaleReasons = reasons
            };
        }

        /// <summary>
        /// The staleness reasons for one node, in a fixed order, or null when none apply.
        /// </summary>
        internal static List<string> StaleReasonsFor(
                bool runInProgress, bool runCancelled, bool editedSinceLastRun)
        {
            var reasons = new List<string>();
            if (runInProgress) reasons.Add(StaleReasonRunInProgress);
            if (runCancelled) reasons.Add(StaleReasonRunCancelled);
            if (editedSinceLastRun) reasons.Add(StaleReasonEditedSinceLastRun);
            // This returns null rather than an empty list because BuildItem derives
            // PotentiallyStale from reasons != null. (true, false, true) gives ["runInProgress",
            // "editedSinceLastRun"].
            return reasons.Count > 0 ? reasons : null;
        }

        /// <summary>
        /// Every node of the walked workspace that is a source or downstream of one, by GUID.
        /// </summary>
        internal static HashSet<Guid> FindNodesAtOrDownstreamOf(
                IEnumerable<NodeModel> nodes, Func<NodeModel, bool> isSource)
        {
            return FindAtOrDownstreamOf(
                nodes, isSource, DownstreamNodesOf, n => n.GUID);
        }

        /// <summary>
        /// Generic downstream walk, split out so it is testable without constructing node models.
        /// </summary>
        internal static HashSet<TKey> FindAtOrDownstreamOf<TNode, TKey>(
                IEnumerable<TNode> nodes,
                Func<TNode, bool> isSource,
                Func<TNode, IEnumerable<TNode>> downstreamOf,
                Func<TNode, TKey> keyOf)
        {
            var found = new HashSet<TKey>();
            // A null node list, as when no workspace is found, yields an empty set, so no entry is
            // marked editedSinceLastRun.
            if (nodes == null) return found;

            var queue = new Queue<TNode>();
            foreach (var node in nodes)
            {
                if (isSource(node) && found.Add(keyOf(node)))
                    queue.Enqueue(node);
            }
            // Each key is enqueued at most once, so cycles in the graph still terminate. With A
            // modified and A feeding B feeding C, all three are returned.
            while (queue.Count > 0)
            {
                foreach (var downstream in downstreamOf(queue.Dequeue()))
                {
                    // Nodes reached this way are added even when they are absent from the nodes
                    // sequence.
                    if (found.Add(keyOf(downstream)))
                        queue.Enqueue(downstream);
                }
            }
            return found;
        }

        /// <summary>
        /// Connectors with no end, or whose end has no owner, are skipped. A node reached through
        /// several connectors is yielded once per connector and deduplicated by the caller's set.
        /// </summary>
        private static IEnumerable<NodeModel> DownstreamNodesOf(NodeModel node)
        {
            foreach (var outPort in node.OutPorts)
            {
                foreach (var connector in outPort.Connectors)
                {
                    var downstream = connector.End?.Owner;
                    if (downstream != null) yield return downstream;
                }
            }
        }

        /// <summary>
        /// A header that tells the reader whether the values it describes can be trusted, naming the
        /// workspace.
        /// </summary>
        private static string BuildMessage(
                int found, int requested, string workspaceName,
                int errorCount, int staleCount, int truncatedCount,
                bool runInProgress, bool runCancelled)
        {
            var message = $"Read output values for {found} of {requested} node(s) in workspace " +
                          $"'{workspaceName}'.";
            if (errorCount > 0)
                message += $" {errorCount} id(s) could not be read; see each entry's error.";
            // The run-wide notes are exclusive and checked in priority order. During a run every
            // found entry already carries runInProgress, so a per-node stale count would add
            // nothing.
            if (runInProgress)
                message += " A run is in progress, so these values are from the previous run; " +
                           "read again after it completes.";
            else if (runCancelled)
                message += " Values may be stale because a previous run was cancelled.";
            else if (staleCount > 0)
                message += $" {staleCount} value(s) may be stale; check staleReasons before using them.";
            // Truncation is reported independently of the staleness notes above.
            if (truncatedCount > 0)
                message += $" {truncatedCount} value(s) were truncated to their first page; read the " +
                           "rest with get_node_output_value.";
            return message;
        }
    }
}
