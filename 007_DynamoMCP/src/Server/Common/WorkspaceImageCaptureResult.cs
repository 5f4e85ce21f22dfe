/*
 * Capture outcome; failures here set only Success and Error, leaving the defaults.
 */
namespace Dynamo.MCP.Server.Common;

internal sealed record WorkspaceImageCaptureResult(
    bool Success,
    string Error,
    string Path = null,
    int Width = 0,
    int Height = 0,
    int SourceWidth = 0,
    int SourceHeight = 0,
    int CaptureCount = 0,
    bool ZoomedToFit = false);
