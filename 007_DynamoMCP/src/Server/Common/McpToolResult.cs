namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// What a tool call returns: the JSON text result every tool already produces, plus any
    /// pictures that rode along with it. The images are kept apart from the text so that a tool
    /// reporting failure can still hand over a screenshot of why, without the server having to
    /// inspect the JSON it returned.
    /// </summary>
    public sealed class McpToolResult
    {
        public McpToolResult(string text, IReadOnlyList<McpImageContent>? images = null)
        {
            this.Text = text;
            // Null is normalised to an empty array so consumers can enumerate Images without a
            // null check.
            this.Images = images ?? Array.Empty<McpImageContent>();
        }

        public string Text { get; }

        public IReadOnlyList<McpImageContent> Images { get; }

        /// <summary>
        /// This lets a tool return a plain string where an McpToolResult is expected; such a result
        /// carries no images.
        /// </summary>
        public static implicit operator McpToolResult(string text) => new McpToolResult(text);
    }
}
