/*
 * Registers an ActivityListener for the trace sources the settings export, and decides at creation
 * whether each activity is dropped, only propagated or recorded. The decision uses the configured
 * ratio, the parent's sampled flag and a suppression check. When a recorded W3C activity stops and
 * is not an ignored ASP.NET Core request, it is converted into a span, stamped with the ratio its
 * trace was sampled at and enqueued on the pipeline. The listener is registered in the constructor
 * and unregistered on Dispose.
 */
using System.Diagnostics;

namespace Bit.Belemetry;

/// <summary>
/// Listens to the activities of the exported trace sources, converts recorded ones into spans
/// and hands them to the pipeline.
/// </summary>

internal sealed class BelemetryActivityCollector : IDisposable
{
    private readonly BelemetrySettings _settings;
    private readonly BelemetryPipeline _pipeline;
    private readonly ActivityListener _listener;
    private readonly double _ratio;
    private readonly string[] _ignoredNames;
    private readonly string[] _ignoredRequestPaths;

    public BelemetryActivityCollector(BelemetrySettings settings, BelemetryPipeline pipeline)
    {
        _settings = settings;
        _pipeline = pipeline;
        _ratio = settings.Options.Traces.SamplingRatio;
        _ignoredNames = [.. settings.Options.Traces.IgnoredActivityNames];
        _ignoredRequestPaths = settings.IsServer ? [.. settings.Options.Server.IgnoredRequestPaths] : [];

        _listener = new ActivityListener
        {
            ShouldListenTo = source => _settings.ExportsTraceSource(source.Name),
            Sample = Sample,
            SampleUsingParentId = SampleUsingParentId,
            ActivityStopped = OnStopped
        };
        // Registered last because the callbacks read the fields set above and can fire as soon as
        // the listener is added.
        ActivitySource.AddActivityListener(_listener);
    }

    // Activities are sampled at creation by the configured ratio, but follow the incoming context's
    // sampled flag when there is one so distributed traces stay complete across services.
    private ActivitySamplingResult Sample(ref ActivityCreationOptions<ActivityContext> options)
    {
        // None keeps the activity from being created at all, both for suppressed code and for
        // names in the ignored list.
        if (BelemetrySuppression.IsActive || (_ignoredNames.Length > 0 && BelemetrySettings.Matches(options.Name, _ignoredNames))) return ActivitySamplingResult.None;
        // PropagationData still creates the activity so its ids flow downstream, but nothing is
        // recorded while the pipeline refuses traces.
        if (!_pipeline.CanRecord(BelemetryFeatures.Traces)) return ActivitySamplingResult.PropagationData;
        // Any parent context, local or remote, decides on its own, so a child is recorded exactly
        // when its parent was.
        if (options.Parent != default) return options.Parent.TraceFlags.HasFlag(ActivityTraceFlags.Recorded) ? ActivitySamplingResult.AllDataAndRecorded : ActivitySamplingResult.PropagationData;
        if (!BelemetrySampler.ShouldSample(options.TraceId, _ratio)) return ActivitySamplingResult.PropagationData;

        // Sampled root spans carry the sampling ratio in a W3C tracestate entry.
        if (_ratio < 1) options = options with { TraceState = BelemetryTraceState.WithSamplingRatio(options.TraceState, _ratio) };
        return ActivitySamplingResult.AllDataAndRecorded;
    }

    // Activities created from a string parent id have no trace id to sample by, so they are
    // only recorded when every trace is sampled.
    private ActivitySamplingResult SampleUsingParentId(ref ActivityCreationOptions<string> options)
    {
        if (BelemetrySuppression.IsActive || (_ignoredNames.Length > 0 && BelemetrySettings.Matches(options.Name, _ignoredNames))) return ActivitySamplingResult.None;
        if (!_pipeline.CanRecord(BelemetryFeatures.Traces)) return ActivitySamplingResult.PropagationData;
        // With a ratio of 0.5 such activities are only propagated, while a ratio of 1 or more
        // records all of them.
        return _ratio >= 1 ? ActivitySamplingResult.AllDataAndRecorded : ActivitySamplingResult.PropagationData;
    }

    private void OnStopped(Activity activity)
    {
        // Convert reads trace and span ids, which only W3C-format activities have, and unrecorded
        // activities are not exported.
        if (!activity.Recorded || activity.IdFormat != ActivityIdFormat.W3C) return;
        if (_ignoredRequestPaths.Length > 0 && IsIgnoredRequest(activity)) return;

        try
        {
            var span = Convert(activity, _settings.Options.Traces);
            // Every exported span declares the ratio its trace was sampled at; a carried tracestate
            // can only raise it above the configured ratio.
            span.SamplingRatio = SamplingRatioOf(span.TraceState);
            _pipeline.Enqueue(span, null, false);
        }
        catch { /* telemetry must never break the application */ }
    }

    private double SamplingRatioOf(string? traceState)
    {
        double ratio = _ratio;
        // With a configured ratio of 0.25, a tracestate carrying 0.5 gives 0.5 and one carrying
        // 0.1 gives 0.25. With no tracestate the result is 1, and a ratio of 0 or at least 1 also
        // gives 1.
        return ratio is > 0 and < 1 && traceState is not null ? Math.Max(BelemetryTraceState.SamplingRatio(traceState), _ratio) : 1;
    }

