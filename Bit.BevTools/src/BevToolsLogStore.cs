using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>Ring buffer of host <see cref="ILogger"/> output with per-level totals that cover everything since the last reset, not just what the buffer still holds.</summary>
internal sealed class BevToolsLogStore
{
    private readonly BevToolsSession _session;
    private readonly BevToolsRingBuffer<BevToolsLogRecord> _records;

    // One counter per log level, so a reader can tell which level is busy
    // rather than only how much was logged in total.
    private readonly int[] _counts = new int[(int)LogLevel.None];
    private readonly object _lock = new();
    private long _nextId;

    /// <summary>
    /// The ring holds at most options.MaxLogs records; older ones drop out while the per-level
    /// counters keep counting them.
    /// </summary>
    public BevToolsLogStore(BevToolsSession session, BevToolsOptions options)
    {
        _session = session;
        _records = new(options.MaxLogs);
    }

    public int Count => _records.Count;

    /// <summary>Every message since the last reset, or — after an import — every capture that fed the current state.</summary>
    public int Total
    {
        get
        {
            var total = 0;

            for (var i = 0; i < _counts.Length; i++)
            {
                total += Volatile.Read(ref _counts[i]);
            }

            return total;
        }
    }

    public int CountOf(LogLevel level) =>
        level >= LogLevel.Trace && level <= LogLevel.Critical ? Volatile.Read(ref _counts[(int)level]) : 0;

    /// <summary>
    /// Ids rise from 1 and are shared with ReserveIds, so live and imported records never collide
    /// on an id.
    /// </summary>
    public long NextId() => Interlocked.Increment(ref _nextId);

    public void Add(BevToolsLogRecord record)
    {
        // The ring write and the counter bump happen under one lock so Clear or Import cannot
        // interleave between them; readers still read counters without the lock, hence the
        // Volatile and Interlocked calls.
        lock (_lock)
        {
            _records.Add(record);

            if (record.Level >= LogLevel.Trace && record.Level <= LogLevel.Critical)
            {
                Interlocked.Increment(ref _counts[(int)record.Level]);
            }
        }

        // Touch runs outside the lock so session callbacks never hold the store's lock.
        _session.Touch();
    }

    /// <summary>Record ids in bulk for an import; returns the first id of the reserved range.</summary>
    public long ReserveIds(int count) => Interlocked.Add(ref _nextId, count) - count + 1;

    /// <summary>Merge a foreign session's output into this one: rings concatenated by original id so the timeline's order holds across processes, totals added.</summary>
    public void Import(IReadOnlyList<BevToolsLogRecord> records, IReadOnlyList<int> counts)
    {
        lock (_lock)
        {
            // Sorting by Id puts imported records in order with live ones; the ring then keeps
            // only the newest up to its capacity.
            _records.Replace(current => current
                .Concat(records)
                .OrderBy(r => r.Id));

            // Extra or missing entries in counts are ignored, so a shorter or longer level list
            // from another process still merges.
            for (var i = 0; i < _counts.Length && i < counts.Count; i++)
            {
                Interlocked.Add(ref _counts[i], counts[i]);
            }
        }

        _session.Touch();
    }

    public BevToolsLogRecord[] Snapshot() => _records.ToArray();

    public BevToolsLogRecord? Find(long id) => _records.FindByKey(record => record.Id, id);

    public void Clear()
    {
        lock (_lock)
        {
            _records.Clear();

            for (var i = 0; i < _counts.Length; i++)
            {
                Volatile.Write(ref _counts[i], 0);
            }
        }

        _session.Touch();
    }
}
