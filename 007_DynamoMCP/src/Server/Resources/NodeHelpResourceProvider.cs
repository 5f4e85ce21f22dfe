using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dynamo.Models;
using Dynamo.MCP.Server.Common;
using Dynamo.PackageManager;
using Dynamo.Scheduler;

namespace Dynamo.MCP.Server.Resources
{
    internal static class NodeHelpResourceProvider
    {
        internal const string uriPrefix = "dynamo://node-help/";

        private static readonly TimeSpan DefaultRootsCaptureTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DefaultRootsCaptureJoinTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan DefaultRootsCaptureMaxAge = TimeSpan.FromSeconds(60);
        private static readonly object captureLock = new();
        private static readonly object buildLock = new();
        private static readonly object stateLock = new();
        private static Task<CapturedRoots>? inFlightCapture;
        private static long inFlightCaptureStartedTicks;
        private static readonly List<string> sessionExportDirs = new();
        private static readonly List<ExportRegistration> registrations = new();
        private static volatile IndexSnapshot cachedSnapshot;
        private static long generation;
        private static long registrationSequence;

        private static readonly Regex htmlCommentPattern = new(@"<!---?\s*(.+?)\s*-+>", RegexOptions.Compiled);
        private static readonly Regex base32FilenamePattern = new(@"^[A-Z2-7]{20,}$", RegexOptions.Compiled);
        // Must match NodeHelpDocWriter's marker shape. Use a complete line so a partial
        // write cannot establish identity.
        private static readonly Regex creationNameMarkerPattern = new(
            @"^<!--\s*dynamo-mcp:creationName=(?<cn>.+?)\s*-->[ \t]*\r?$",
            RegexOptions.Multiline | RegexOptions.Compiled);
        private const int markerTailBytes = 4096;

        /// <summary>
        /// Bounded wait for a newly submitted roots capture.
        /// </summary>
        internal static TimeSpan RootsCaptureTimeout { get; set; } = DefaultRootsCaptureTimeout;

        internal static TimeSpan RootsCaptureJoinTimeout { get; set; } = DefaultRootsCaptureJoinTimeout;
        internal static TimeSpan RootsCaptureMaxAge { get; set; } = DefaultRootsCaptureMaxAge;
        internal static Func<bool> DynamoIdleProbe { get; set; } = IsDynamoSchedulerIdle;

        /// <summary>
        /// Submits root capture to the UI/Dynamo thread without waiting; tests replace it with deterministic tasks.
        /// </summary>
        internal static Func<Task<CapturedRoots>?> RootsCaptureStarter { get; set; }
            = StartRootsCaptureOnPlayerHost;

        // Test seam: defaults to the live, UI-thread roots capture; tests swap it for
        // a temp-directory provider. The provider may return null when Dynamo state
        // is not yet available.
        internal static Func<NodeHelpDocRoots?> RootsProvider { get; set; } = CaptureRootsViaPlayerHost;

        internal sealed record CapturedRoots(string? CoreDirectory, string? Culture,
            string? UserDataDirectory, List<PackageDocRoot> Packages, long? Generation = null);

        internal static (bool found, string content) ReadResource(string uri)
            => ReadResource(uri, out _);

        internal static (bool found, string content) ReadResource(string uri, out bool indexComplete)
        {
            indexComplete = true;

            if (!uri.StartsWith(uriPrefix, StringComparison.OrdinalIgnoreCase))
                return (false, null);

            // The name is URI-unescaped, so a percent-encoded name such as one with "%20" is
            // looked up as plain text.
            string nodeName = Uri.UnescapeDataString(uri[uriPrefix.Length..]);
            var (found, content, exampleGraphPath) = GetNodeHelp(nodeName, out indexComplete);

            if (!found)
                return (false, null);

            string readContent = content;
            if (exampleGraphPath != null)
                readContent = content + "\n\n" + FormatExampleGraphSection(exampleGraphPath);

            return (true, readContent);
        }

        // Single lookup entry point shared by the resource and the tool layer; indexComplete is
        // false only while a root capture used for a miss is missing or stale.
        internal static (bool found, string content, string exampleGraphPath) GetNodeHelp(string nodeName)
            => GetNodeHelp(nodeName, out _);

