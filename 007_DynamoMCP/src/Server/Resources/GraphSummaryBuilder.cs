/*
 * Turns a graph file's JSON into a short markdown summary. The summary has a heading from its Name
 * or the file name, an optional description and documentation link, an Inputs list, and the file
 * path for loading it. BuildSummary reads and parses the file and hands the Inputs section to
 * AppendInputs. Both read fields through GetStringProperty, which yields null for missing or
 * non-string values. Any failure, from file access or parsing, yields null instead of an
 * exception.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Dynamo.MCP.Server.Resources
{
    internal static class GraphSummaryBuilder
    {
        internal static string? BuildSummary(string filePath)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                // A blank or whitespace-only file returns null before parsing is attempted.
                if (string.IsNullOrWhiteSpace(json)) return null;

                // The document is disposed when the try block ends, after every value needed has
                // been copied into strings.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                var sb = new StringBuilder();

                // Name: root["Name"] if present, otherwise the file name without extension.
                var name = GetStringProperty(root, "Name")
                           ?? Path.GetFileNameWithoutExtension(filePath);

                sb.AppendLine($"# {name}");
                sb.AppendLine();

                var description = GetStringProperty(root, "Description");
                if (!string.IsNullOrWhiteSpace(description))
                    sb.AppendLine(description);

                var docUrl = GetStringProperty(root, "GraphDocumentationURL");
                if (!string.IsNullOrWhiteSpace(docUrl))
                {
                    sb.AppendLine();
                    sb.AppendLine($"Documentation: {docUrl}");
                }

                AppendInputs(sb, root);

                sb.AppendLine();
                sb.AppendLine("To load this graph in Dynamo, use `edit_graph_from_path` with path:");
                sb.AppendLine(filePath);

                return sb.ToString().TrimEnd();
            }
            catch (Exception)
            {
                // Return null on any failure.
                return null;
            }
        }

        /// <summary>
        /// Writes nothing when Inputs is missing, is not an array, or is empty, so no empty heading
        /// appears.
        /// </summary>
        private static void AppendInputs(StringBuilder sb, JsonElement root)
        {
            if (!root.TryGetProperty("Inputs", out var inputs)
                || inputs.ValueKind != JsonValueKind.Array
                || inputs.GetArrayLength() == 0)
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("## Inputs");
            sb.AppendLine();

            // Each entry must be a JSON object. Otherwise TryGetProperty throws, and the catch in
            // BuildSummary returns null for the whole summary.
            foreach (var input in inputs.EnumerateArray())
            {
                // If name is missing, fall back to "Input".
                var inputName = GetStringProperty(input, "Name") ?? "Input";

                // If value is missing, omit the part after the colon.
                var inputValue = GetStringProperty(input, "Value") ?? "";
                // For an entry with Name Width and Value 5 the line is "- Width: 5". A missing,
                // non-string or empty Value gives just "- Width".
                var valueText = string.IsNullOrEmpty(inputValue) ? "" : $": {inputValue}";

                sb.AppendLine($"- {inputName}{valueText}");
            }
        }

        /// <summary>
        /// Returns null when the property is missing or is not a JSON string, so numbers, booleans
        /// and JSON null are treated like a missing property.
        /// </summary>
        private static string? GetStringProperty(JsonElement element, string name)
        {
            if (element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
            return null;
        }
    }
}
