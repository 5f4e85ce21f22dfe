/*
 * Two screenshot targets, canvas and background3d, numbered zero and one.
 */
namespace Dynamo.MCP.Data.InputModels;

public enum ScreenshotTarget
{
    canvas = 0,
    background3d = 1,
}
