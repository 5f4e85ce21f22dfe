namespace Dynamo.MCP.Server
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>
    /// Handles the control message a local wrapper sends after attaching, which
    /// decides whether the loopback HTTP listener stays running.
    /// </summary>
    internal static class McpTransportControl
    {
        /// <summary>
        /// The JSON-RPC method a local wrapper sends after attaching. It is not
        /// part of the MCP vocabulary.
        /// </summary>
        internal const string InProcessActiveMethod = "dynamo-mcp/inProcessActive";

        /// <summary>
        /// Answers the control message, stopping the HTTP listener when the
        /// decision calls for it.
        /// </summary>
        /// <param name="message">The raw JSON-RPC message.</param>
        /// <param name="stopHttp">
        /// Stops the HTTP listener if it is running, and returns the decision
        /// that was reached.
        /// </param>
        /// <param name="reply">The response to write back to the wrapper.</param>
        /// <returns>True when the message was the control message.</returns>
        internal static bool TryHandle(string message, Func<HttpStopDecision> stopHttp, out string reply)
        {
            // Reply stays empty whenever false is returned, and the message is left to the SDK.
            reply = string.Empty;

            // Cheap test first, so every other message is left to the SDK.
            if (message.IndexOf(InProcessActiveMethod, StringComparison.Ordinal) < 0)
            {
                return false;
            }

            JsonNode id;
            try
            {
                using JsonDocument document = JsonDocument.Parse(message);
                // The substring test also matches the name inside params or any string value. This
                // confirms it is the top-level method.
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("method", out JsonElement method) ||
                    method.ValueKind != JsonValueKind.String ||
                    method.GetString() != InProcessActiveMethod)
                {
                    return false;
                }

                // The id is parsed into a new node because the JsonDocument is disposed at the end
                // of the block. A missing id yields "id": null in the reply.
                id = document.RootElement.TryGetProperty("id", out JsonElement rawId)
                    ? JsonNode.Parse(rawId.GetRawText())
                    : null;
            }
            catch (JsonException)
            {
                // Malformed JSON is not this message, so it is passed on rather than answered.
                return false;
            }

            // Runs only after the method is confirmed, so a message that merely mentions the name
            // never stops the listener.
            HttpStopDecision decision = stopHttp();

            // httpStopped is true for Stop and AlreadyOff, since in both cases no listener is left
            // running. It is false for KeptByUser and NoInProcessTransport.
            JsonObject response = new JsonObject
            {
                ["jsonrpc"] = JsonRpcVersion,
                ["id"] = id,
                ["result"] = new JsonObject
                {
                    ["httpStopped"] = decision == HttpStopDecision.Stop || decision == HttpStopDecision.AlreadyOff,
                    ["decision"] = decision.ToString()
                }
            };

            reply = response.ToJsonString();
            return true;
        }

        private const string JsonRpcVersion = "2.0";
    }
}
