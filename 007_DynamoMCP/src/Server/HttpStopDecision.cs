namespace Dynamo.MCP.Server;

/// <summary>
/// What became of the loopback HTTP listener when a local wrapper reported the in-process
/// transport active (see <see cref="McpHttpPolicy.Decide"/>).
/// </summary>
internal enum HttpStopDecision
{
    /// <summary>The listener was running and is stopped.</summary>
    Stop,

    /// <summary>No listener was running.</summary>
    AlreadyOff,

    /// <summary>The user asked to keep HTTP on (DYNAMO_MCP_KEEP_HTTP).</summary>
    KeptByUser,

    /// <summary>The named-pipe transport is not running, so HTTP stays as the only transport.</summary>
    NoInProcessTransport,
}
