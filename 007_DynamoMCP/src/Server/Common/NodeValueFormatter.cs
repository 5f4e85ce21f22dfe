using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Pure formatting helpers for the value tools. Everything here is a function of its inputs
    /// and touches no Dynamo object. Invariant-culture formatting lives here.
    /// </summary>
    public static class NodeValueFormatter
    {
        /// <summary>Maximum items reported as availableValues (pinned: 50).</summary>
        public const int MaxAvailableValuesReported = 50;

        /// <summary>Maximum characters a heavy-property preview (code body, Python script) is cut at.</summary>
        public const int MaxValuePreviewChars = 256;

        /// <summary>Maximum node ids one call may enumerate.</summary>
        public const int MaxNodeIdsPerCall = 50;

        public const string StatePopulated = "populated";
        public const string StateNotPopulated = "notPopulated";
        public const string StateFiltered = "filtered";

        /// <summary>The guidance sentence for every unknown/stale/deleted id.</summary>
        public const string NotFoundGuidance =
            "It may have been deleted, or a different workspace is open — re-locate it by name with get_workspace_info. Do not rebuild the graph.";

        /// <summary>
        /// Cuts <paramref name="value"/> to at most <paramref name="maxChars"/> characters.
        /// Returns the (possibly cut) text and whether a cut happened.
        /// </summary>
        public static (string text, bool truncated) TruncatePreview(string value, int maxChars = MaxValuePreviewChars)
        {
            if (string.IsNullOrEmpty(value)) return (value, false);
            // A non-positive limit turns the cut off, so the text is returned whole.
            if (maxChars <= 0 || value.Length <= maxChars) return (value, false);
            return (value.Substring(0, maxChars), true);
        }

        /// <summary>
        /// Applies the <c>&lt;contains&gt;</c> filter (case-insensitive; filter = "restrict to these")
        /// and the hard 50 cap. <paramref name="total"/> is always the UNFILTERED count.
        /// </summary>
        public static List<string> ApplyFilterAndCap(IReadOnlyList<string> names, string filter,
            out int total, out bool truncated, out string state)
        {
            IReadOnlyList<string> all = names ?? Array.Empty<string>();
            IEnumerable<string> view = all;
            bool hasFilter = !string.IsNullOrWhiteSpace(filter);
            if (hasFilter)
                view = all.Where(n => n != null && n.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase));
            List<string> result = view.ToList();
            // The total counts the unfiltered names, so a filter that matches nothing still
            // reports the full count.
            total = all.Count;
            // The cap applies after filtering: 60 matches give 50 names with truncated set to
            // true.
            truncated = result.Count > MaxAvailableValuesReported;
            if (truncated) result = result.Take(MaxAvailableValuesReported).ToList();
            // An empty source is reported as notPopulated even when a filter is set.
            state = all.Count == 0 ? StateNotPopulated : hasFilter ? StateFiltered : StatePopulated;
            return result;
        }

        /// <summary>
        /// "R,G,B,A" parse: exactly four comma-separated integer components, each in 0..255.
        /// Any other form is rejected with the reason left in
        /// <paramref name="error"/> and no partial result is emitted.
        /// </summary>
        public static bool TryParseRgba(string value, out int r, out int g, out int b, out int a, out string error)
        {
            r = g = b = a = 0;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                error = "Colour value is empty; expected 'R,G,B,A' with four integers 0-255.";
                return false;
            }
            // Splitting keeps empty parts, so "1,,2,3" has four parts and fails on component 2.
            string[] parts = value.Split(',');
            if (parts.Length != 4)
            {
                error = $"Colour value '{value}' must have exactly four comma-separated components R,G,B,A (got {parts.Length}).";
                return false;
            }
            int[] components = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // Surrounding spaces are allowed, as in "255, 0, 0, 255". A leading sign is
                // accepted by the parser, but the range check rejects negatives.
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int component)
                    || component < 0 || component > 255)
                {
                    error = $"Colour component {i + 1} ('{parts[i].Trim()}') must be an integer between 0 and 255.";
                    return false;
                }
                components[i] = component;
            }
            r = components[0];
            g = components[1];
            b = components[2];
            a = components[3];
            return true;
        }

        /// <summary>Canonical serialisation of a colour: "R,G,B,A", invariant ints.</summary>
        public static string FormatRgba(int r, int g, int b, int a)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", r, g, b, a);
        }
    }
}
