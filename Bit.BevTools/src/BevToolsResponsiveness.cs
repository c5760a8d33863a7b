using System.Diagnostics;

namespace Bit.BevTools;

/// <summary>
/// Main-thread pauses in the app: browser long frames (frames that blocked input past
/// the threshold) and slow interactions, INP-style. Browser-reported entries only.
/// Empty on platforms and browsers that don't expose them.
/// </summary>
public sealed class BevToolsResponsiveness
{
    /// <summary>
    /// Also caps how many entries one reported batch may add; more would only evict the oldest.
    /// </summary>
    private const int Capacity = 200;

    /// <summary>The INP window: the durations of roughly the last ten thousand interactions.</summary>
    internal const int InpWindow = 10_000;

    /// <summary>
    /// Four ms back and forward around another record's time span, so a pause at its
    /// first or last microsecond still belongs to it.
    /// </summary>
    private static readonly long Tolerance = Ticks(4);

    private readonly BevToolsRingBuffer<BevToolsLongFrame> _frames = new(Capacity);
    private readonly BevToolsRingBuffer<BevToolsInteraction> _interactions = new(Capacity);
    private readonly object _lock = new();

    /// <summary>The last <c>InpWindow</c> interaction durations, for the INP figure, all of them kept.</summary>
    private BevToolsRingBuffer<double>? _durations;

    public BevToolsResponsivenessSupport Support { get; internal set; }

    /// <summary>Long frames recorded, even past those retained.</summary>
    public int LongFrameCount { get; private set; }

    /// <summary>Time the main thread spent blocked across reported long frames.</summary>
    public double TotalBlockingMs { get; private set; }

    public double LongestFrameMs { get; private set; }

    public int InteractionCount { get; private set; }

    public BevToolsInteraction? SlowestInteraction { get; private set; }

    public BevToolsLongFrame[] Frames => _frames.ToArray();

    public BevToolsInteraction[] Interactions => _interactions.ToArray();

    /// <summary>
    /// Interaction to next paint over the last <c>InpWindow</c> interactions: the
    /// 98th-percentile duration of those kept.
    /// </summary>
    public double? InteractionToNextPaintMs
    {
        get
        {
            double[] durations;
            lock (_lock)
            {
                // Copy under the lock and sort the copy outside it, so Add is not held up and the
                // buffer keeps its order.
                durations = _durations?.ToArray() ?? [];
            }
            if (durations.Length == 0)
            {
                return null;
            }
            Array.Sort(durations);
            // Drops the top Length/50 values. With 100 durations that is index 99 - 2 = 97; with
            // 10,000 it is 9999 - 200 = 9799; under 50 durations it is the maximum.
            return durations[Math.Max(0, durations.Length - 1 - durations.Length / 50)];
        }
    }

    internal void Add(BevToolsLongFrame frame)
    {
        lock (_lock)
        {
            // These totals count every frame, including frames the ring buffer has already
            // evicted.
            LongFrameCount++;
            TotalBlockingMs += frame.BlockingMs;
            LongestFrameMs = Math.Max(LongestFrameMs, frame.DurationMs);
        }
        _frames.Add(frame);
    }

    internal void Add(BevToolsInteraction interaction)
    {
        lock (_lock)
        {
            InteractionCount++;
            (_durations ??= new(InpWindow)).Add(interaction.DurationMs);
            if (SlowestInteraction is null || interaction.DurationMs > SlowestInteraction.DurationMs)
            {
                SlowestInteraction = interaction;
            }
        }
        _interactions.Add(interaction);
    }

    /// <summary>The retained interaction carrying this id (the one to upgrade in place), or null.</summary>
    internal BevToolsInteraction? Find(long interactionId)
        => interactionId > 0 ? _interactions.FindLast(i => i.InteractionId == interactionId) : null;

    /// <summary>
    /// The earlier report of the interaction grew in a later report: keep one row.
    /// </summary>
    internal void Replace(BevToolsInteraction earlier, BevToolsInteraction whole)
    {
        lock (_lock)
        {
            // Matching by value is enough: swapping any equal duration leaves the same set of
            // values.
            _durations?.TryReplaceLast(d => d == earlier.DurationMs, _ => whole.DurationMs);
            // A merged interaction is never shorter than its earlier report, so it always takes
            // over a slowest entry that was that report.
            if (SlowestInteraction is null || SlowestInteraction == earlier || whole.DurationMs > SlowestInteraction.DurationMs)
            {
                SlowestInteraction = whole;
            }
        }
        _interactions.TryReplaceLast(i => i == earlier, _ => whole);
    }

