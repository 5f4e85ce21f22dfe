namespace Dynamo.MCP.Server
{
    using System;

    /// <summary>
    /// Decides whether the loopback HTTP listener stays open. Isolated so the
    /// rule can be tested without a running Dynamo.
    /// </summary>
    internal static class McpHttpPolicy
    {
        /// <summary>
        /// Set to a truthy value to keep the loopback HTTP listener running
        /// when the in-process MCP transport starts; see
        /// <see cref="McpTransportControl"/>.
        /// </summary>
        internal const string KeepHttpEnvironmentVariable = "DYNAMO_MCP_KEEP_HTTP";

        /// <summary>True when the value means the HTTP listener is kept.</summary>
        internal static bool IsKeepHttpRequested(string value)
        {
            // Case and surrounding whitespace are ignored. " TRUE " and "On" keep the listener;
            // null, "", "2" or "y" do not.
            string trimmed = value?.Trim().ToLowerInvariant();
            return trimmed == "1" || trimmed == "true" || trimmed == "yes" || trimmed == "on";
        }

        /// <summary>The current process's environment setting.</summary>
        internal static bool IsKeepHttpRequestedFromProcess()
        {
            return IsKeepHttpRequested(Environment.GetEnvironmentVariable(KeepHttpEnvironmentVariable));
        }

        /// <summary>Decides what should happen to the HTTP listener.</summary>
        internal static HttpStopDecision Decide(bool keepHttpRequested, bool httpRunning, bool inProcessPipeRunning)
        {
            // Checked first, so a listener that is already off reports AlreadyOff even when
            // keeping was requested.
            if (!httpRunning)
            {
                return HttpStopDecision.AlreadyOff;
            }

            // The user's choice is final, even when the pipe is off.
            if (keepHttpRequested)
            {
                return HttpStopDecision.KeptByUser;
            }

            // With no in-process transport running, stopping HTTP would leave no transport, so the
            // listener stays.
            if (!inProcessPipeRunning)
            {
                return HttpStopDecision.NoInProcessTransport;
            }

            return HttpStopDecision.Stop;
        }
    }
}
