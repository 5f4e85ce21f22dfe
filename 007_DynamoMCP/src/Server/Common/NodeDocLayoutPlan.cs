using System.Collections.Generic;

namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Unified description of where a node's dyn, markdown, and images live and
/// what the viewer needs to resolve them.
/// </summary>
internal sealed record NodeDocLayoutPlan(
    NodeDocLayoutKind Kind,
    string Mqn,
    string DocStem,
    bool StemHashed,
    string MarkdownDirectory,
    string AssetDirectory,
    string MarkdownPath,
    string? PrimaryImageKind,
    string? PrimaryImageFileName,
    string? PrimaryImagePath,
    string? SecondaryImageKind,
    string? SecondaryImageFileName,
    string? SecondaryImagePath,
    string? ExampleGraphPath,
    string? PackageName,
    bool DocBrowserVisible,
    string? DocBrowserNote,
    bool IsSessionExportDir)
{
    /// <summary>
    /// Target paths the rendering pipeline must produce, with the markdown last.
    /// </summary>
    internal IReadOnlyList<string> TargetFiles
    {
        get
        {
            // Capacity 4 matches the most this list can hold: two images, the example graph and
            // the markdown page.
            var list = new List<string>(4);
            // Null paths are skipped, so the list has one entry when no images or graph are
            // planned. Images come first, then the graph.
            if (PrimaryImagePath != null) list.Add(PrimaryImagePath);
            if (SecondaryImagePath != null) list.Add(SecondaryImagePath);
            if (ExampleGraphPath != null) list.Add(ExampleGraphPath);
            // MarkdownPath is always added, and always last.
            list.Add(MarkdownPath);
            return list;
        }
    }
}
