namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Hidden controls for a viewport capture.
    /// </summary>
    /// <param name="NormalizeCanvasZoom">Re-fit a 2D canvas to one zoom step (able to zoom IN too) before rasterising.</param>
    /// <param name="ZoomToFit3D">Instead fit the 3D scene to its geometry (the time-costly path).</param>
    /// <param name="ClearSelection">
    /// Empty the workspace selection before rasterising, so no node draws the Dynamo
    /// selection outline.
    /// </param>
    internal sealed record CaptureOptions(
        bool NormalizeCanvasZoom = true,
        bool ZoomToFit3D = false,
        bool ClearSelection = false);
}
