/*
 * Four layout kinds, from PackageDocs at zero to Flat at three.
 */
namespace Dynamo.MCP.Server.Common;

internal enum NodeDocLayoutKind
{
    PackageDocs = 0,
    UserDefault = 1,
    CoreFallback = 2,
    Flat = 3,
}
