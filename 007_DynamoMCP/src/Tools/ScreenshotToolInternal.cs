using System.Globalization;
using System.IO;
using Dynamo.MCP.Data;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Internal implementation for export_screenshot, separated from the [McpServerTool] method so it can be unit tested.
    /// </summary>
    internal static class ScreenshotToolInternal
    {
        /// <summary>
        /// The smallest value accepted for maxDimension (other than the 0 "don't resize" sentinel).
        /// </summary>
        internal const int MinMaxDimension = 64;

        /// <summary>
        /// The largest value accepted for maxDimension.
        /// </summary>
        internal const int MaxMaxDimension = 16384;

        /// <summary>
        /// When maxDimension is unset, the inline copy is still capped, so an unresized full render does not flood the context window.
        /// </summary>
        internal const int InlineImageMaxDimension = 1568;

        /// <summary>
        /// A canvas render larger than this is assumed to be a graph with stray nodes far from the rest:
        /// canvas exports always render the whole bounding box at 100% zoom, so one far-away node makes the others tiny.
        /// 
        /// This is a heuristic, so the message states the render size and suggests the likely cause rather than asserting it.
        /// </summary>
        internal const int LargeRenderThreshold = 4096;

        /// <summary>
        /// Returned as the error when there is no Dynamo UI to capture from.
        /// </summary>
        internal const string HeadlessError = "export_screenshot needs the Dynamo UI; this session has no Dynamo view (headless/CLI).";

        /// <summary>
        /// Explains why zoomToFit is ignored for the canvas target.
        /// </summary>
        internal const string ZoomToFitCanvasWarning = "zoomToFit has no effect on canvas: the canvas export always renders the full graph extent at 100% zoom.";

        /// <summary>
        /// Error text for an out-of-range maxDimension.
        /// </summary>
        internal const string MaxDimensionRangeError = "maxDimension must be 0 (full resolution) or between 64 and 16384.";

        /// <summary>
        /// Error text for an unrecognised target.
        /// </summary>
        internal const string InvalidTargetError = "target must be 'canvas' or 'background3d'.";

        /// <summary>
        /// Hint about omitting the path.
        /// </summary>
        internal const string OmitPathHint = "omit path to write next to the saved graph (like Export as Image), or under %TEMP%\\DynamoMCP\\screenshots for an unsaved graph.";

        /// <summary>
        /// Appended to the success message when no inline copy could be encoded. Tells the model not to invent a description.
        /// </summary>
        internal const string ImageNotSeenNote = " The image content was not returned inline, so do not describe or guess what it shows; point the user to the file, or call again with includeImage: true to look at it.";

        /// <summary>
        /// Rejected-path error text with the {0} placeholder.
        /// </summary>
        internal const string NetworkPathErrorFormat = "path '{0}' is a network (UNC) or device path (or is rooted without a drive letter), which export_screenshot does not write to. Pass a local .png path (for example 'C:\\Users\\<user>\\Desktop\\graph.png'), or omit path to write next to the saved graph (like Export as Image), or under %TEMP%\\DynamoMCP\\screenshots for an unsaved graph.";

        /// <summary>
        /// Rejected-path error text with the {0} placeholder.
        /// </summary>
        internal const string RelativePathErrorFormat = "path '{0}' is not an absolute path. Pass an absolute .png path (for example 'C:\\Users\\<user>\\Desktop\\graph.png'), or omit path to write next to the saved graph (like Export as Image), or under %TEMP%\\DynamoMCP\\screenshots for an unsaved graph.";

        /// <summary>
        /// Written onto the result's Warnings when the file was saved but the inline copy could not be encoded.
        /// The FILE IS STILL SAVED, so the message must not read like a failure.
        /// </summary>
        internal const string InlineImageFailedWarningPrefix = "The screenshot was written, but the inline image could not be encoded: ";

        /// <summary>
        /// True when the value is an accepted maxDimension: 0 or within range.
        /// </summary>
        /// <param name="maxDimension">The requested longest-edge cap.</param>
        /// <returns>Null when acceptable, otherwise the error text.</returns>
        internal static string ValidateMaxDimension(int maxDimension)
        {
            // Worked values: 0 is accepted and means full resolution, 32 is rejected, 64 and 16384
            // are accepted, and 16385 is rejected.
            if (maxDimension != 0 && (maxDimension < MinMaxDimension || maxDimension > MaxMaxDimension))
            {
                return MaxDimensionRangeError;
            }
            return null;
        }

        /// <summary>
        /// Parameter validation that runs before any UI is touched, so a bad call fails the same way in headless sessions.
        /// </summary>
        /// <param name="target">The requested target.</param>
        /// <returns>Null when acceptable, otherwise the error text.</returns>
        internal static string ValidateTarget(ScreenshotTarget target)
        {
            if (!System.Enum.IsDefined(typeof(ScreenshotTarget), target))
            {
                return InvalidTargetError;
            }
            return null;
        }

        /// <summary>
        /// True for paths export_screenshot rejects: UNC shares and rooted-but-driveless paths, whose write can block well past the bridge's 60s deadline.
        /// </summary>
        internal static bool IsNetworkOrDevicePath(string path)
        {
            // Any path starting with a backslash or forward slash counts, so
            // "\\server\share\a.png", "\\?\C:\a.png" and "\temp\a.png" are all rejected;
            // drive-letter paths such as "C:\a.png" are not.
            return !string.IsNullOrEmpty(path) && (path[0] == '\\' || path[0] == '/');
        }

        /// <summary>
        /// Warnings that depend only on the arguments, kept separate from the capture result so they can be asserted without Dynamo.
        /// </summary>
        internal static System.Collections.Generic.List<string> CollectArgumentWarnings(ScreenshotTarget target, bool zoomToFit)
        {
            var warnings = new System.Collections.Generic.List<string>();
            if (zoomToFit && target == ScreenshotTarget.canvas)
            {
                warnings.Add(ZoomToFitCanvasWarning);
            }
            return warnings;
        }

        /// <summary>
        /// Picks the cap for the returned copy. Requesting more than the safe inline bound is silently reduced so the tool always returns the image.
        /// </summary>
        internal static int ComputeInlineMaxDimension(int maxDimension)
        {
            // Worked values: 0 gives 1568, 800 gives 800, and 4000 gives 1568. A value above 1568
            // only shrinks the inline copy, not the saved file.
            return System.Math.Min(maxDimension > 0 ? maxDimension : InlineImageMaxDimension, InlineImageMaxDimension);
        }

        /// <summary>
        /// Where omitted-path saves go when the graph has no folder: under %TEMP%.
        /// </summary>
        internal static string DefaultOutputDirectory
        {
            get { return Path.Combine(Path.GetTempPath(), "DynamoMCP", "screenshots"); }
        }

        /// <summary>
        /// Chooses where an omitted-path export goes: next to the saved graph when there is one and its folder accepts a file,
        /// otherwise under %TEMP%. Never returns a null directory, so a missing saved path falls back to the temp folder.
        /// </summary>
        /// <param name="workspaceFileName">The graph's saved path, or null/empty when it is untitled.</param>
        /// <param name="target">The capture target, which names the file.</param>
        /// <param name="now">The timestamp to embed.</param>
        /// <returns>The directory to save in, and the file name stem.</returns>
        internal static (string Directory, string NameStem) ResolveDefaultLocation(string workspaceFileName, ScreenshotTarget target, System.DateTime now)
        {
            // The temp stem carries milliseconds, so back-to-back captures of an untitled graph
            // get distinct names. The graph-folder stem below uses second precision and relies on
            // the collision suffixes instead.
            string stampedName = $"{target}-{now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)}";

            // The network check runs before GetFullPath and the write probe, so a graph saved on a
            // share never has a probe file written there and falls back to %TEMP%.
            if (!string.IsNullOrWhiteSpace(workspaceFileName) && !IsNetworkOrDevicePath(workspaceFileName))
            {
                try
                {
                    string graphDirectory = Path.GetDirectoryName(Path.GetFullPath(workspaceFileName));
                    string graphName = Path.GetFileNameWithoutExtension(workspaceFileName);
                    if (!string.IsNullOrEmpty(graphDirectory)
                        && !string.IsNullOrWhiteSpace(graphName)
                        && !IsNetworkOrDevicePath(graphDirectory)
                        && Directory.Exists(graphDirectory)
                        && IsWritable(graphDirectory))
                    {
                        // For a graph saved as "C:\Work\site.dyn", a canvas capture gets a stem of
                        // "site_canvas_" followed by the timestamp, in the graph's own folder.
                        return (graphDirectory, $"{graphName}_{target}_{now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)}");
                    }
                }
                catch (System.Exception e) when (e is System.ArgumentException || e is System.NotSupportedException || e is System.IO.PathTooLongException)
                {
                    // A malformed saved path cannot anchor the save; fall through to the temp folder.
                }
            }

            return (DefaultOutputDirectory, stampedName);
        }

        /// <summary>
        /// Whether a folder accepts a new file, probed with an empty file that is deleted on close.
        /// Some folders pass directory checks but reject writes, which would otherwise fail only at save time.
        /// </summary>
        /// <param name="folder">The existing folder to test.</param>
        /// <returns>True when a file could be created there.</returns>
        internal static bool IsWritable(string folder)
        {
            try
            {
                // A GUID in the probe name keeps it from matching an existing file. DeleteOnClose
                // removes the probe when the using block disposes it.
                string probePath = Path.Combine(folder, $".dynamomcp-write-probe-{System.Guid.NewGuid():N}.tmp");
                using (File.Create(probePath, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (System.Exception e) when (e is System.UnauthorizedAccessException || e is System.IO.IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a user-supplied path: .png extension, absolute folder, no UNC or device paths (which can block past the
        /// bridge's 60s deadline), and no silent overwrite.
        /// </summary>
        /// <param name="path">The requested full PNG path.</param>
        /// <param name="target">The capture target, used to build the default file name.</param>
        /// <param name="overwrite">When false, an existing file is rejected rather than replaced.</param>
        /// <param name="now">The timestamp to embed in the default file name.</param>
        /// <param name="resolvedPath">The resolved .png path on success; the computed default (graph folder or %TEMP%) when path is omitted.</param>
        /// <param name="error">A human-readable reason when resolution fails.</param>
        /// <param name="workspaceFileName">The graph's saved path, used for the default location when path is omitted.</param>
        /// <returns>True when resolution succeeded.</returns>
        internal static bool TryResolveOutputPath(string path, ScreenshotTarget target, bool overwrite, System.DateTime now, out string resolvedPath, out string error, string workspaceFileName = null)
        {
            resolvedPath = string.Empty;
            error = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                (string defaultDirectory, string nameStem) = ResolveDefaultLocation(workspaceFileName, target, now);
                string candidate = Path.Combine(defaultDirectory, nameStem + ".png");
                // The default path never overwrites. If the stem is taken it tries "-1", "-2" and
                // so on up to "-999"; after that the last candidate is returned even if it exists.
                for (int collision = 1; File.Exists(candidate) && collision < 1000; collision++)
                {
                    candidate = Path.Combine(defaultDirectory, $"{nameStem}-{collision}.png");
                }
                resolvedPath = candidate;
                return true;
            }

            // Surrounding whitespace is trimmed first, then quotes, and variables are expanded
            // before the network check. A variable that expands to a UNC path is therefore still
            // caught.
            string full = System.Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            if (IsNetworkOrDevicePath(full))
            {
                error = string.Format(CultureInfo.InvariantCulture, NetworkPathErrorFormat, path);
                return false;
            }

            string directory;
            string fileName;
            try
            {
                // Malformed input can make the path APIs throw. Any exception here becomes an
                // error message instead of failing the call.
                directory = Path.GetDirectoryName(full);
                fileName = Path.GetFileName(full);
            }
            catch (System.Exception e)
            {
                error = "path '" + path + "' is not a valid path: " + e.Message;
                return false;
            }

            // A bare file name such as "graph.png" or a drive root such as "C:\" yields no folder
            // and is rejected here, before any relative resolution.
            if (string.IsNullOrWhiteSpace(directory))
            {
                error = "path '" + path + "' has no folder. Pass an absolute .png path (for example 'C:\\Users\\<user>\\Desktop\\graph.png'), or omit path to write next to the saved graph (like Export as Image), or under %TEMP%\\DynamoMCP\\screenshots for an unsaved graph.";
                return false;
            }

            // Windows silently strips trailing dots and spaces, so "graph.png." would collide with "graph.png".
            fileName = fileName.TrimEnd('.', ' ');
            if (string.IsNullOrWhiteSpace(fileName))
            {
                error = "path '" + path + "' does not contain a file name.";
                return false;
            }
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "path '" + path + "' contains characters that are not allowed in a file name.";
                return false;
            }

            // The extension is read after trailing dots are trimmed. "graph" becomes "graph.png",
            // and "graph.PNG" is kept with its own case.
            string extension = Path.GetExtension(fileName);
            if (extension.Length == 0)
            {
                fileName += ".png";
            }
            else if (!string.Equals(extension, ".png", System.StringComparison.OrdinalIgnoreCase))
            {
                error = "path must be a .png file (got '" + extension + "'). export_screenshot only writes PNG images.";
                return false;
            }

            // Same absolute-or-denied resolution the save_workspace tool uses, so a relative folder is rejected rather than
            // resolved against the process's working directory.
            if (!WorkspaceExecutionInternals.TryResolveSaveDirectory(directory, out string directoryFull, out string directoryError))
            {
                error = string.Format(CultureInfo.InvariantCulture, RelativePathErrorFormat, path);
                return false;
            }

            string fullPath;
            try
            {
                // Recombining with the resolved folder normalises segments such as "..". The
                // result is checked again below because normalisation can change its root.
                fullPath = Path.GetFullPath(Path.Combine(directoryFull, fileName));
            }
            catch (System.Exception e)
            {
                error = "path '" + path + "' is not a valid path: " + e.Message;
                return false;
            }

            // Check the derived values, not only the input: a rooted-but-driveless path keeps its leading separator.
            if (IsNetworkOrDevicePath(directoryFull) || IsNetworkOrDevicePath(fullPath))
            {
                error = string.Format(CultureInfo.InvariantCulture, NetworkPathErrorFormat, path);
                return false;
            }

            // A folder named "shot.png" would pass the extension check, so folders are rejected
            // explicitly.
            if (System.IO.Directory.Exists(fullPath))
            {
                error = "'" + fullPath + "' is a folder. Pass a .png file path.";
                return false;
            }
            // With overwrite true, an existing file is allowed through here, and the same flag is
            // passed on to CaptureToFile.
            if (File.Exists(fullPath) && !overwrite)
            {
                error = "A file already exists at '" + fullPath + "'. Pass overwrite: true to replace it, or choose another path.";
                return false;
            }

            resolvedPath = fullPath;
            return true;
        }

        /// <summary>
        /// Creates the destination folder if needed.
        /// </summary>
        /// <param name="directory">The folder that must exist.</param>
        /// <param name="error">The failure reason, when the folder could not be created.</param>
        /// <returns>True when the folder exists or was created.</returns>
        internal static bool TryEnsureDirectory(string directory, out string error)
        {
            error = null;
            try
            {
                System.IO.Directory.CreateDirectory(directory);
                return true;
            }
            catch (System.Exception e) when (e is System.UnauthorizedAccessException || e is System.IO.IOException || e is System.NotSupportedException)
            {
                error = "Cannot write to '" + directory + "': " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the human-readable success message, flagging the big-render case.
        /// A canvas render larger than 4096px is not an error — it is a full export of the graph extent at
        /// 100% zoom — but it is almost never what was wanted, so the caller is told why and what to do about it.
        /// </summary>
        /// <param name="result">The completed capture result.</param>
        /// <returns>The success message.</returns>
        internal static string BuildSuccessMessage(ExportScreenshotResult result)
        {
            string dimensions = result.Downscaled
                ? $"{result.Width}x{result.Height}, rendered at {result.SourceWidth}x{result.SourceHeight} and downscaled"
                : $"{result.Width}x{result.Height}";

            string message = $"Captured {result.Target} to {result.Path} ({dimensions}).";

            if (result.Target == ScreenshotTarget.canvas.ToString()
                && System.Math.Max(result.SourceWidth, result.SourceHeight) > LargeRenderThreshold)
            {
                message += " The render is much larger than a typical screenshot because canvas exports render the full graph extent at 100% zoom, not the visible viewport; move stray nodes closer for a tighter image.";
            }
            else if (result.Target == ScreenshotTarget.background3d.ToString())
            {
                message += result.ZoomedToFit
                    ? " The 3D camera was zoomed to fit for the capture and then restored."
                    : " The 3D preview was captured at its current camera.";
            }

            // Both inline dimensions are set together only after a successful encode, so one
            // missing means no image was returned.
            if (result.InlineImageWidth.HasValue && result.InlineImageHeight.HasValue)
            {
                int inlineWidth = result.InlineImageWidth.GetValueOrDefault();
                int inlineHeight = result.InlineImageHeight.GetValueOrDefault();
                message += $" A {inlineWidth}x{inlineHeight} copy is returned inline.";
            }
            else
            {
                // No inline copy, so the model is told not to describe the image.
                message += ImageNotSeenNote;
            }

            return message;
        }

        /// <summary>
        /// Captures the requested target to a PNG file. Keeping the inline copy bounded is what stops a large render from
        /// flooding the model context.
        /// 
        /// A failed encode of the inline copy is not a failed call: the screenshot is already on disk, and erasing the path that
        /// names it would strand the image. The file path is the part worth getting right; the inline copy is cosmetic.
        /// </summary>
        internal static McpToolResult ExportScreenshotInternal(
            ScreenshotTarget target,
            string resolvedPath,
            int maxDimension,
            bool zoomToFit,
            bool includeImage,
            bool overwrite,
            System.Collections.Generic.IReadOnlyList<string> warnings)
        {
            string folder = System.IO.Path.GetDirectoryName(resolvedPath);
            // The folder is created at capture time because the default %TEMP% folder may not
            // exist yet. CreateDirectory does nothing when the folder is already there.
            if (!TryEnsureDirectory(folder, out string folderError))
            {
                return (string)new ExportScreenshotResponse(false, folderError, null);
            }

            // Any value other than background3d maps to the canvas. ValidateTarget has already
            // rejected undefined enum values.
            WorkspaceImageSource source = target == ScreenshotTarget.background3d
                ? WorkspaceImageSource.Background3D
                : WorkspaceImageSource.Canvas;

            // ZoomToFit is only honoured for the 3D preview; the canvas export always renders the full graph extent at 100% zoom.
            var captureOptions = new CaptureOptions(restoreView: true, zoomToFit: zoomToFit && source == WorkspaceImageSource.Background3D, allowStandalone: false);

            WorkspaceImageCaptureResult capture = WorkspaceImageCapture.CaptureToFile(source, resolvedPath, maxDimension, captureOptions, overwrite);
            if (!capture.Success)
            {
                return (string)new ExportScreenshotResponse(false, capture.Error ?? "The screenshot could not be captured.", null);
            }

            var exportResult = new ExportScreenshotResult
            {
                Target = target.ToString(),
                Path = capture.Path ?? resolvedPath,
                Width = capture.Width,
                Height = capture.Height,
                SourceWidth = capture.SourceWidth,
                SourceHeight = capture.SourceHeight,
                Downscaled = capture.Width != capture.SourceWidth || capture.Height != capture.SourceHeight,
                ZoomedToFit = capture.ZoomedToFit,
                CaptureCount = capture.CaptureCount
            };

            // The caller's warning list is copied, so adding the inline-encode failure does not
            // change it.
            var allWarnings = new System.Collections.Generic.List<string>(warnings);
            System.Collections.Generic.IReadOnlyList<McpImageContent> content = null;
            if (includeImage)
            {
                try
                {
                    (byte[] inlinePng, int inlineWidth, int inlineHeight) = PngImageScaler.EncodeBounded(exportResult.Path, ComputeInlineMaxDimension(maxDimension));
                    content = new[] { McpImageContent.FromPng(inlinePng) };
                    exportResult.InlineImageWidth = inlineWidth;
                    exportResult.InlineImageHeight = inlineHeight;
                }
                catch (System.Exception e)
                {
                    // The file is saved; only the inline copy failed, so the warning says the file was written.
                    allWarnings.Add(InlineImageFailedWarningPrefix + e.Message);
                }
            }

            var response = new ExportScreenshotResponse(true, BuildSuccessMessage(exportResult), exportResult);
            // Warnings travel in the response's Errors list while the response still reports
            // success.
            response.Errors.AddRange(allWarnings);
            return new McpToolResult((string)response, content);
        }
    }
}
