/*
 * Holds two string-to-markdown-path lookup tables, one keyed case-insensitively and one
 * case-sensitively, plus a flag, and exposes the tables only as read-only views. WithExport
 * returns a new snapshot with copied tables plus the new entries, so the receiving snapshot is
 * left unchanged.
 */
namespace Dynamo.MCP.Server.Resources
{
    sealed internal class IndexSnapshot
    {
        private readonly System.Collections.Generic.Dictionary<string, string> exact;
        private readonly System.Collections.Generic.Dictionary<string, string> byName;
        internal IndexSnapshot(System.Collections.Generic.Dictionary<string, string> exact, System.Collections.Generic.Dictionary<string, string> byName, bool rootsAvailable = true)
        {
            this.exact = exact;
            this.byName = byName;
            RootsAvailable = rootsAvailable;
        }
        internal bool RootsAvailable { get; }
        internal System.Collections.Generic.IReadOnlyDictionary<string, string> Exact => exact;
        internal System.Collections.Generic.IReadOnlyDictionary<string, string> ByName => byName;
        internal IndexSnapshot WithExport(string creationName, string nodeNameAsGiven, string stem, string markdownPath)
        {
            // The copy uses OrdinalIgnoreCase, so a creation name and node name differing only in
            // case share one key, and the node name assignment below wins.
            var exact = new System.Collections.Generic.Dictionary<string, string>(this.exact, System.StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(creationName))
            {
                exact[creationName] = markdownPath;
            }
            if (!string.IsNullOrWhiteSpace(nodeNameAsGiven))
            {
                exact[nodeNameAsGiven] = markdownPath;
            }
            var byName = new System.Collections.Generic.Dictionary<string, string>(this.byName, System.StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(stem))
            {
                byName[stem] = markdownPath;
                // The indexer overwrites the full stem, while TryAdd keeps any existing entry for
                // the StripParameterList result, so the first export producing that key keeps it.
                byName.TryAdd(NodeHelpResourceProvider.StripParameterList(stem), markdownPath);
            }
            return new IndexSnapshot(exact, byName, RootsAvailable);
        }

        /// <summary>
        /// Shares the current dictionaries instead of copying them.
        /// </summary>
        internal IndexSnapshot AsRootsUnavailable() => new IndexSnapshot(exact, byName, false);

        internal static readonly IndexSnapshot Empty = new IndexSnapshot(
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal));
    }
}
