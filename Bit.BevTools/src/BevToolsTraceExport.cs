using System.Text;
using System.Text.Json;

namespace Bit.BevTools;

/// <summary>
/// Controls which activity the Chrome-trace export of a session includes, and how much detail each record
/// carries. Named distinctly from the sibling <c>BevToolsSessionExportOptions</c> in this folder to avoid
/// ambiguity at call sites.
/// </summary>
public sealed class BevToolsTraceExportOptions
{
    /// <summary>Export only the events whose timestamp is at or after this instant; <c>null</c> for all of them.</summary>
    public DateTimeOffset? Since { get; set; }

    /// <summary>
    /// Draw causal arrows from the event that caused a render batch, and from a UI event to the HTTP requests
    /// it issued, so the trace shows how activity is linked rather than a pile of unrelated rectangles.
    /// </summary>
    public bool IncludeFlows { get; set; } = true;
}

/// <summary>
/// Exports a session's recorded activity in the Chrome Trace Event format ("bit-bevtools-trace/1"): open the
/// downloaded file in <c>ui.perfetto.dev</c>, or in the Performance panel of Chrome DevTools, to inspect where
/// time went and what caused each batch on a real timeline.
/// </summary>
/// <remarks>
/// Renders are drawn on a renderer track at the time they actually happened, and slices that overlap in time
/// are spread across parallel lanes so overlapping activity never visually collapses into a single line. The
/// tracks are stable: lifecycle and state-change events on "State changes", errors on "Errors", circuit and
/// browser events on "Circuit and browser", diagnostics on "Diagnostics findings", logs on "Logs".
/// </remarks>
public static class BevToolsTraceExporter
{
    /// <summary>The export format identifier, written into the trace metadata.</summary>
    public const string Format = "bit-bevtools-trace/1";

    // Track (thread) ids inside one process. Concurrent slices collide, so each track is laned downwards.
    private const int RendererTrack = 1;
    /// <summary>
    /// Each lane base reserves the ids from itself up to itself plus MaxLanes minus one, so 10 to
    /// 25, 30 to 45 and 50 to 65 stay clear of one another and of the fixed tracks from 70 up.
    /// Raising MaxLanes above 20 would make lane ranges overlap.
    /// </summary>
    private const int EventLanes = 10;
    private const int NetworkLanes = 30;
    private const int InteropLanes = 50;
    private const int StateTrack = 70;
    private const int ErrorTrack = 71;
    private const int ConnectionTrack = 72;
    private const int DiagnosticsTrack = 73;
    private const int BevToolsTrack = 74;
    private const int LogTrack = 75;
    /// <summary>
    /// Caps how many parallel lanes one laned track may open; once all are busy, further slices
    /// share the lane that frees up soonest and may overlap there.
    /// </summary>
    private const int MaxLanes = 16;

    /// <summary>
    /// Maps an event to its trace position in microseconds since the session started.
    /// </summary>
    private sealed class TraceClock
    {
        /// <summary>A difference beyond this, between an event's recorded timestamp and its position on the session's monotonic clock, is the gap between capture and publication rather than event duration.</summary>
        private static readonly TimeSpan RecordedLateThreshold = TimeSpan.FromMilliseconds(5);

        private readonly BevToolsSession _session;

        public TraceClock(BevToolsSession session) => _session = session;

        public double Start(BevToolsEvent e) {
            // Ticks are converted to microseconds: with a 10,000,000 Hz Stopwatch, 25,000 ticks
            // after the session start give 2,500 µs.
            double monotonic = (e.StartTicks - _session.StartedTicks) * 1_000_000d / System.Diagnostics.Stopwatch.Frequency;
            double recorded = (e.Timestamp - _session.StartedAt).TotalMicroseconds;
            // With a 5 ms threshold, a monotonic 2,500 µs against a recorded 9,000 µs differ by
            // 6,500 µs, so the recorded 9,000 is used; within 5,000 µs the monotonic value wins.
            return Math.Abs(monotonic - recorded) > RecordedLateThreshold.TotalMicroseconds ? recorded : monotonic;
        }
    }

