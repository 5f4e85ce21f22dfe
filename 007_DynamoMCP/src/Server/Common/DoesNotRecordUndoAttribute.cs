namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Marks a tool that is not read-only yet records nothing on the undo stack (selection, export,
/// save), so it runs without undo-group admission (see DynamoMcpServer.IsGuardedEdit).
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
internal sealed class DoesNotRecordUndoAttribute : Attribute
{
}
