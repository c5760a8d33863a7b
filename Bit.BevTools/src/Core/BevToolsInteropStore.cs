/*
 * Records JS interop calls in a bounded buffer, posts each one to the timeline, and keeps
 * per-method totals that are never trimmed with the buffer. Add ignores calls while the owning
 * session is not capturing or JS interop tracking is off. Otherwise it stores the timeline event
 * id on the record before buffering it. Totals are keyed by identifier and direction and guarded
 * by a lock on the dictionary. Clear resets the buffer, the totals and the call count together.
 */
namespace Bit.BevTools;

/// <summary>The JS interop calls of the session, with totals per method.</summary>
public sealed class BevToolsInteropStore(BevToolsSession session)
{
    private readonly BevToolsRingBuffer<BevToolsJsInteropRecord> _records = new(session.Options.MaxJsInteropCalls);
    /// <summary>
    /// Keyed by identifier and direction, so one method name called both ways has two totals.
    /// </summary>
    private readonly Dictionary<(string, BevToolsJsInteropDirection), BevToolsJsInteropAggregate> _aggregates = [];
    private long _nextId;
    /// <summary>
    /// One per record added, whatever the buffer's capacity.
    /// </summary>
    private int _callCount;

    /// <summary>All calls of the session, including those no longer kept.</summary>
    public int CallCount => Volatile.Read(ref _callCount);

    public long NextId() => Interlocked.Increment(ref _nextId);

    public void Add(BevToolsSession owner, BevToolsJsInteropRecord record)
    {
        // The check uses owner, not the session the store was built with. A call dropped here
        // changes neither the count nor the totals.
        if (!owner.IsCapturing || !owner.Options.TrackJsInterop)
            return;

        // The timeline id is set on the record before it is buffered, so every buffered record
        // links to its event.
        record.TimelineEventId = owner.Timeline.Record(new BevToolsEvent
        {
            Kind = BevToolsEventKind.JsInterop,
            Category = record.Direction.ToString(),
            Title = record.Identifier,
            Detail = record.Error,
            Severity = record.Succeeded ? BevToolsSeverity.Info : BevToolsSeverity.Error,
            Timestamp = record.At,
            StartTicks = record.StartTicks,
            DurationMs = record.DurationMs,
            ComponentInstanceId = record.ComponentInstanceId,
            ComponentName = record.ComponentName,
        });
        _records.Add(record);
        Interlocked.Increment(ref _callCount);
        lock (_aggregates)
        {
            var key = (record.Identifier, record.Direction);
            if (!_aggregates.TryGetValue(key, out var aggregate))
                _aggregates[key] = aggregate = new BevToolsJsInteropAggregate { Identifier = record.Identifier, Direction = record.Direction };
            // A record without a duration counts as 0 ms in both the total and the max. Count adds
            // record.CallCount, so one record may stand for several calls: CallCount 3 adds 3,
            // while Failures adds at most 1.
            var ms = record.DurationMs ?? 0;
            aggregate.Count += record.CallCount;
            aggregate.TotalMs += ms;
            aggregate.MaxMs = Math.Max(aggregate.MaxMs, ms);
            aggregate.Failures += record.Succeeded ? 0 : 1;
        }
        owner.Touch();
    }

    public BevToolsJsInteropRecord[] Snapshot() => _records.ToArray();

    public BevToolsJsInteropAggregate[] Aggregates()
    {
        // The copy is taken under the lock, so it cannot run while an Add changes the dictionary.
        lock (_aggregates) return [.. _aggregates.Values];
    }

    public void Clear()
    {
        _records.Clear();
        lock (_aggregates) _aggregates.Clear();
        // Reset after the buffer and the totals.
        Volatile.Write(ref _callCount, 0);
    }
}
