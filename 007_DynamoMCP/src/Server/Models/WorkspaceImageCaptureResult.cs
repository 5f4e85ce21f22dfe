namespace Dynamo.MCP.Server.Models;

/// <summary>
/// What rendering one workspace to an image produced.
/// </summary>
/// <param name="Success">True when an image was rendered and handed back.</param>
/// <param name="Error">Why nothing was produced, or an accompanying note; null on a clean result.</param>
/// <param name="Path">Where the image was written, or null when nothing was written.</param>
/// <param name="Width">Pixel width of the written image.</param>
/// <param name="Height">Pixel height of the written image.</param>
/// <param name="SourceWidth">Width of the graph being captured; zero when not measured.</param>
/// <param name="SourceHeight">Height of the graph being captured; zero when not measured.</param>
/// <param name="CaptureCount">How many images were captured.</param>
/// <param name="ZoomedToFit">True when the view was zoomed to fit the graph before capture.</param>
internal sealed record WorkspaceImageCaptureResult(
    bool Success,
    string? Error,
    string? Path = null,
    int Width = 0,
    int Height = 0,
    int SourceWidth = 0,
    int SourceHeight = 0,
    int CaptureCount = 0,
    bool ZoomedToFit = false);
