/*
 * Three ways of writing a drop-down value, plus NotADropDown at zero.
 */
namespace Dynamo.MCP.Server.Common;

public enum DropDownWriteStrategy
{
    NotADropDown = 0,
    ValueKeyBareIndex = 1,
    ValueKeyComposite = 2,
    DirectSelectedIndex = 3,
}