    internal void Clear()
    {
        lock (_lock)
        {
            LongFrameCount = 0;
            TotalBlockingMs = 0;
            LongestFrameMs = 0;
            InteractionCount = 0;
            SlowestInteraction = null;
            // The durations buffer stays allocated and is only emptied.
            _durations?.Clear();
        }
        _frames.Clear();
        _interactions.Clear();
    }

    internal static void Record(BevToolsSession session, BevToolsLongFramePayload[]? frames, BevToolsInteractionPayload[]? interactions)
    {
        // Reports arriving while capture is off are dropped entirely.
        if (!session.IsCapturing)
        {
            return;
        }
        var nowTicks = Stopwatch.GetTimestamp();
        var now = DateTimeOffset.UtcNow;
        // Maps a wall-clock moment onto Stopwatch ticks from one shared now pair. Moments in the
        // future clamp to nowTicks, because Ticks floors at zero.
        long TicksAt(DateTimeOffset at) => nowTicks - Ticks((now - at).TotalMilliseconds);

        var wasm = session.Platform == "WebAssembly";
        // One snapshot for the whole batch rather than a lock-cycle per frame, and
        // none at all off WebAssembly.
        var timeline = wasm ? session.Timeline.Snapshot() : [];
        var responsiveness = session.Browser.Responsiveness;

        // Input may be null; at most Capacity entries are taken.
        foreach (var frame in (frames ?? []).Take(Capacity))
        {
            // NaN (a platform without the value) would sail through every comparison below.
            if (!double.IsFinite(frame.AgeMs) || !double.IsFinite(frame.DurationMs) || frame.DurationMs <= 0)
            {
                continue;
            }
            // The frame's start on the Stopwatch timebase.
            var from = nowTicks - Ticks(frame.AgeMs);
            // How much of that span was BevTools' own rendering, from the monotonic
            // spans around each pass. A frame mostly spent there is skipped.
            var ownCovered = true;
            // Capped at the frame's duration. Off WebAssembly it is 0 and ownCovered stays true.
            var own = Math.Min(wasm
                ? session.RenderTracker.OwnRenderMsWithin(from - Tolerance, from + Ticks(frame.DurationMs) + Tolerance, out ownCovered)
                : 0, frame.DurationMs);
            // A 120 ms frame with 60 ms of own rendering is skipped; with 59 ms it is kept.
            if (own > 0 && own >= frame.DurationMs / 2)
            {
                continue;
            }
            // What was on our own timebase during the frame: a UI event or a
            // navigation whose processing began inside it, and the renders it
            // committed.
            var activity = wasm ? StartedWithin(timeline, from, from + Ticks(frame.DurationMs), BevToolsEventKind.UiEvent, BevToolsEventKind.Navigation, BevToolsEventKind.RenderBatch) : [];
            // The first UI event or navigation in snapshot order.
            var trigger = activity.FirstOrDefault(e => e.Kind is BevToolsEventKind.UiEvent or BevToolsEventKind.Navigation);
            var record = new BevToolsLongFrame(
                now - TimeSpan.FromMilliseconds(frame.AgeMs),
                frame.DurationMs,
                Math.Max(0, frame.BlockingMs),
                (frame.Scripts ?? []).Take(3).Select(Clean).ToArray())
            {
                During = activity.Take(3).Select(e => e.Title).ToArray(),
                TriggerEventId = trigger?.Id,
                OwnMs = own,
                OwnMsIsLowerBound = !ownCovered
            };
            // The timeline id is stored on the record before it is added, so the record and its
            // timeline row point at each other.
            record.TimelineEventId = session.Timeline.Record(new()
            {
                Timestamp = record.At,
                StartTicks = from,
                Kind = BevToolsEventKind.Browser,
                Category = "long-frame",
                Title = $"Long frame: main thread busy {BevToolsFmt.Ms(frame.DurationMs)}{(record.BlockingMs > 0 ? $" ({BevToolsFmt.Ms(record.BlockingMs)} blocking)" : "")}",
                Detail = Describe(record),
                DurationMs = frame.DurationMs,
                Severity = record.BlockingMs >= session.Options.Diagnostics.LongFrameBlockingMs ? BevToolsSeverity.Warning : BevToolsSeverity.Information,
                ParentEventId = trigger?.Id
            });
            responsiveness.Add(record);
        }

        foreach (var payload in (interactions ?? []).Take(Capacity))
        {
            if (!double.IsFinite(payload.AgeMs) || !double.IsFinite(payload.DurationMs) || payload.DurationMs <= 0)
            {
                continue;
            }
            var record = new BevToolsInteraction(
                now - TimeSpan.FromMilliseconds(payload.AgeMs),
                Clip(payload.Name, 40) ?? "event",
                payload.DurationMs,
                Math.Max(0, payload.InputDelayMs),
                Math.Max(0, payload.ProcessingMs),
                Math.Max(0, payload.PresentationMs),
                Clip(payload.Target, Capacity)) { InteractionId = Math.Max(0, payload.InteractionId) };

            // One interaction can arrive twice; the later report is merged into the
            // earlier one.
            var earlier = responsiveness.Find(record.InteractionId);
            if (earlier is not null)
            {
                record = Merge(earlier, record);
            }

            // The handler that caused it is the UI event whose processing fell inside
            // the processing window; shared handlers and overlapping events stay
            // unattributed.
            BevToolsEvent? cause = null;
            if (wasm)
            {
                var processingStart = record.At + TimeSpan.FromMilliseconds(record.InputDelayMs);
                var causes = StartedWithin(timeline, TicksAt(processingStart), TicksAt(processingStart + TimeSpan.FromMilliseconds(record.ProcessingMs)), BevToolsEventKind.UiEvent);
                // Zero or several candidate UI events leave the handler unattributed.
                cause = causes.Count == 1 ? causes[0] : null;
                record = record with { HandlerEventId = cause?.Id, HandlerTitle = cause?.Title };
            }

            // An upgraded interaction replaces its own earlier timeline entry in place
            // whenever that entry is still retained; otherwise it becomes a fresh
            // entry. Interactions under 50 ms don't ride the timeline at all; the
            // retained record keeps everything regardless of the row.
            if (record.DurationMs >= 50)
            {
                var interactionEvent = new BevToolsEvent
                {
                    Timestamp = record.At,
                    StartTicks = TicksAt(record.At),
                    Kind = BevToolsEventKind.Browser,
                    Category = "interaction",
                    Title = $"{record.Name}{(record.Target is null ? "" : $" on {record.Target}")}: next paint after {BevToolsFmt.Ms(record.DurationMs)}",
                    Detail = Breakdown(record),
                    DurationMs = record.DurationMs,
                    Severity = record.DurationMs >= session.Options.Diagnostics.SlowInteractionMs ? BevToolsSeverity.Warning : BevToolsSeverity.Information,
                    ParentEventId = cause?.Id
                };
                // The merged duration is never shorter, so an earlier report that made the
                // timeline always qualifies here. A retained row is replaced in place; an evicted
                // one gets a fresh entry.
                record.TimelineEventId = earlier is { TimelineEventId: > 0, } previous && session.Timeline.Replace(previous.TimelineEventId, interactionEvent)
                    ? previous.TimelineEventId
                    : session.Timeline.Record(interactionEvent);
            }
            // Replace leaves InteractionCount unchanged, so a doubly reported interaction counts
            // once.
            if (earlier is not null)
            {
                responsiveness.Replace(earlier, record);
            }
            else
            {
                responsiveness.Add(record);
            }
        }
        // Touched once per batch, even when every entry was skipped.
        session.Touch();
    }

