/*
 * Names six group fields, from id at zero to collapsed at five.
 */
namespace Dynamo.MCP.Data.InputModels;

public enum GroupField
{
    id = 0,
    name = 1,
    style = 2,
    nodeCount = 3,
    position = 4,
    collapsed = 5,
}