    /// <summary>Serializes the session as a Chrome trace. Events are read from the live timeline.</summary>
    public static string ToChromeTrace(BevToolsSession session, BevToolsTraceExportOptions? options = null) {
        ArgumentNullException.ThrowIfNull(session);
        options ??= new BevToolsTraceExportOptions();

        long pid = session.Id;
        // One snapshot feeds every pass below, so batch ranges, slices and flows all agree even
        // while the live timeline keeps growing.
        BevToolsEvent[] events = session.Timeline.Snapshot();
        if (options.Since is { } since) {
            // The filter is by wall-clock timestamp, but positions still count from the session
            // start, so a filtered trace does not begin at zero.
            events = [.. events.Where(e => e.Timestamp >= since)];
        }
        var clock = new TraceClock(session);

        // end time of every slice currently placed on each track, for lane assignment
        var lanes = new Dictionary<int, List<double>>();
        // Records where each drawn slice sits, keyed by event id, so cause arrows can find both
        // ends; events drawn as instants are never entered, so they neither start nor receive an
        // arrow.
        var slices = new Dictionary<long, (int Track, double Start)>();

        using var stream = new MemoryStream();
        var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        w.WriteStartObject();
        w.WriteStartArray("traceEvents");

        // Process and fixed track names go first; laned track names can only be written after
        // every slice has picked its lane.
        WriteProcess(w, pid, session);

        // The Render events of a RenderBatch carry the batch id, so draw the batch over the union of those
        // renders and keep the batch as an instant if the timeline has no render children for it.
        // Rendering activity on its own renderer track, so batches and renders never pile onto the lifecycle track.
        var renderBatches = events
            .Where(e => e.Kind == BevToolsEventKind.Render)
            .Where(e => e.TryGetData("batch", out var batch) && batch is long)
            .GroupBy(e => (long)e.Data!["batch"])
            .ToDictionary(
                g => g.Key,
                g => (Start: g.Min(clock.Start),
                      End: g.Max(e => clock.Start(e) + RenderMicros(e))));

        foreach (var e in events) {
            switch (e.Kind) {
                case BevToolsEventKind.RenderBatch: {
                    // A batch without a numeric batch id falls back to 0, which matches renders
                    // grouped under batch 0 if any exist.
                    long batch = e.TryGetData("batch", out var value) && value is long id ? id : 0;
                    if (renderBatches.TryGetValue(batch, out (double Start, double End) range)) {
                        // The batch spans its renders, from the earliest start to the latest end;
                        // a span of zero is widened to 1 µs so the slice stays visible.
                        Complete(w, e, pid, RendererTrack, range.Start, Math.Max(range.End - range.Start, 1), session);
                        slices[e.Id] = (RendererTrack, range.Start);
                    }
                    else {
                        Instant(w, e, pid, RendererTrack, clock.Start(e), session);
                    }
                    break;
                }
                case BevToolsEventKind.Render:
                    // Renders all share the single renderer track without lane assignment, so
                    // renders that overlap in time draw on top of one another.
                    Complete(w, e, pid, RendererTrack, clock.Start(e), RenderMicros(e), session);
                    break;
                case BevToolsEventKind.UiEvent:
                case BevToolsEventKind.Navigation:
                    Laned(w, e, pid, EventLanes, lanes, clock, slices, session);
                    break;
                case BevToolsEventKind.Http:
                    Laned(w, e, pid, NetworkLanes, lanes, clock, slices, session);
                    break;
                case BevToolsEventKind.JsInterop:
                    Laned(w, e, pid, InteropLanes, lanes, clock, slices, session);
                    break;
                case BevToolsEventKind.Lifecycle:
                case BevToolsEventKind.StateChange:
                    Instant(w, e, pid, StateTrack, clock.Start(e), session);
                    break;
                case BevToolsEventKind.Error:
                    Instant(w, e, pid, ErrorTrack, clock.Start(e), session);
                    break;
                case BevToolsEventKind.Circuit:
                case BevToolsEventKind.Browser:
                    Instant(w, e, pid, ConnectionTrack, clock.Start(e), session);
                    break;
                case BevToolsEventKind.Diagnostic:
                    Instant(w, e, pid, DiagnosticsTrack, clock.Start(e), session);
                    break;
                case BevToolsEventKind.Log:
                    Instant(w, e, pid, LogTrack, clock.Start(e), session);
                    break;
                default:
                    // Other events that have a duration get a single lane on the BevTools track.
                    if (e.DurationMs is > 0) {
                        // maxLanes of 1 keeps these on one lane: overlapping slices there reuse
                        // lane 0 instead of spilling into ids owned by the State track.
                        Laned(w, e, pid, BevToolsTrack, lanes, clock, slices, session, maxLanes: 1);
                    }
                    else {
                        Instant(w, e, pid, BevToolsTrack, clock.Start(e), session);
                    }
                    break;
            }
        }

        if (options.IncludeFlows) {
            WriteFlows(w, pid, events, slices, clock);
        }

        WriteTrackNames(w, pid, lanes);

        w.WriteEndArray();
        w.WriteString("displayTimeUnit", "ms");
        w.WriteStartObject("otherData");
        w.WriteString("format", Format);
        w.WriteNumber("sessionId", session.Id);
        w.WriteString("platform", session.Platform);
        w.WriteString("renderMode", session.RenderModeName);
        w.WriteString("sessionStartedAt", session.StartedAt);
        w.WriteString("exportedAt", DateTimeOffset.UtcNow);
        // Null when the assembly carries no version; the writer then emits a JSON null.
        w.WriteString("bevToolsVersion", typeof(BevToolsTraceExporter).Assembly.GetName().Version?.ToString());
        w.WriteString("runtime", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        w.WriteNumber("events", events.Length);
        w.WriteEndObject();
        w.WriteEndObject();
        w.Flush();
        // GetBuffer avoids copying the stream, but the buffer can be longer than the data, so only
        // Length bytes are decoded.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>Exports the trace and offers it as a file download, notifying the result like the other exports do.</summary>
    internal static async Task DownloadAsync(BevToolsSession session, IBevToolsCommandContext context, DateTimeOffset? since = null) {
        string name = $"bit-bevtools-trace-{session.Id}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.json";
        bool ok = await context.DownloadTextAsync(name,
            ToChromeTrace(session, new BevToolsTraceExportOptions { Since = since }), "application/json");
        context.Notify(ok
            ? "Trace downloaded: " + name + " (open it in ui.perfetto.dev or the Chrome DevTools Performance panel)"
            : "Export unavailable: the browser bridge is not attached");
    }

    private static void Laned(Utf8JsonWriter w, BevToolsEvent e, long pid, int firstLane,
                              Dictionary<int, List<double>> lanes, TraceClock clock,
                              Dictionary<long, (int, double)> slices, BevToolsSession session, int maxLanes = MaxLanes) {
        double ts = clock.Start(e);
        // Events with no duration stay on the first lane as instants and never reserve a lane.
        if (e.DurationMs is not { } durationMs) {
            Instant(w, e, pid, firstLane, ts, session);
            return;
        }

        // Durations are in milliseconds and become microseconds, with at least 1 µs so a
        // zero-length slice still draws.
        double dur = Math.Max(Micro(durationMs), 1);
        if (!lanes.TryGetValue(firstLane, out var ends)) {
            lanes[firstLane] = ends = [];
        }

        // Lanes are reused first-fit: the lowest lane whose last slice ended at or before this
        // start.
        int lane = ends.FindIndex(end => end <= ts);
        if (lane < 0 && ends.Count < maxLanes) {
            // The 0 placeholder is overwritten just below with this slice's end.
            ends.Add(0);
            lane = ends.Count - 1;
        }
        else if (lane < 0) {
            // Every lane is busy at this instant: place it where it frees up soonest.
            lane = ends.IndexOf(ends.Min());
        }

        // A slice placed on the busiest-but-soonest lane overwrites that lane's end even when it
        // starts earlier, so later placement is only approximate.
        ends[lane] = ts + dur;
        int tid = firstLane + lane;
        Complete(w, e, pid, tid, ts, dur, session);
        slices[e.Id] = (tid, ts);
    }

    private static void Complete(Utf8JsonWriter w, BevToolsEvent e, long pid, int tid, double ts, double dur, BevToolsSession session) {
        w.WriteStartObject();
        w.WriteString("name", e.Title);
        w.WriteString("cat", e.Category);
        w.WriteString("ph", "X");
        w.WriteNumber("ts", Round(ts));
        w.WriteNumber("dur", Round(dur));
        w.WriteNumber("pid", pid);
        w.WriteNumber("tid", tid);
        WriteArgs(w, e, session);
        w.WriteEndObject();
    }

    private static void Instant(Utf8JsonWriter w, BevToolsEvent e, long pid, int tid, double ts, BevToolsSession session) {
        w.WriteStartObject();
        w.WriteString("name", e.Title);
        w.WriteString("cat", e.Category);
        w.WriteString("ph", "i");
        // Scope "t" makes the instant a thread-scoped tick on its own track rather than a line
        // across the whole process.
        w.WriteString("s", "t");
        w.WriteNumber("ts", Round(ts));
        w.WriteNumber("pid", pid);
        w.WriteNumber("tid", tid);
        WriteArgs(w, e, session);
        w.WriteEndObject();
    }

    private static void WriteArgs(Utf8JsonWriter w, BevToolsEvent e, BevToolsSession session) {
        w.WriteStartObject("args");
        w.WriteNumber("eventId", e.Id);
        w.WriteString("kind", e.Kind.ToString());
        w.WriteString("severity", e.Severity.ToString());
        if (e.Detail is not null) {
            w.WriteString("detail", e.Detail);
        }

        if (e.ComponentName is not null) {
            w.WriteString("component", e.ComponentName);
        }

        if (e.ComponentInstanceId is { } instance) {
            w.WriteNumber("componentInstanceId", instance);
        }

        if (e.ParentEventId is { } parent) {
            w.WriteNumber("causedBy", parent);
        }

        // Durations are rounded (like the trace timestamps) to keep the output compact.
        if (e.DurationMs is { } ms) {
            w.WriteNumber("durationMs", Math.Round(ms, 3));
        }

        // Only scalars and string lists are written; values of any other type are skipped
        // silently.
        if (e.Data is { Count: > 0 } data) {
            foreach (var (key, value) in data) {
                if (value is null or string or bool or int or long or double) {
                    // A key whose metadata description is redacted shows that redacted display; every other
                    // value is written as itself (long strings truncated, non-finite doubles left out).
                    var node = session.Inspector.DescribeMetadata(key, value);
                    if (node.Kind == BevToolsNodeKind.Redacted) {
                        w.WriteString(key, node.Display);
                        continue;
                    }

                    switch (value) {
                        case null: w.WriteNull(key); break;
                        case string s:
                            // 300 characters kept plus an ellipsis; shorter strings are written
                            // whole.
                            w.WriteString(key, s.Length > 300 ? s[..300] + "…" : s);
                            break;
                        case bool b: w.WriteBoolean(key, b); break;
                        case int i: w.WriteNumber(key, i); break;
                        case long l: w.WriteNumber(key, l); break;
                        // NaN and infinities have no JSON form, so such doubles drop their key
                        // entirely.
                        case double d when double.IsFinite(d): w.WriteNumber(key, Math.Round(d, 3)); break;
                    }
                }
                else if (value is IReadOnlyList<string> items && items.Count > 0) {
                    // Metadata lists (handlers, request headers, selected state) go through the metadata
                    // channel as well: a redacted list shows its description, any other is listed item by item.
                    var node = session.Inspector.DescribeMetadata(key, items);
                    w.WriteString(key, (node.Kind == BevToolsNodeKind.Redacted
                        ? null
                        : session.Inspector.EventDataItems(data, key, items)) is { } listed
                        ? string.Join("; ", listed.Take(EventLanes)) + (items.Count > EventLanes ? " …" : "")
                        : node.Display);
                }
            }
        }

        w.WriteEndObject();
    }

    // Cause arrows: from the slice of the causing event to the render batch or HTTP request it triggered.
    private static void WriteFlows(Utf8JsonWriter w, long pid, BevToolsEvent[] events,
                                   Dictionary<long, (int Track, double Start)> slices, TraceClock clock) {
        // Flow ids only need to pair the start and finish events of one arrow, so a counter within
        // this trace is enough.
        int id = 0;
        foreach (var e in events) {
            if (e.Kind is not (BevToolsEventKind.RenderBatch or BevToolsEventKind.Http)) {
                continue;
            }

            // An arrow needs both ends drawn as slices; a parent that was filtered out by Since or
            // drawn as an instant gives no arrow.
            if (e.ParentEventId is not { } parent || !slices.TryGetValue(parent, out var cause) || !slices.TryGetValue(e.Id, out var effect)) {
                continue;
            }

            id++;
            w.WriteStartObject();
            w.WriteString("name", "caused");
            w.WriteString("cat", "cause");
            w.WriteString("ph", "s");
            w.WriteNumber("id", id);
            w.WriteNumber("ts", Round(cause.Start));
            w.WriteNumber("pid", pid);
            w.WriteNumber("tid", cause.Track);
            w.WriteEndObject();
            w.WriteStartObject();
            w.WriteString("name", "caused");
            w.WriteString("cat", "cause");
            w.WriteString("ph", "f");
            // Binding point "e" attaches the arrowhead to the enclosing slice at that time instead
            // of the next slice to begin.
            w.WriteString("bp", "e");
            w.WriteNumber("id", id);
            // The finish is clamped to no earlier than the start so an arrow never points
            // backwards in time.
            w.WriteNumber("ts", Round(Math.Max(effect.Start, cause.Start)));
            w.WriteNumber("pid", pid);
            w.WriteNumber("tid", effect.Track);
            w.WriteEndObject();
        }
    }

    private static void WriteProcess(Utf8JsonWriter w, long pid, BevToolsSession session) {
        Metadata(w, pid, 0, "process_name", "BevTools session #" + session.Id + " (" + (session.Platform ?? "unknown") +
                 (session.RenderModeName is null ? "" : ", " + session.RenderModeName) + ")");
        Metadata(w, pid, RendererTrack, "thread_name", "Renderer: batches and component renders");
        Metadata(w, pid, StateTrack, "thread_name", "State changes");
        Metadata(w, pid, ErrorTrack, "thread_name", "Errors");
        Metadata(w, pid, ConnectionTrack, "thread_name", "Circuit and browser");
        Metadata(w, pid, DiagnosticsTrack, "thread_name", "Diagnostics findings");
        Metadata(w, pid, LogTrack, "thread_name", "Logs");
        Metadata(w, pid, BevToolsTrack, "thread_name", "BevTools");
    }

    private static void WriteTrackNames(Utf8JsonWriter w, long pid, Dictionary<int, List<double>> lanes) {
        // Only the three laned groups get names here; the BevTools track was already named in
        // WriteProcess.
        foreach (var (tid, ends) in lanes) {
            string? prefix = tid switch {
                EventLanes => "UI events and navigation",
                NetworkLanes => "HTTP",
                InteropLanes => "JS interop",
                _ => null,
            };

            if (prefix is null) {
                continue;
            }

            for (int lane = 0; lane < ends.Count; lane++) {
                // A single lane keeps the plain name; several are numbered from 1, as in "HTTP 2".
                Metadata(w, pid, tid + lane, "thread_name", ends.Count == 1 ? prefix : prefix + " " + (lane + 1));
            }
        }
    }

    private static void Metadata(Utf8JsonWriter w, long pid, int tid, string name, string value) {
        w.WriteStartObject();
        w.WriteString("name", name);
        w.WriteString("ph", "M");
        w.WriteNumber("pid", pid);
        w.WriteNumber("tid", tid);
        w.WriteStartObject("args");
        w.WriteString("name", value);
        w.WriteEndObject();
        w.WriteEndObject();

        // Pin track order so renderer lanes read above the instant tracks.
        w.WriteStartObject();
        // The sort index is the track id, so tracks appear in id order: renderer first, then
        // event, network and interop lanes, then the fixed tracks.
        w.WriteString("name", name == "process_name" ? "process_sort_index" : "thread_sort_index");
        w.WriteString("ph", "M");
        w.WriteNumber("pid", pid);
        w.WriteNumber("tid", tid);
        w.WriteStartObject("args");
        w.WriteNumber("sort_index", tid);
        w.WriteEndObject();
        w.WriteEndObject();
    }

    // Trace timestamps and durations are in microseconds.
    private static double Micro(double ms) => ms * 1000d;

    private static double RenderMicros(BevToolsEvent render) =>
        Math.Max(Micro(render.DurationMs ?? 0), 1);

    private static double Round(double value) => Math.Round(value, 3);
}
