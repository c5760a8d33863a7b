using System.Diagnostics;

namespace Bit.BevTools;

/// <summary>The session's timeline: every event in the order it happened, the last <see cref="BevToolsOptions.MaxEvents"/> kept.</summary>
public sealed class BevToolsTimelineStore(BevToolsSession session) : IBevToolsTimeline
{
    private readonly BevToolsRingBuffer<BevToolsEvent> _events = new(session.Options.MaxEvents);
    private long _nextId;

    public bool IsEnabled => session.IsEnabled;

    public int Count => _events.Count;

    /// <summary>Records the event, giving it its id; while capture is paused nothing is kept and 0 is returned.</summary>
    public long Record(BevToolsEvent bevToolsEvent)
    {
        if (!session.IsCapturing)
            return 0;

        bevToolsEvent.Id = Interlocked.Increment(ref _nextId);
        _events.Add(bevToolsEvent);
        session.Touch();
        return bevToolsEvent.Id;
    }

    public BevToolsEvent? Find(long id) => id <= 0 ? null : _events.FindByKey(e => e.Id, id);

    public BevToolsEvent? Find(long? id) => id is { } value ? Find(value) : null;

    /// <summary>Puts <paramref name="replacement"/> where the event <paramref name="id"/> was, keeping its id.</summary>
    public bool Replace(long id, BevToolsEvent replacement)
    {
        replacement.Id = id;
        var replaced = _events.TryReplaceLast(e => e.Id == id, _ => replacement);
        if (replaced)
            session.Touch();
        return replaced;
    }

    public BevToolsEvent[] Snapshot() => _events.ToArray();

    public void Clear() => _events.Clear();

    public void Complete(long eventId, double durationMs, string? detail = null, BevToolsSeverity? severity = null)
    {
        if (Find(eventId) is not { } found)
            return;
        found.DurationMs = durationMs;
        found.Detail = detail ?? found.Detail;
        found.Severity = severity ?? found.Severity;
        session.Touch();
    }

    public IDisposable BeginActivity(string category, string title, string? detail = null, BevToolsEventKind kind = BevToolsEventKind.Custom)
    {
        var started = Stopwatch.GetTimestamp();
        var id = Record(new BevToolsEvent { Kind = kind, Category = category, Title = title, Detail = detail, StartTicks = started });
        return new Activity(() => Complete(id, Stopwatch.GetElapsedTime(started).TotalMilliseconds));
    }

    private sealed class Activity(Action end) : IDisposable
    {
        private Action? _end = end;

        public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
    }
}