    private bool IsIgnoredRequest(Activity activity)
    {
        if (activity.OperationName != "Microsoft.AspNetCore.Hosting.HttpRequestIn") return false;
        // Prefers the concrete url.path tag and falls back to the route template; with neither,
        // the request is kept.
        var path = activity.GetTagItem("url.path") as string ?? activity.GetTagItem("http.route") as string;
        if (path is null) return false;
        foreach (var prefix in _ignoredRequestPaths)
        {
            // Case-insensitive prefix match, so an entry "/health" also ignores "/Health/live" and
            // "/healthz".
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    internal static BelemetrySpan Convert(Activity activity, BelemetryTracingOptions options)
    {
        var start = BelemetryTime.ToUnixNano(activity.StartTimeUtc);
        // The end time adds the duration in nanoseconds; for example, 1.5 ms is 15,000 ticks, so
        // the end falls 1,500,000 ns after the start.
        var span = new BelemetrySpan
        {
            TraceId = activity.TraceId.ToHexString(),
            SpanId = activity.SpanId.ToHexString(),
            ParentSpanId = activity.ParentSpanId == default ? null : activity.ParentSpanId.ToHexString(),
            TraceState = activity.TraceStateString,
            Flags = (int)activity.ActivityTraceFlags,
            Name = activity.DisplayName,
            Kind = activity.Kind switch
            {
                ActivityKind.Server => BelemetrySpanKind.Server,
                ActivityKind.Client => BelemetrySpanKind.Client,
                ActivityKind.Producer => BelemetrySpanKind.Producer,
                ActivityKind.Consumer => BelemetrySpanKind.Consumer,
                _ => BelemetrySpanKind.Internal
            },
            StartTimeUnixNano = start,
            EndTimeUnixNano = start + (activity.Duration.Ticks * 100), // 1 tick = 100 ns
            Scope = new BelemetryScope(activity.Source.Name, activity.Source.Version),
            Feature = BelemetryFeatures.Traces
        };

        // The two otel.status_* keys fill span status fields instead of attributes.
        foreach (var tag in activity.TagObjects)
        {
            var (key, value) = tag;
            switch (key)
            {
                case "otel.status_code":
                    // Only fills a status that is still unset, so the first ERROR or OK tag wins
                    // and any other value leaves it unset.
                    if (value is string code && span.Status == BelemetryStatusCode.Unset)
                        span.Status = code.Equals("ERROR", StringComparison.OrdinalIgnoreCase) ? BelemetryStatusCode.Error : code.Equals("OK", StringComparison.OrdinalIgnoreCase) ? BelemetryStatusCode.Ok : BelemetryStatusCode.Unset;
                    break;
                case "otel.status_description":
                    span.StatusMessage ??= value as string;
                    break;
                default:
                    span.Attributes.Set(key, value);
                    break;
            }
        }

        // The activity's own status overrides any tag-derived one, and an Ok status clears the
        // description.
        if (activity.Status != ActivityStatusCode.Unset)
        {
            span.Status = activity.Status == ActivityStatusCode.Error ? BelemetryStatusCode.Error : BelemetryStatusCode.Ok;
            span.StatusMessage = activity.Status == ActivityStatusCode.Error ? activity.StatusDescription : null;
        }

        if (activity.OperationName == "Microsoft.AspNetCore.Hosting.HttpRequestIn")
        {
            // Renames only a display name that was never customized; method GET and route
            // /orders/{id} give "GET /orders/{id}". This reads attributes copied by the tag loop,
            // so it must run after that loop.
            if (activity.DisplayName == activity.OperationName && BelemetryAspNetCoreRequests.GetSpanName(span.Attributes.GetString("http.request.method"), span.Attributes.GetString("http.route")) is { } spanName) span.Name = spanName;
            // A missing status code counts as 0, so only a recorded 5xx turns an unset status into
            // Error.
            if (span.Status == BelemetryStatusCode.Unset && (span.Attributes.GetInt64("http.response.status_code") ?? 0) >= 500) span.Status = BelemetryStatusCode.Error;
        }

        foreach (var evt in activity.Events)
        {
            // Events beyond MaxEventsPerSpan are dropped without notice, and a maximum of 0 drops
            // them all.
            if (span.Events.Count >= options.MaxEventsPerSpan) break;
            var spanEvent = new BelemetrySpanEvent { Name = evt.Name, TimeUnixNano = BelemetryTime.ToUnixNano(evt.Timestamp) };
            foreach (var tag in evt.Tags)
            {
                var (key, value) = tag;
                spanEvent.Attributes.Set(key, value);
            }
            span.Events.Add(spanEvent);
        }

        foreach (var link in activity.Links)
        {
            // Links get the same cap through MaxLinksPerSpan.
            if (span.Links.Count >= options.MaxLinksPerSpan) break;
            var spanLink = new BelemetrySpanLink { TraceId = link.Context.TraceId.ToHexString(), SpanId = link.Context.SpanId.ToHexString(), TraceState = link.Context.TraceState };
            if (link.Tags is not null)
            {
                foreach (var tag in link.Tags)
                {
                    var (key, value) = tag;
                    spanLink.Attributes.Set(key, value);
                }
            }
            span.Links.Add(spanLink);
        }

        return span;
    }

    public void Dispose() => _listener.Dispose();
}
