/*
 * Names four note fields: id, text, position and pin, numbered from zero.
 */
namespace Dynamo.MCP.Data.InputModels;

public enum NoteField
{
    id = 0,
    text = 1,
    position = 2,
    pin = 3,
}
