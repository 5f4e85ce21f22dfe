using System.Diagnostics.CodeAnalysis;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// An in-memory, bounded cache of graph documents produced by <c>GetGraphJsonSnapshot</c>.
    /// <para>
    /// A snapshot is a full-fidelity, content-addressed handle to a graph document. A large graph's
    /// document does not fit comfortably in one tool response, so the snapshot is split into pages,
    /// and an MCP client fetches one slice at a time with <c>GetGraphJsonSnapshotPage</c>. Keeping
    /// the document in the server process lets that read operate on it in place, instead of first
    /// pulling the entire document back over MCP.
    /// </para>
    /// <para>
    /// The cache is bounded two ways. By entry count, so a client that keeps asking for snapshots
    /// without paging them cannot grow server memory without limit: adding an entry once the
    /// capacity is reached discards the least recently used one. And by idle time, so an
    /// abandoned document is not held while the server keeps serving other requests.
    /// </para>
    /// <para>
    /// All public operations are thread safe. The document is confined to this namespace's internal
    /// boundary: a snapshot contains the complete serialised workspace, which is not a reasonable
    /// thing to put on <c>McpToolResult</c> or <c>McpServerContext</c>.
    /// </para>
    /// </summary>
    internal sealed class GraphJsonSnapshotCache
    {
        /// <summary>
        /// How many snapshots the cache holds. A client initiates one snapshot at a time and then
        /// pages through it before asking for the next, so this only needs to cover the snapshot
        /// being read plus a little concurrency; it is not a per-client quota.
        /// </summary>
        internal const int DefaultCapacity = 4;

        /// <summary>
        /// How long a snapshot may go unused before it is discarded. A client that has finished a
        /// two-page document never fetches page three; this keeps such a document from holding
        /// memory indefinitely. The window is refreshed on every <see cref="Add"/> and
        /// <see cref="TryGet"/>, so a snapshot being paged through is not subject to it.
        /// </summary>
        internal static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The default clock is Environment.TickCount64, which counts milliseconds since boot and
        /// does not follow wall-clock changes, so adjusting the system time cannot expire or revive
        /// an entry. A caller may supply its own clock.
        /// </summary>
        private readonly Func<long> clockMilliseconds;
        private readonly object gate = new object();
        private readonly Dictionary<Guid, Entry> entries = new Dictionary<Guid, Entry>();

        internal GraphJsonSnapshotCache(int capacity, TimeSpan idleTimeout, Func<long>? clockMilliseconds = null)
        {
            // A capacity below one is rejected because the eviction loop in Add would never end:
            // with no entries left, the count would still be at least the capacity.
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            // A zero or negative timeout would make every entry count as expired on the very next
            // call, since idle time is never below it.
            if (idleTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(idleTimeout));
            }

            this.Capacity = capacity;
            this.IdleTimeout = idleTimeout;
            this.clockMilliseconds = clockMilliseconds ?? (() => Environment.TickCount64);
        }

        internal GraphJsonSnapshotCache()
            : this(DefaultCapacity, DefaultIdleTimeout)
        {
        }

        internal int Capacity { get; }

        internal TimeSpan IdleTimeout { get; }

        /// <summary>
        /// The number of snapshots currently held. Expired snapshots are evicted first, so this
        /// reports what a client could still page through.
        /// </summary>
        internal int Count
        {
            get
            {
                lock (this.gate)
                {
                    this.RemoveExpired(this.clockMilliseconds());
                    return this.entries.Count;
                }
            }
        }

        /// <summary>
        /// Cache a serialised document under a fresh identifier and return its snapshot. If the
        /// cache is at capacity the least recently used snapshot is discarded to make room.
        /// </summary>
        internal GraphJsonSnapshot Add(string json, IReadOnlyList<int> pageStarts, string workspaceName, string? fileName)
        {
            ArgumentNullException.ThrowIfNull(json);
            ArgumentNullException.ThrowIfNull(pageStarts);

            if (pageStarts.Count == 0)
            {
                throw new ArgumentException("A snapshot has at least one page.", nameof(pageStarts));
            }

            var snapshot = new GraphJsonSnapshot(Guid.NewGuid(), json, pageStarts, workspaceName, fileName);

            lock (this.gate)
            {
                var now = this.clockMilliseconds();
                // Expired entries are dropped before the capacity check, so a live snapshot is
                // evicted only when the stale ones are not enough to make room.
                this.RemoveExpired(now);

                // Once the count reaches Capacity, the least recently used entry is removed before
                // inserting. For example, with Capacity 4 and four live entries, the oldest goes
                // and the count stays at 4.
                while (this.entries.Count >= this.Capacity)
                {
                    this.RemoveLeastRecentlyUsed();
                }

                this.entries[snapshot.Id] = new Entry(snapshot, now);
            }

            return snapshot;
        }

        /// <summary>
        /// Look up a snapshot and, on a hit, mark it the most recently used. A miss means the
        /// snapshot was idle-expired or evicted, and the client must start over by calling
        /// <c>GetGraphJsonSnapshot</c> again rather than paging a stale identifier.
        /// </summary>
        internal bool TryGet(Guid id, [NotNullWhen(true)] out GraphJsonSnapshot? snapshot)
        {
            lock (this.gate)
            {
                var now = this.clockMilliseconds();
                // Expiring before the lookup makes a snapshot idle past the timeout a miss, even
                // though it was still in the dictionary.
                this.RemoveExpired(now);

                if (this.entries.TryGetValue(id, out var entry))
                {
                    // Refreshing the timestamp serves both limits at once: it restarts the idle
                    // window and makes this the most recently used entry for eviction.
                    entry.LastUsedMilliseconds = now;
                    snapshot = entry.Snapshot;
                    return true;
                }
            }

            snapshot = null;
            return false;
        }

        private void RemoveExpired(long now)
        {
            // The cast drops fractional milliseconds. The default of 10 minutes gives 600000, and
            // an entry expires when it has been idle for exactly that long or longer.
            var limitMs = (long)this.IdleTimeout.TotalMilliseconds;
            // Removal is deferred to a second pass because a dictionary cannot be modified while
            // it is being enumerated. The list is only allocated when something has expired.
            List<Guid>? expired = null;
            foreach (var (id, entry) in this.entries)
            {
                if (now - entry.LastUsedMilliseconds >= limitMs)
                {
                    (expired ??= new List<Guid>()).Add(id);
                }
            }

            if (expired == null)
            {
                return;
            }

            foreach (var id in expired)
            {
                this.entries.Remove(id);
            }
        }

        private void RemoveLeastRecentlyUsed()
        {
            // This is only called while the count is at least Capacity, which is at least one, so
            // the dictionary is never empty here. The scan is linear over at most Capacity
            // entries.
            var oldest = this.entries.MinBy(kvp => kvp.Value.LastUsedMilliseconds);
            this.entries.Remove(oldest.Key);
        }

        /// <summary>
        /// Entry is a class so that TryGet can update LastUsedMilliseconds through the reference
        /// returned by TryGetValue. A struct would only update a copy.
        /// </summary>
        private sealed class Entry
        {
            internal Entry(GraphJsonSnapshot snapshot, long lastUsedMilliseconds)
            {
                this.Snapshot = snapshot;
                this.LastUsedMilliseconds = lastUsedMilliseconds;
            }

            internal GraphJsonSnapshot Snapshot { get; }

            internal long LastUsedMilliseconds { get; set; }
        }
    }
}
