/*
 * Names the three connector fields: id, endpoints and endpointIdentifiers, numbered from zero.
 */
namespace Dynamo.MCP.Data.InputModels;

public enum ConnectorField
{
    id = 0,
    endpoints = 1,
    endpointIdentifiers = 2,
}