        internal static (bool found, string content, string exampleGraphPath) GetNodeHelp(
            string nodeName, out bool indexComplete)
        {
            var index = GetIndex();
            string filePath = FindHelpFilePath(nodeName, index);
            // A cached path can point at a file deleted after the index was built. Only this case,
            // not a plain miss, forces a rebuild.
            if (filePath != null && !File.Exists(filePath))
            {
                // A stale entry invalidates the index and rebuilds it once. If the rebuild
                // cannot capture roots, the previous snapshot is restored.
                var previous = index;
                // The generation returned here is the one a restore must still see. If another
                // invalidation happens first, the restore is dropped.
                long invalidationGeneration = InvalidateIndexAndGetGeneration();
                index = GetIndex();
                // Restoring only when the rebuild lost its roots keeps a lookup from falling from
                // a full catalog to an empty one just because the live capture timed out.
                if (!index.RootsAvailable && previous.RootsAvailable)
                    RestoreSnapshot(previous, invalidationGeneration);
                filePath = FindHelpFilePath(nodeName, index);
            }

            // This reports whether roots were captured, so a miss on an incomplete index can be
            // told apart from a node with no docs.
            indexComplete = index.RootsAvailable;
            if (filePath == null)
                return (false, null, null);

            try
            {
                string raw = File.ReadAllText(filePath);
                string content = CleanContent(raw);
                // A file that has only images, comments or a separator is treated as missing, not
                // as empty help.
                if (string.IsNullOrWhiteSpace(content))
                    return (false, null, null);
                return (true, content, ResolveExampleGraphPath(filePath));
            }
            catch (Exception)
            {
                return (false, null, null);
            }
        }

        /// <summary>
        /// Example-graph path for a node, when documentation and its .dyn example are present.
        /// </summary>
        internal static string? ResolveExampleGraphPathForNode(string nodeName)
        {
            // Tool responses must not block on a live DynamoModel capture. Serve the
            // docs already indexed this session, using the same index semantics as the
            // resource, including user/session registrations exported after the index
            // was built.
            var snapshot = cachedSnapshot;
            // Only the cached snapshot is used, never a build, so a tool response does not wait on
            // a roots capture.
            if (snapshot == null) return null;

            string filePath = FindHelpFilePath(nodeName, snapshot);
            if (filePath == null || !File.Exists(filePath))
                return null;

            return ResolveExampleGraphPath(filePath);
        }

        internal static string FormatExampleGraphSection(string exampleGraphPath) =>
            "## Example Graph\n" +
            "An example .dyn graph demonstrating this node is available at:\n" +
            $"`{exampleGraphPath}`\n" +
            "This is the canonical, authored reference for using this node -- prefer it over " +
            "building an equivalent graph by hand. Insert it into the current workspace with " +
            "`insert_graph_from_path` (it merges the example into the active graph and leaves " +
            "the workspace's own file untouched -- the shared example file is never modified), " +
            "then adapt it.";

        /// <summary>
        /// Builds the index if it can be built.
        /// </summary>
        internal static bool WarmIndex() => GetIndex().RootsAvailable && cachedSnapshot != null;

        // Identity-only fast path: never falls back to a bare display name that could point at a
        // different package's node and cause duplicate package doc directories.
        internal static string? FindExistingDocPath(string? creationName, string stem,
            out bool complete)
        {
            var snapshot = GetIndex();
            complete = snapshot.RootsAvailable;

            // The creation name wins first. The stem match is exact and case-sensitive, with no
            // case or suffix search, so another package's node with a similar name is never
            // returned.
            if (!string.IsNullOrWhiteSpace(creationName) &&
                snapshot.Exact.TryGetValue(creationName.Trim(), out var creationNameMatch) &&
                File.Exists(creationNameMatch))
            {
                return creationNameMatch;
            }

            if (!string.IsNullOrWhiteSpace(stem) &&
                snapshot.ByName.TryGetValue(stem, out var stemMatch) &&
                File.Exists(stemMatch))
            {
                return stemMatch;
            }

            return null;
        }

