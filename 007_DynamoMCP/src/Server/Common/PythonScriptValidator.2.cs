using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Pre-flight check for agent-authored Dynamo Python scripts.
    /// Catches authoring habits that are valid in pyRevit but fail
    /// inside the Dynamo Python runtime (for example <c>from pyrevit import revit, DB</c>),
    /// plus wildcard imports from the Revit API.
    /// </summary>
    internal static class PythonScriptValidator
    {
        /// <summary>Per-match regex timeout — bounds ReDoS exposure in-process.</summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        private static readonly Regex TripleDoubleQuoted = new Regex(
            "\"\"\"[\\s\\S]*?\"\"\"",
            RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        private static readonly Regex TripleSingleQuoted = new Regex(
            "'''[\\s\\S]*?'''",
            RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        private static readonly Regex SingleLineDoubleQuoted = new Regex(
            "\"(?:\\\\.|[^\"\\\\\\r\\n])*\"",
            RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        private static readonly Regex SingleLineSingleQuoted = new Regex(
            "'(?:\\\\.|[^'\\\\\\r\\n])*'",
            RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        private static readonly Regex LineComment = new Regex(
            "#[^\\r\\n]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        // Matches executable `from pyrevit import ...` / `import pyrevit` lines
        // in the stripped script. pyRevit is not available to the Dynamo
        // Python engine.
        private static readonly Regex PyRevitImport = new Regex(
            @"^\s*(?:from\s+pyrevit(?:\.[\w\.]+)?\s+import\b|import\s+pyrevit(?:\.[\w\.]+)?\b)",
            RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        // Matches `from Autodesk.Revit.* import *` (wildcard import from the Revit API).
        private static readonly Regex RevitApiWildcardImport = new Regex(
            @"^\s*from\s+Autodesk\.Revit(?:\.[\w\.]+)?\s+import\s+\*",
            RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        // Matches references to pyRevit-only runtime globals that commonly
        // appear when an agent carries pyRevit authoring idioms into Dynamo:
        //   - HOST_APP / EXEC_PARAMS (pyRevit script runtime globals)
        //Note. Intentionally limited to unambiguous pyRevit globals — do NOT
        // flag 'app'/'doc' here: they are also common identifiers in otherwise
        // valid Dynamo Python scripts.
        private static readonly Regex PyRevitRuntimeGlobals = new Regex(
            @"\b(?:HOST_APP|EXEC_PARAMS)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);

        internal static IReadOnlyList<Finding> Validate(string script)
        {
            List<Finding> findings = new List<Finding>();
            // Null, empty or whitespace-only input produces no findings.
            if (string.IsNullOrWhiteSpace(script))
            {
                return findings;
            }

            string stripped;
            try
            {
                // Strings and comments are blanked so that patterns quoted inside them are not
                // reported.
                stripped = StripStringsAndComments(script);
            }
            catch (RegexMatchTimeoutException)
            {
                // Stripping ran out of time; scan the raw script instead.
                stripped = script;
            }

            try
            {
                // Each check runs on its own, so one script can produce several findings.
                if (PyRevitImport.IsMatch(stripped))
                {
                    findings.Add(new Finding(
                        Code: "pyrevit_import",
                        Message: "Script imports the pyRevit runtime (e.g. 'from pyrevit import revit, DB'). pyRevit is not available inside the Dynamo Python runtime. Use Dynamo-style Python instead: 'import clr; clr.AddReference(\"RevitAPI\"); from Autodesk.Revit.DB import ...; doc = DocumentManager.Instance.CurrentDBDocument'."));
                }

                if (RevitApiWildcardImport.IsMatch(stripped))
                {
                    findings.Add(new Finding(
                        Code: "revit_api_wildcard_import",
                        Message: "Wildcard imports from 'Autodesk.Revit.*' are not allowed in Dynamo-style Python. Import the specific types you need, for example: 'from Autodesk.Revit.DB import FilteredElementCollector, BuiltInCategory'."));
                }

                if (PyRevitRuntimeGlobals.IsMatch(stripped))
                {
                    findings.Add(new Finding(
                        Code: "pyrevit_runtime_global",
                        Message: "Script references pyRevit runtime globals such as 'HOST_APP' or 'EXEC_PARAMS'. These are pyRevit bundle globals and do not exist in the Dynamo Python runtime. In Dynamo, get the active document via 'doc = DocumentManager.Instance.CurrentDBDocument' and read inputs from 'IN[0]', 'IN[1]', ..."));
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Reported alongside any findings already made.
                findings.Add(new Finding(
                    Code: "validation_timeout",
                    Message: "Python script could not be validated within the allowed time budget. Simplify the script or remove unusual constructs and retry."));
            }

            return findings;
        }

        /// <summary>
        /// Removes string literals and comments before pattern matching so
        /// that authoring mistakes hidden inside docstrings or quoted text
        /// are not reported. Triple-quoted literals are removed first to
        /// avoid single quote characters there affecting the single-line
        /// string rules.
        /// </summary>
        private static string StripStringsAndComments(string source)
        {
            string result = source;
            // Order matters. Triple quotes must go before single-line strings, or each """ would
            // be read as "" followed by an opening quote. Comments go last so a # inside a string
            // is not taken as a comment.
            result = ReplaceWithBlanks(result, TripleDoubleQuoted);
            result = ReplaceWithBlanks(result, TripleSingleQuoted);
            result = ReplaceWithBlanks(result, SingleLineDoubleQuoted);
            result = ReplaceWithBlanks(result, SingleLineSingleQuoted);
            result = ReplaceWithBlanks(result, LineComment);
            return result;
        }

        // Keeps newlines so `^` multiline anchors in later patterns still line
        // up with the original source.
        private static string ReplaceWithBlanks(string source, Regex pattern)
        {
            // Replacing each character with a blank keeps the string length and line structure, so
            // match positions stay in place.
            return pattern.Replace(source, match =>
            {
                char[] chars = match.Value.ToCharArray();
                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i] != '\r' && chars[i] != '\n')
                    {
                        chars[i] = ' ';
                    }
                }

                return new string(chars);
            });
        }

        internal record Finding(string Code, string Message);
    }
}
