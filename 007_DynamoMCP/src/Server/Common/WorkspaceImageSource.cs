/*
 * Two capture sources, canvas and background3d, numbered zero and one.
 */
namespace Dynamo.MCP.Server.Common;

internal enum WorkspaceImageSource
{
    Canvas = 0,
    Background3D = 1,
}