        internal static void RegisterExportedDoc(string? creationName, string? nodeNameAsGiven,
            string stem, string? mdPath)
        {
            // Registration is an idempotent identity update. If roots are not ready
            // yet, the rebuild path replays the recorded registrations.
            if (string.IsNullOrWhiteSpace(mdPath))
                return;

            string directory;
            try
            {
                // A path GetDirectoryName rejects drops the registration entirely, since its
                // directory cannot be recorded for later scans.
                directory = Path.GetDirectoryName(mdPath);
            }
            catch (Exception)
            {
                return;
            }

            lock (stateLock)
            {
                var registration = new ExportRegistration(
                    ++registrationSequence,
                    creationName?.Trim(),
                    nodeNameAsGiven?.Trim(),
                    stem,
                    mdPath);

                // Remember this session's distinct export directories.
                if (!string.IsNullOrEmpty(directory) &&
                    !sessionExportDirs.Any(d => string.Equals(d, directory, StringComparison.OrdinalIgnoreCase)))
                {
                    sessionExportDirs.Add(directory);
                }

                // Replace the exact file's prior identity without relying on stem parsing.
                registrations.RemoveAll(r =>
                    string.Equals(r.MarkdownPath, mdPath, StringComparison.OrdinalIgnoreCase));
                registrations.Add(registration);

                // Applying to the live snapshot keeps an export visible at once. If no snapshot is
                // cached, the next build replays it from the registrations list.
                var snapshot = cachedSnapshot;
                if (snapshot != null)
                    cachedSnapshot = Apply(snapshot, registration);
            }
        }

        internal static void InvalidateIndex()
        {
            InvalidateIndexAndGetGeneration();
        }

        private static long InvalidateIndexAndGetGeneration()
        {
            lock (captureLock)
            {
                // A completed capture is dropped here so the rebuild that follows submits a fresh
                // one instead of reusing roots taken before this invalidation. A running capture
                // is kept, because IsStale rejects its result.
                if (inFlightCapture is { IsCompleted: true })
                    inFlightCapture = null;
            }

            lock (stateLock)
            {
                cachedSnapshot = null;
                return ++generation;
            }
        }

        private static void RestoreSnapshot(IndexSnapshot snapshot, long expectedGeneration)
        {
            lock (stateLock)
            {
                // Explicit invalidation while scanning must win over a best-effort restore.
                if (cachedSnapshot != null || generation != expectedGeneration)
                    return;

                // Registrations recorded after the snapshot was built are reapplied so a restore
                // does not lose exports made in between.
                foreach (var registration in registrations)
                    snapshot = Apply(snapshot, registration);
                cachedSnapshot = snapshot;
            }
        }

        internal static void ResetForTesting()
        {
            lock (stateLock)
            {
                cachedSnapshot = null;
                sessionExportDirs.Clear();
                registrations.Clear();
                // Bumping the generation stops any build or capture that is still running from
                // caching into the reset state.
                generation++;    // invalidate any in-flight build
            }
            lock (captureLock)
                inFlightCapture = null;

            // Restore the default providers and timeouts.
            RootsProvider = CaptureRootsViaPlayerHost;
            RootsCaptureStarter = StartRootsCaptureOnPlayerHost;
            RootsCaptureTimeout = DefaultRootsCaptureTimeout;
            RootsCaptureJoinTimeout = DefaultRootsCaptureJoinTimeout;
            RootsCaptureMaxAge = DefaultRootsCaptureMaxAge;
            DynamoIdleProbe = IsDynamoSchedulerIdle;
        }

        /// <summary>
        /// Builds a snapshot from the given roots. First name wins.
        /// </summary>
        internal static IndexSnapshot BuildIndex(NodeHelpDocRoots roots,
            IEnumerable<string> sessionExportDirs)
        {
            var exact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var stems = new Dictionary<string, string>(StringComparer.Ordinal);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var strippedCandidates = new List<KeyValuePair<string, string>>();

            // Wrapper exports always win over upstream documentation directories
            // for the same public name.
            foreach (var directory in sessionExportDirs ?? Enumerable.Empty<string>())
                IndexDirectory(directory, readMarker: true, exact, stems, visited, strippedCandidates);

            IndexDirectory(roots.UserExportDir, readMarker: true, exact, stems,
                visited, strippedCandidates);
            // Core docs carry no identity marker, and a null deferral list adds their stripped
            // names right away. That gives core stripped aliases priority over any package full
            // name with the same text.
            IndexDirectory(roots.CoreFallbackDocsDir, readMarker: false, exact, stems, visited, null);

            foreach (var package in roots.Packages ?? Array.Empty<PackageDocRoot>())
            {
                if (package == null) continue;
                IndexDirectory(package.DocDirectory, readMarker: true, exact, stems,
                    visited, strippedCandidates);
                IndexPackageCustomNodes(package, exact);
            }

            // Defer stripped aliases globally; no call-order bias across packages.
            foreach (var (candidate, mdPath) in strippedCandidates)
                stems.TryAdd(candidate, mdPath);

            // Marked as roots-available; GetIndex turns this into the unavailable form when no
            // roots were captured.
            return new IndexSnapshot(exact, stems, true);
        }

