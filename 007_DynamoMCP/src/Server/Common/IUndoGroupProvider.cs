/*
 * Begin and End report success as bool; each reason property explains an unsupported or failed
 * case.
 */
namespace Dynamo.MCP.Server.Common;

internal interface IUndoGroupProvider
{
    bool IsSupported { get; }

    string UnsupportedReason { get; }

    bool Begin(string label);

    bool End();

    string EndFailureReason { get; }
}
