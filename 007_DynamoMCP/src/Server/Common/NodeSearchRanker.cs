/*
 * Rank scores a node against search terms. It passes each term to RankSingleTerm and keeps the
 * lowest rank found. RankSingleTerm checks tiers in order and returns at the first hit: 0 for an
 * exact match, 1 for a prefix, 2 to 4 for substrings of narrower or wider fields, and 5 for
 * keywords. All comparisons are ordinal and ignore case.
 */
namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Scores how well a node matches a free-text search. Lower rank is better; nodes with no rank
    /// do not match.
    /// </summary>
    internal static class NodeSearchRanker
    {
        /// <summary>
        /// Real ranks are always 0 to 5, so -1 cannot collide with a match.
        /// </summary>
        internal const int NoMatch = -1;

        internal readonly struct Candidate
        {
            public string CreationName { get; }
            public string Name { get; }
            public string FullName { get; }
            public string FullCategoryName { get; }
            /// <summary>
            /// May be null, in which case the keyword tier is skipped.
            /// </summary>
            public System.Collections.Generic.IEnumerable<string> SearchKeywords { get; }

            /// <summary>Declaring package name, consulted only when the search opts into package-name matching.</summary>
            public string PackageName { get; }

            public Candidate(string creationName, string name, string fullName, string fullCategoryName, System.Collections.Generic.IEnumerable<string> searchKeywords, string packageName = null)
            {
                CreationName = creationName;
                Name = name;
                FullName = fullName;
                FullCategoryName = fullCategoryName;
                SearchKeywords = searchKeywords;
                // Defaults to null; Contains treats a null value as no match, so package matching
                // then never hits.
                PackageName = packageName;
            }
        }

        /// <summary>The best (lowest) rank for any term, or <see cref="NoMatch"/> (-1) when none of the terms match.</summary>
        internal static int Rank(in Candidate candidate, System.Collections.Generic.IReadOnlyList<string> terms, bool matchPackageName = false)
        {
            // No terms means nothing matches, rather than everything matching.
            if (terms == null || terms.Count == 0)
                return NoMatch;

            int best = NoMatch;
            for (int index = 0; index < terms.Count; index++)
            {
                int rank = RankSingleTerm(in candidate, terms[index], matchPackageName);
                if (rank == NoMatch) continue;
                // The NoMatch check is needed because -1 is below every real rank, so a plain
                // "rank < best" test would never replace it.
                if (best == NoMatch || rank < best) best = rank;
                // 0 is the best possible rank, so later terms cannot improve it.
                if (best == 0) break;
            }
            return best;
        }

        private static int RankSingleTerm(in Candidate candidate, string term, bool matchPackageName)
        {
            if (string.IsNullOrWhiteSpace(term))
                return NoMatch;

            // For example, the term "line" gives 0 against a Name of "Line", and 1 via StartsWith
            // against a creation name "Line.ByStartPointEndPoint".
            if (IsExactMatch(candidate.Name, term) || IsExactMatch(candidate.CreationName, term))
                return 0;
            if (StartsWith(candidate.Name, term) || StartsWith(candidate.CreationName, term))
                return 1;
            // A substring of the creation name outranks the same substring in the display or full
            // name.
            if (Contains(candidate.CreationName, term))
                return 2;
            if (Contains(candidate.Name, term) || Contains(candidate.FullName, term))
                return 3;
            if (Contains(candidate.FullCategoryName, term))
                return 4;
            // A package-name hit shares rank 4 with the category tier.
            if (matchPackageName && Contains(candidate.PackageName, term))
                return 4;

            // Every keyword hit gives 5, so keyword order does not affect the result.
            if (candidate.SearchKeywords is { } keywords)
            {
                foreach (string keyword in keywords)
                {
                    if (Contains(keyword, term))
                        return 5;
                }
            }

            return NoMatch;
        }

        private static bool IsExactMatch(string value, string term)
            => !string.IsNullOrEmpty(value) && string.Equals(value, term, System.StringComparison.OrdinalIgnoreCase);

        private static bool StartsWith(string value, string term)
            => !string.IsNullOrEmpty(value) && value.StartsWith(term, System.StringComparison.OrdinalIgnoreCase);

        private static bool Contains(string value, string term)
            => !string.IsNullOrEmpty(value) && value.Contains(term, System.StringComparison.OrdinalIgnoreCase);
    }
}
