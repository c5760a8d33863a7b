using System.Diagnostics;

namespace Bit.BevTools;

/// <summary>
/// Groups the renders seen together into batches, and keeps the spans BevTools spent rendering its own
/// panel, so that time is not blamed on the app.
/// </summary>
public sealed class BevToolsRenderTracker(BevToolsSession session)
{
    private readonly List<(long From, long To)> _own = [];
    private long _openBatch;
    private int _batchCount;

    public int BatchCount => Volatile.Read(ref _batchCount);

    /// <summary>The batch renders are being added to now; a new one is opened when none is.</summary>
    public long CurrentBatch()
    {
        if (_openBatch == 0)
        {
            Interlocked.Increment(ref _batchCount);
            _openBatch = session.Timeline.Record(new BevToolsEvent
            {
                Kind = BevToolsEventKind.RenderBatch,
                Category = "batch",
                Title = "Render batch",
                ParentEventId = session.CurrentTriggerEventId,
            });
            if (session.Timeline.Find(_openBatch) is { } batch)
                batch.Data = new() { ["batch"] = _openBatch, ["count"] = 0 };
        }
        return _openBatch;
    }

    /// <summary>Ends the open batch, so the next render starts another.</summary>
    public void CloseBatch() => _openBatch = 0;

    /// <summary>Notes a span the panel spent rendering itself.</summary>
    public void NoteOwnRender(long fromTicks, long toTicks)
    {
        lock (_own)
        {
            _own.Add((fromTicks, toTicks));
            if (_own.Count > 512)
                _own.RemoveRange(0, 256);
        }
    }

    /// <summary>How many milliseconds of the span the panel spent rendering itself; <paramref name="covered"/> is false when older spans were dropped.</summary>
    public double OwnRenderMsWithin(long from, long to, out bool covered)
    {
        lock (_own)
        {
            covered = _own.Count < 256 || _own[0].From <= from;
            long ticks = 0;
            foreach (var (start, end) in _own)
                ticks += Math.Max(0, Math.Min(end, to) - Math.Max(start, from));
            return ticks * 1000d / Stopwatch.Frequency;
        }
    }
}
