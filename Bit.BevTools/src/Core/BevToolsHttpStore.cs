/*
 * Keeps the app's recent outgoing HTTP records in a ring buffer sized by MaxHttpRequests, gives
 * out their ids, and tells the session about each record added.
 */
namespace Bit.BevTools;

/// <summary>The app's outgoing HTTP requests, the last <see cref="BevToolsOptions.MaxHttpRequests"/> kept.</summary>
public sealed class BevToolsHttpStore(BevToolsSession session)
{
    private readonly BevToolsRingBuffer<BevToolsHttpRecord> _records = new(session.Options.MaxHttpRequests);
    private long _nextId;

    public int Count => _records.Count;

    /// <summary>
    /// Counts over a fresh copy of the buffer on every read, so the cost grows with the number of
    /// kept records, and records no longer kept are not counted.
    /// </summary>
    public int FailedCount => _records.ToArray().Count(r => r.IsFailed);

    /// <summary>
    /// Interlocked, so ids stay unique when requests start on several threads; the first id is 1.
    /// </summary>
    public long NextId() => Interlocked.Increment(ref _nextId);

    public void Add(BevToolsHttpRecord record)
    {
        _records.Add(record);
        session.Touch();
    }

    public BevToolsHttpRecord? Find(long id) => _records.FindByKey(r => r.Id, id);

    public BevToolsHttpRecord[] Snapshot() => _records.ToArray();

    public void Clear() => _records.Clear();
}
