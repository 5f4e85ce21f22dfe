using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Engine;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Tool used to get all the data in a graph in the form of JSON.
    ///
    /// Large graph JSON is returned in pages. A request with no snapshot id takes the
    /// current graph, pages it, parks those pages in a snapshot (<see cref="Snapshots"/>)
    /// and returns the first one; every later request is given that snapshot's id with its
    /// page number and cut from it, never from a new serialization, so pages from separate
    /// serializations are never mixed.
    /// </summary>
    internal static class GraphJsonToolInternal
    {
        /// <summary>
        /// The largest fragment returned, in UTF-16 code units.
        /// </summary>
        internal const int PageSizeCharacters = 50_000;

        /// <summary>
        /// The cache of snapshots id-keyed paging reads from.
        /// </summary>
        internal static GraphJsonSnapshotCache Snapshots { get; set; } = new GraphJsonSnapshotCache();

        /// <summary>
        /// Whether <paramref name="pageNumber"/> / <paramref name="snapshotId"/> ask for the
        /// current graph to be captured as a new snapshot rather than for a page of one that
        /// already exists: page 0 with no <paramref name="snapshotId"/>.
        /// </summary>
        internal static bool TakesNewSnapshot(int pageNumber, string? snapshotId)
        {
            // Any nonzero page number, even without a snapshot id, goes to the snapshot path,
            // which rejects it for lacking an id.
            return pageNumber == 0 && string.IsNullOrWhiteSpace(snapshotId);
        }

        /// <summary>
        /// Serializes the current workspace into a new snapshot and returns page 0 of it.
        /// </summary>
        internal static GraphJsonResponse SerializeWorkspaceInternal()
        {
            try
            {
                var workspace = DynamoToolHelper.GetCurrentWorkspace();

                if(workspace is null)
                {
                    return new GraphJsonResponse(false, "No active workspace found", null);
                }

                // Captured before serializing so the identity check below can compare against
                // them.
                string workspaceName = workspace.Name;
                string workspaceFileName = workspace.FileName;

                // Home workspaces carry an engine controller; other workspaces serialize without one.
                EngineController? engineController = (workspace as HomeWorkspaceModel)?.EngineController;

                string json = workspace.ToJson(engineController);

                // Serialization must not change the workspace's name or file path.
                if (workspace.Name != workspaceName || workspace.FileName != workspaceFileName)
                {
                    return new GraphJsonResponse(false,
                        "Serialization mutated the workspace identity (name or file path changed). " +
                        "This is a bug: graph serialization must be read-only. Do not route this " +
                        "tool through WorkspaceModel.Save unless isBackup is true.", null);
                }

                if (string.IsNullOrWhiteSpace(json))
                {
                    return new GraphJsonResponse(false,
                        "Serialization produced no output. Dynamo suppresses serialization errors " +
                        "internally; check the Dynamo console for the underlying failure.", null);
                }

                if (!WorkspaceExecutionInternals.IsValidGraphJson(json, out string? validationError))
                {
                    return new GraphJsonResponse(false,
                        $"Serialization produced output that is not a valid graph: {validationError} " +
                        "Dynamo suppresses serialization errors internally; check the Dynamo console.", null);
                }

                // Pages are computed once here and stored with the JSON, so later requests reuse
                // the same cut points.
                int[] pageStarts = ComputePageStarts(json, PageSizeCharacters);
                // An empty file name is reported as null, which is how an unsaved workspace
                // appears in the result.
                string? fileName = string.IsNullOrEmpty(workspace.FileName) ? null : workspace.FileName;

                // Park the pages so every later page is cut from this exact serialization. A
                // single-page graph is complete in page 0 and there are no later pages to want
                // a snapshot for.
                Guid? snapshotId = pageStarts.Length <= 1
                    ? null
                    : Snapshots.Add(json, pageStarts, workspace.Name, fileName).Id;

                return BuildPageResponse(json, pageStarts, pageNumber: 0, workspace.Name, fileName, snapshotId);
            }
            catch (Exception ex)
            {
                return new GraphJsonResponse(false, $"Failed to serialize the workspace: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Returns one fragment of a snapshot taken by an earlier page 0, cut from the exact
        /// JSON that page 0 returned.
        /// </summary>
        /// <remarks>
        /// Nothing is re-serialized. The snapshot is the graph as page 0 saw it — an edit made
        /// since is not in it — and <see cref="GraphJsonSnapshotCache.IdleTimeout"/> releases
        /// it when it goes unused.
        /// </remarks>
        internal static GraphJsonResponse GetSnapshotPageInternal(int pageNumber, string? snapshotId)
        {
            // Page 0 with an id lands here too, reading page 0 of the stored snapshot rather than
            // taking a new one.
            if (pageNumber < 0)
            {
                return new GraphJsonResponse(false, $"Invalid pageNumber: must be 0 or greater (received {pageNumber}).", null);
            }

            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                return new GraphJsonResponse(false,
                    $"snapshotId is required for pageNumber {pageNumber}: pass the snapshotId returned with page 0. " +
                    "Every page after the first is cut from the snapshot page 0 took, so pages from separate " +
                    "serializations are never mixed.", null);
            }

            // Ids are issued in the "D" format, but any form Guid.TryParse accepts is allowed.
            if (!Guid.TryParse(snapshotId, out Guid id))
            {
                return new GraphJsonResponse(false, $"Invalid snapshotId '{snapshotId}': pass the snapshotId returned with page 0 unchanged.", null);
            }

            if (!Snapshots.TryGet(id, out GraphJsonSnapshot? snapshot))
            {
                return new GraphJsonResponse(false,
                    $"Snapshot {id:D} was not found: it has expired (snapshots are dropped after " +
                    $"{Snapshots.IdleTimeout.TotalMinutes:0} minutes unused, and only the " +
                    $"{Snapshots.Capacity} most recently used are kept), " +
                    "or it was not issued by this Dynamo session. " +
                    "Call get_graph_json with pageNumber 0 and no snapshotId to take a new snapshot, then " +
                    "fetch every page again from it — do not combine pages from different snapshots.", null);
            }

            // The cache lookup above succeeded, so snapshot is non-null here.
            if (pageNumber >= snapshot!.TotalPages)
            {
                return new GraphJsonResponse(false,
                    $"pageNumber {pageNumber} is out of range: snapshot {id:D} has {snapshot.TotalPages} page(s) " +
                    $"(0-{snapshot.TotalPages - 1}).", null);
            }

            return BuildPageResponse(snapshot.Json, snapshot.PageStarts, pageNumber,
                snapshot.WorkspaceName, snapshot.FileName, snapshot.Id);
        }

        private static GraphJsonResponse BuildPageResponse(string json, IReadOnlyList<int> pageStarts,
            int pageNumber, string workspaceName, string? fileName, Guid? snapshotId)
        {
            int totalPages = pageStarts.Count;
            // Null for a single-page graph, because no snapshot is stored for it.
            string? snapshotIdText = snapshotId?.ToString("D");

            var result = new GraphJsonResult
            {
                WorkspaceName = workspaceName,
                FileName = fileName,
                PageNumber = pageNumber,
                TotalCharacters = json.Length,
                SnapshotId = snapshotIdText,
                Json = GetPage(json, pageStarts, pageNumber)
            };

            string message = totalPages == 1
                ? "Serialized the current workspace."
                : $"Page {pageNumber} of pages 0-{totalPages - 1} from snapshot {snapshotIdText}. Pass this " +
                  $"snapshotId for every other page and concatenate all {totalPages} pages in order to " +
                  $"reconstruct the graph JSON — an individual page is a raw fragment and is not valid " +
                  $"JSON on its own. The snapshot is the graph as it was when page 0 was requested; " +
                  $"edits made since are not in it.";

            return new GraphJsonResponse(true, message, result)
            {
                TotalPages = pageNumber == 0 ? totalPages : -1
            };
        }

        /// <summary>
        /// Works out where each page of <paramref name="value"/> starts.
        /// </summary>
        /// <remarks>
        /// Cut by code unit, but never between the two halves of a surrogate pair. Every page
        /// but the last holds at most <paramref name="pageSize"/> code units, and the last
        /// holds the remainder.
        /// </remarks>
        internal static int[] ComputePageStarts(string value, int pageSize)
        {
            ArgumentNullException.ThrowIfNull(value);

            // A page of one code unit could hold only half a pair, and the step-back below would
            // then make no progress.
            if (pageSize < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "A page must be able to hold a surrogate pair.");
            }

            var starts = new List<int> { 0 };
            int start = 0;
            // Strictly greater, so a string exactly pageSize long, and an empty string, give a
            // single page starting at 0.
            while (value.Length - start > pageSize)
            {
                int end = start + pageSize;
                // If the cut would split a surrogate pair, it moves back one unit so the pair
                // starts the next page; with pageSize 4 and a pair at 3-4, the page is 0-2 and the
                // next starts at 3.
                if (char.IsHighSurrogate(value[end - 1]) && char.IsLowSurrogate(value[end]))
                {
                    end--;
                }
                starts.Add(end);
                start = end;
            }
            return starts.ToArray();
        }

        /// <summary>
        /// Returns page <paramref name="pageNumber"/> of a string cut by
        /// <see cref="ComputePageStarts"/>, or <see cref="string.Empty"/> for an
        /// <paramref name="pageNumber"/> out of range.
        /// </summary>
        internal static string GetPage(string value, IReadOnlyList<int> pageStarts, int pageNumber)
        {
            // Out-of-range requests give an empty string instead of throwing; callers check the
            // range first.
            if (pageNumber < 0 || pageNumber >= pageStarts.Count)
            {
                return string.Empty;
            }

            int start = pageStarts[pageNumber];
            // The last page runs to the end of the string, so it can be shorter than pageSize.
            int end = pageNumber + 1 < pageStarts.Count ? pageStarts[pageNumber + 1] : value.Length;
            return value[start..end];
        }
    }
}
