/*
 * Routes each capture step to the live Dynamo view: actions run through the player host's
 * RunAction, and preflight, prepare, restore and render go to DynamoViewImageInterop. Every member
 * is virtual, so a subclass can stand in for the UI, timing and sleeping. Live is the shared
 * default; IsAvailable is false without a player host, and RunAction then throws with the no-view
 * message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dynamo.MCP.Server.Common;

internal class WorkspaceImageCaptureBackend
{
    internal static WorkspaceImageCaptureBackend Live { get; } = new WorkspaceImageCaptureBackend();

    internal virtual bool IsAvailable => DynamoToolHelper.PlayerHost != null;

    internal virtual TimeSpan PhaseTimeout => WorkspaceImageCapture.PhaseTimeout;

    internal virtual Task<T> RunAction<T>(Func<T> action)
    {
        var host = DynamoToolHelper.PlayerHost
            ?? throw new InvalidOperationException(WorkspaceImageCapture.NoViewError);
        return host.RunAction(action, false);
    }

    internal virtual void Sleep(TimeSpan delay)
    {
        Thread.Sleep(delay);
    }

    internal virtual string Preflight(WorkspaceImageSource source)
    {
        return DynamoViewImageInterop.Preflight(source);
    }

    internal virtual (object Token, bool NeedsSettle, bool ZoomedToFit) Prepare(WorkspaceImageSource source, CaptureOptions options)
    {
        return DynamoViewImageInterop.Prepare(source, options);
    }

    internal virtual void Restore(object token)
    {
        DynamoViewImageInterop.Restore(token);
    }

    internal virtual string CaptureToPng(WorkspaceImageSource source, string path)
    {
        return DynamoViewImageInterop.CaptureToPng(source, path);
    }
}
