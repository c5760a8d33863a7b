namespace Bit.Belemetry;

/// <summary>
/// Bounded, thread-safe index of recent diagnostic events grouped by W3C trace id.
/// </summary>
internal sealed class BelemetryTraceIndex
{
    /// <summary>
    /// Guards both the dictionary and the linked list, which must always change together; a trace
    /// present in one and not the other would break eviction.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, LinkedListNode<Entry>> _traces;
    private readonly LinkedList<Entry> _order;
    private int _maxTraces;
    private int _maxEventsPerTrace;

    /// <summary>
    /// Neither bound is checked. With maxEventsPerTrace of zero or less, Add still keeps one event
    /// per trace.
    /// </summary>
    public BelemetryTraceIndex(int maxTraces = 1000, int maxEventsPerTrace = 16)
    {
        _maxTraces = maxTraces;
        _maxEventsPerTrace = maxEventsPerTrace;
        _traces = new Dictionary<string, LinkedListNode<Entry>>(StringComparer.Ordinal);
        _order = new LinkedList<Entry>();
    }

    /// <summary>
    /// Records <paramref name="e"/> under its <see cref="BelemetryDiagnosticEvent.TraceId"/>,
    /// evicting the least recently used traces once <c>maxTraces</c> is reached and the
    /// oldest events once a trace has recorded <c>maxEventsPerTrace</c> events.
    /// Events without a 32-character trace id are ignored.
    /// </summary>
    public void Add(BelemetryDiagnosticEvent e)
    {
        var traceId = e.TraceId;
        // Only ids of exactly 32 characters are indexed, which matches the hex form of a W3C trace
        // id. Null or short ids never take up capacity.
        if (traceId is not { Length: 32 })
        {
            return;
        }

        lock (_lock)
        {
            if (_traces.TryGetValue(traceId, out var node))
            {
                // Moving a known trace to the end keeps the list in least-recently-used order, so
                // the first node is always the next one evicted.
                _order.Remove(node);
                _order.AddLast(node);
            }
            else
            {
                // At most one trace is evicted per new trace, so the count stays at maxTraces once
                // it reaches it.
                if (_traces.Count >= _maxTraces)
                {
                    var oldest = _order.First;
                    if (oldest is not null)
                    {
                        _traces.Remove(oldest.Value.TraceId);
                        _order.RemoveFirst();
                    }
                }

                node = _order.AddLast(new Entry(traceId));
                _traces.Add(traceId, node);
            }

            var events = node.Value.Events;
            // Dropping index 0 removes the oldest event. This is O(n) in the per-trace cap, which
            // stays small with the default of 16.
            if (events.Count >= _maxEventsPerTrace)
            {
                events.RemoveAt(0);
            }

            events.Add(e);
        }
    }

    /// <summary>
    /// Returns a snapshot of every event currently indexed under any of the given trace ids,
    /// in per-trace recording order. Unknown or evicted ids contribute nothing.
    /// </summary>
    public List<BelemetryDiagnosticEvent> Find(IEnumerable<string> traceIds)
    {
        var results = new List<BelemetryDiagnosticEvent>();
        lock (_lock)
        {
            // Duplicate ids are removed so a trace's events are not returned twice.
            foreach (var traceId in traceIds.Distinct(StringComparer.Ordinal))
            {
                if (_traces.TryGetValue(traceId, out var node))
                {
                    // Copies the events into a new list while the lock is held, so callers never
                    // see the live per-trace list.
                    results.AddRange(node.Value.Events);
                }
            }
        }
        return results;
    }

    private sealed record Entry(string TraceId)
    {
        public List<BelemetryDiagnosticEvent> Events { get; } = new();
    }
}
