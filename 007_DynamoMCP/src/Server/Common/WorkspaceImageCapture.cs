/*
 * Captures the Dynamo canvas or the background 3D preview to a PNG in UI-thread phases run through
 * a backend: preflight and prepare the view, render once (twice for background3d), then restore
 * the view. Each phase waits at most the backend's PhaseTimeout, and a timed-out phase may still
 * run later, so a CaptureSession tells late callbacks the caller has given up and lets only one
 * side restore the view. The render goes to a temporary file, which is checked against the pixel
 * limit and then written bounded to the destination; the temporary file is deleted on the way out.
 */
using System;
using System.Globalization;
using System.IO;

namespace Dynamo.MCP.Server.Common;

internal static class WorkspaceImageCapture
{
    /// <summary>
    /// Messages returned in failed results; the two Format strings take a path, or a rounded-up
    /// width and height.
    /// </summary>
    internal const string NoViewError = "Image capture needs the Dynamo UI; this session has no Dynamo view (headless/CLI).";
    internal const string StartPageError = "Dynamo is showing its Home page; open or create a workspace before capturing.";
    internal const string NoWorkspaceError = "No workspace is open in Dynamo; there is nothing to capture.";
    internal const string EmptyWorkspaceError = "The workspace is empty; there is nothing on the canvas to capture.";
    internal const string Background3DUnavailableError = "The background 3D preview is off or unavailable (no GPU/Helix renderer); nothing to capture.";
    internal const string CanvasRenderFailedError = "Dynamo did not produce a canvas image. See the Dynamo console for details.";
    internal const string UiThreadTimeoutError = "Timed out waiting for Dynamo's UI thread (is a graph still running?). Try again once Dynamo is idle.";
    internal const string DestinationAppearedErrorFormat = "A file appeared at '{0}' while the image was being captured; it was not replaced. Pass overwrite: true to replace it, or choose another path.";
    internal const string CanvasTooLargeErrorFormat = "The graph is too large to render as one image (~{0}x{1} px at 100% zoom). Move stray nodes closer, or capture background3d.";
    /// <summary>
    /// Either side over 16000 or an area over 64 million pixels is too large; MaxCanvasPixels also
    /// bounds the rendered PNG below.
    /// </summary>
    internal const int MaxCanvasSide = 16000;
    internal const long MaxCanvasPixels = 64000000L;

    private const string RestoreFailedMessage = "Could not restore the view after image capture: ";

    /// <summary>
    /// Passed as the background for canvas images only; background3d passes null.
    /// </summary>
    internal static readonly (byte, byte, byte) CanvasBackground = (249, 249, 249);
    internal static readonly TimeSpan PhaseTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Waited after Prepare reports it needs to settle, and between the two background3d render
    /// passes.
    /// </summary>
    internal static readonly TimeSpan CanvasSettleDelay = TimeSpan.FromMilliseconds(700);
    internal static readonly TimeSpan Background3DSettleDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Returns null when the extent fits, else the too-large message. Example: 20000 x 100 fails on
    /// a side, 10000 x 8000 = 80 million fails on area, and 8000 x 8000 = 64 million passes because
    /// the checks are strictly greater.
    /// </summary>
    internal static string CheckCanvasExtent(double width, double height)
    {
        if (width > MaxCanvasSide || height > MaxCanvasSide || width * height > MaxCanvasPixels)
        {
            return string.Format(CultureInfo.InvariantCulture, CanvasTooLargeErrorFormat, Math.Ceiling(width), Math.Ceiling(height));
        }
        return null;
    }

    /// <summary>
    /// Uses the live Dynamo backend; the overload below accepts any backend.
    /// </summary>
    internal static WorkspaceImageCaptureResult CaptureToFile(WorkspaceImageSource source, string destinationPng, int maxDimension, CaptureOptions options, bool overwrite)
    {
        return CaptureToFile(source, destinationPng, maxDimension, options, overwrite, WorkspaceImageCaptureBackend.Live);
    }

