namespace Bit.BevTools;

/// <summary>One entry of the session's timeline: a render, an event, a request, a log, a marker.</summary>
public sealed class BevToolsEvent
{
    /// <summary>Given by the timeline when the event is recorded.</summary>
    public long Id { get; set; }

    public BevToolsEventKind Kind { get; set; }

    /// <summary>A finer grouping within <see cref="Kind"/>, e.g. "long-frame" or "marker".</summary>
    public string Category { get; set; } = "";

    public string Title { get; set; } = "";

    public string? Detail { get; set; }

    public BevToolsSeverity Severity { get; set; } = BevToolsSeverity.Info;

    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Stopwatch ticks of the start, for ordering and windows within the session.</summary>
    public long StartTicks { get; set; } = System.Diagnostics.Stopwatch.GetTimestamp();

    public double? DurationMs { get; set; }

    /// <summary>The event that caused this one (a UI event for a render, a render batch for a render).</summary>
    public long? ParentEventId { get; set; }

    public long? ComponentInstanceId { get; set; }

    public string? ComponentName { get; set; }

    /// <summary>Values attached by the recorder, e.g. "batch" or "errorId".</summary>
    public Dictionary<string, object?>? Data { get; set; }

    public bool TryGetData(string key, out object? value)
    {
        value = null;
        return Data is not null && Data.TryGetValue(key, out value);
    }
}
