namespace Dynamo.MCP.Server
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Where the port an MCP server is expected to serve from came from.
    /// </summary>
    internal enum McpPortSource
    {
        /// <summary>No override was given, so the existing scan is used.</summary>
        DefaultScan,

        /// <summary>Passed on Dynamo's command line.</summary>
        CommandLine,

        /// <summary>The DYNAMO_MCP_PORT environment variable.</summary>
        EnvironmentVariable
    }

    /// <summary>
    /// Result of resolving the MCP port for a server run: where it came from,
    /// the port to serve from when one was given, and, separately, anything an
    /// override was discarded for, so it can be reported later.
    /// </summary>
    /// <param name="Source">Where the port came from.</param>
    /// <param name="PinnedPort">
    /// The port to serve from, or null when there is no override and the server
    /// keeps scanning for a free port.
    /// </param>
    /// <param name="Warnings">Rejected overrides, in the order met.</param>
    internal sealed record McpPortResolution(
        McpPortSource Source,
        int? PinnedPort,
        IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// What the source is, as the words an operator typed it: the switch,
        /// the environment variable, or the default range.
        /// </summary>
        public string SourceDescription => Source switch
        {
            McpPortSource.CommandLine => McpPortResolver.CommandLineArgument,
            McpPortSource.EnvironmentVariable => McpPortResolver.EnvironmentVariableName,
            _ => "default range"
        };
    }

    /// <summary>
    /// Resolves an explicit port override for the MCP server.
    ///
    /// Isolated from the server itself because the resolution order (command
    /// line, then environment, then default) and the bounds check must not need
    /// a running Dynamo to be exercised.
    /// </summary>
    /// <remarks>
    /// Sources, in priority order:
    ///
    /// 1. The command line, as --dynamo-mcp-port &lt;number&gt; or
    ///    --dynamo-mcp-port=&lt;number&gt;.
    /// 2. DYNAMO_MCP_PORT.
    ///
    /// A rejected override falls through to the next source, and ultimately to
    /// the default range rather than to no server at all, and leaves a warning
    /// behind.
    /// </remarks>
    internal static class McpPortResolver
    {
        /// <summary>
        /// Bounds of the default scan, used only when no override parses.
        /// </summary>
        internal const int DefaultStartPort = 3962;
        internal const int DefaultEndPort = 4911;
        /// <summary>
        /// Overrides below 1024, the privileged port range, are rejected.
        /// </summary>
        internal const int MinPort = 1024;
        internal const int MaxPort = 65535;
        internal const string EnvironmentVariableName = "DYNAMO_MCP_PORT";
        internal const string CommandLineArgument = "--dynamo-mcp-port";

        /// <summary>
        /// GetCommandLineArgs includes the program path first. It never matches the switch.
        /// </summary>
        internal static McpPortResolution ResolveFromProcess()
        {
            return Resolve(
                Environment.GetCommandLineArgs(),
                Environment.GetEnvironmentVariable(EnvironmentVariableName));
        }

        /// <summary>
        /// Returns on the first override that parses, and warnings hold any rejected earlier. For
        /// example, "--dynamo-mcp-port abc" with DYNAMO_MCP_PORT=5000 gives EnvironmentVariable,
        /// 5000 and one warning. If both are bad, the result is DefaultScan with two warnings.
        /// </summary>
        internal static McpPortResolution Resolve(IReadOnlyList<string> args, string environmentValue)
        {
            List<string> warnings = new List<string>();

            if (TryFindArgumentValue(args, out string commandLineValue))
            {
                if (TryParsePort(commandLineValue, out int port))
                {
                    return new McpPortResolution(McpPortSource.CommandLine, port, warnings);
                }

                warnings.Add(InvalidValueWarning(CommandLineArgument, commandLineValue));
                // Deliberately falls through rather than failing: a malformed
                // override must not leave Dynamo with no MCP server.
            }

            // A blank environment value counts as unset and draws no warning, unlike a blank
            // command-line value.
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                if (TryParsePort(environmentValue, out int port))
                {
                    return new McpPortResolution(McpPortSource.EnvironmentVariable, port, warnings);
                }

                warnings.Add(InvalidValueWarning(EnvironmentVariableName, environmentValue));
            }

            return new McpPortResolution(McpPortSource.DefaultScan, null, warnings);
        }

        private static string InvalidValueWarning(string source, string value)
        {
            return $"Ignoring {source} value '{value}': expected a whole number between {MinPort} and {MaxPort}.";
        }

        /// <summary>
        /// Scans every argument, so the last occurrence wins. "--dynamo-mcp-port 5000
        /// --dynamo-mcp-port=6000" yields "6000". The switch name is matched case-insensitively.
        /// </summary>
        private static bool TryFindArgumentValue(IReadOnlyList<string> args, out string value)
        {
            value = null;
            if (args == null)
            {
                return false;
            }

            bool found = false;
            for (int index = 0; index < args.Count; index++)
            {
                string argument = args[index];
                if (argument == null)
                {
                    continue;
                }

                if (argument.Equals(CommandLineArgument, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    // A trailing switch with no value yields "", which fails to parse and leaves a
                    // warning rather than counting as no override.
                    value = index + 1 < args.Count ? args[index + 1] : string.Empty;
                    // Skips the value just consumed so it is not examined as a switch.
                    index++;
                }
                else if (argument.StartsWith(CommandLineArgument + "=", StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    value = argument.Substring(CommandLineArgument.Length + 1);
                }
            }

            return found;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, separators and hex. After the trim, " 5000 " parses,
        /// but "+5000", "5,000", "80" and "70000" are all rejected.
        /// </summary>
        private static bool TryParsePort(string value, out int port)
        {
            return int.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                && port >= MinPort
                && port <= MaxPort;
        }
    }
}