    internal static WorkspaceImageCaptureResult CaptureToFile(WorkspaceImageSource source, string destinationPng, int maxDimension, CaptureOptions options, bool overwrite, WorkspaceImageCaptureBackend backend)
    {
        // Without a usable backend nothing else is attempted, not even the temporary folder.
        if (backend == null || !backend.IsAvailable)
        {
            return new WorkspaceImageCaptureResult(false, NoViewError);
        }

        options ??= new CaptureOptions(true, false, false);

        string tempPng;
        try
        {
            // A fresh GUID name keeps concurrent captures from sharing a file; a folder failure
            // returns before any UI-thread work.
            string captureFolder = Path.Combine(Path.GetTempPath(), "DynamoMCP", "capture");
            Directory.CreateDirectory(captureFolder);
            tempPng = Path.Combine(captureFolder, Guid.NewGuid().ToString("N") + ".png");
        }
        catch (Exception ex)
        {
            return new WorkspaceImageCaptureResult(false, "Cannot create the temporary capture folder: " + ex.Message);
        }

        // Read and written both by this thread and by the UI-thread lambdas below.
        var session = new CaptureSession();
        try
        {
            // Counts successful render passes: 1 for canvas, 2 for background3d when both succeed.
            int captureCount = 0;
            bool zoomedToFit = false;

            try
            {
                var prepared = RunOnUiThread(backend, () =>
                {
                    // The caller already timed out before this callback ran, so the view is left
                    // untouched.
                    if (session.IsAbandoned)
                    {
                        return ((string)null ?? UiThreadTimeoutError, false, false);
                    }

                    // Preflight runs before Prepare so nothing is changed when the view cannot be
                    // captured.
                    string preflightError = backend.Preflight(source);
                    if (preflightError != null)
                    {
                        return (preflightError, false, false);
                    }

                    var (token, needsSettle, zoomed) = backend.Prepare(source, options);
                    // The token is published before the abandonment check: if the caller gave up
                    // while Prepare ran, its finally may have found no token, so this side
                    // restores, and the claim keeps the two from both restoring.
                    session.PublishToken(token);
                    if (session.IsAbandoned)
                    {
                        RestoreIfUnclaimed(backend, session);
                    }
                    return ((string)null, needsSettle, zoomed);
                });

                // Item1 is an error, Item2 says the view needs to settle, Item3 says it was zoomed
                // to fit.
                if (prepared.Item1 != null)
                {
                    return new WorkspaceImageCaptureResult(false, prepared.Item1);
                }

                zoomedToFit = prepared.Item3;
                if (prepared.Item2)
                {
                    // Sleeps on the calling thread, leaving the UI thread free while the view
                    // settles.
                    backend.Sleep(source == WorkspaceImageSource.Canvas ? CanvasSettleDelay : Background3DSettleDelay);
                }

                // Both passes write the same temporary file, so only the last render is kept.
                int renderPasses = source == WorkspaceImageSource.Background3D ? 2 : 1;
                for (int pass = 0; pass < renderPasses; pass++)
                {
                    if (pass > 0)
                    {
                        backend.Sleep(Background3DSettleDelay);
                    }

                    bool isLastRender = pass == renderPasses - 1;
                    string renderError = RunOnUiThread(backend, () =>
                    {
                        // The caller gave up on this phase, so restore the view and skip
                        // rendering.
                        if (session.IsAbandoned)
                        {
                            RestoreIfUnclaimed(backend, session);
                            return UiThreadTimeoutError;
                        }

                        try
                        {
                            return backend.CaptureToPng(source, tempPng);
                        }
                        finally
                        {
                            // Restoring after the last pass, even when CaptureToPng throws, means
                            // the prepared view does not outlive the render.
                            if (isLastRender)
                            {
                                RestoreIfUnclaimed(backend, session);
                            }
                            // The caller's cleanup may already have run, so a file written this
                            // late is removed here.
                            if (session.IsAbandoned)
                            {
                                TryDelete(tempPng);
                            }
                        }
                    });

                    // An error from any pass stops the loop; the finally below still restores the
                    // view if no callback did.
                    if (renderError != null)
                    {
                        return new WorkspaceImageCaptureResult(false, renderError);
                    }
                    captureCount++;
                }
            }
            catch (TimeoutException)
            {
                return new WorkspaceImageCaptureResult(false, UiThreadTimeoutError);
            }
            catch (Exception ex)
            {
                // A fault inside the UI action arrives wrapped, so the inner exception gives the
                // real message.
                Exception cause = ex is AggregateException aggregate && aggregate.InnerException != null
                    ? aggregate.InnerException
                    : ex;
                return new WorkspaceImageCaptureResult(false, "Image capture failed: " + cause.Message);
            }
            finally
            {
                // Abandon comes first so any still-queued callback sees it; if no callback has
                // claimed the restore, it runs here. A stuck UI thread makes this restore time out
                // too, and that is logged, not thrown.
                session.Abandon();
                if (session.TryClaimRestore(out object restoreToken))
                {
                    try
                    {
                        RunOnUiThread(backend, () =>
                        {
                            backend.Restore(restoreToken);
                            return true;
                        });
                    }
                    catch (Exception ex)
                    {
                        DynamoToolHelper.DynamoConsoleLog(RestoreFailedMessage + ex.Message, true);
                    }
                }
            }

            try
            {
                var (renderedWidth, renderedHeight) = PngImageScaler.ReadSize(tempPng);
                // The long cast keeps the area from overflowing int: 50000 x 50000 is 2.5 billion.
                if ((long)renderedWidth * renderedHeight > MaxCanvasPixels)
                {
                    // The limit prints as 64 megapixels.
                    return new WorkspaceImageCaptureResult(false, $"Dynamo rendered a {renderedWidth}x{renderedHeight} px image, which is too large to process (limit {MaxCanvasPixels / 1000000} megapixels).");
                }

                (byte, byte, byte)? background = source == WorkspaceImageSource.Canvas ? CanvasBackground : null;

                // Returns the written size and the rendered size, both reported in the result.
                var (width, height, sourceWidth, sourceHeight) = PngImageScaler.WriteBounded(tempPng, destinationPng, maxDimension, background, overwrite);
                return new WorkspaceImageCaptureResult(true, null, destinationPng, width, height, sourceWidth, sourceHeight, captureCount, zoomedToFit);
            }
            catch (IOException) when (!overwrite && File.Exists(destinationPng))
            {
                return new WorkspaceImageCaptureResult(false, string.Format(CultureInfo.InvariantCulture, DestinationAppearedErrorFormat, destinationPng));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                return new WorkspaceImageCaptureResult(false, "Cannot write to '" + Path.GetDirectoryName(destinationPng) + "': " + ex.Message);
            }
            catch (Exception ex)
            {
                return new WorkspaceImageCaptureResult(false, "Failed to process the captured image: " + ex.Message);
            }
        }
        finally
        {
            // Runs on every path once the temporary name exists, including early error returns.
            TryDelete(tempPng);
        }
    }

    /// <summary>
    /// Restores only when this call wins the claim; failures are logged, not thrown, so the UI
    /// callback still returns normally.
    /// </summary>
    private static void RestoreIfUnclaimed(WorkspaceImageCaptureBackend backend, CaptureSession session)
    {
        if (!session.TryClaimRestore(out object token))
        {
            return;
        }

        try
        {
            backend.Restore(token);
        }
        catch (Exception ex)
        {
            DynamoToolHelper.DynamoConsoleLog(RestoreFailedMessage + ex.Message, true);
        }
    }

    /// <summary>
    /// On timeout throws TimeoutException while the queued action may still run later; a fault in
    /// the action surfaces as AggregateException.
    /// </summary>
    private static T RunOnUiThread<T>(WorkspaceImageCaptureBackend backend, Func<T> action)
    {
        var task = backend.RunAction(action);
        if (!task.Wait(backend.PhaseTimeout))
        {
            throw new TimeoutException();
        }
        return task.Result;
    }

    /// <summary>
    /// Errors are ignored, so a leftover temporary file never turns a capture into a failure.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
