namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// One port on a wire, identified both by the owning node's model GUID
    /// and by its current port index and port name.
    /// </summary>
    internal readonly record struct WireEnd(string NodeId, int PortIndex, string PortName);

    /// <summary>
    /// One in-canvas wire, identified by Dynamo ConnectorModel GUID.
    /// </summary>
    internal readonly record struct TouchingWire(
        string ConnectorId,
        WireEnd Source,
        WireEnd Target);

} // namespace Dynamo.MCP.Server.Common
