using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputResponses;

/// <summary>
/// The envelope every tool returns: success, message and errors, written as JSON by
/// <see cref="ToString"/> (and by the conversion to string the tools return). Null values are
/// left out of the JSON.
/// </summary>
public class BaseResponse
{
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    /// <summary>
    /// Always written, empty when nothing failed.
    /// </summary>
    [JsonPropertyName("errors")]
    public List<string> Errors { get; set; } = new List<string>();

    /// <summary>
    /// Whether the graph has run since the edit; set by editing tools only and omitted elsewhere.
    /// </summary>
    [JsonPropertyName("runStatus")]
    public string RunStatus { get; set; }

    public BaseResponse(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    /// <summary>
    /// The response as JSON, with the properties of its runtime type.
    /// </summary>
    public override string ToString() => JsonSerializer.Serialize(this, GetType(), jsonOptions);

    public static implicit operator string(BaseResponse response) => response?.ToString();
}