    /// <summary>
    /// One interaction from its two report moments: the total reaches from the earliest
    /// start to the latest paint, the processing bounds are the widest either moment saw.
    /// </summary>
    private static BevToolsInteraction Merge(BevToolsInteraction a, BevToolsInteraction b)
    {
        DateTimeOffset After(DateTimeOffset at, double ms) => at + TimeSpan.FromMilliseconds(ms);
        // Example: a at 0 ms (80 total, 10 delay, 30 processing), b at 5 ms (120, 8, 50). The
        // merge gives start 0, end 125, processing 10 to 63, so 125 total, 10 delay, 53
        // processing, 62 presentation.
        var start = a.At < b.At ? a.At : b.At;
        var end = After(a.At, a.DurationMs) > After(b.At, b.DurationMs) ? After(a.At, a.DurationMs) : After(b.At, b.DurationMs);
        var processingStart = After(a.At, a.InputDelayMs) < After(b.At, b.InputDelayMs) ? After(a.At, a.InputDelayMs) : After(b.At, b.InputDelayMs);
        var processingEnd = After(a.At, a.InputDelayMs + a.ProcessingMs) > After(b.At, b.InputDelayMs + b.ProcessingMs) ? After(a.At, a.InputDelayMs + a.ProcessingMs) : After(b.At, b.InputDelayMs + b.ProcessingMs);
        // The report with longer processing supplies the name and target; ties go to a.
        var latest = b.ProcessingMs > a.ProcessingMs ? b : a;
        return new BevToolsInteraction(
            start,
            latest.Name,
            (end - start).TotalMilliseconds,
            Math.Max(0, (processingStart - start).TotalMilliseconds),
            Math.Max(0, (processingEnd - processingStart).TotalMilliseconds),
            Math.Max(0, (end - processingEnd).TotalMilliseconds),
            latest.Target ?? a.Target ?? b.Target) { InteractionId = a.InteractionId };
    }

