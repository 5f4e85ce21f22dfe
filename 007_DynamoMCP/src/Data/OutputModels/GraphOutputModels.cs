using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels
{
    /// <summary>
    /// Result of the <c>getInputSchemas</c> tool run with filter (D+: <c>"filter"</c> array of category / subcategory / node names). <see cref="Schemas"/> maps each unique catalog key to either a full <c>inputSchema</c> or a <c>{ "$ref": "#/schemas/{inputSchemaRef}" }</c> wrapper; <see cref="InputSchemaRefs"/> maps row key (creationName or catalog <c>id</c>) to SHA256-prefixed dedupe tokens (<c>sha256:…</c> or <c>sha256short:…</c>). Parameter descriptions omitted from full schemas — use <c>getNodesInfo</c>.
    /// </summary>
    public sealed class InputSchemasResult
    {
        /// <summary>Catalog key (creationName or node id) → full inputSchema (first time) or <c>{ "$ref": "#/schemas/{id}" }</c>.</summary>
        public Dictionary<string, object> Schemas { get; }

        /// <summary>Catalog key (creationName or catalog id) → SHA256-prefixed dedupe id (<c>sha256:64hex</c> or <c>sha256short:16hex</c> when short form resolved to a full row).</summary>
        public Dictionary<string, string> InputSchemaRefs { get; }

        /// <summary>Constructor for InputSchemasResult</summary>
        /// <param name="schemas">Keys are schema definition ids; values are full schemas on first use or <c>{ "$ref": "#/schemas/{id}" }</c> on later occurrences of the same shape.</param>
        /// <param name="inputSchemaRefs">Maps <c>node.creationName</c> (or <c>node.id</c> for catalog-index rows) to the schema definition id (full <c>sha256:64hex</c> or <c>sha256short:16hex</c>).</param>
        public InputSchemasResult(Dictionary<string, object> schemas, Dictionary<string, string> inputSchemaRefs)
        {
            // The dictionary references are stored as passed, with no null check, so a null
            // argument comes out as a null property.
            Schemas = schemas;
            // The keys here are meant to match those in Schemas, but nothing in this constructor
            // checks that.
            InputSchemaRefs = inputSchemaRefs;
        }
    }

    /// <summary>
    /// Counts of graph elements for before/after verification (undo/redo diagnostics).
    /// </summary>
    public class WorkspaceElementCounts
    {
        /// <summary>
        /// The JsonPropertyName values on these counts are the wire names, so renaming a C#
        /// property does not change the JSON.
        /// </summary>
        [JsonPropertyName("nodes")]
        public int Nodes { get; set; }

        [JsonPropertyName("connectors")]
        public int Connectors { get; set; }

        [JsonPropertyName("notes")]
        public int Notes { get; set; }

        [JsonPropertyName("groups")]
        public int Groups { get; set; }

        /// <summary>
        /// Returns true when every element count matches. Used to detect whether a
        /// Dynamo command stack (undo/redo) step produced any graph change.
        /// </summary>
        public bool Matches(WorkspaceElementCounts other)
        {
            // A missing snapshot is treated as a mismatch, so a null comparison never reads as
            // "unchanged".
            if (other == null) return false;
            // Only totals are compared, so an edit that keeps every count the same still matches.
            // For example, moving a node leaves nodes at 5 and connectors at 4, and this returns
            // true.
            return Nodes == other.Nodes
                && Connectors == other.Connectors
                && Notes == other.Notes
                && Groups == other.Groups;
        }
    }

    /// <summary>
    /// Result of a Dynamo command stack undo/redo. Reports before/after element
    /// counts so the caller can verify that the host actually changed the graph,
    /// and exposes stack capability so agents can detect a doomed call early.
    /// </summary>
    public class UndoRedoResult
    {
        [JsonPropertyName("operation")]
        public string Operation { get; set; } = string.Empty;

        [JsonPropertyName("stepsRequested")]
        public int StepsRequested { get; set; }

        [JsonPropertyName("stepsApplied")]
        public int StepsApplied { get; set; }

        /// <summary>
        /// This is initialised with null!, so the builder must assign it before serialization or
        /// the JSON carries a null "before".
        /// </summary>
        [JsonPropertyName("before")]
        public WorkspaceElementCounts Before { get; set; } = null!;

        /// <summary>
        /// The same rule as Before applies: it must be set explicitly, because the null! default
        /// only quiets nullable warnings.
        /// </summary>
        [JsonPropertyName("after")]
        public WorkspaceElementCounts After { get; set; } = null!;

        /// <summary>
        /// True when the element counts changed across the operation.
        /// </summary>
        [JsonPropertyName("changeDetected")]
        public bool ChangeDetected { get; set; }

        /// <summary>
        /// Diagnostic only. True when the host reached the Undo dispatch, meaning the
        /// native stack was non-empty before the attempt. This is not a claim that the
        /// full requested count rewound to the start of history.
        /// </summary>
        [JsonPropertyName("stackHadWork")]
        public bool? StackHadWork { get; set; }

        /// <summary>
        /// Diagnostic only. Whether more native Undo work was reported available after the
        /// attempt; always false for Redo and cannot prove a floor was reached.
        /// </summary>
        [JsonPropertyName("stackHasMoreWork")]
        public bool? StackHasMoreWork { get; set; }
    }

    /// <summary>
    /// Result of closing or updating a model-defined Dynamo command-stack group.
    /// </summary>
    public class UndoGroupResult
    {
        /// <summary>
        /// The JSON names below form the reply contract for the group tools.
        /// </summary>
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; } = string.Empty;

        [JsonPropertyName("label")]
        public string Label { get; set; } = string.Empty;

        [JsonPropertyName("state")]
        public string State { get; set; } = string.Empty;

        /// <summary>
        /// This defaults to true, so any failure path must set it to false explicitly, ideally
        /// together with CloseFailureReason.
        /// </summary>
        [JsonPropertyName("closeSucceeded")]
        public bool CloseSucceeded { get; set; } = true;

        [JsonPropertyName("commandCount")]
        public int CommandCount { get; set; }

        [JsonPropertyName("groupingSupported")]
        public bool GroupingSupported { get; set; }

        [JsonPropertyName("closeFailureReason")]
        public string? CloseFailureReason { get; set; }

        [JsonPropertyName("groupingUnsupportedReason")]
        public string? GroupingUnsupportedReason { get; set; }

        [JsonPropertyName("autoClosedPreviousGroupId")]
        public string? AutoClosedPreviousGroupId { get; set; }

        /// <summary>
        /// What the closed group's AI turn changed; null when the host reports no change for it.
        /// </summary>
        [JsonPropertyName("aiTurn")]
        public AiTurnSummaryInfo? AiTurn { get; set; }
    }

    /// <summary>
    /// Result of <c>exportNodeHelpDoc</c>. Returns paths and summary; full markdown text is
    /// intentionally omitted (capture may be multi-MB base64). See <see cref="MarkdownPath"/>.
    /// </summary>
    public sealed class ExportNodeHelpDocResult
    {
        /// <summary>Echoed <c>creationName</c> from the tool arguments (may be empty when using exampleGraphPath).</summary>
        [JsonPropertyName("creationName")]
        public string CreationName { get; set; } = string.Empty;

        /// <summary>
        /// Example graph path passed to Dynamo (creation-name filename or forwarded explicit path).
        /// Appears when export ran before graph checks; omitted on early errors (invalid toBrowser, missing Dynamo, sync exception).
        /// </summary>
        [JsonPropertyName("exampleGraphPath")]
        public string? ExampleGraphPath { get; set; }

        /// <summary>Resolved filesystem-safe stem used in sibling filenames.</summary>
        [JsonPropertyName("docStem")]
        public string DocStem { get; set; } = string.Empty;

        /// <summary>Absolute path to <c>{docStem}.md</c> next to the example graph (or under <c>outputDir</c> when set).</summary>
        [JsonPropertyName("markdownPath")]
        public string MarkdownPath { get; set; } = string.Empty;

        /// <summary>Images extracted from markdown data URIs, in order of first appearance.</summary>
        [JsonPropertyName("images")]
        public List<ExportedImageInfo> Images { get; set; } = new();

        /// <summary>Package name when `creationName` matched a `getNodesInfo`-style entry; absent otherwise.</summary>
        [JsonPropertyName("packageName")]
        public string? PackageName { get; set; }

        /// <summary>When <c>toBrowser</c> was true, whether Dynamo reported the doc browser visible; absent when not requested.</summary>
        [JsonPropertyName("docBrowserVisible")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public bool DocBrowserVisible { get; set; }

        /// <summary>Optional diagnostic when browser visible check did not pass (e.g. MCP disabled during UI open).</summary>
        [JsonPropertyName("docBrowserNote")]
        public string? DocBrowserNote { get; set; }

        /// <summary>Directory the caller supplied as <c>outputDir</c>, or empty when alongside the example.</summary>
        [JsonPropertyName("outputDir")]
        public string OutputDir { get; set; } = string.Empty;

        /// <summary>Paths written (<c>.md</c> and <c>.png</c> files).</summary>
        [JsonPropertyName("writtenFiles")]
        public List<string> WrittenFiles { get; set; } = new();

        /// <summary>True when one or more existing exports were removed before writing this snapshot (user-driven or automatic GUID migration).</summary>
        [JsonPropertyName("overwritten")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public bool Overwritten { get; set; }

        /// <summary>
        /// When set, the auto-migrated markdown path (e.g. <c>Foo.md</c> after an existing <c>Foo_&lt;guid&gt;.md</c>
        /// was removed). Respect this path for subsequent <c>readFile</c> / <c>searchFiles</c> calls.
        /// </summary>
        [JsonPropertyName("shadowedDocPath")]
        public string? ShadowedDocPath { get; set; }

        /// <summary>
        /// True when the host re-opened the written markdown, confirmed the first image
        /// <c>data:image/...;base64,…</c> URI decodes to bytes matching the written PNG sibling,
        /// and (for <c>toBrowser</c>) that the doc browser reports visibility. Always emitted.
        /// False when a tamper or round-trip mismatch was detected (e.g.
        /// <c>"markdown data URI mismatch"</c>); clients should not treat the snapshot as healthy.
        /// </summary>
        [JsonPropertyName("roundTripVerified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public bool RoundTripVerified { get; set; }
    }
}
