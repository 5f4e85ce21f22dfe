using System;
using System.Collections.Generic;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using System.Globalization;
using System.IO;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Validation, path handling and result text for the screenshot tool.
    /// </summary>
    internal static class ScreenshotToolInternal
    {
        /// <summary>
        /// Smallest non-zero maxDimension the tool accepts.
        /// </summary>
        internal const int MinMaxDimension = 64;

        /// <summary>
        /// Largest maxDimension the tool accepts.
        /// </summary>
        internal const int MaxMaxDimension = 16384;

        /// <summary>
        /// Longest side of the inline image returned to the model.
        /// </summary>
        internal const int InlineImageMaxDimension = 1568;

        /// <summary>
        /// Rendered canvas longest sides above this get an explanatory note.
        /// </summary>
        internal const int LargeRenderThreshold = 4096;

        /// <summary>
        /// Error text when there is no Dynamo UI (CLI or headless session).
        /// </summary>
        internal const string HeadlessError = "export_screenshot needs the Dynamo UI; this session has " +
                                             "no Dynamo view (headless/CLI).";

        /// <summary>
        /// Warning returned alongside a canvas capture the caller asked to zoom to
        /// fit: the canvas export has no camera and always frames the full graph
        /// extent at 100% zoom, so zoomToFit is ignored for that target.
        /// </summary>
        internal const string ZoomToFitCanvasWarning =
            "zoomToFit has no effect on canvas: the canvas export always renders the full graph " +
            "extent at 100% zoom.";

        /// <summary>
        /// Error text for an out-of-range maxDimension.
        /// </summary>
        internal const string MaxDimensionRangeError =
            "maxDimension must be 0 (full resolution) or between 64 and 16384.";

        /// <summary>
        /// Error text for an unrecognized target string.
        /// </summary>
        internal const string InvalidTargetError =
            "target must be 'canvas' or 'background3d'.";

        /// <summary>
        /// Trailing hint for path errors: omitting path writes next to the saved
        /// graph (or into the temp folder for an unsaved one).
        /// </summary>
        internal const string OmitPathHint =
            "omit path to write next to the saved graph (like Export as Image), or under " +
            "%TEMP%\\DynamoMCP\\screenshots for an unsaved graph.";

        /// <summary>
        /// Trailing clause on the success message when no inline image was returned,
        /// so the caller is pointed to the written file.
        /// </summary>
        internal const string ImageNotSeenNote =
            " The image content was not returned inline, so do not describe or guess what it shows; " +
            "point the user to the file, or call again with includeImage: true to look at it.";

        /// <summary>
        /// Error template for a network/device path or one rooted without a drive letter.
        /// </summary>
        internal const string NetworkPathErrorFormat =
            "path '{0}' is a network (UNC) or device path (or is rooted without a drive letter), which " +
            "export_screenshot does not write to. Pass a local .png path (for example " +
            "'C:\\Users\\<user>\\Desktop\\graph.png'), or " + OmitPathHint;

        /// <summary>
        /// Error template for a relative path: the folder must be named in full.
        /// </summary>
        internal const string RelativePathErrorFormat =
            "path '{0}' is not an absolute path. Pass an absolute .png path (for example " +
            "'C:\\Users\\<user>\\Desktop\\graph.png'), or " + OmitPathHint;

        /// <summary>
        /// Warning prefix when the screenshot was written but an inline copy could
        /// not be encoded. The path is still in the result.
        /// </summary>
        internal const string InlineImageFailedWarningPrefix =
            "The screenshot was written, but the inline image could not be encoded: ";

        /// <summary>
        /// Validate maxDimension: 0 means full resolution, otherwise 64..16384.
        /// Returns null when valid.
        /// </summary>
        internal static string ValidateMaxDimension(int maxDimension)
        {
            // Zero is the only value below 64 that passes, because it means full resolution. For
            // example, 1 and 63 are rejected, and 64 and 16384 both pass.
            if (maxDimension != 0 && (maxDimension < MinMaxDimension || maxDimension > MaxMaxDimension))
                return MaxDimensionRangeError;

            // A null return means valid, and callers treat any non-null string as the error text.
            return null;
        }

        /// <summary>
        /// Validate the target. Returns null when valid.
        /// </summary>
        internal static string ValidateTarget(ScreenshotTarget target)
        {
            // Enum.IsDefined catches a cast integer that names no member. Without it, such a value
            // would reach the capture code and be treated as the canvas target.
            return Enum.IsDefined(typeof(ScreenshotTarget), target) ? null : InvalidTargetError;
        }

        /// <summary>
        /// True when the path starts with a separator: a network share (\\server\share),
        /// a device path (\\?\...) or a path rooted without a drive letter (\foo).
        /// </summary>
        internal static bool IsNetworkOrDevicePath(string path)
        {
            // Only the first character is checked, so "C:\x" passes and both "\\server" and "/tmp"
            // are refused. An empty or null path is not a network path.
            return !string.IsNullOrEmpty(path)
                && (path[0] == '\\' || path[0] == '/');
        }

        /// <summary>
        /// Collect the argument warnings for a request.
        /// </summary>
        internal static List<string> CollectArgumentWarnings(ScreenshotTarget target, bool zoomToFit)
        {
            // The list is always returned even when empty, because the caller copies it and later
            // adds encode failures to it.
            var warnings = new List<string>();
            if (zoomToFit && target == ScreenshotTarget.canvas)
                warnings.Add(ZoomToFitCanvasWarning);

            return warnings;
        }

        /// <summary>
        /// Longest side for the inline image returned to the model: at most 1568,
        /// and never above the caller's cap.
        /// </summary>
        internal static int ComputeInlineMaxDimension(int maxDimension)
        {
            // Zero means full resolution, so it maps to 1568. A caller cap below 1568 wins. For
            // example, 800 gives 800, 4000 gives 1568 and 0 gives 1568.
            return Math.Min(maxDimension > 0 ? maxDimension : InlineImageMaxDimension,
                InlineImageMaxDimension);
        }

        /// <summary>
        /// Folder screenshots fall back to for an unsaved graph, under %TEMP%.
        /// </summary>
        internal static string DefaultOutputDirectory
        {
            // The folder is not created here. TryEnsureDirectory creates it just before the
            // capture.
            get { return Path.Combine(Path.GetTempPath(), "DynamoMCP", "screenshots"); }
        }

        /// <summary>
        /// Where an omitted path lands: next to the saved graph file (like Dynamo's
        /// Export as Image), or into the temp folder when nothing usable is open.
        /// </summary>
        internal static (string Directory, string Name) ResolveDefaultLocation(
            string workspaceFileName, ScreenshotTarget target, DateTime now)
        {
            // A workspace file on a share or device path never sets the default location, so
            // nothing is probed or written there.
            if (!string.IsNullOrWhiteSpace(workspaceFileName)
                && !IsNetworkOrDevicePath(workspaceFileName))
            {
                try
                {
                    // GetFullPath can throw on a malformed name. The catch below turns that into
                    // the temp fallback instead of an error.
                    string directory = Path.GetDirectoryName(Path.GetFullPath(workspaceFileName));
                    string name = Path.GetFileNameWithoutExtension(workspaceFileName);

                    // The graph's folder must be local, existing and writable.
                    if (!string.IsNullOrEmpty(directory)
                        && !string.IsNullOrWhiteSpace(name)
                        && !IsNetworkOrDevicePath(directory)
                        && Directory.Exists(directory)
                        && IsWritable(directory))
                        return (directory, name + "_" + target + "_"
                            + now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));
                }
                // An invalid or over-long workspace path falls back to the temp folder.
                catch (Exception e) when (e is ArgumentException
                                          || e is NotSupportedException
                                          || e is PathTooLongException)
                {
                }
            }

            // The temp name includes milliseconds, so two quick captures of an unsaved graph do
            // not collide. The saved-graph name only has seconds and relies on the suffix loop in
            // TryResolveOutputPath.
            return (DefaultOutputDirectory,
                target + "-" + now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture));
        }

        /// <summary>True when a file can be created in the folder right now.</summary>
        internal static bool IsWritable(string folder)
        {
            // The probe file name is unique and uses DeleteOnClose, so a successful probe leaves
            // nothing behind in the graph folder.
            const string probePrefix = ".dynamomcp-write-probe-";
            try
            {
                string probe = Path.Combine(folder,
                    probePrefix + Guid.NewGuid().ToString("N") + ".tmp");
                // A buffer size of 1 is enough because nothing is written. Only creating the file
                // proves write access.
                using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                {
                }

                // Only IOException and UnauthorizedAccessException count as not writable. Any
                // other exception reaches the caller.
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Validate and resolve the output path. Returns false with an error when
        /// the path is unusable; on success resolvedPath holds the absolute file
        /// path to capture into.
        /// workspaceFileName, when given, places an omitted path next to the loaded
        /// graph rather than in the temp folder.
        /// </summary>
        internal static bool TryResolveOutputPath(
            string path, ScreenshotTarget target, bool overwrite, DateTime now,
            out string resolvedPath, out string error, string workspaceFileName = null)
        {
            // The out values are set first, so every early return leaves defined outputs.
            resolvedPath = string.Empty;
            error = null;

            // An omitted path never fails. It always resolves to a default location and skips the
            // overwrite check.
            if (string.IsNullOrWhiteSpace(path))
            {
                var (defaultDir, defaultName) = ResolveDefaultLocation(workspaceFileName, target, now);
                string fallback = Path.Combine(defaultDir, defaultName + ".png");

                // A taken name counts up rather than being reused.
                for (int suffix = 1; File.Exists(fallback) && suffix < 1000; suffix++)
                    fallback = Path.Combine(defaultDir, defaultName + "-" + suffix + ".png");

                // After 999 suffixes the last candidate is returned even if it exists. The capture
                // call then receives overwrite from the caller.
                resolvedPath = fallback;
                return true;
            }

            // Trim, unwrap quotes and expand environment variables before the checks.
            string normalized = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));

            // Refuse share/device paths before anything touches the file system.
            if (IsNetworkOrDevicePath(normalized))
            {
                // The error quotes the raw path the caller passed, not the expanded one.
                error = string.Format(CultureInfo.InvariantCulture,
                    NetworkPathErrorFormat, path);
                return false;
            }

            string folder;
            string name;
            try
            {
                // A bare name like "graph.png" gives an empty folder. A root like "C:\" gives
                // null. Both are caught by the next check.
                folder = Path.GetDirectoryName(normalized);
                name = Path.GetFileName(normalized);
            }
            catch (Exception e)
            {
                error = "path '" + path + "' is not a valid path: " + e.Message;
                return false;
            }

            // A bare file name has no folder to write into.
            if (string.IsNullOrWhiteSpace(folder))
            {
                error = "path '" + path + "' has no folder. Pass an absolute .png path (for example " +
                        "'C:\\Users\\<user>\\Desktop\\graph.png'), or " + OmitPathHint;
                return false;
            }

            // Trailing dots and spaces are trimmed because Windows drops them from file names. For
            // example, "shot.png. " becomes "shot.png".
            name = name.TrimEnd('.', ' ');
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "path '" + path + "' does not contain a file name.";
                return false;
            }

            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "path '" + path + "' contains characters that are not allowed in a file name.";
                return false;
            }

            // A name with no extension gets ".png" added. Any other extension is refused, with
            // case ignored, so ".PNG" is accepted.
            string extension = Path.GetExtension(name);
            if (extension.Length == 0)
            {
                name += ".png";
            }
            else if (!string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase))
            {
                error = "path must be a .png file (got '" + extension + "'). " +
                        "export_screenshot only writes PNG images.";
                return false;
            }

            string saveDir;
            string relReason;
            // This rejects a relative folder. Only the boolean result is used, and relReason is
            // dropped in favour of the fixed template.
            if (!WorkspaceExecutionInternals.TryResolveSaveDirectory(folder, out saveDir, out relReason))
            {
                error = string.Format(CultureInfo.InvariantCulture, RelativePathErrorFormat, path);
                return false;
            }

            string fullPath;
            try
            {
                // GetFullPath resolves ".." segments, so the checks below apply to the final
                // location, not the text the caller wrote.
                fullPath = Path.GetFullPath(Path.Combine(saveDir, name));
            }
            catch (Exception e)
            {
                error = "path '" + path + "' is not a valid path: " + e.Message;
                return false;
            }

            // Re-check the assembled path for share/device shapes.
            if (IsNetworkOrDevicePath(saveDir) || IsNetworkOrDevicePath(fullPath))
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    NetworkPathErrorFormat, path);
                return false;
            }

            // A folder at the target path cannot be written as a file.
            if (Directory.Exists(fullPath))
            {
                // Without this check, the capture would fail later with a less clear I/O error.
                error = "'" + fullPath + "' is a folder. Pass a .png file path.";
                return false;
            }

            // Refuse to overwrite silently.
            if (File.Exists(fullPath) && !overwrite)
            {
                // The existence check happens before capture. The overwrite flag is also passed on
                // to CaptureToFile in case a file appears in between.
                error = "A file already exists at '" + fullPath + "'. Pass overwrite: true " +
                        "to replace it, or choose another path.";
                return false;
            }

            resolvedPath = fullPath;
            return true;
        }

        /// <summary>
        /// Create the enclosing directory, turning an unprivileged location into a
        /// clean error response instead of an exception escaping the tool.
        /// </summary>
        internal static bool TryEnsureDirectory(string directory, out string error)
        {
            error = null;
            try
            {
                // CreateDirectory does nothing when the folder already exists. It can fail when
                // the location is read-only.
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (Exception e) when (e is UnauthorizedAccessException
                                      || e is IOException
                                      || e is NotSupportedException)
            {
                error = "Cannot write to '" + directory + "': " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Build the success message confirming where the file landed.
        /// </summary>
        internal static string BuildSuccessMessage(ExportScreenshotResult result)
        {
            // When the image was downscaled, the message gives both the output size and the render
            // size. Otherwise it gives one size.
            string capture = $"Captured {result.Target} to {result.Path} " +
                             $"({(result.Downscaled ? $"{result.Width}x{result.Height}, rendered at " +
                                                      $"{result.SourceWidth}x{result.SourceHeight} and downscaled" : $"{result.Width}x{result.Height}")}).";

            // An oversized canvas render covers the full graph extent, not the viewport.
            if (result.Target == "canvas" && Math.Max(result.SourceWidth, result.SourceHeight) > LargeRenderThreshold)
                capture += " The render is much larger than a typical screenshot because canvas exports render " +
                           "the full graph extent at 100% zoom, not the visible viewport; move stray nodes " +
                           "closer for a tighter image.";
            else if (result.Target == "background3d")
                capture += result.ZoomedToFit
                    ? " The 3D camera was zoomed to fit for the capture and then restored."
                    : " The 3D preview was captured at its current camera.";

            // The inline size is present only when encoding succeeded. Otherwise the caller is
            // told not to describe an image it never received.
            capture += result.InlineImageWidth is { } w && result.InlineImageHeight is { } h
                ? $" A {w}x{h} copy is returned inline."
                : ImageNotSeenNote;

            return capture;
        }

        /// <summary>
        /// Capture the canvas or the 3D preview into the resolved path and build the
        /// tool result, with an optional bounded inline copy of the image.
        /// </summary>
        internal static McpToolResult ExportScreenshotInternal(
            ScreenshotTarget target, string resolvedPath, int maxDimension,
            bool zoomToFit, bool includeImage, bool overwrite, IReadOnlyList<string> warnings)
        {
            string folder = Path.GetDirectoryName(resolvedPath);
            string ensureError;
            // The directory is created here rather than at resolution, so a rejected request never
            // leaves an empty folder behind.
            if (!TryEnsureDirectory(folder, out ensureError))
                return (string)new ExportScreenshotResponse(false, ensureError, null);

            WorkspaceImageSource source = target == ScreenshotTarget.background3d
                ? WorkspaceImageSource.Background3D
                : WorkspaceImageSource.Canvas;

            // Zoom to fit is passed only for the 3D preview. The canvas has no camera, and
            // CollectArgumentWarnings already warned about it.
            var options = new CaptureOptions(
                true,
                zoomToFit && source == WorkspaceImageSource.Background3D,
                false);

            WorkspaceImageCaptureResult capture = WorkspaceImageCapture.CaptureToFile(
                source, resolvedPath, maxDimension, options, overwrite);

            if (!capture.Success)
                return (string)new ExportScreenshotResponse(false,
                    capture.Error ?? "The screenshot could not be captured.", null);

            var captureResult = new ExportScreenshotResult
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

            // The list is copied so that the caller's read-only list is never changed.
            var finalWarnings = new List<string>(warnings);

            IReadOnlyList<McpImageContent> images = null;
            if (includeImage)
            {
                // The inline copy is read back from the written file at a size of at most 1568.
                // Any failure becomes a warning, and the result still reports success.
                try
                {
                    (byte[] data, int inlineWidth, int inlineHeight) = PngImageScaler.EncodeBounded(
                        captureResult.Path, ComputeInlineMaxDimension(maxDimension), flattenOnto: null);

                    images = new[] { McpImageContent.FromPng(data) };
                    captureResult.InlineImageWidth = inlineWidth;
                    captureResult.InlineImageHeight = inlineHeight;
                }
                catch (Exception e)
                {
                    // The file is already written; only the optional image copy failed.
                    finalWarnings.Add(InlineImageFailedWarningPrefix + e.Message);
                }
            }

            var response = new ExportScreenshotResponse(true, BuildSuccessMessage(captureResult), captureResult);
            // Warnings are put in the Errors list even though Success is true.
            response.Errors.AddRange(finalWarnings);

            return new McpToolResult((string)response, images);
        }

    }
}
