/*
 * Kinds of node value; None, zero, is the enum's default value.
 */
namespace Dynamo.MCP.Server.Common;

public enum NodeValueKind
{
    None = 0,
    Dropdown = 1,
    Text = 2,
    Number = 3,
    Boolean = 4,
    Slider = 5,
    FilePath = 6,
    CodeBlock = 7,
    Python = 8,
    Color = 9,
    DateTime = 10,
}
