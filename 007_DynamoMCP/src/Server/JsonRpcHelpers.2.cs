/*
 * Helpers for reading numeric JSON-RPC ids and serializing JSON-RPC 2.0 error replies.
 */
using System;
using System.Text.Json;

namespace Dynamo.MCP.Server
{
    internal static class JsonRpcHelpers
    {
        internal static object ParseJsonRpcNumberId(JsonElement idProp)
        {
            if (idProp.ValueKind != JsonValueKind.Number)
            {
                throw new ArgumentOutOfRangeException(nameof(idProp), idProp.ValueKind,
                    "ParseJsonRpcNumberId requires JsonValueKind.Number; other kinds would produce an invalid JSON-RPC id if passed through GetRawText().");
            }
            // Example: 7 returns int, 3000000000 returns long, and 1.5 returns the string "1.5".
            if (idProp.TryGetInt32(out int i))
            {
                return i;
            }
            if (idProp.TryGetInt64(out long l))
            {
                return l;
            }
            return idProp.GetRawText();
        }

        /// <summary>
        /// Serializes to {"jsonrpc":"2.0","id":...,"error":{"code":...,"message":...}}; a null id
        /// is written as null.
        /// </summary>
        internal static string CreateErrorResponse(object id, int code, string message)
        {
            var response = new
            {
                jsonrpc = "2.0",
                id = id,
                error = new { code, message }
            };
            return JsonSerializer.Serialize(response);
        }
    }
}