        internal static string ResolveFallbackDocsDir(string coreDir, string locale)
        {
            // The current culture's folder is tried first, then en-US. Null means neither exists,
            // and indexing then skips core docs.
            if (!string.IsNullOrEmpty(locale))
            {
                string localeDir = Path.Combine(coreDir, locale, "fallback_docs");
                if (Directory.Exists(localeDir)) return localeDir;
            }

            string enUsDir = Path.Combine(coreDir, "en-US", "fallback_docs");
            return Directory.Exists(enUsDir) ? enUsDir : null;
        }

        internal static string? ResolveExampleGraphPath(string mdFilePath)
        {
            try
            {
                string filenameStem = Path.GetFileNameWithoutExtension(mdFilePath);
                string dir = Path.GetDirectoryName(mdFilePath);
                if (dir == null) return null;

                string sameDirDyn = Path.Combine(dir, filenameStem + ".dyn");
                if (File.Exists(sameDirDyn))
                    return sameDirDyn;

                // The shared-example fallback applies only to core docs laid out as
                // <core>/<locale>/fallback_docs. For example, <core>/en-US/fallback_docs/X.md
                // looks for <core>/NodeHelpSharedDocs/X.dyn.
                if (!string.Equals(Path.GetFileName(dir), "fallback_docs", StringComparison.OrdinalIgnoreCase))
                    return null;

                string localeDir = Path.GetDirectoryName(dir);
                if (localeDir == null) return null;

                string coreDir = Path.GetDirectoryName(localeDir);
                if (coreDir == null) return null;

                string sharedDir = Path.Combine(coreDir, "NodeHelpSharedDocs");
                string sharedDyn = Path.Combine(sharedDir, filenameStem + ".dyn");
                return File.Exists(sharedDyn) ? sharedDyn : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static string CleanContent(string raw)
        {
            // Everything after the first "___" rule is cut before the other steps, so an "##
            // Example File" heading or an image below it never reaches the later regexes.
            int sep = raw.IndexOf("___", StringComparison.Ordinal);
            if (sep >= 0) raw = raw[..sep];

            int exIdx = raw.IndexOf("## Example File", StringComparison.OrdinalIgnoreCase);
            if (exIdx >= 0) raw = raw[..exIdx];

            raw = htmlCommentPattern.Replace(raw, "");
            // Markdown images are removed along with the whitespace after them, since their
            // relative paths would not resolve for the reader.
            raw = Regex.Replace(raw, @"!\[.*?\]\(.*?\)\s*", "");
            // Lines are split on '\n' and trimmed at the end, which also removes the '\r' of CRLF
            // files before they are joined back with '\n'.
            var lines = raw.Split('\n').Select(l => l.TrimEnd()).ToList();
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0])) lines.RemoveAt(0);
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Strips the parameter list from a node name.
        /// e.g. "Math.Add(x, y)" -> "Math.Add"
        /// </summary>
        internal static string StripParameterList(string name)
        {
            int paren = name.IndexOf('(');
            // paren > 0 leaves a name that starts with '(' unchanged instead of turning it into an
            // empty key. For example, "(x)" is returned as is.
            return paren > 0 ? name[..paren] : name;
        }