    /// <summary>One line for an interaction's phases and the handler that ran.</summary>
    internal static string Breakdown(BevToolsInteraction i)
        => $"input delay {BevToolsFmt.Ms(i.InputDelayMs)} · processing {BevToolsFmt.Ms(i.ProcessingMs)} · presentation {BevToolsFmt.Ms(i.PresentationMs)}" + (i.HandlerTitle is null ? "" : $" · ran {i.HandlerTitle}");

    /// <summary>One line for a stored long frame: own rendering, what ran, and who asked.</summary>
    internal static string Describe(BevToolsLongFrame frame)
    {
        var parts = new List<string>();
        // An uncovered span means OwnMs may undercount, so that wording takes precedence over the
        // exact one.
        if (frame.OwnMsIsLowerBound)
        {
            parts.Add($"at least {BevToolsFmt.Ms(frame.OwnMs)} of it BevTools' own panel rendering (it rendered more often than BevTools keeps count of)");
        }
        else if (frame.OwnMs > 0)
        {
            parts.Add($"{BevToolsFmt.Ms(frame.OwnMs)} of it BevTools' own panel rendering");
        }
        if (frame.During.Count > 0)
        {
            parts.Add($"during {string.Join(", ", frame.During)}");
        }
        foreach (var s in frame.Scripts)
        {
            parts.Add($"{BevToolsFmt.Ms(s.DurationMs)} {(string.IsNullOrEmpty(s.Invoker) ? s.Type : s.Invoker)}" + (string.IsNullOrEmpty(s.Source) ? "" : $" ({s.Source}{(string.IsNullOrEmpty(s.Fn) ? "" : $" {s.Fn}")})"));
        }
        // Fallback when there is no own time, no activity and no scripts.
        return parts.Count == 0 ? "no script attribution" : string.Join("; ", parts);
    }

    /// <summary>
    /// One reported script entry, cleaned: its strings clipped and non-finite numbers zeroed.
    /// </summary>
    private static BevToolsFrameScript Clean(BevToolsFrameScript s) => new()
    {
        Invoker = Clip(s.Invoker, 200),
        Type = Clip(s.Type, 40),
        Source = Clip(s.Source, 200),
        Fn = Clip(s.Fn, 200),
        DurationMs = double.IsFinite(s.DurationMs) ? s.DurationMs : 0
    };

    /// <summary>
    /// Clips first, then redacts the clipped text.
    /// </summary>
    private static string? Clip(string? text, int max) => text is null ? null : BevToolsRedactor.RedactText(text.Length <= max ? text : text[..max]);

    /// <summary>
    /// Negative input gives 0. Example: 4 ms with a 10 MHz Stopwatch gives 40,000 ticks.
    /// </summary>
    private static long Ticks(double ms) => (long)(Math.Max(0, ms) / 1000 * Stopwatch.Frequency);

    /// <summary>
    /// Scans newest first, then reverses, so results keep snapshot order. Both bounds are widened
    /// by Tolerance.
    /// </summary>
    private static List<BevToolsEvent> StartedWithin(BevToolsEvent[] events, long from, long to, params BevToolsEventKind[] kinds)
    {
        var result = new List<BevToolsEvent>();
        for (var i = events.Length - 1; i >= 0; i--)
        {
            var e = events[i];
            if (Array.IndexOf(kinds, e.Kind) >= 0 && e.StartTicks >= from - Tolerance && e.StartTicks <= to + Tolerance)
            {
                result.Add(e);
            }
        }
        result.Reverse();
        return result;
    }
}

/// <summary>Support for the main-thread observers the page uses.</summary>
public sealed class BevToolsResponsivenessSupport
{
    public bool LongAnimationFrame { get; set; }

    public bool LongTask { get; set; }

    public bool EventTiming { get; set; }
}
