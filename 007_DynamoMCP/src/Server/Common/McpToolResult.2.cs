namespace Dynamo.MCP.Server.Common;

/// <summary>
/// The result of an MCP tool call: a text response plus zero or more images, both of which an MCP
/// client may render. User-facing tools return this so a captured image reaches the agent - text
/// alone would make an image useless.
/// </summary>
public sealed class McpToolResult
{
    public McpToolResult(string text, IReadOnlyList<McpImageContent>? images = null)
    {
        Text = text;
        // A null image list becomes empty, so Images is never null for consumers.
        Images = images ?? [];
    }

    /// <summary>The tool's text output (the JSON payload for JSON-returning tools).</summary>
    public string Text { get; }

    /// <summary>Images returned alongside the text; empty for text-only results.</summary>
    public IReadOnlyList<McpImageContent> Images { get; }

    /// <summary>A text-only result - lets a tool return a plain string where no image is needed.</summary>
    public static implicit operator McpToolResult(string text) => new(text);
}

/// <summary>
/// An image carried by a tool result, expressed in the MCP image-content shape: base64 data plus a
/// MIME type. Kept independent of the MCP SDK types so any tool can produce one.
/// </summary>
public sealed record McpImageContent(string Data, string MimeType)
{
    public const string PngMimeType = "image/png";

    /// <summary>Encodes PNG bytes into image content.</summary>
    public static McpImageContent FromPng(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        // The MCP image shape carries base64 text, not raw bytes; an empty array gives empty Data.
        return new McpImageContent(Convert.ToBase64String(png), PngMimeType);
    }
}
