using System;
using System.Text.Json;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// Stateless helpers for JSON-RPC 2.0 interop with System.Text.Json.
    /// </summary>
    internal static class JsonRpcHelpers
    {
        /// <summary>
        /// Reads a numeric JSON-RPC id as Int32 when it fits, otherwise as Int64.
        /// When the value has a fraction or exponent, or is too large for Int64,
        /// it falls back to the element's raw lexical form. Neither Int32 nor Int64
        /// can represent it, and the raw text round-trips back to valid JSON
        /// in either result envelope.
        /// </summary>
        internal static object ParseJsonRpcNumberId(JsonElement idProp)
        {
            if (idProp.ValueKind != JsonValueKind.Number)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(idProp),
                    idProp.ValueKind,
                    "ParseJsonRpcNumberId requires JsonValueKind.Number; other kinds "
                    + "would produce an invalid JSON-RPC id if passed through GetRawText().");
            }
            // Int32 is tried first so that ids fitting in 32 bits come back as a boxed int; trying
            // Int64 first would turn every id into a long.
            if (idProp.TryGetInt32(out int i32))
            {
                return i32;
            }
            // This fails for forms such as 1.5, 1e3 or 9223372036854775808.
            if (idProp.TryGetInt64(out long i64))
            {
                return i64;
            }
            return idProp.GetRawText();
        }

        /// <summary>
        /// Build a JSON-RPC 2.0 error response string using the default
        /// serializer options.
        /// </summary>
        internal static string CreateErrorResponse(object id, int code, string message)
        {
            var error = new
            {
                jsonrpc = "2.0",
                id = id,
                error = new { code        = code,
                               message     = message }
            };
            // The anonymous type's lowercase member names become the JSON keys as written, and a
            // null id is written as "id":null.
            return JsonSerializer.Serialize(error);
        }
    }
}
