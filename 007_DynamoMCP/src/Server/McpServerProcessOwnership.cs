using System;
using System.Threading;

namespace Dynamo.MCP.Server;

/// <summary>
/// The process-wide claim the MCP Server acquires before touching any shared state.
///
/// More than one component in a process may try to initialize the MCP Server, and the same
/// component may be asked to initialize more than once. This guard honours the FIRST caller;
/// later callers return before touching anything. The claim is a named OS semaphore held
/// for the life of a successful Initialize.
/// </summary>
internal static class McpServerProcessOwnership
{
    private static readonly object gate = new object();
    private static Semaphore? claim;

    /// <summary>
    /// Process-qualified rather than machine-qualified: a machine-wide name would introduce
    /// cross-process coupling between unrelated Dynamo sessions.
    /// </summary>
    internal static string ClaimName => $"Local\\Autodesk.DynamoMcpServer.{Environment.ProcessId}";

    internal static bool IsClaimHeld
    {
        get
        {
            lock (gate)
            {
                return claim != null;
            }
        }
    }

    /// <summary>
    /// Claims this process's MCP Server. Returns false when the other component already holds it.
    /// </summary>
    internal static bool TryClaim()
    {
        lock (gate)
        {
            // A repeat claim from within this process counts as success, which makes TryClaim
            // idempotent.
            if (claim != null)
            {
                return true;
            }

            Semaphore? taken = null;
            try
            {
                // The semaphore starts with a count of 1, so the first WaitOne(0) gets it and any
                // later holder of the same name fails at once.
                taken = new Semaphore(1, 1, ClaimName, out _);
                if (!taken.WaitOne(0))
                {
                    taken.Dispose();
                    return false;
                }

                claim = taken;
                return true;
            }
            catch (Exception)
            {
                // A failure to create or wait on the semaphore is reported as claimed while claim
                // stays null, so initialization goes on without a guard.
                taken?.Dispose();
                claim = null;
                return true;
            }
        }
    }

    /// <summary>
    /// Releases this process's MCP Server claim.
    /// </summary>
    internal static void Release()
    {
        lock (gate)
        {
            if (claim == null)
            {
                return;
            }

            try
            {
                // Release can throw if the count is already at its maximum. That case is ignored
                // so that Dispose and clearing the claim still happen.
                claim.Release();
            }
            catch (Exception)
            {
            }

            claim.Dispose();
            claim = null;
        }
    }
}
