namespace Dynamo.MCP.Server
{
    using System;
    using System.Security.Cryptography;
    using System.Threading;

    /// <summary>
    /// Carries a client's identity (its Mcp-Session-Id) to the tool handlers
    /// as ambient state. The ModelContextProtocol SDK does not expose the
    /// underlying HttpContext to a tool method.
    ///
    /// AsyncLocal is used so the value follows the logical call across
    /// awaits and thread switches.
    /// </summary>
    internal static class McpClientContext
    {
        /// <summary>
        /// The client for the current logical call. Null outside a request.
        /// Blank values are stored as null, and other values are trimmed.
        /// </summary>
        internal static string CurrentClientId
        {
            get => currentClientId.Value;
            // Normalizing on write means readers only need a null check. "  abc " is stored as
            // "abc"; "" or whitespace is stored as null.
            set => currentClientId.Value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// The header a streamable HTTP client uses to identify its session,
        /// per the MCP specification.
        /// </summary>
        internal const string SessionIdHeader = "Mcp-Session-Id";

        /// <summary>
        /// Returns a fresh, unguessable session identifier: 32 bytes from the
        /// system CSPRNG, rendered as uppercase hex.
        ///
        /// The MCP specification requires the identifier to consist only of
        /// visible ASCII (0x21-0x7E), which hex digits satisfy.
        /// </summary>
        internal static string NewSessionId()
        {
            // 32 bytes render as 64 hex characters, so every session id is exactly 64 characters
            // long and uses only 0-9 and A-F.
            byte[] bytes = RandomNumberGenerator.GetBytes(32);
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Each async flow has its own value. A value set inside an awaited async method does not
        /// flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<string> currentClientId = new AsyncLocal<string>();
    }
}