        private static string FindHelpFilePath(string nodeName, IndexSnapshot index)
        {
            if (string.IsNullOrWhiteSpace(nodeName)) return null;

            // Identity markers outrank bare names; the lookup key is only trimmed.
            if (index.Exact.Count > 0 &&
                index.Exact.TryGetValue(nodeName.Trim(), out var exactPath))
            {
                return exactPath;
            }

            // Text after '@' is dropped for the name lookups; atIdx > 0 keeps a name that starts
            // with '@' whole.
            int atIdx = nodeName.IndexOf('@');
            if (atIdx > 0)
                nodeName = nodeName[..atIdx];

            var byName = index.ByName;
            if (byName.Count == 0) return null;

            if (byName.TryGetValue(nodeName, out var exactFileMatch))
                return exactFileMatch;

            // The case-insensitive and suffix searches scan the whole dictionary and take its
            // enumeration order, so among several matches the winner is not defined by priority.
            // For example, "Add" matches a key "Math.Add".
            var caseMatch = byName.FirstOrDefault(kvp =>
                string.Equals(kvp.Key, nodeName, StringComparison.OrdinalIgnoreCase));
            if (caseMatch.Key != null) return caseMatch.Value;

            var suffix = "." + nodeName;
            var shortNameMatch = byName.FirstOrDefault(kvp =>
                kvp.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (shortNameMatch.Key != null) return shortNameMatch.Value;

            return null;
        }

        private static IndexSnapshot GetIndex()
        {
            return GetIndex(RootsProvider);
        }

        /// <summary>
        /// Double-checked build: the volatile read outside buildLock serves the common cached case
        /// without locking, and the second read inside the lock stops two callers from scanning the
        /// disk for the same snapshot.
        /// </summary>
        private static IndexSnapshot GetIndex(Func<NodeHelpDocRoots> rootsSource)
        {
            var cached = cachedSnapshot;
            if (cached != null) return cached;

            lock (buildLock)
            {
                cached = cachedSnapshot;
                if (cached != null) return cached;

                // The generation is sampled before the roots are captured so that any invalidation
                // during the capture or the scan leaves the generation different and stops the
                // result from being cached.
                long buildGeneration;
                lock (stateLock)
                    buildGeneration = generation;

                NodeHelpDocRoots roots = null;
                try
                {
                    roots = rootsSource();
                }
                catch (Exception)
                {
                    // PlayerHost may be mid-startup or post-reset: fall back to empty
                    // roots without blocking a tool response.
                }

                string[] sessionDirs;
                ExportRegistration[] provisionalRegistrations;
                long lastKnownSequence;
                // Session directories, registrations and the sequence are copied under one lock so
                // the scan below runs without holding stateLock, and the replay can tell which
                // registrations arrived during the scan.
                lock (stateLock)
                {
                    sessionDirs = sessionExportDirs.ToArray();
                    provisionalRegistrations = registrations.ToArray();
                    lastKnownSequence = registrationSequence;
                }

                // Empty roots are unavailable, not complete: the response must put
                // this session's exports first and say catalog results may be
                // incomplete rather than implying the docs directory is empty.
                var snapshot = roots == null
                    ? BuildIndex(NodeHelpDocRoots.Empty, sessionDirs).AsRootsUnavailable()
                    : BuildIndex(roots, sessionDirs);

                // File existence is checked outside the lock to keep disk access out of stateLock.
                // A registration whose file has since been deleted is not replayed from this copy.
                var validProvisional = provisionalRegistrations
                    .Where(r => File.Exists(r.MarkdownPath))
                    .ToList();

                lock (stateLock)
                {
                    // Replay the registrations captured before the scan that are still
                    // current, then any that arrived while the index was being built.
                    foreach (var provisional in validProvisional.Where(registrations.Contains))
                        snapshot = Apply(snapshot, provisional);

                    // Registrations added during the scan have a Sequence above lastKnownSequence.
                    // They are applied even if their file check above never ran.
                    foreach (var current in registrations.Where(r => r.Sequence > lastKnownSequence))
                        snapshot = Apply(snapshot, current);

                    // Cache only when roots were captured and no invalidation happened
                    // during the build.
                    if (roots != null && generation == buildGeneration)
                        cachedSnapshot = snapshot;
                }
                return snapshot;
            }
        }

        private static IndexSnapshot Apply(IndexSnapshot snapshot,
            ExportRegistration registration)
        {
            return snapshot.WithExport(registration.CreationName,
                registration.NodeNameAsGiven, registration.Stem, registration.MarkdownPath);
        }

        /// <summary>
        /// Indexes the markdown files of one directory (no recursion) in file-system
        /// order: first match wins, existing entries are never overwritten.
        /// Stripped-name candidates are collected in
        /// <paramref name="deferredStripped"/> when it is non-null; a null list
        /// (the core fallback docs level) adds them immediately.
        /// </summary>
        private static void IndexDirectory(string directory, bool readMarker,
            Dictionary<string, string> exact,
            Dictionary<string, string> byName, HashSet<string> visited,
            List<KeyValuePair<string, string>> deferredStripped)
        {
            if (string.IsNullOrWhiteSpace(directory)) return;

            try
            {
                string fullPath = Path.GetFullPath(directory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Directories are compared by full, case-insensitive path without a trailing
                // separator, so the same folder reached twice through different spellings is
                // scanned only once, by its first, highest-priority caller.
                if (!visited.Add(fullPath)) return;
                if (!Directory.Exists(directory)) return;

                foreach (var mdPath in Directory.GetFiles(directory, "*.md"))
                {
                    try
                    {
                        string stem = Path.GetFileNameWithoutExtension(mdPath);
                        if (string.IsNullOrEmpty(stem)) continue;

                        // Base32-looking stems are hashed filenames. Their real name comes from
                        // the first-line HTML comment, and a file without one gets no name entry,
                        // though it can still get a creation-name entry.
                        if (base32FilenamePattern.IsMatch(stem))
                        {
                            string extractedName = ExtractNodeNameFromComment(mdPath);
                            if (extractedName != null)
                                AddName(extractedName, mdPath, byName, deferredStripped);
                        }
                        else
                        {
                            AddName(stem, mdPath, byName, deferredStripped);
                        }

                        if (readMarker)
                        {
                            string creationName = ExtractCreationNameMarker(mdPath);
                            if (creationName != null)
                                exact.TryAdd(creationName, mdPath);
                        }
                    }
                    catch (Exception) { }
                }

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Adds a filename-derived name, plus its parenthesis-stripped variant
        /// when there is one. With a non-null <paramref name="deferredStripped"/>
        /// list the variant is collected for a second pass that runs only after
        /// every name has been indexed, so a stripped alias never shadows a full
        /// name from a directory that comes later in the walk.
        /// </summary>
        private static void AddName(string name, string mdFile,
            Dictionary<string, string> byName,
            List<KeyValuePair<string, string>> deferredStripped)
        {
            byName.TryAdd(name, mdFile);
            string stripped = StripParameterList(name);
            if (stripped != name)
            {
                if (deferredStripped != null)
                    deferredStripped.Add(new KeyValuePair<string, string>(stripped, mdFile));
                else
                    byName.TryAdd(stripped, mdFile);
            }
        }

        private static void IndexPackageCustomNodes(PackageDocRoot package, Dictionary<string, string> exact)
        {
            if (package.CustomNodes == null || string.IsNullOrWhiteSpace(package.DocDirectory))
                return;

            foreach (var (functionId, documentationName) in package.CustomNodes)
            {
                try
                {
                    if (functionId == Guid.Empty || string.IsNullOrWhiteSpace(documentationName))
                        continue;

                    string markdown = Path.Combine(package.DocDirectory, documentationName + ".md");
                    // A custom node is keyed by its function GUID in the "D" format, and only when
                    // the markdown exists. The name is Category.Name as built on the Dynamo
                    // thread.
                    if (File.Exists(markdown))
                        exact.TryAdd(functionId.ToString(), markdown);
                }
                catch (Exception) { }
            }
        }

        private static string ExtractNodeNameFromComment(string filePath)
        {
            try
            {
                string firstLine;
                using (var reader = new StreamReader(filePath))
                    firstLine = reader.ReadLine();

                if (firstLine == null) return null;
                var match = htmlCommentPattern.Match(firstLine);
                if (match.Success)
                {
                    string name = match.Groups[1].Value.Trim();
                    // A comment holding another base32 string is not a name and is rejected, so a
                    // hashed stem never becomes its own alias.
                    if (!base32FilenamePattern.IsMatch(name)) return name;
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        private static string ExtractCreationNameMarker(string filePath)
        {
            try
            {
                string tail;
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Only the last 4096 bytes are read because markers are appended after the
                    // body. For a 10,000-byte file the read starts at byte 5904. A file of 4096
                    // bytes or less is read in full.
                    long length = stream.Length;
                    int tailBytes = (int)Math.Min(length, markerTailBytes);
                    if (tailBytes == 0) return null;

                    stream.Seek(length - tailBytes, SeekOrigin.Begin);
                    var bytes = new byte[tailBytes];
                    int offset = 0;
                    while (offset < tailBytes)
                    {
                        int read = stream.Read(bytes, offset, tailBytes - offset);
                        // Read may return fewer bytes than asked. If the file shrinks while it is
                        // read, decoding stops at what arrived.
                        if (read == 0) break;
                        offset += read;
                    }
                    // A seek can land inside a multi-byte UTF-8 character. Only the first
                    // character may decode oddly, and the marker line sits at the end.
                    tail = Encoding.UTF8.GetString(bytes, 0, offset);
                }

                var matches = creationNameMarkerPattern.Matches(tail);
                if (matches.Count == 0) return null;

                // Appended markers follow the body, so the physical last match is the latest.
                string value = matches[matches.Count - 1].Groups["cn"].Value.Trim();
                return value.Length == 0 ? null : value;
            }
            catch (Exception) { return null; }
        }

        private static NodeHelpDocRoots CaptureRootsViaPlayerHost()
        {
            // At most two attempts: a stale result is consumed so the second attempt
            // submits a fresh capture.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (!TryAcquireCapture(out var task, out var wait))
                    return null;

                CapturedRoots captured;
                try
                {
                    // A timeout returns null but leaves the task tracked, so a later caller can
                    // join it and OnRootsCaptureCompleted can still build the cache.
                    if (!task.IsCompleted && !task.Wait(wait))
                        return null;

                    ConsumeCapture(task);
                    captured = task.IsCompletedSuccessfully ? task.Result : null;
                }
                catch (Exception)
                {
                    ConsumeCapture(task);
                    return null;
                }

                if (captured == null)
                    return null;

                // A result captured before invalidation must never repopulate the
                // new snapshot. Retry exactly once with a fresh capture.
                if (IsStale(captured))
                    continue;

                return ResolveRoots(captured);
            }

            return null;
        }

        // Preserve the ordinary join window while a good result is arriving, but do not let
        // the retained handle block forever when a later UI-thread action never runs. The hard
        // age bounds the wait; the idle probe avoids replacing a live but merely busy
        // PlayerHost action.
        private static bool TryAcquireCapture(out Task<CapturedRoots> task, out TimeSpan wait)
        {
            lock (captureLock)
            {
                var existing = inFlightCapture;
                if (existing != null)
                {
                    // TickCount64 is monotonic, so the age is not affected by wall-clock changes.
                    // With the defaults a pending capture is joined for 2 s, becomes replaceable
                    // after 2 s only if the scheduler looks idle, and is replaced in any case
                    // after 60 s.
                    var age = TimeSpan.FromMilliseconds(Environment.TickCount64 - inFlightCaptureStartedTicks);
                    // A completed task is never replaced. Its result is picked up by the caller
                    // and then cleared by ConsumeCapture.
                    bool replaceable = !existing.IsCompleted &&
                        (age >= RootsCaptureMaxAge ||
                         (age >= RootsCaptureJoinTimeout && DynamoIdleProbe()));
                    if (!replaceable)
                    {
                        task = existing;
                        // A joining caller waits only the short join window, not the full capture
                        // timeout, because another request already spent time waiting on this
                        // task.
                        wait = RootsCaptureJoinTimeout;
                        return true;
                    }
                    // Fall through to replace the wedged handle; the old task may complete later
                    // but ConsumeCapture/OnRootsCaptureCompleted will ignore its stale reference.
                }

                Task<CapturedRoots> submitted;
                try { submitted = RootsCaptureStarter(); }
                catch (Exception)
                {
                    submitted = null;
                }

                if (submitted == null)
                {
                    task = null;
                    wait = TimeSpan.Zero;
                    return false;
                }

                task = submitted;
                wait = RootsCaptureTimeout;

                inFlightCapture = submitted;
                inFlightCaptureStartedTicks = Environment.TickCount64;
                // The continuation runs on the thread pool, so the cache can be filled even after
                // every waiting caller has given up.
                submitted.ContinueWith(OnRootsCaptureCompleted,
                    CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                return true;
            }
        }

        // A capture taken before an invalidation is stale and must not be cached.
        private static bool IsStale(CapturedRoots captured)
        {
            // A capture with no generation, such as one supplied by a test starter, is always
            // accepted.
            long? expected = captured.Generation;
            if (expected == null) return false;

            lock (stateLock)
                return expected != generation;
        }

        // doEvents:false keeps UI work out of the capture; only model-owned state is read.
        private static Task<CapturedRoots> StartRootsCaptureOnPlayerHost()
        {
            var host = DynamoToolHelper.PlayerHost;
            // Returns null when there is no host yet, which the acquire step treats as roots
            // unavailable.
            return host?.RunAction(() => CaptureRootsOnDynamoThread(host.DynamoModel), false);
        }

        private static void ConsumeCapture(Task<CapturedRoots> task)
        {
            lock (captureLock)
            {
                if (ReferenceEquals(inFlightCapture, task) && task.IsCompleted)
                    inFlightCapture = null;
            }
        }

        // Populate the cache even if the request thread has already timed out and moved on.
        // Only the task currently tracked is used.
        private static void OnRootsCaptureCompleted(Task<CapturedRoots> task)
        {
            try
            {
                bool current;
                // Only the task still tracked may build the cache. A task that was replaced while
                // wedged completes here and is ignored.
                lock (captureLock)
                    current = ReferenceEquals(inFlightCapture, task);
                ConsumeCapture(task);
                if (!current || !task.IsCompletedSuccessfully || task.Result == null ||
                    cachedSnapshot != null)
                {
                    return;
                }

                var captured = task.Result;
                // The staleness check is repeated inside GetIndex because an invalidation can land
                // between this completion and the build.
                GetIndex(() => IsStale(captured) ? null : ResolveRoots(captured));
            }
            catch (Exception) { }
        }

        private static NodeHelpDocRoots ResolveRoots(CapturedRoots captured)
        {
            if (captured == null) return null;
            string fallback = string.IsNullOrEmpty(captured.CoreDirectory) ? null :
                ResolveFallbackDocsDir(captured.CoreDirectory, captured.Culture);
            string user = string.IsNullOrEmpty(captured.UserDataDirectory) ? null :
                NodeHelpDocWriter.GetUserExportDirectory(captured.UserDataDirectory);
            return new NodeHelpDocRoots(fallback, user, captured.Packages);
        }

        private static CapturedRoots CaptureRootsOnDynamoThread(DynamoModel model)
        {
            if (model == null)
                return null;

            // Copy each package's identity and custom-node pairs here so the caller
            // never touches package objects off this thread.
            var pathManager = model.PathManager;
            // The culture is read on the Dynamo thread, whose culture picks the fallback_docs
            // locale folder.
            string culture = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();
            var packages = new List<PackageDocRoot>();
            try
            {
                var packageLoader = model.GetPackageManagerExtension()?.PackageLoader;
                if (packageLoader?.LocalPackages != null)
                {
                    foreach (var package in packageLoader.LocalPackages)
                    {
                        if (package == null ||
                            string.IsNullOrWhiteSpace(package.Name) ||
                            string.IsNullOrWhiteSpace(package.RootDirectory))
                            continue;

                        // Unloaded or failed packages contribute no documentation.
                        var state = package.LoadState?.State;
                        // A package whose state is null is kept; only the explicit Unloaded and
                        // Error states are skipped.
                        if (state == PackageLoadState.StateTypes.Unloaded ||
                            state == PackageLoadState.StateTypes.Error)
                            continue;

                        var nodes = new List<(Guid, string)>();
                        if (package.LoadedCustomNodes != null)
                        {
                            foreach (var node in package.LoadedCustomNodes)
                            {
                                if (node == null ||
                                    node.FunctionId == Guid.Empty ||
                                    string.IsNullOrWhiteSpace(node.Name))
                                    continue;

                                nodes.Add((node.FunctionId, node.Category + "." + node.Name));
                            }
                        }

                        packages.Add(new PackageDocRoot(
                            package.Name,
                            package.NodeDocumentaionDirectory,
                            nodes));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part-way keeps the packages gathered so far, so coverage can be
                // partial as well as core-only.
                DynamoToolHelper.DynamoConsoleLog(
                    $"NodeHelpResourceProvider: package docs unavailable, " +
                    $"node help covers core docs only ({ex.Message})", true);
            }

            long captureGeneration;
            // The generation is read on the Dynamo thread after the package walk, so an
            // invalidation after this point marks the capture stale.
            lock (stateLock)
                captureGeneration = generation;

            return new CapturedRoots(pathManager?.DynamoCoreDirectory, culture,
                pathManager?.UserDataDirectory, packages, captureGeneration);
        }

        // Read-only scheduler observations; never interrupt or wait.
        private static bool IsDynamoSchedulerIdle()
        {
            try
            {
                var scheduler = DynamoToolHelper.PlayerHost?.DynamoModel?.Scheduler;
                // No scheduler counts as not idle, so the wedged-task replacement waits for the
                // hard age limit.
                return scheduler != null &&
                    !scheduler.HasPendingTasks &&
                    !scheduler.HasTaskInProgress;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Immutable per-export identity recorded in session order.
        private sealed record ExportRegistration(
            long Sequence,
            string CreationName,
            string NodeNameAsGiven,
            string Stem,
            string MarkdownPath);
    }
}
