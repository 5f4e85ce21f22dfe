/*
 * Holds the state shared between a capture caller and its UI-thread callbacks: an abandoned flag,
 * a published restore token and a one-time claim. TryClaimRestore succeeds only after a token is
 * published and only for the first caller, so the prepared view is restored at most once.
 */
using System.Threading;

namespace Dynamo.MCP.Server.Common;

internal sealed class CaptureSession
{
    private int abandoned;
    private object restoreToken;
    private int restoreClaimed;

    internal bool IsAbandoned => Volatile.Read(ref abandoned) != 0;

    internal bool RestoreClaimed => Volatile.Read(ref restoreClaimed) != 0;

    internal void Abandon()
    {
        Interlocked.Exchange(ref abandoned, 1);
    }

    internal void PublishToken(object token)
    {
        Interlocked.Exchange(ref restoreToken, token);
    }

    internal bool TryClaimRestore(out object token)
    {
        token = Volatile.Read(ref restoreToken);
        return token != null && Interlocked.CompareExchange(ref restoreClaimed, 1, 0) == 0;
    }
}
