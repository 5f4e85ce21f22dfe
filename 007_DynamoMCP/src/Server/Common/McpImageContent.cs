namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// One image returned inside a tool call's result envelope. The shape mirrors MCP's own image
    /// content block - base64 data plus a MIME type - but is declared here so the rest of the
    /// server is not coupled to the MCP SDK's types.
    /// </summary>
    public sealed record McpImageContent(string Data, string MimeType)
    {
        public const string PngMimeType = "image/png";

        /// <summary>
        /// Wrap PNG bytes as base64 image content.
        /// </summary>
        public static McpImageContent FromPng(byte[] png)
        {
            ArgumentNullException.ThrowIfNull(png);

            // Base64 adds four characters for every three bytes, so a 3000-byte PNG becomes 4000
            // characters of Data.
            return new McpImageContent(Convert.ToBase64String(png), PngMimeType);
        }
    }
}
