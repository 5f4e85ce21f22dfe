/*
 * Names eleven node fields, from id at zero to nodeValue at ten, including ports, lacing and
 * script content.
 */
namespace Dynamo.MCP.Data.InputModels;

public enum NodeField
{
    id = 0,
    position = 1,
    identifier = 2,
    nodeState = 3,
    nodeProperty = 4,
    inputPorts = 5,
    outputPorts = 6,
    currentLacingStrategy = 7,
    scriptContent = 8,
    engineName = 9,
    nodeValue = 10,
}
