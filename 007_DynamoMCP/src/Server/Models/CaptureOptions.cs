namespace Dynamo.MCP.Server.Models;

/// <summary>
/// Switches for what a workspace capture normalizes before measuring.
/// </summary>
/// <param name="NormalizeCanvasZoom">
/// True renders at a normalized canvas zoom rather than whatever zoom the workspace
/// last had. On by default.
/// </param>
/// <param name="ZoomToFit3D">
/// True zooms the 3D view to fit before it is captured. Off by default.
/// </param>
/// <param name="ClearSelection">
/// True clears the selection before capture, since selected nodes are drawn differently.
/// Off by default.
/// </param>
internal sealed record CaptureOptions(
    bool NormalizeCanvasZoom = true,
    bool ZoomToFit3D = false,
    bool ClearSelection = false);
