using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// The stdio transport for MCP (JSON-RPC over line-delimited stdin/stdout).
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each message is one line of JSON in both directions.
    /// </para>
    /// <para>
    /// Requests run strictly one at a time, in stdin order, and responses arrive in that same
    /// order.
    /// </para>
    /// <para>
    /// EOF is the intended way to stop: the read loop ends.
    /// </para>
    /// </remarks>
    internal static class McpStdioTransport
    {
        /// <summary>
        /// Reads JSON-RPC messages from <paramref name="input"/>, hands each to
        /// <paramref name="handler"/>, and writes the returned reply to <paramref name="output"/>.
        /// </summary>
        /// <returns>The number of replies written, which tests use to prove a notification
        /// produced none.
        /// </returns>
        internal static async Task<int> RunAsync(
            TextReader input,
            TextWriter output,
            Func<string, string> handler,
            CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(input);
            ArgumentNullException.ThrowIfNull(output);
            ArgumentNullException.ThrowIfNull(handler);

            // This counts only lines actually written, not lines read.
            var replies = 0;
            while (!token.IsCancellationRequested)
            {
                // Cancelling the token ends a pending read with OperationCanceledException, which
                // propagates to the caller rather than returning a count.
                var line = await input.ReadLineAsync(token).ConfigureAwait(false);
                if (line == null)
                {
                    // EOF: the client closed stdin. This is the contract, not an error.
                    break;
                }

                // Blank lines never reach the handler.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // The handler runs before the notification check, so notifications still take
                // effect (for example a cancellation) even though their reply is discarded.
                var reply = handler(line);

                // Messages without an id or a method get no reply.
                if (IsNotification(line))
                {
                    continue;
                }

                // A null or empty reply writes nothing and is not counted.
                if (string.IsNullOrEmpty(reply))
                {
                    continue;
                }

                // One JSON message, one line: a multi-line reply would desync the reader.
                await output.WriteLineAsync(Compact(reply)).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false); // the client is blocked on these lines
                replies++;
            }

            return replies;
        }

        /// <summary>
        /// True for a JSON object that lacks an id or a method; such messages are not answered.
        /// </summary>
        internal static bool IsNotification(string message)
        {
            try
            {
                using var doc = JsonDocument.Parse(message);
                // Arrays and scalars are not notifications and get a reply. An object such as
                // {"method":"x"} without an id gets none. {"id":1,"method":"x"} is answered.
                return doc.RootElement.ValueKind == JsonValueKind.Object &&
                       (!doc.RootElement.TryGetProperty("id", out _) ||
                        !doc.RootElement.TryGetProperty("method", out _));
            }
            catch (JsonException)
            {
                // Unparseable input is answered (as a parse error), never swallowed.
                return false;
            }
        }

        internal static string Compact(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Serializing the root element writes no indentation, so pretty-printed JSON
                // collapses to one line.
                return JsonSerializer.Serialize(doc.RootElement);
            }
            catch (JsonException)
            {
                // Not JSON at all: still single-line, so the framing contract holds.
                return json.Replace("\r", " ").Replace("\n", " ");
            }
        }
    }
}
