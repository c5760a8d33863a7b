namespace Bit.BevTools;

/// <summary>Retained samples for the memory trend shown in the Memory tab: the capture's own ring of samples and of full collections, plus a record of each collection in the timeline.</summary>
public sealed class BevToolsMemoryTrend
{
    // Ten minutes at the one-second sampling interval — long enough to see
    // a leak form without unbounded growth.
    private const int Capacity = 600;

    /// <summary>
    /// Samples and collections are added outside _lock; the ring buffer itself is relied on for
    /// concurrent adds.
    /// </summary>
    private readonly BevToolsRingBuffer<BevToolsMemorySample> _samples = new(Capacity);
    private readonly BevToolsRingBuffer<BevToolsFullCollection> _collections = new(100);
    private readonly object _lock = new();
    private BevToolsMemoryReading? _last;
    private DateTimeOffset _lastAt;

    public BevToolsMemorySample[] Samples => _samples.ToArray();

    public BevToolsFullCollection[] FullCollections => _collections.ToArray();

    internal void Clear()
    {
        lock (_lock)
        {
            _samples.Clear();
            _collections.Clear();
            _last = null;
            _lastAt = default;
        }
    }

    /// <param name="read">The managed-memory reading, provided by the client that owns the runtime's API.</param>
    internal bool Sample(BevToolsSession session, DateTimeOffset now, Func<BevToolsMemoryReading> read)
    {
        lock (_lock)
        {
            // At most one reading a second; the slot is claimed before read() runs, so a
            // concurrent caller in the same second returns without reading.
            if (now - _lastAt < TimeSpan.FromSeconds(1))
            {
                return false;
            }

            _lastAt = now;
        }

        // Read outside the lock, since the runtime call may be slow.
        var reading = read();

        if (session.IsCapturing)
        {
            _samples.Add(new BevToolsMemorySample(now, reading.HeapBytes, reading.FullCollections, reading.PauseMs)
            {
                LinearMemoryBytes = reading.LinearMemoryBytes,
            });
        }

        BevToolsMemoryReading? previous;

        lock (_lock)
        {
            previous = _last;
            _last = reading;

            // The first reading only sets the baseline; a collection is recorded only when the
            // count rose since the previous reading and a capture is running.
            if (previous is not { } earlier ||
                reading.FullCollections <= earlier.FullCollections ||
                !session.IsCapturing)
            {
                return true;
            }
        }

        // When the last full collection is newer than the previous reading, its own heap and pause
        // are reported; otherwise the current heap stands in and the pause is unknown.
        var fullCollections = reading.FullCollections - previous.Value.FullCollections;
        // An index of 0 means the runtime has reported no full collection, so its heap and pause
        // are not used.
        var followedByFull = reading.LastFullIndex > previous.Value.LastFullIndex && reading.LastFullIndex > 0;
        var heapAfterBytes = followedByFull ? reading.LastFullHeapBytes : reading.HeapBytes;
        var pauseMs = followedByFull ? reading.LastFullPauseMs : default;

        _collections.Add(new BevToolsFullCollection(
            now,
            heapAfterBytes,
            pauseMs,
            followedByFull));

        var pauseDeltaMs = reading.PauseMs - previous.Value.PauseMs;

        session.Timeline.Record(new()
        {
            Kind = BevToolsEventKind.Custom,
            Severity = pauseMs >= 50 ? BevToolsSeverity.Elevated : BevToolsSeverity.Info,
            Category = "gc",
            Title = $"{(fullCollections == 1 ? "Full garbage collection" : $"{fullCollections} full garbage collections")}: heap {BevToolsFmt.Bytes(previous.Value.HeapBytes)} → {BevToolsFmt.Bytes(heapAfterBytes)}",
            Detail = $"{(followedByFull ? "the heap after it, as the runtime reported" : "the heap at the first reading after it")}{(pauseDeltaMs > 0 ? $"; the runtime paused {BevToolsFmt.Ms(pauseDeltaMs)} for collections in the last second" : "")}{(session.IsInMultiUserHost ? "; process-wide: every circuit shares this heap" : "")}",
            DurationMs = pauseMs,
        });

        session.Touch();
        return true;
    }

    /// <summary>Whether the full collections of the last ten minutes show the heap after collection climbing steadily — a retained reference shows this long before anything throws. Growth only: a flat heap needs no reason.</summary>
    internal (BevToolsFullCollection First, BevToolsFullCollection Latest, int Count)? Growth(DateTimeOffset now)
    {
        var recent = _collections.ToArray().Where(c => c.At >= now - TimeSpan.FromMinutes(10)).ToArray();

        // Fewer than five collections in ten minutes is too little to call a trend.
        if (recent.Length < 5)
        {
            return null;
        }

        var first = recent[0];
        var latest = recent[^1];
        // The first entry is skipped so the check asks whether every later collection stayed well
        // above the starting heap.
        var minimum = recent.Skip(1).Min(c => c.HeapAfterBytes);

        // All three must hold: the latest is at least 1.5 times the first, grew by 20 MiB or more,
        // and no later collection fell to within 10% of the first. For example 40 MiB rising to 64
        // MiB with a lowest of 46 MiB passes.
        if (latest.HeapAfterBytes < first.HeapAfterBytes * 1.5 ||
            latest.HeapAfterBytes - first.HeapAfterBytes < 20L * 1024 * 1024 ||
            minimum <= first.HeapAfterBytes * 1.1)
        {
            return null;
        }

        return (first, latest, recent.Length);
    }
}
