using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Server.Resources
{
    /// <summary>
    /// An immutable record for sample instances.
    /// This is used in the Resources section to read the sample URIs.
    /// </summary>
    internal sealed record SampleResourceEntry(string Uri, string Name, string Description, string MimeType, string FilePath, string Category);
    
    /// <summary>
    /// Provides read access to sample resources, structured around reading a catalog
    /// and reading the resources associated to each catalog item.
    /// </summary>
    internal static class SampleResourceProvider
    {
        /// <summary>The catalog resource URI.</summary>
        internal const string catalogUri = "dynamo://samples";

        /// <summary>Prefix that resource URIs are generated from.</summary>
        internal const string uriPrefix = "dynamo://samples/";

        /// <summary>Lazily populated cache of discovered resources. Populated on first list request.</summary>
        private static List<SampleResourceEntry>? cachedResources;

        /// <summary>Lock object for thread-safe lazy initialization of the cache.</summary>
        private static readonly object cacheLock = new();

        /// <summary>
        /// Returns the cached resource list, discovering resources from disk on first call.
        /// Double-checked locking avoids synchronization overhead on every read.
        /// </summary>
        private static List<SampleResourceEntry> GetResources()
        {
            // Fast path without the lock. A null result from discovery is never cached, so a
            // missing samples folder is retried on every call, and the folder can show up later.
            if (cachedResources != null) return cachedResources;
            lock (cacheLock)
            {
                // Re-checked under the lock because another thread may have filled the cache while
                // this one waited.
                if (cachedResources != null) return cachedResources;
                var discovered = DiscoverResources();
                // Only a missing folder gives null. The caller gets an empty list and the cache
                // stays unset, unlike an empty but existing folder, whose empty list is cached for
                // good.
                if (discovered == null)
                    return new List<SampleResourceEntry>();
                cachedResources = discovered;
                return cachedResources;
            }
        }

        /// <summary>
        /// Returns true and the catalog content if sample resources are available.
        /// Returns false when no categories with graphs are discovered.
        /// </summary>
        internal static (bool succes, string? content) ReadCatalog()
        {
            // An empty list, whether cached or returned because the folder was missing, reports
            // failure rather than a catalog with only a heading.
            var resources = GetResources();
            if (resources.Count == 0)
                return (false, null);
            var sb = new StringBuilder();
            sb.AppendLine("# Dynamo Sample Graphs");
            sb.AppendLine();
            // Categories come out in key order so the catalog text stays the same from call to
            // call. Entries inside a category keep discovery order.
            var byCategory = resources.GroupBy(r => r.Category).OrderBy(g => g.Key);
            foreach (var group in byCategory)
            {
                sb.AppendLine($"## {group.Key}");
                sb.AppendLine();
                foreach (var r in group)
                {
                    var desc = string.IsNullOrWhiteSpace(r.Description) ? "" : $" -- {r.Description}";
                    sb.AppendLine($"- **{r.Name}** (`{r.Uri}`){desc}");
                }
                sb.AppendLine();
            }
            sb.AppendLine("To load a sample into Dynamo, read the sample resource for its file path, then use `edit_graph_from_path`");
            return (true, sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Returns a markdown summary of the referenced sample .dyn, through its URI.
        /// </summary>
        internal static (bool success, string? content) ReadResource(string uri)
        {
            if (!uri.StartsWith(uriPrefix, StringComparison.OrdinalIgnoreCase))
                return (false, null);
            var relative = Uri.UnescapeDataString(uri[uriPrefix.Length..]);
            // Empty, parent-segment, rooted or invalid-character paths are rejected before
            // touching the file system.
            if (string.IsNullOrWhiteSpace(relative)
                || relative.Contains("..")
                || Path.IsPathRooted(relative)
                || relative.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return (false, null);
            var samplesDir = DynamoToolHelper.GetSamplesDirectory();
            if (string.IsNullOrEmpty(samplesDir) || !Directory.Exists(samplesDir))
                return (false, null);
            var samplesRoot = Path.GetFullPath(samplesDir);
            // The ".dyn" extension is appended because catalog URIs leave it off. The path is
            // resolved against the samples root.
            var fileInfo = Path.GetFullPath(relative + ".dyn", samplesRoot);
            // The resolved path must still sit under the samples root. The check is a plain string
            // prefix test, done in full-path form.
            if (!fileInfo.StartsWith(samplesRoot, StringComparison.OrdinalIgnoreCase))
                return (false, null);
            if (!File.Exists(fileInfo))
                return (false, null);
            // A null summary is reported the same way as a missing file.
            var summary = GraphSummaryBuilder.BuildSummary(fileInfo);
            if (summary == null)
                return (false, null);
            return (true, summary);
        }

        /// <summary>
        /// It loads the resources from the sample category folders.
        /// </summary>
        private static List<SampleResourceEntry>? DiscoverResources()
        {
            var samplesRoot = DynamoToolHelper.GetSamplesDirectory();
            if (string.IsNullOrEmpty(samplesRoot) || !Directory.Exists(samplesRoot))
                return null;

            var resources = new List<SampleResourceEntry>();
            // An error while listing directories ends discovery with the entries gathered so far
            // and no error, so a partial catalog can still be cached.
            try
            {
                foreach (var categoryDir in Directory.GetDirectories(samplesRoot))
                {
                    var category = Path.GetFileName(categoryDir);
                    foreach (var filePath in Directory.GetFiles(categoryDir, "*.dyn"))
                    {
                        // A failure on one file skips only that sample.
                        try
                        {
                            var sampleName = Path.GetFileNameWithoutExtension(filePath);
                            var encodedCategory = Uri.EscapeDataString(category);
                            var encodedSampleName = Uri.EscapeDataString(sampleName);
                            var uri = $"{uriPrefix}{encodedCategory}/{encodedSampleName}";
                            var (name, description) = ExtractMetadata(filePath);
                            // The file name is used when the JSON has no string Name. An empty
                            // description is left out of the catalog line.
                            resources.Add(new SampleResourceEntry(uri, name ?? sampleName, description ?? "", "text/markdown", filePath, category));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception) { }
            return resources;
        }

        /// <summary>
        /// Reads the root-level Name/Description from a .dyn file for use as a resource description.
        /// </summary>
        private static (string? Name, string? Description) ExtractMetadata(string filePath)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                // An empty or whitespace file yields no metadata rather than a parse error.
                if (string.IsNullOrWhiteSpace(json)) return (null, null);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Only string-valued properties are used. A number or object under Name or
                // Description counts as absent.
                string? name = root.TryGetProperty("Name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String
                    ? nameProp.GetString() : null;
                string? desc = root.TryGetProperty("Description", out var descProp) && descProp.ValueKind == JsonValueKind.String
                    ? descProp.GetString() : null;
                return (name, desc);
            }
            catch (Exception) { }
            return (null, null);
        }
    }

    } // Dynamo.MCP.Server.Resources namespace end
