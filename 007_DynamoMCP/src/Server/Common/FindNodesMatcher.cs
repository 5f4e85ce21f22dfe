using System.Diagnostics;
using System.Text.RegularExpressions;
using Dynamo.MCP.Data.InputModels;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// The filters of find_nodes: checks them once, then tests each node against all of them
    /// (they AND together; a filter left unset is ignored).
    /// </summary>
    internal static class FindNodesMatcher
    {
        /// <summary>Time one nameRegex match may take before it throws RegexMatchTimeoutException.</summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>Time all nameRegex matches of one call may take together.</summary>
        private static readonly TimeSpan MatchBudget = TimeSpan.FromSeconds(2);

        /// <summary>A node flattened to the values the filters read.</summary>
        internal sealed record Candidate(
            string Name,
            string Type,
            string CreationName,
            bool HasWarning,
            bool HasError,
            bool IsFrozen,
            bool IsSelected,
            bool IsMemberOfGroup,
            double X,
            double Y);

        /// <summary>
        /// False, with the reason, for an invalid nameRegex or an incomplete or inverted
        /// boundingBox. The regex is compiled here once; it is null when none was given.
        /// </summary>
        internal static bool TryValidate(FindNodesArgs? filters, out Regex? regex, out string? error)
        {
            regex = null;
            error = null;
            if (filters == null)
                return true;

            if (filters.BoundingBox is { } box)
            {
                if (box.MinX is null || box.MinY is null || box.MaxX is null || box.MaxY is null)
                {
                    error = "boundingBox needs all of minX, minY, maxX and maxY.";
                    return false;
                }
                if (box.MinX > box.MaxX || box.MinY > box.MaxY)
                {
                    error = $"boundingBox is inverted: minX ({box.MinX}) must not exceed maxX ({box.MaxX}) " +
                            $"and minY ({box.MinY}) must not exceed maxY ({box.MaxY}).";
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(filters.NameRegex))
            {
                try
                {
                    regex = new Regex(filters.NameRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
                }
                catch (ArgumentException ex)
                {
                    error = $"Invalid nameRegex: {ex.Message}";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when the node passes every filter that is set. The box is inclusive and tested on
        /// the node's origin.
        /// </summary>
        internal static bool Matches(Candidate node, FindNodesArgs? filters, Regex? regex)
        {
            if (filters == null)
                return true;
            if (!string.IsNullOrEmpty(filters.Name) && !Contains(node.Name, filters.Name))
                return false;
            if (regex != null && !regex.IsMatch(node.Name))
                return false;
            if (!string.IsNullOrEmpty(filters.NodeType)
                && !Contains(node.Type, filters.NodeType) && !Contains(node.CreationName, filters.NodeType))
                return false;
            if ((filters.HasWarning is bool warning && node.HasWarning != warning)
                || (filters.HasError is bool error && node.HasError != error)
                || (filters.IsFrozen is bool frozen && node.IsFrozen != frozen)
                || (filters.IsSelected is bool selected && node.IsSelected != selected)
                || (filters.IsInGroup is bool inGroup && node.IsMemberOfGroup != inGroup))
                return false;
            if (filters.BoundingBox is { } box
                && (node.X < box.MinX || node.X > box.MaxX || node.Y < box.MinY || node.Y > box.MaxY))
                return false;
            return true;
        }

        /// <summary>True once the regex matches of one call have run past their shared budget.</summary>
        internal static bool IsMatchBudgetExceeded(Stopwatch stopwatch) => stopwatch.Elapsed > MatchBudget;

        private static bool Contains(string? text, string part) =>
            text != null && text.Contains(part, StringComparison.OrdinalIgnoreCase);
    }
}
