using System.Collections.Concurrent;
namespace Reporting;

/// <summary>Bounds a cache by evicting the least recently used values once a maximum count is exceeded.</summary>
/// <typeparam name="T">The cached value type.</typeparam>
internal sealed class BoundedCache<T>
    where T : class
{
    private sealed class CacheEntry
    {
        private long lastUse;
        private readonly T value;

        public CacheEntry(T value, long stamp)
        {
            lastUse = stamp;
            this.value = value;
        }

        public T Value => value;

        public long LastUse => Volatile.Read(ref lastUse);

        public void Touch(long stamp) => Volatile.Write(ref lastUse, stamp);
    }

    private readonly ConcurrentDictionary<string, CacheEntry> entries;
    private readonly int capacity;
    private readonly object evictionLock = new();

    /// <summary>
    /// Shared logical clock; each read or insert takes a fresh increasing stamp, so a larger stamp
    /// means more recent use.
    /// </summary>
    private long clock;

    /// <summary>Initializes a new instance of the <see cref="BoundedCache{T}" /> class.</summary>
    /// <param name="capacity">The maximum number of cached values.</param>
    public BoundedCache(int capacity)
    {
        // A capacity below 1 is rejected, since every insert would be evicted at once.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        this.capacity = capacity;
        entries = new ConcurrentDictionary<string, CacheEntry>(StringComparer.Ordinal);
    }

    /// <summary>Gets the current number of cached values.</summary>
    public int Count => entries.Count;

    /// <summary>Returns the cached value for the key, using the factory when absent, and refreshes its recency.</summary>
    /// <param name="key">The cache key.</param>
    /// <param name="factory">Creates the value for an absent key.</param>
    /// <returns>The cached or newly created value.</returns>
    public T GetOrCreate(string key, Func<string, T> factory)
    {
        // Under concurrency the factory can run more than once for the same key; only one result
        // is stored.
        var entry = entries.GetOrAdd(key, cacheKey => new CacheEntry(factory(cacheKey), Interlocked.Increment(ref this.clock)));
        // Touching after the add gives even a new entry the latest stamp, so it is not evicted
        // first.
        entry.Touch(Interlocked.Increment(ref this.clock));
        // The count can briefly exceed the capacity between an insert and eviction.
        if (entries.Count > capacity) this.Evict();
        return entry.Value;
    }

    /// <summary>Removes enough least recently used entries to satisfy the capacity.</summary>
    private void Evict()
    {
        lock (evictionLock)
        {
            // Recomputed under the lock because another thread may already have evicted.
            var excess = entries.Count - capacity;
            if (excess <= 0) return;
            // With capacity 3 and 5 entries stamped 1 to 5, the two oldest entries, stamped 1 and
            // 2, are removed.
            foreach (var stale in entries.ToArray().OrderBy(entry => entry.Value.LastUse).Take(excess))
                entries.TryRemove(stale.Key, out _);
        }
    }
}
