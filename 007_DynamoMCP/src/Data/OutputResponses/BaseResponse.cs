using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputResponses;

/// <summary>
/// Generic response class that can hold any result type
/// </summary>
public class BaseResponse<T> : BaseResponse
{
    /// <summary>
    /// The result data, typically an array or list of objects
    /// </summary>
    [JsonPropertyName("result")]
    public T Result { get; set; }

    /// <summary>
    /// Creates a new response with the specified success status, message, and result
    /// </summary>
    /// <param name="success">Whether the operation was successful</param>
    /// <param name="message">A message describing the operation result</param>
    /// <param name="result">The result data</param>
    public BaseResponse(bool success, string message, T result = default)
        : base(success, message)
    {
        // Stores default(T) when no result is given, which is null for every reference result type
        // used here.
        Result = result;
    }
}
