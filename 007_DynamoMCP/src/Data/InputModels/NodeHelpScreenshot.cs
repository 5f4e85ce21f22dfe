/*
 * Four screenshot choices: none, canvas, background3d, or both, numbered zero to three.
 */
namespace Dynamo.MCP.Data.InputModels;

public enum NodeHelpScreenshot
{
    none = 0,
    canvas = 1,
    background3d = 2,
    both = 3,
}
