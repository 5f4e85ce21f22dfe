/*
 * Exports a node's help doc: markdown, optional canvas or 3D screenshots and an optional example
 * graph. ExportNodeHelpDocInternal resolves the node on Dynamo's UI thread, then hands off to
 * ExportResolved. ExportResolved plans the layout, checks for conflicting files and docs, and
 * creates the folders. It writes every output under a temporary staging name, then commits them
 * all with moves that are rolled back on failure. After that it registers the doc and checks that
 * get_node_help returns it. Failures come back as a failed response. Non-fatal problems go into
 * the response's Errors list while the export still succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Resources;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// All members are static; the only shared state is the read-only UTF-8 encoding, so calls
    /// carry no state between exports.
    /// </summary>
    internal static class NodeHelpDocToolInternal
    {
        /// <summary>
        /// These bound maxImageDimension in ValidateArguments. MaxImageDimensionRangeError spells
        /// out 256 and 4096 literally, so changing a bound means changing that text too.
        /// </summary>
        internal const int MinMaxImageDimension = 256;
        internal const int MaxMaxImageDimension = 4096;
        internal const int DefaultMaxImageDimension = 1600;

        /// <summary>
        /// The error and warning texts below are returned to the caller as response messages; the
        /// *Format ones take string.Format placeholders filled with invariant culture.
        /// </summary>
        internal const string NodeNameRequiredError =
            "nodeName is required: pass the node's creationName (from get_nodes_info), with or without the @signature.";
        internal const string MaxImageDimensionRangeError =
            "maxImageDimension must be between 256 and 4096.";
        internal const string InvalidIncludeScreenshotError =
            "includeScreenshot must be 'none', 'canvas', 'background3d' or 'both'.";
        /// <summary>
        /// {0} is the outputDir exactly as the caller passed it, not the resolved path.
        /// </summary>
        internal const string OutputDirNetworkPathErrorFormat =
            "outputDir '{0}' is a network (UNC) or device path (or is rooted without a drive letter), which export_node_help_doc does not write to. Pass a local folder, or omit outputDir to use the default location.";
        internal const string IndexIncompleteError =
            "Could not read the existing node-help docs (Dynamo was busy), so it cannot be checked whether this export would take precedence over another doc for the node. Try again once Dynamo is idle, or pass overwrite: true to export without that check.";
        internal const string IndexIncompleteOverwriteWarning =
            "Dynamo was busy, so the core, package and user-folder docs could not be checked: shadowedDocPath may be missing even though this export takes precedence over another doc for the node.";
        internal const string PackageFolderWarningFormat =
            "The doc was written into the doc folder of package '{0}', which belongs to that package: a package update or reinstall replaces the folder and removes this doc. Keep a copy elsewhere (export again with outputDir) or send it to the package's author.";
        internal const string RoundTripIndexIncompleteWarning =
            "Dynamo was busy, so the round-trip check only covered this session's exports; call get_node_help once Dynamo is idle to confirm which doc it returns.";
        internal const string ExampleGraphWithoutImageWarning =
            "The example graph was written without a screenshot. Dynamo's Documentation Browser shows its 'Insert example graph' button only next to an embedded screenshot, so the graph cannot be inserted from the browser (get_node_help still reports it).";
        internal const string BackupLeftBehindWarningFormat =
            "The backup '{0}' of a replaced file could not be deleted ({1}); delete it by hand.";
        /// <summary>
        /// Used by SummarizeExceptionText: a longer line is cut to 297 characters plus "...", so a
        /// summary is at most 300 characters.
        /// </summary>
        internal const int MaxSerializerErrorLength = 300;
        internal const string OutputDirInvalidErrorFormat =
            "outputDir '{0}' is not usable: {1} Pass an absolute folder path (Desktop/Documents aliases, %VAR% and ~ are accepted), or omit outputDir to use the default location.";
        internal const string HeadlessError =
            "export_node_help_doc needs the Dynamo UI for screenshots and the example graph; this session has no Dynamo view (headless/CLI). Pass includeScreenshot: none and includeExampleGraph: false to export the markdown only.";
        internal const string NotStartedError = "Dynamo is not started.";
        internal const string NotHomeWorkspaceError =
            "includeExampleGraph needs a Home workspace (the current workspace is a custom node definition).";
        /// <summary>
        /// CheckConflicts puts a comma-separated list of the existing target paths between this
        /// prefix and ExistingFilesErrorSuffix.
        /// </summary>
        internal const string ExistingFilesErrorPrefix = "The help doc files already exist: ";
        internal const string ExistingFilesErrorSuffix = ". Pass overwrite: true to replace them (irreversible), or choose another outputDir.";
        internal const string ShadowedDocErrorFormat =
            "An authored help doc for '{0}' already exists at {1}; get_node_help would return the exported doc instead. Pass overwrite: true to export anyway.";
        internal const string CannotWriteErrorFormat =
            "Cannot write to '{0}': {1} Pass outputDir to export somewhere writable.";
        internal const string NoInstanceWarningFormat =
            "The current workspace contains no '{0}' node; the example graph and screenshot may not illustrate it.";
        internal const string NoViewBlockWarning =
            "The example graph was saved without view data; node positions may be lost.";
        internal const string HashedHeaderImgWarning =
            "The node's qualified name contains \"img\" and the doc is saved under a hashed name, whose first line repeats that name; Dynamo's Documentation Browser may attach its image controls to that line instead of the screenshot.";
        internal const string UiThreadTimeoutError =
            "Timed out waiting for Dynamo's UI thread (is a graph still running?). Try again once Dynamo is idle.";
        internal const string RoundTripWarningPrefix = "Round-trip check: ";

        /// <summary>
        /// RunOnUiThread waits this long for the UI-thread task and then throws TimeoutException,
        /// which callers turn into UiThreadTimeoutError.
        /// </summary>
        internal static readonly TimeSpan UiThreadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// TryWriteText uses this encoding for the graph JSON and the markdown, so neither file
        /// starts with a byte order mark.
        /// </summary>
        private static readonly UTF8Encoding utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Maps the screenshot choice to the two include flags; none, and any value outside the
        /// named cases, gives (false, false).
        /// </summary>
        internal static (bool IncludeCanvasImage, bool IncludeBackground3DImage) GetScreenshotFlags(NodeHelpScreenshot includeScreenshot)
        {
            switch (includeScreenshot)
            {
                case NodeHelpScreenshot.canvas:
                    return (true, false);
                case NodeHelpScreenshot.background3d:
                    return (false, true);
                case NodeHelpScreenshot.both:
                    return (true, true);
                default:
                    return (false, false);
            }
        }

        /// <summary>
        /// Returns the first failing check's message, or null when all pass, checking in a fixed
        /// order. resolvedOutputDir stays null when outputDir is blank, which means the default
        /// location is used. The description is validated with embedsImage: true whatever
        /// includeScreenshot is.
        /// </summary>
        internal static string ValidateArguments(
            string nodeName,
            string description,
            NodeHelpScreenshot includeScreenshot,
            int maxImageDimension,
            string outputDir,
            out string resolvedOutputDir)
        {
            resolvedOutputDir = null;

            if (string.IsNullOrWhiteSpace(nodeName))
            {
                return NodeNameRequiredError;
            }

            // Catches integers cast to NodeHelpScreenshot that match no named member, which would
            // otherwise fall through GetScreenshotFlags as none.
            if (!Enum.IsDefined(typeof(NodeHelpScreenshot), includeScreenshot))
            {
                return InvalidIncludeScreenshotError;
            }

            var descriptionError = NodeHelpDocWriter.ValidateDescription(description, embedsImage: true);
            if (descriptionError != null)
            {
                return descriptionError;
            }

            if (maxImageDimension < MinMaxImageDimension || maxImageDimension > MaxMaxImageDimension)
            {
                return MaxImageDimensionRangeError;
            }

            if (string.IsNullOrWhiteSpace(outputDir))
            {
                return null;
            }

            // The raw text is checked with surrounding spaces and quotes removed. The resolved
            // path is checked again below, because expanding aliases, %VAR% or ~ can produce a
            // network or device path the raw text did not show.
            if (ScreenshotToolInternal.IsNetworkOrDevicePath(outputDir.Trim().Trim('"')))
            {
                return string.Format(CultureInfo.InvariantCulture, OutputDirNetworkPathErrorFormat, outputDir);
            }

            if (!WorkspaceExecutionInternals.TryResolveSaveDirectory(outputDir, out var resolved, out _))
            {
                return string.Format(CultureInfo.InvariantCulture, OutputDirInvalidErrorFormat, outputDir,
                    "it is not a valid absolute path.");
            }

            if (ScreenshotToolInternal.IsNetworkOrDevicePath(resolved))
            {
                return string.Format(CultureInfo.InvariantCulture, OutputDirNetworkPathErrorFormat, outputDir);
            }

            // Only an existing file is rejected here; a folder that does not exist yet passes and
            // is created later by TryCreateDirectories.
            if (File.Exists(resolved))
            {
                return string.Format(CultureInfo.InvariantCulture, OutputDirInvalidErrorFormat, outputDir,
                    "it is a file, not a folder.");
            }

            resolvedOutputDir = resolved;
            return null;
        }

        /// <summary>
        /// Runs three checks in order and returns the first error, or null. First, an example graph
        /// needs a Home workspace, even with overwrite. Second, existing target files block the
        /// export unless overwrite is set. Third, a doc found elsewhere for the node is shadowed:
        /// this is an error without overwrite, and with overwrite that doc's path is handed back in
        /// shadowedDocPath.
        /// </summary>
        internal static string CheckConflicts(
            NodeDocLayoutPlan plan,
            bool overwrite,
            string creationName,
            string existingDocPath,
            bool isHomeWorkspace,
            out string shadowedDocPath)
        {
            shadowedDocPath = null;

            if (plan.ExampleGraphPath != null && !isHomeWorkspace)
            {
                return NotHomeWorkspaceError;
            }

            // Every planned target file is tested, so the error lists all files that already
            // exist, not just the first.
            var existing = plan.TargetFiles.Where(File.Exists).ToList();
            if (existing.Count > 0 && !overwrite)
            {
                return ExistingFilesErrorPrefix + string.Join(", ", existing) + ExistingFilesErrorSuffix;
            }

            // A doc found at the very path being written is not shadowed; it is replaced, and the
            // existing-files check above already covers it.
            if (!string.IsNullOrWhiteSpace(existingDocPath) && !SamePath(existingDocPath, plan.MarkdownPath))
            {
                if (!overwrite)
                {
                    return string.Format(CultureInfo.InvariantCulture, ShadowedDocErrorFormat, creationName, existingDocPath);
                }

                shadowedDocPath = existingDocPath;
            }

            return null;
        }

        /// <summary>
        /// Creates the markdown and asset folders and returns, in created, exactly the folders that
        /// did not exist before. The caller can then remove them if the export fails. When both
        /// folders are the same path, ignoring case, Distinct handles it once.
        /// </summary>
        internal static bool TryCreateDirectories(NodeDocLayoutPlan plan, out IReadOnlyList<string> created, out string error)
        {
            error = null;
            var createdDirectories = new List<string>();
            created = createdDirectories;

            foreach (var directory in new[] { plan.MarkdownDirectory, plan.AssetDirectory }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var toCreate = new List<string>();
                    // Walks up from the target to the first folder that exists, collecting missing
                    // levels. Example: with C:\a existing and target C:\a\b\c, toCreate becomes
                    // C:\a\b\c then C:\a\b.
                    var cursor = Path.GetFullPath(directory);
                    while (!string.IsNullOrEmpty(cursor) && !Directory.Exists(cursor))
                    {
                        toCreate.Add(cursor);
                        cursor = Path.GetDirectoryName(cursor);
                    }
                    Directory.CreateDirectory(directory);
                    // Both folders can share newly created ancestors, so those already recorded
                    // are skipped to keep each path once.
                    createdDirectories.AddRange(toCreate.Where(
                        m => !createdDirectories.Contains(m, StringComparer.OrdinalIgnoreCase)));
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or NotSupportedException)
                {
                    error = string.Format(CultureInfo.InvariantCulture, CannotWriteErrorFormat, directory, EnsureSentence(ex.Message));
                    // On failure the folders made by this call so far are removed if empty, and
                    // the list is cleared so the caller gets an empty created list with the error.
                    RemoveDirectoriesIfEmpty(createdDirectories);
                    createdDirectories.Clear();
                    return false;
                }
            }

            // Longest paths first, so each child comes before its parent.
            createdDirectories.Sort((a, b) => b.Length.CompareTo(a.Length));
            return true;
        }

        /// <summary>
        /// Removes only empty folders, so nothing written by anyone else is deleted. Longest paths
        /// go first, so a child is removed before its parent is tested, letting a chain like
        /// C:\a\b\c then C:\a\b disappear in one pass. Access and IO errors are ignored; removal is
        /// best effort.
        /// </summary>
        internal static void RemoveDirectoriesIfEmpty(IEnumerable<string> directories)
        {
            foreach (var directory in directories.OrderByDescending(d => d.Length))
            {
                try
                {
                    if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                }
            }
        }

        /// <summary>
        /// The staging file sits next to its final path, so the commit move stays within one
        /// folder. The 32-hex-digit GUID keeps it unique: X.md becomes X.md.tmp- followed by the
        /// digits.
        /// </summary>
        internal static string CreateStagingPath(string finalPath)
        {
            return finalPath + ".tmp-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Moves each staged file onto its final path in list order. With overwrite, an existing
        /// target is first renamed to a .bak- backup, except for the last file, which File.Move
        /// replaces directly. Once the last move succeeds nothing else can fail, so that file never
        /// needs restoring. If any move throws, committed files are undone in reverse, staging
        /// files are deleted and a failure outcome is returned. On success the backups are deleted.
        /// </summary>
        internal static CommitOutcome CommitStagedFiles(IReadOnlyList<StagedFile> files, bool overwrite)
        {
            var committed = new List<(StagedFile File, string Backup)>();
            var anyReplaced = false;
            StagedFile failedFile = null;
            string pendingBackup = null;

            try
            {
                for (var i = 0; i < files.Count; i++)
                {
                    failedFile = files[i];
                    if (overwrite)
                    {
                        // anyReplaced becomes CommitOutcome.Overwrote and is true if at least one
                        // target existed beforehand.
                        var hadExisting = File.Exists(failedFile.FinalPath);
                        anyReplaced |= hadExisting;
                        if (hadExisting && i < files.Count - 1)
                        {
                            var backup = failedFile.FinalPath + ".bak-" + Guid.NewGuid().ToString("N");
                            File.Move(failedFile.FinalPath, backup);
                            pendingBackup = backup;
                        }
                    }

                    // Without overwrite, File.Move throws IOException when the target exists; the
                    // catch block uses that to tell apart a file that appeared after
                    // CheckConflicts.
                    File.Move(failedFile.StagedPath, failedFile.FinalPath, overwrite);
                    // A null backup in committed means rollback deletes the new file. For every
                    // file but the last that is right, since a backup is made whenever a target
                    // existed; the last file is never rolled back because nothing after it can
                    // fail.
                    committed.Add((failedFile, pendingBackup));
                    pendingBackup = null;
                }
            }
            catch (Exception ex)
            {
                var rollbackProblems = new List<string>();

                // The throw can come after the original was moved to its backup but before the
                // staged file took its place. Adding that pair lets rollback move the original
                // back.
                if (failedFile != null && pendingBackup != null)
                {
                    committed.Add((failedFile, pendingBackup));
                }

                // Undoes the moves newest first, restoring each backup over the new file or
                // deleting a file that had no original.
                for (var i = committed.Count - 1; i >= 0; i--)
                {
                    var (file, backup) = committed[i];
                    try
                    {
                        if (backup != null)
                        {
                            File.Move(backup, file.FinalPath, overwrite: true);
                        }
                        else
                        {
                            File.Delete(file.FinalPath);
                        }
                    }
                    catch (Exception rollbackError)
                    {
                        rollbackProblems.Add(FormatRollbackProblem(file.FinalPath, backup, rollbackError.Message));
                    }
                }

                // Staging files that were not yet moved are removed; DeleteFiles skips those that
                // no longer exist.
                DeleteFiles(files.Select(f => f.StagedPath));

                var cannotWriteTarget = failedFile?.FinalPath ?? "(unknown)";
                // A file that exists now without overwrite, together with an IOException, means
                // the target was created by something else between the conflict check and this
                // move.
                var replacedWhileExporting = !overwrite && ex is IOException && failedFile != null && File.Exists(failedFile.FinalPath);
                var failureMessage = replacedWhileExporting
                    ? "Cannot write '" + cannotWriteTarget + "': the file appeared while the doc was being exported and was not replaced (pass overwrite: true to replace it)."
                    : "Cannot write '" + cannotWriteTarget + "': " + EnsureSentence(ex.Message);
                // "Nothing was changed." is claimed only when every rollback step succeeded;
                // otherwise each file left in a changed state is listed.
                failureMessage += rollbackProblems.Count == 0
                    ? " Nothing was changed."
                    : " Some files could not be restored: " + string.Join("; ", rollbackProblems) + ".";
                return new CommitOutcome(false, failureMessage, Array.Empty<string>(), false, Array.Empty<string>());
            }

            // Backups are deleted only after every move succeeded. A backup that cannot be deleted
            // becomes a warning instead of failing an export that is already in place.
            var backupWarnings = DeleteBackups(committed.Where(c => c.Backup != null).Select(c => c.Backup));
            return new CommitOutcome(true, null, files.Select(f => f.FinalPath).ToList(), anyReplaced, backupWarnings);
        }

        /// <summary>
        /// Example: with no backup, "C:\d\X.md (reason)"; with a backup, "C:\d\X.md (original kept
        /// at C:\d\X.md.bak-…: reason)", so the reader knows where the old file is.
        /// </summary>
        internal static string FormatRollbackProblem(string finalPath, string backup, string reason)
        {
            return backup == null
                ? finalPath + " (" + reason + ")"
                : $"{finalPath} (original kept at {backup}: {reason})";
        }

        /// <summary>
        /// Returns one warning per backup that could not be removed, and skips backups already
        /// gone. Attributes are reset to Normal first, so a backup of a read-only original can
        /// still be deleted. The message loses its trailing period because the warning text adds
        /// its own punctuation.
        /// </summary>
        internal static IReadOnlyList<string> DeleteBackups(IEnumerable<string> backups)
        {
            var warnings = new List<string>();
            foreach (var backup in backups)
            {
                try
                {
                    if (!File.Exists(backup))
                    {
                        continue;
                    }
                    File.SetAttributes(backup, FileAttributes.Normal);
                    File.Delete(backup);
                }
                catch (Exception ex)
                {
                    warnings.Add(string.Format(CultureInfo.InvariantCulture, BackupLeftBehindWarningFormat, backup, ex.Message.Trim().TrimEnd('.')));
                }
            }
            return warnings;
        }

        internal static string PrepareExampleGraphJson(
            string workspaceJson,
            string graphName,
            Guid uuid,
            out bool hasViewBlock,
            out string error)
        {
            hasViewBlock = false;
            error = null;

            if (string.IsNullOrWhiteSpace(workspaceJson))
            {
                error = "Dynamo returned an empty workspace serialization.";
                return null;
            }

            JsonObject root;
            try
            {
                root = JsonNode.Parse(workspaceJson) as JsonObject;
            }
            catch (JsonException ex)
            {
                error = "Dynamo's workspace serialization is not valid JSON: " + ex.Message;
                return null;
            }

            if (root == null)
            {
                error = "Dynamo's workspace serialization is not a JSON object.";
                return null;
            }

            // An object with "exception" and no "Nodes" is taken as Dynamo's error payload. The
            // detail is the first array element when it is a string, otherwise the raw JSON of the
            // value. The full detail is logged, while the returned error carries only its first
            // line.
            if (root.ContainsKey("exception") && !root.ContainsKey("Nodes"))
            {
                var exceptionArray = root["exception"] as JsonArray;
                var detail = exceptionArray != null && exceptionArray.Count > 0 && exceptionArray[0] is JsonValue jv && jv.TryGetValue<string>(out var text)
                    ? text
                    : root["exception"]?.ToJsonString() ?? string.Empty;
                DynamoToolHelper.DynamoConsoleLog("export_node_help_doc: Dynamo could not serialize the workspace: " + detail, true);
                error = "Dynamo could not serialize the workspace: " + SummarizeExceptionText(detail);
                return null;
            }

            // The caller passes a fresh GUID, so the saved graph gets its own id instead of the
            // open workspace's; "D" writes it with hyphens.
            root["Uuid"] = uuid.ToString("D");
            root["Name"] = graphName;
            hasViewBlock = root["View"] is JsonObject;

            return root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        /// <summary>
        /// Picks the first non-blank line after normalizing CRLF to LF and trimming each line. Null
        /// or all-blank text gives "unknown error.", and a line over 300 characters is cut to 297
        /// plus "...".
        /// </summary>
        internal static string SummarizeExceptionText(string text)
        {
            var firstLine = (text ?? string.Empty).Replace("\r\n", "\n")
                .Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0);
            if (string.IsNullOrEmpty(firstLine))
            {
                return "unknown error.";
            }
            return firstLine.Length > MaxSerializerErrorLength
                ? firstLine.Substring(0, MaxSerializerErrorLength - 3) + "..."
                : firstLine;
        }

        internal static (bool Verified, IReadOnlyList<string> Problems, IReadOnlyList<string> CoveredNames) VerifyRoundTrip(
            string creationName,
            string nodeNameAsGiven,
            string markdown,
            string expectedExampleGraphPath)
        {
            // The markdown is cleaned with NodeHelpResourceProvider.CleanContent before the
            // comparison, since the text from GetNodeHelp is compared ordinally against it.
            var expectedDoc = NodeHelpResourceProvider.CleanContent(markdown);
            var problems = new List<string>();
            var coveredNames = new List<string>();

            var indexComplete = true;
            var roundTripOk = true;
            var names = new[] { creationName, nodeNameAsGiven?.Trim() }
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            bool VerifyName(string name)
            {
                var (found, doc, graphPath) = NodeHelpResourceProvider.GetNodeHelp(name, out var complete);
                // Completeness accumulates across lookups, and the loop stops at the first
                // incomplete index. Names not yet looked up stay uncovered, while Verified stays
                // true unless a looked-up name already failed.
                indexComplete &= complete;

                if (!found)
                {
                    problems.Add($"get_node_help('{name}') did not find the exported doc.");
                    return false;
                }
                if (!string.Equals(doc, expectedDoc, StringComparison.Ordinal))
                {
                    problems.Add($"get_node_help('{name}') returned different text than was exported; another doc for this node takes precedence.");
                    return false;
                }
                if (expectedExampleGraphPath != null && !SamePath(graphPath, expectedExampleGraphPath))
                {
                    problems.Add($"get_node_help('{name}') reports the example graph as '{graphPath ?? "(none)"}' instead of '{expectedExampleGraphPath}'.");
                    return false;
                }
                return true;
            }

            foreach (var name in names)
            {
                if (!indexComplete)
                {
                    break;
                }

                if (VerifyName(name))
                {
                    coveredNames.Add(name);
                }
                else
                {
                    roundTripOk = false;
                }
            }

            // An @ at position 0 gives no bare name. Example: "Foo.Bar@double" gives "Foo.Bar".
            var overloadIndex = creationName.IndexOf('@');
            var bareName = overloadIndex > 0 ? creationName.Substring(0, overloadIndex) : null;
            // The bare name is only tried when every earlier lookup passed, the index was
            // complete, and the bare name was not itself looked up already, for example when the
            // caller passed it.
            if (roundTripOk && indexComplete && bareName != null && !coveredNames.Contains(bareName, StringComparer.OrdinalIgnoreCase))
            {
                var (bareFound, bareDoc, _) = NodeHelpResourceProvider.GetNodeHelp(bareName);
                if (bareFound && string.Equals(bareDoc, expectedDoc, StringComparison.Ordinal))
                {
                    coveredNames.Add(bareName);
                }
                else
                {
                    problems.Add($"get_node_help('{bareName}') (without the @signature) returns {(bareFound ? "another overload's or node's doc" : "nothing")}, not the export; pass the full creationName '{creationName}'.");
                }
            }

            if (!indexComplete)
            {
                problems.Add(RoundTripIndexIncompleteWarning);
            }

            return (roundTripOk, problems, coveredNames);
        }

        /// <summary>
        /// Builds the success text in a fixed order: target, contents, replacement, round-trip
        /// result, shadowed doc, Documentation Browser visibility and note, then the install's docs
        /// folder. Example: two images plus a graph gives "… with 2 images and an example graph.".
        /// </summary>
        internal static string BuildSuccessMessage(ExportNodeHelpDocResult result, string displayName, string installFallbackDocsDir, IReadOnlyList<string> roundTripNames = null)
        {
            var message = new StringBuilder();
            message.Append("Exported the help doc for '").Append(displayName).Append("' to ").Append(result.MarkdownPath);

            var contents = new List<string>();
            if (result.Images.Count > 0)
            {
                contents.Add(result.Images.Count == 1 ? "1 image" : $"{result.Images.Count} images");
            }
            if (result.ExampleGraphPath != null)
            {
                contents.Add("an example graph");
            }
            if (contents.Count > 0)
            {
                message.Append(" with ").Append(string.Join(" and ", contents));
            }
            message.Append('.');

            if (result.Overwritten)
            {
                message.Append(" Existing files were replaced.");
            }

            // When not verified, the message points to the errors list, where ExportResolved puts
            // the round-trip problems as prefixed warnings.
            if (!result.RoundTripVerified)
            {
                message.Append(" get_node_help did not return it exactly as exported; see errors.");
            }
            else if (roundTripNames != null && roundTripNames.Count > 0)
            {
                message.Append(" get_node_help and dynamo://node-help now return it for ")
                    .Append(string.Join(" and ", roundTripNames.Select(n => "'" + n + "'"))).Append('.');
            }
            else
            {
                message.Append(" get_node_help and dynamo://node-help now return it.");
            }

            if (result.ShadowedDocPath != null)
            {
                message.Append(" It takes precedence over the doc at ").Append(result.ShadowedDocPath).Append(" in get_node_help.");
            }

            message.Append(result.DocBrowserVisible
                ? " Dynamo's Documentation Browser shows it."
                : " Dynamo's Documentation Browser will not show it.");
            if (result.DocBrowserNote != null)
            {
                message.Append(' ').Append(result.DocBrowserNote);
            }

            // ExportResolved passes this folder only for the UserDefault layout; otherwise it is
            // null and the sentence is left out.
            if (installFallbackDocsDir != null)
            {
                message.Append(" This install's built-in docs folder is ").Append(installFallbackDocsDir).Append('.');
            }

            return message.ToString();
        }

        /// <summary>
        /// Entry point. It needs a running Dynamo host. It resolves the node on the UI thread,
        /// where a timeout or exception becomes a failed response rather than a throw, and then
        /// runs ExportResolved with the real dependencies.
        /// </summary>
        internal static ExportNodeHelpDocResponse ExportNodeHelpDocInternal(NodeHelpDocExportRequest request)
        {
            if (DynamoToolHelper.PlayerHost == null)
            {
                return new ExportNodeHelpDocResponse(false, NotStartedError);
            }

            NodeHelpResourceProvider.WarmIndex();

            NodeDocResolution resolution;
            string failure;
            // RunOnUiThread throws TimeoutException itself, while exceptions from Resolve come
            // through the task as AggregateException, which InnerMessage unwraps.
            try
            {
                (resolution, failure) = RunOnUiThread(() => NodeDocLocator.Resolve(request.NodeName));
            }
            catch (TimeoutException)
            {
                return new ExportNodeHelpDocResponse(false, UiThreadTimeoutError);
            }
            catch (Exception ex)
            {
                return new ExportNodeHelpDocResponse(false, "Could not resolve the node '" + request.NodeName + "': " + InnerMessage(ex));
            }

            if (resolution == null)
            {
                return new ExportNodeHelpDocResponse(false, failure ?? ("Could not resolve the node '" + request.NodeName + "'."));
            }

            return ExportResolved(resolution, request, NodeHelpDocExportDependencies.Default);
        }

        internal static ExportNodeHelpDocResponse ExportResolved(
            NodeDocResolution resolution,
            NodeHelpDocExportRequest request,
            NodeHelpDocExportDependencies dependencies)
        {
            string installFallbackDocsDir = null;
            // The install's fallback docs folder is worked out only when the core directory is
            // known; it feeds the layout plan and the success message.
            if (!string.IsNullOrWhiteSpace(resolution.DynamoCoreDirectory))
            {
                installFallbackDocsDir = NodeHelpResourceProvider.ResolveFallbackDocsDir(
                    resolution.DynamoCoreDirectory,
                    resolution.CultureName ?? string.Empty);
            }

            var plan = NodeHelpDocWriter.PlanLayout(
                resolution.Mqn,
                resolution.PackageName,
                resolution.PackageDocDirectory,
                resolution.UserDataDirectory,
                request.OutputDir,
                request.IncludeCanvasImage,
                request.IncludeBackground3DImage,
                request.IncludeExampleGraph,
                installFallbackDocsDir,
                out var layoutError);
            if (plan == null)
            {
                return new ExportNodeHelpDocResponse(false, layoutError ?? "Cannot determine where to write the help doc: Dynamo's user data folder is unknown and the node belongs to no package. Pass outputDir.");
            }

            var warnings = new List<string>();

            // The existing-doc lookup is retried once when the index reports itself incomplete. If
            // it is still incomplete, the export stops unless overwrite is set, in which case it
            // goes on with a warning that shadowedDocPath may be missing.
            var existingDocPath = NodeHelpResourceProvider.FindExistingDocPath(resolution.CreationName, plan.Mqn, out var indexComplete);
            if (!indexComplete)
            {
                existingDocPath = NodeHelpResourceProvider.FindExistingDocPath(resolution.CreationName, plan.Mqn, out indexComplete);
            }

            if (!indexComplete)
            {
                if (!request.Overwrite)
                {
                    return new ExportNodeHelpDocResponse(false, IndexIncompleteError);
                }
                warnings.Add(IndexIncompleteOverwriteWarning);
            }

            var conflict = CheckConflicts(plan, request.Overwrite, resolution.CreationName, existingDocPath, resolution.IsHomeWorkspace, out var shadowedDocPath);
            if (conflict != null)
            {
                return new ExportNodeHelpDocResponse(false, conflict);
            }

            // Folders are created before anything is staged; createdDirectories lets the finally
            // block remove them again if the commit does not succeed.
            if (!TryCreateDirectories(plan, out var createdDirectories, out var createError))
            {
                return new ExportNodeHelpDocResponse(false, createError);
            }

            var wantsImages = plan.PrimaryImagePath != null;
            if (!resolution.WorkspaceHasInstance)
            {
                if (wantsImages || plan.ExampleGraphPath != null)
                {
                    warnings.Add(string.Format(CultureInfo.InvariantCulture, NoInstanceWarningFormat, resolution.DisplayName));
                }
            }
            // This warning needs images, a hashed doc stem and "img" in the qualified name; the
            // Contains check is case-sensitive.
            if (wantsImages && plan.StemHashed && plan.Mqn.Contains("img", StringComparison.Ordinal))
            {
                warnings.Add(HashedHeaderImgWarning);
            }
            // The graph-without-screenshot warning is given only when the Documentation Browser
            // would show the doc at all.
            if (!wantsImages && plan.ExampleGraphPath != null && plan.DocBrowserVisible)
            {
                warnings.Add(ExampleGraphWithoutImageWarning);
            }

            // Each staged file is added to the list before it is written, so the finally block
            // also removes partial files from a failed capture or write. Images come first, then
            // the graph, then the markdown, which makes the markdown the last commit move.
            var staged = new List<StagedFile>();
            var exportedImages = new List<ExportedImageInfo>();
            // Decides in the finally block whether the folders created for this export are removed
            // again.
            var commitSucceeded = false;
            string markdown;
            CommitOutcome commit;
            try
            {
                // A pair with a null kind or path is skipped. The kind "background3d" selects the
                // 3D source; any other kind captures the canvas.
                var imagePairs = new[] { (plan.PrimaryImageKind, plan.PrimaryImagePath), (plan.SecondaryImageKind, plan.SecondaryImagePath) };
                foreach (var (kind, imagePath) in imagePairs)
                {
                    if (kind == null || imagePath == null)
                    {
                        continue;
                    }

                    var stagingImagePath = CreateStagingPath(imagePath);
                    staged.Add(new StagedFile(stagingImagePath, imagePath));
                    var source = kind == "background3d" ? WorkspaceImageSource.Background3D : WorkspaceImageSource.Canvas;
                    // Any early return inside this try still runs the finally block, which deletes
                    // the staged files and empty new folders.
                    if (!TryEnsureDirectory(stagingImagePath, out var dirError))
                    {
                        return new ExportNodeHelpDocResponse(false, dirError);
                    }
                    // The capture writes to the staging path. ExportedImageInfo records the final
                    // path, which the commit will fill.
                    var capture = dependencies.CaptureImage(source, stagingImagePath, request.MaxImageDimension);
                    if (!capture.Success)
                    {
                        var message = "Could not capture the " + kind + " image: " + (capture.Error ?? "unknown error.");
                        if (source == WorkspaceImageSource.Background3D)
                        {
                            message += " Pass includeScreenshot: canvas or none to export without it.";
                        }
                        return new ExportNodeHelpDocResponse(false, message);
                    }
                    exportedImages.Add(new ExportedImageInfo
                    {
                        Kind = kind,
                        Path = imagePath,
                        Width = capture.Width,
                        Height = capture.Height,
                        SourceWidth = capture.SourceWidth,
                        SourceHeight = capture.SourceHeight
                    });
                }

                if (plan.ExampleGraphPath != null)
                {
                    (string Json, string Error) saved;
                    try
                    {
                        // A TimeoutException from the UI-thread call maps to the timeout error;
                        // other exceptions are unwrapped to their inner message.
                        saved = dependencies.GetWorkspaceJson(resolution.WorkspaceGuid);
                    }
                    catch (TimeoutException)
                    {
                        return new ExportNodeHelpDocResponse(false, UiThreadTimeoutError);
                    }
                    catch (Exception ex)
                    {
                        return new ExportNodeHelpDocResponse(false, "Could not save the example graph: " + InnerMessage(ex));
                    }

                    if (saved.Json == null)
                    {
                        return new ExportNodeHelpDocResponse(false, "Could not save the example graph: " + (saved.Error ?? "unknown error."));
                    }

                    // The node's display name becomes the graph's Name, and it gets a fresh random
                    // Uuid.
                    var graphJson = PrepareExampleGraphJson(saved.Json, resolution.DisplayName, Guid.NewGuid(), out var hasViewBlock, out var graphError);
                    if (graphJson == null)
                    {
                        return new ExportNodeHelpDocResponse(false, "Could not save the example graph: " + graphError);
                    }
                    if (!hasViewBlock)
                    {
                        warnings.Add(NoViewBlockWarning);
                    }

                    var stagingGraphPath = CreateStagingPath(plan.ExampleGraphPath);
                    staged.Add(new StagedFile(stagingGraphPath, plan.ExampleGraphPath));
                    if (!TryWriteText(stagingGraphPath, graphJson, out var graphWriteError))
                    {
                        return new ExportNodeHelpDocResponse(false, graphWriteError);
                    }
                }

                // The markdown refers to the images by file name only, and it is staged last.
                markdown = NodeHelpDocWriter.BuildMarkdown(
                    plan.Mqn,
                    plan.DocStem,
                    resolution.CreationName,
                    resolution.DisplayName,
                    request.Description,
                    plan.PrimaryImageFileName,
                    plan.SecondaryImageFileName);

                var stagingMarkdownPath = CreateStagingPath(plan.MarkdownPath);
                staged.Add(new StagedFile(stagingMarkdownPath, plan.MarkdownPath));
                if (!TryWriteText(stagingMarkdownPath, markdown, out var markdownWriteError))
                {
                    return new ExportNodeHelpDocResponse(false, markdownWriteError);
                }

                // On failure, commit.Error already says what was rolled back. On success, warnings
                // about backups left behind join the other warnings.
                commit = CommitStagedFiles(staged, request.Overwrite);
                if (!commit.Success)
                {
                    return new ExportNodeHelpDocResponse(false, commit.Error ?? "The help doc could not be written.");
                }
                commitSucceeded = true;
                warnings.AddRange(commit.Warnings);
            }
            finally
            {
                // This always runs. After a successful commit the staged files have been moved
                // away, and DeleteFiles skips missing paths, so only leftovers are removed.
                DeleteFiles(staged.Select(s => s.StagedPath));
                if (!commitSucceeded)
                {
                    RemoveDirectoriesIfEmpty(createdDirectories);
                }
            }

            // A package doc is still written; the caller only gets a warning that the package
            // folder owns it.
            if (plan.Kind == NodeDocLayoutKind.PackageDocs)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture, PackageFolderWarningFormat, plan.PackageName ?? "its package"));
            }

            // The new doc is registered with the provider before VerifyRoundTrip queries
            // GetNodeHelp for the same names.
            NodeHelpResourceProvider.RegisterExportedDoc(resolution.CreationName, request.NodeName, plan.Mqn, plan.MarkdownPath);

            var (roundTripOk, roundTripProblems, coveredNames) = VerifyRoundTrip(
                resolution.CreationName,
                request.NodeName,
                markdown,
                plan.ExampleGraphPath);
            // Round-trip problems do not fail the export; they travel as prefixed warnings next to
            // a successful response.
            warnings.AddRange(roundTripProblems.Select(p => RoundTripWarningPrefix + p));

            var result = new ExportNodeHelpDocResult
            {
                CreationName = resolution.CreationName,
                DocStem = plan.DocStem,
                MarkdownPath = plan.MarkdownPath,
                Images = exportedImages,
                ExampleGraphPath = plan.ExampleGraphPath,
                OutputDir = plan.MarkdownDirectory,
                PackageName = plan.PackageName,
                DocBrowserVisible = plan.DocBrowserVisible,
                DocBrowserNote = plan.DocBrowserNote,
                Overwritten = commit.Overwrote,
                ShadowedDocPath = shadowedDocPath,
                RoundTripVerified = roundTripOk,
                WrittenFiles = commit.Written.ToList()
            };

            // Only the UserDefault layout mentions the install's built-in docs folder in the
            // success message.
            var fallbackNoteDir = plan.Kind == NodeDocLayoutKind.UserDefault ? installFallbackDocsDir : null;
            var response = new ExportNodeHelpDocResponse(true, BuildSuccessMessage(result, resolution.DisplayName, fallbackNoteDir, coveredNames), result);
            // Warnings go into Errors even though the response reports success.
            response.Errors.AddRange(warnings);

            return response;
        }

        /// <summary>
        /// Throws InvalidOperationException when Dynamo is not started and TimeoutException after
        /// UiThreadTimeout. The waiting task is not cancelled on timeout. If the action throws,
        /// task.Result rethrows it wrapped in an AggregateException.
        /// </summary>
        internal static T RunOnUiThread<T>(Func<T> action)
        {
            var host = DynamoToolHelper.PlayerHost ?? throw new InvalidOperationException(NotStartedError);
            var task = host.RunAction(action, false);
            if (!task.Wait(UiThreadTimeout))
            {
                throw new TimeoutException();
            }
            return task.Result;
        }

        /// <summary>
        /// Flattens nested AggregateExceptions and takes the first inner exception's message; any
        /// other exception gives its own message.
        /// </summary>
        private static string InnerMessage(Exception ex)
        {
            var baseException = (ex as AggregateException)?.Flatten().InnerException ?? ex;
            return baseException.Message;
        }

        /// <summary>
        /// Makes sure the folder exists, then writes the text as UTF-8 without BOM. The error names
        /// the folder, not the file, matching CannotWriteErrorFormat's wording.
        /// </summary>
        private static bool TryWriteText(string path, string text, out string error)
        {
            if (!TryEnsureDirectory(path, out error))
            {
                return false;
            }
            try
            {
                File.WriteAllText(path, text, utf8NoBom);
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or NotSupportedException)
            {
                error = string.Format(CultureInfo.InvariantCulture, CannotWriteErrorFormat, Path.GetDirectoryName(path), EnsureSentence(ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for a folder that exists. A path with no folder
        /// part, such as a bare file name, counts as success.
        /// </summary>
        private static bool TryEnsureDirectory(string filePath, out string error)
        {
            error = null;
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directory))
            {
                return true;
            }

            try
            {
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or NotSupportedException)
            {
                error = string.Format(CultureInfo.InvariantCulture, CannotWriteErrorFormat, directory, EnsureSentence(ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Best effort: each failure is logged to the Dynamo console instead of thrown, so cleanup
        /// in rollback and finally cannot hide the real result.
        /// </summary>
        private static void DeleteFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    DynamoToolHelper.DynamoConsoleLog("export_node_help_doc could not delete a temporary file: " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Two nulls are equal and one null is not. Otherwise the full paths are compared ignoring
        /// case, so "C:\Docs\.\X.md" equals "c:\docs\x.md". If GetFullPath throws, the raw strings
        /// are compared ignoring case.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }

            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Trims the text and ends it with a period, so it reads as a sentence inside the error
        /// formats. Example: "Access denied" gives "Access denied."; null or blank gives "unknown
        /// error.".
        /// </summary>
        private static string EnsureSentence(string text)
        {
            var value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return "unknown error.";
            }
            return value.EndsWith('.') ? value : value + ".";
        }
    }
}
