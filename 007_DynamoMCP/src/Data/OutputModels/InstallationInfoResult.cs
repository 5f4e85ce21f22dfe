/*
 * Two sealed JSON models report installation details: core and host versions, host name, a state
 * string, and nested release information with a notes URL and a version.
 */
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public sealed class InstallationInfoResult
{
    [JsonPropertyName("coreVersion")]
    public string? CoreVersion { get; set; }

    [JsonPropertyName("hostName")]
    public string HostName { get; set; } = string.Empty;

    [JsonPropertyName("hostVersion")]
    public string? HostVersion { get; set; }

    [JsonPropertyName("dynamoState")]
    public string DynamoState { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a new instance, so the nested object is present unless a caller replaces it.
    /// </summary>
    [JsonPropertyName("releaseInfo")]
    public ReleaseInfo ReleaseInfo { get; set; } = new ReleaseInfo();
}

public sealed class ReleaseInfo
{
    [JsonPropertyName("releaseNotesUrl")]
    public string ReleaseNotesUrl { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string? Version { get; set; }
}
