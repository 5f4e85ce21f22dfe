using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Validates Python script source before it is placed on a Python Script node.
/// </summary>
/// <remarks>
/// The checks are text-based: string literals and comments are blanked out
/// first, then a few patterns are matched against what remains.
/// </remarks>
internal static class PythonScriptValidator
{
    /// <summary>
    /// Per-match timeout for every pattern below, including the ones used by
    /// <see cref="StripStringsAndComments"/>, so that adversarial input cannot
    /// make validation slow.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A single validation finding: a stable machine-readable code plus a
    /// model-facing message that explains how to fix the script.
    /// </summary>
    internal record Finding(string Code, string Message);

    /// <summary>
    /// Returns findings for a generated Python script, or an empty list when the
    /// script passes. Never throws; malformed input simply yields no findings.
    /// </summary>
    internal static IReadOnlyList<Finding> Validate(string script)
    {
        var findings = new List<Finding>();
        // Null, empty or whitespace-only input yields an empty list.
        if (string.IsNullOrWhiteSpace(script))
        {
            return findings;
        }

        string cleaned;
        try
        {
            // If stripping times out, the raw script is checked instead, so strings and comments
            // in it can still match.
            cleaned = StripStringsAndComments(script);
        }
        catch (RegexMatchTimeoutException)
        {
            // Pathological input to the string/comment strippers degrades to
            // validating the raw script rather than to bypassing validation.
            cleaned = script;
        }

        // A timeout in any pattern stops the remaining checks. Findings already added are kept
        // alongside the timeout finding.
        try
        {
            // This matches "import pyrevit" and "from pyrevit… import" at a line start. The word
            // boundary keeps "import pyrevitlib" from matching.
            if (PyRevitImport.IsMatch(cleaned))
            {
                findings.Add(new Finding(
                    "pyrevit_import",
                    "Script imports the pyRevit runtime (e.g. 'from pyrevit import revit, DB'). pyRevit is not available inside the Dynamo Python runtime. " +
                    "Use Dynamo-style Python instead: 'import clr; clr.AddReference(\"RevitAPI\"); from Autodesk.Revit.DB import ...; doc = DocumentManager.Instance.CurrentDBDocument'."));
            }

            if (RevitApiWildcardImport.IsMatch(cleaned))
            {
                findings.Add(new Finding(
                    "revit_api_wildcard_import",
                    "Wildcard imports from 'Autodesk.Revit.*' are not allowed in Dynamo-style Python. " +
                    "Import the specific types you need, for example: 'from Autodesk.Revit.DB import FilteredElementCollector, BuiltInCategory'."));
            }

            // Word boundaries keep names such as MY_HOST_APP from matching, since the underscore
            // counts as a word character.
            if (PyRevitRuntimeGlobals.IsMatch(cleaned))
            {
                findings.Add(new Finding(
                    "pyrevit_runtime_global",
                    "Script references pyRevit runtime globals such as 'HOST_APP' or 'EXEC_PARAMS'. These are pyRevit bundle globals and do not exist in the Dynamo Python runtime. " +
                    "In Dynamo, get the active document via 'doc = DocumentManager.Instance.CurrentDBDocument' and read inputs from 'IN[0]', 'IN[1]', ..."));
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // A script that cannot be checked in time is not cleared; report it
            // instead.
            findings.Add(new Finding(
                "validation_timeout",
                "Python script could not be validated within the allowed time budget. " +
                "Simplify the script or remove unusual constructs and retry."));
        }

        return findings;
    }

    /// <summary>
    /// Replaces the contents of triple-quoted strings, single/double-quoted string
    /// literals and <c>#</c> comments with spaces of equal length. This keeps the
    /// line structure and offsets intact (important for the import-anchored `^`
    /// rules) while ensuring that, e.g., a docstring explaining "don't use \"from
    /// pyrevit import revit\"" does not count as an import.
    /// </summary>
    private static string StripStringsAndComments(string source)
    {
        var s = source;
        // Triple-quoted strings go first. Otherwise a plain-quote pass would read their opening as
        // an empty string and leave the contents exposed.
        s = ReplaceWithBlanks(s, TripleDoubleQuoted);
        s = ReplaceWithBlanks(s, TripleSingleQuoted);
        s = ReplaceWithBlanks(s, SingleLineDoubleQuoted);
        s = ReplaceWithBlanks(s, SingleLineSingleQuoted);
        // Comments go last, so a # inside a string that was already blanked cannot start a
        // comment.
        s = ReplaceWithBlanks(s, LineComment);
        return s;
    }

    private static string ReplaceWithBlanks(string source, Regex pattern)
        => pattern.Replace(source, match =>
        {
            var chars = match.Value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Line breaks are kept so the Multiline ^ anchors still find every line start.
                if (chars[i] is not '\r' and not '\n') chars[i] = ' ';
            }

            return new string(chars);
        });

    /// <summary>
    /// The lazy match ends each string at the first closing triple quote.
    /// </summary>
    private static readonly Regex TripleDoubleQuoted = new(
        @"""""""[\s\S]*?""""""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);

    private static readonly Regex TripleSingleQuoted = new(
        @"'''[\s\S]*?'''",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);

    // Single-line quoted strings cannot span a newline, so an unbalanced quote on
    // one line can never swallow code from the lines below it.
    private static readonly Regex SingleLineDoubleQuoted = new(
        @"""(?:\\.|[^""\\\r\n])*""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);

    private static readonly Regex SingleLineSingleQuoted = new(
        @"'(?:\\.|[^'\\\r\n])*'",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);

    private static readonly Regex LineComment = new(
        @"#[^\r\n]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);

    // `from pyrevit import ...`, `from pyrevit.framework import ...`, `import pyrevit`
    // or `import pyrevit.coreutils` at the start of a line (leading whitespace
    // allowed). Bare identifiers like `coreutils.x` or `x.pyrevit.y` do not match;
    // comments and string literals are stripped earlier so they cannot either.
    private static readonly Regex PyRevitImport = new(
        @"^\s*(?:from\s+pyrevit(?:\.[\w\.]+)?\s+import\b|import\s+pyrevit(?:\.[\w\.]+)?\b)",
        RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);

    // Dynamo's bundled Python typically permits `from Autodesk.Revit.DB import *`,
    // but generated scripts should be explicit so node labels and behavior remain
    // predictable for agents and humans.
    private static readonly Regex RevitApiWildcardImport = new(
        @"^\s*from\s+Autodesk\.Revit(?:\.[\w\.]+)?\s+import\s+\*",
        RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);

    // pyRevit runtime globals. They do not exist in the Dynamo Python runtime, so
    // any reference is a porting mistake.
    private static readonly Regex PyRevitRuntimeGlobals = new(
        @"\b(?:HOST_APP|EXEC_PARAMS)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        RegexTimeout);
}
