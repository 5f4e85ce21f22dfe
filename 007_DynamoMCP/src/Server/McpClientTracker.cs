namespace Dynamo.MCP.Server
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Dynamo.MCP.Server.Common;

    /// <summary>
    /// Connect, activity and disconnect accounting for MCP clients, so a
    /// Dynamo user can see from the log whether anything is connected and who.
    ///
    ///   * Connect: the first `initialize`, described from its client info.
    ///
    ///   * Active: any later request carrying a known session.
    ///
    ///   * Inactive: noted once a client's most recent request is older
    ///     than the inactivity limit. Checked when the server next sees any
    ///     request and from a slow timer, so a quiet server notices too. This
    ///     is a heuristic, not a disconnect: the client may have closed, or
    ///     may simply be idle. Activity after that note reverses it with an
    ///     `active again` line.
    ///
    ///   * Disconnect: when a client ends its session, and when the server
    ///     stops, which disconnects every client still tracked.
    ///
    /// Changes of the token environment and of the validation outcome are
    /// logged once per change.
    /// </summary>
    internal static class McpClientTracker
    {
        /// <summary>
        /// Limits how many characters of a client's version or the protocol version reach a log
        /// line.
        /// </summary>
        private const int MaxVersionLength = 50;

        internal static void OnInitialize(string sessionId, string clientName, string clientVersion, string protocolVersion)
        {
            // Built before taking the lock, so sanitizing runs outside it.
            string description = DescribeClient(clientName, clientVersion, sessionId);

            lock (gate)
            {
                // A repeated initialize for the same session replaces its entry. That clears
                // Inactive and resets the last-seen time, and no disconnect line is written.
                clients[sessionId] = new ClientState
                {
                    Description = description,
                    LastSeenTicks = Environment.TickCount64,
                    LastSeenUtc = DateTime.UtcNow
                };
                // Started under the lock so it cannot interleave with CheckInactivity stopping the
                // timer when the table empties.
                EnsureInactivityTimer();
            }

            string version = string.IsNullOrWhiteSpace(protocolVersion)
                ? "(not given)"
                : McpActivityLog.CleanForLog(protocolVersion, MaxVersionLength);
            // Written after the lock is released, as every sink call here is, so a slow sink never
            // blocks other requests.
            DynamoLogSink("Client connected: " + description + ", protocol " + version);
        }

        /// <summary>
        /// A request arrived carrying a session, so the client is marked
        /// active again and, when it had been idle, that is logged. A request
        /// that names an unknown session is still activity, so it is counted;
        /// the client is then reported as connected, since "active again"
        /// must never be the first thing Dynamo hears of it.
        /// </summary>
        internal static void NotifyActivity(string clientId)
        {
            // Null and blank ids share the empty-string key, so all requests without a session
            // count as one client.
            string key = clientId?.Trim() ?? string.Empty;
            List<string> lines = new List<string>();

            lock (gate)
            {
                // Settle any due notices before this client's own change, so
                // their order in the log matches when they happened.
                CollectInactive(lines, key);

                if (!clients.TryGetValue(key, out ClientState state))
                {
                    state = new ClientState
                    {
                        Description = DescribeClient(null, null, clientId)
                    };
                    clients[key] = state;
                    lines.Add("Client connected: " + state.Description + " (no initialize seen since the server started)");
                }
                else if (state.Inactive)
                {
                    lines.Add("Client active again: " + state.Description);
                }

                // Runs for new and known clients alike, so an entry created for an unknown session
                // starts its inactivity window now.
                state.Inactive = false;
                state.LastSeenTicks = Environment.TickCount64;
                state.LastSeenUtc = DateTime.UtcNow;
                EnsureInactivityTimer();
            }

            foreach (string line in lines)
            {
                DynamoLogSink(line);
            }
        }

        /// <summary>The client ended its MCP session: the streamable HTTP disconnect.</summary>
        internal static void OnSessionEnded(string sessionId)
        {
            string description;
            lock (gate)
            {
                // An unknown session still gets a disconnect line, described from its id alone.
                // Remove is then a no-op.
                description = clients.TryGetValue(sessionId, out ClientState state)
                    ? state.Description
                    : DescribeClient(null, null, sessionId);
                clients.Remove(sessionId);
            }

            DynamoLogSink("Client disconnected: " + description + " ended its session");
        }

        /// <summary>
        /// The Autodesk environment that issued the token a request was
        /// authorized with. Logged once per change, not per request.
        /// </summary>
        internal static void OnAuthorized(string environment)
        {
            lock (gate)
            {
                // Ordinal comparison, so only an exact change of text is logged. A null
                // environment on the first call matches the initial null and is not logged.
                if (string.Equals(lastEnvironment, environment, StringComparison.Ordinal))
                {
                    return;
                }
                lastEnvironment = environment;
            }
            DynamoLogSink("Request authorized; Autodesk token environment: " + environment);
        }

        /// <summary>
        /// The outcome of a successful token validation. Logged once per
        /// distinct outcome, so a line is added only when it changes.
        /// </summary>
        internal static void OnValidated(string description)
        {
            lock (gate)
            {
                if (string.Equals(lastValidation, description, StringComparison.Ordinal))
                {
                    return;
                }
                lastValidation = description;
            }
            DynamoLogSink(description);
        }

        /// <summary>Called when the HTTP listener stops, whatever the reason.</summary>
        internal static void OnServerStopped(bool writeToDynamoLog)
        {
            List<string> lines = new List<string>();
            lock (gate)
            {
                foreach (ClientState state in clients.Values)
                {
                    // "u" renders LastSeenUtc in the sortable UTC form ending in Z, matching the
                    // inactivity notes.
                    lines.Add(state.Inactive
                        ? "Client disconnected: " + state.Description + ", server stopped; it had been inactive since its last request " + state.LastSeenUtc.ToString("u")
                        : $"Client disconnected: {state.Description}, server stopped (last request {state.LastSeenUtc.ToString("u")})");
                }
                clients.Clear();
                // Clearing these means the first request after a restart logs its environment and
                // validation outcome again.
                lastEnvironment = null;
                lastValidation = null;
                // Stopped here so a stopped server is not woken every interval.
                StopInactivityTimer();
            }

            foreach (string line in lines)
            {
                // When false, the lines go only to the activity log, and the Dynamo log is not
                // touched.
                if (writeToDynamoLog)
                {
                    DynamoLogSink(line);
                }
                else
                {
                    McpActivityLog.Write(line);
                }
            }
        }

        /// <summary>
        /// Clears the same state as OnServerStopped but writes no disconnect lines.
        /// </summary>
        internal static void Reset()
        {
            lock (gate)
            {
                clients.Clear();
                lastEnvironment = null;
                lastValidation = null;
                StopInactivityTimer();
            }
        }

        /// <summary>
        /// How often the timer checks for inactive clients. Settable so a
        /// test can use a shorter period.
        /// </summary>
        internal static TimeSpan InactivityCheckInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How long an inactive client stays listed before it is dropped from
        /// the table.
        /// </summary>
        internal static TimeSpan ForgetInactiveAfter { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Where lines meant for the Dynamo log are written. Replaceable.
        /// </summary>
        internal static Action<string> DynamoLogSink { get; set; } = DynamoToolHelper.DynamoFileLog;

        private static void EnsureInactivityTimer()
        {
            // Created only once. InactivityCheckInterval is read at creation, so a later change to
            // it applies only after the timer has been stopped and recreated.
            inactivityTimer ??= new Timer(
                state =>
                {
                    // Runs on a pool thread, concurrently with requests. CheckInactivity takes the
                    // gate itself.
                    CheckInactivity();
                },
                null,
                InactivityCheckInterval,
                InactivityCheckInterval);
        }

        /// <summary>
        /// Notes inactive clients and forgets long-inactive ones. Run from a
        /// slow timer, so an idle server still notices, and the timer is
        /// dropped when nothing is tracked so it does not wake a finished server.
        /// </summary>
        internal static void CheckInactivity()
        {
            try
            {
                List<string> lines = new List<string>();
                lock (gate)
                {
                    // A null exceptKey skips no client, since no request is being handled.
                    CollectInactive(lines, null);
                    // An empty table stops the timer. The next connect or activity starts a new
                    // one.
                    if (clients.Count == 0)
                    {
                        StopInactivityTimer();
                    }
                }

                foreach (string line in lines)
                {
                    DynamoLogSink(line);
                }
            }
            catch (Exception)
            {
                // Never let the housekeeping bring down Dynamo; the next
                // check keeps trying.
            }
        }

        /// <summary>
        /// Marks inactive any client whose last request is older than the
        /// inactivity limit, appending its note to lines; and forgets any
        /// inactive client whose last request is older than ForgetInactiveAfter.
        /// The client named by exceptKey is skipped.
        /// </summary>
        private static void CollectInactive(List<string> lines, string exceptKey)
        {
            // The inactivity window comes from UndoGroupScope.OwnerInactivityLimit, not from a
            // setting of this class.
            long window = (long)UndoGroupScope.OwnerInactivityLimit.TotalMilliseconds;
            long forget = (long)ForgetInactiveAfter.TotalMilliseconds;
            // TickCount64 is monotonic and ignores wall-clock changes, so elapsed times use it.
            // LastSeenUtc is only for display.
            long now = Environment.TickCount64;
            List<string> forgotten = new List<string>();

            foreach (KeyValuePair<string, ClientState> entry in clients)
            {
                ClientState state = entry.Value;
                if (entry.Key == exceptKey)
                {
                    continue;
                }
                // An inactive client is never noted twice; it can only be forgotten. Forgetting
                // counts from its last request, not from when it was marked. With the default 30
                // minutes, a client last seen 30 minutes ago is dropped at the next check.
                if (state.Inactive)
                {
                    if (now - state.LastSeenTicks >= forget)
                    {
                        forgotten.Add(entry.Key);
                    }
                    continue;
                }
                // The note prints minutes with "0.#". A 90-second limit shows "1.5 minute(s)" and
                // a 5-minute limit shows "5 minute(s)".
                if (now - state.LastSeenTicks >= window)
                {
                    state.Inactive = true;
                    lines.Add($"Client inactive: {state.Description} sent no request for {UndoGroupScope.OwnerInactivityLimit.TotalMinutes:0.#} minute(s) (last request {state.LastSeenUtc.ToString("u")}); it may have closed");
                }
            }

            foreach (string key in forgotten)
            {
                clients.Remove(key);
            }
        }

        private static void StopInactivityTimer()
        {
            inactivityTimer?.Dispose();
            inactivityTimer = null;
        }

        private static string DescribeClient(string clientName, string clientVersion, string sessionId)
        {
            // Sanitized as well as quoted: a client chooses its own name, and
            // could otherwise spoof a line in the log.
            string name = string.IsNullOrWhiteSpace(clientName)
                ? "unknown client"
                : "'" + McpActivityLog.CleanForLog(clientName, 128) + "'";

            // Sanitized too, but at the version's own bound.
            string version = string.IsNullOrWhiteSpace(clientVersion)
                ? string.Empty
                : " v" + McpActivityLog.CleanForLog(clientVersion, MaxVersionLength);

            // The session id goes through DescribeClientId rather than being printed raw.
            return $"{name}{version} (session {McpActivityLog.DescribeClientId(sessionId)})";
        }

        /// <summary>
        /// Every field is read and written only under gate.
        /// </summary>
        private sealed class ClientState
        {
            public long LastSeenTicks { get; set; }
            public DateTime LastSeenUtc { get; set; }
            public bool Inactive { get; set; }

            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// Guards clients, lastEnvironment, lastValidation and inactivityTimer.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Ordinal, so session ids that differ only in case are separate clients.
        /// </summary>
        private static readonly Dictionary<string, ClientState> clients = new Dictionary<string, ClientState>(StringComparer.Ordinal);

        private static string lastEnvironment;
        private static string lastValidation;
        private static Timer inactivityTimer;
    }
}
