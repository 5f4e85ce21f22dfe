/*
 * Names eight node catalog fields, from creationName at zero to source at seven.
 */
namespace Dynamo.MCP.Data.InputModels;

public enum NodeCatalogField
{
    creationName = 0,
    description = 1,
    parameters = 2,
    ports = 3,
    category = 4,
    fullName = 5,
    searchKeywords = 6,
    source = 7,
}
