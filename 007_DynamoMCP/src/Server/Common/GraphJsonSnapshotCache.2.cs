/*
 * Keeps a small set of graph JSON snapshots, each under a new Guid, so a later call can read one
 * back by id. Count, Add and TryGet each take the single lock, read the clock once and first drop
 * entries idle for at least IdleTimeout. Add then evicts the entry with the oldest last-use time
 * until there is room, and TryGet refreshes the last-use time of a hit. A caller-supplied clock
 * replaces the default Environment.TickCount64.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Bounds snapshot page reads by retaining a small, process-local cache of recently
    /// emitted graph JSON strings. Entries expire after an idle period and the cache evicts the least recently
    /// used entry when its capacity is reached.
    /// </summary>
    internal sealed class GraphJsonSnapshotCache
    {
        internal const int DefaultCapacity = 4;
        internal static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(10);

        private readonly Dictionary<Guid, Entry> entries = [];
        private readonly Func<long> clockMilliseconds;
        private readonly object gate = new();

        internal GraphJsonSnapshotCache(
            int capacity,
            TimeSpan idleTimeout,
            Func<long>? clockMilliseconds = null)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            if (idleTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(idleTimeout));
            }

            Capacity = capacity;
            IdleTimeout = idleTimeout;
            // TickCount64 counts milliseconds since system start, so it is not moved by changes to
            // the wall clock.
            this.clockMilliseconds = clockMilliseconds ?? (() => Environment.TickCount64);
        }

        internal GraphJsonSnapshotCache() : this(DefaultCapacity, DefaultIdleTimeout) { }

        internal int Capacity { get; }
        internal TimeSpan IdleTimeout { get; }

        internal int Count
        {
            get
            {
                lock (gate)
                {
                    // Expiry runs here too, so Count only reports entries TryGet could still find.
                    RemoveExpired(clockMilliseconds());
                    return entries.Count;
                }
            }
        }

        internal GraphJsonSnapshot Add(
            string json,
            IReadOnlyList<int> pageStarts,
            string? workspaceName,
            string? fileName)
        {
            ArgumentNullException.ThrowIfNull(json);
            ArgumentNullException.ThrowIfNull(pageStarts);
            if (pageStarts.Count == 0)
            {
                throw new ArgumentException(
                    "A snapshot has at least one page.",
                    nameof(pageStarts));
            }

            var snapshot = new GraphJsonSnapshot(Guid.NewGuid(), json, pageStarts, workspaceName, fileName);
            lock (gate)
            {
                long now = clockMilliseconds();
                RemoveExpired(now);
                // Capacity is at least 1 and each pass removes one entry. With capacity 4 and 4
                // live entries, one pass leaves 3, so the new entry makes 4 again.
                while (entries.Count >= Capacity)
                {
                    RemoveLeastRecentlyUsed();
                }
                // The new entry's idle time starts from this call's clock reading.
                entries[snapshot.Id] = new Entry(snapshot, lastUsedMilliseconds: now);
            }
            return snapshot;
        }

        internal bool TryGet(Guid id, [NotNullWhen(true)] out GraphJsonSnapshot? snapshot)
        {
            lock (gate)
            {
                long now = clockMilliseconds();
                RemoveExpired(now);
                if (entries.TryGetValue(id, out var entry))
                {
                    // A hit moves its entry both later in expiry and last in eviction order.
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
            // Fractional milliseconds are truncated. With the 10-minute default (600000 ms), an
            // entry last used at 1000 expires once now reaches 601000.
            long idleMilliseconds = (long)IdleTimeout.TotalMilliseconds;
            List<Guid>? expired = null;
            // Ids are collected and removed afterwards, because changing a Dictionary while
            // enumerating it throws.
            foreach (var (id, entry) in entries)
            {
                if (now - entry.LastUsedMilliseconds >= idleMilliseconds)
                {
                    (expired ??= []).Add(id);
                }
            }
            if (expired is null)
            {
                return;
            }
            foreach (var id in expired)
            {
                entries.Remove(id);
            }
        }

        private void RemoveLeastRecentlyUsed()
        {
            // This is only called while Count >= Capacity >= 1, so the dictionary is never empty
            // here. On equal timestamps, the first entry in enumeration order goes.
            var candidate = entries.MinBy(kvp => kvp.Value.LastUsedMilliseconds);
            entries.Remove(candidate.Key);
        }

        /// <summary>
        /// Entry is a class, so setting LastUsedMilliseconds on the instance returned by
        /// TryGetValue updates the stored entry. A struct would only update a copy.
        /// </summary>
        private sealed class Entry(GraphJsonSnapshot snapshot, long lastUsedMilliseconds)
        {
            internal GraphJsonSnapshot Snapshot { get; } = snapshot;
            internal long LastUsedMilliseconds { get; set; } = lastUsedMilliseconds;
        }
    }
}
