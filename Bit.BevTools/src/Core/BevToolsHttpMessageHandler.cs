/*
 * Observes outgoing HTTP calls for the panel: the request is passed on unchanged while a record
 * and a timeline event are written around it. SendAsync chooses a session, and RecordAsync builds
 * a BevToolsHttpRecord from the redacted URL and headers. RecordAsync then adds a timeline event,
 * calls the rest of the pipeline, and fills in the response or the error. The finally block always
 * sets the duration, completes the timeline event and redraws the panel. BevToolsHttpHookHandler
 * gives pipelines that already exist the same path through BevToolsHooks.Http.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Bit.BevTools;

/// <summary>
/// Records each request it passes on in the session the request belongs to; the handler put on a scope's
/// HttpClient knows that scope's session.
/// </summary>
internal sealed class BevToolsHttpMessageHandler(BevToolsOptions options, BevToolsSession? own = null) : DelegatingHandler
{
    /// <summary>
    /// The session is looked up in this order: the one stored on the request, then the current
    /// flow's, then the one this handler was built with. Nothing is recorded unless that session is
    /// enabled and the call is not BevTools' own work.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => (ResolveSession(request) ?? own) is { IsEnabled: true } session && !BevToolsSessionResolver.IsBevToolsWork
            ? RecordAsync(session, options, request, base.SendAsync, cancellationToken)
            : base.SendAsync(request, cancellationToken);

    /// <summary>The session captured on the request, else the one of this flow.</summary>
    public static BevToolsSession? ResolveSession(HttpRequestMessage request)
        => request.Options.TryGetValue(BevToolsHttpSessionHandler.SessionKey, out var session) ? session : BevToolsSessionResolver.Resolve();

    public static async Task<HttpResponseMessage> RecordAsync(BevToolsSession session, BevToolsOptions options, HttpRequestMessage request,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> next, CancellationToken cancellationToken)
    {
        // RecordAsync is public, so it checks capture state itself. When not capturing, the
        // request passes through with no record.
        if (!session.IsCapturing || BevToolsSessionResolver.IsBevToolsWork)
            return await next(request, cancellationToken);

        // The URL is redacted before it reaches any stored field, so the templates and titles
        // below never hold raw query secrets.
        var url = session.Redactor.RedactUrl(request.RequestUri?.ToString() ?? "");
        request.Options.TryGetValue(BevToolsHttpSessionHandler.CallerKey, out var caller);
        var record = new BevToolsHttpRecord
        {
            Id = session.Http.NextId(),
            StartedAt = DateTimeOffset.UtcNow,
            StartTicks = Stopwatch.GetTimestamp(),
            Method = request.Method.Method,
            Url = url,
            EndpointTemplate = request.Method.Method + " " + Template(StripOrigin(url)),
            Signature = request.Method.Method + " " + url,
            Protocol = "HTTP/" + request.Version,
            RequestHeaders = options.CaptureHttpHeaders ? Headers(session, request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())) : null,
            RequestBytes = request.Content?.Headers.ContentLength,
            TraceId = Activity.Current?.TraceId.ToString(),
            SpanId = Activity.Current?.SpanId.ToString(),
            CallerComponent = caller.Component,
            CallerVia = caller.Via,
            CallerMissing = caller.Missing,
            TriggerEventId = session.CurrentTriggerEventId,
        };
        // The timeline event is created before the call, so an in-flight request already shows.
        // Its id is kept so the finally block can complete that same event.
        record.TimelineEventId = session.Timeline.Record(new BevToolsEvent
        {
            Kind = BevToolsEventKind.Http,
            Category = "http",
            Title = record.Method + " " + StripOrigin(url),
            ParentEventId = session.CurrentTriggerEventId,
            Data = new() { ["httpId"] = record.Id },
        });
        session.Http.Add(record);

        try
        {
            var response = await next(request, cancellationToken);
            record.StatusCode = (int)response.StatusCode;
            record.ReasonPhrase = response.ReasonPhrase;
            record.ContentType = response.Content?.Headers.ContentType?.ToString();
            record.ResponseBytes = response.Content?.Headers.ContentLength;
            // Content headers are listed together with the message headers, and both sets pass
            // through the same redaction.
            record.ResponseHeaders = options.CaptureHttpHeaders ? Headers(session, response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())) : null;
            return response;
        }
        catch (Exception ex)
        {
            // Cancellation is flagged separately from other failures; the bare throw rethrows the
            // original exception to the caller.
            record.IsCancelled = ex is OperationCanceledException;
            record.Error = ex.GetType().Name + ": " + BevToolsRedactor.RedactText(ex.Message);
            throw;
        }
        finally
        {
            // This runs on success, failure and cancellation alike. The detail is the error text
            // if there is one, otherwise "status reason".
            record.DurationMs = Stopwatch.GetElapsedTime(record.StartTicks).TotalMilliseconds;
            session.Timeline.Complete(record.TimelineEventId, record.DurationMs.Value,
                record.Error ?? (record.StatusCode is { } status ? $"{status} {record.ReasonPhrase}" : null),
                record.IsFailed ? BevToolsSeverity.Error : null);
            session.Touch();
        }
    }

    /// <summary>
    /// Multiple values of one header are joined with ", ". A header whose name matches a sensitive
    /// pattern, such as Authorization or Cookie, shows "***" instead of its values.
    /// </summary>
    private static List<KeyValuePair<string, string>> Headers(BevToolsSession session, IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        => [.. headers.Select(h => new KeyValuePair<string, string>(h.Key, session.Redactor.IsSensitiveName(h.Key) ? "***" : string.Join(", ", h.Value)))];

    /// <summary>"https://host:1/a/b?c" → "/a/b?c".</summary>
    public static string StripOrigin(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http", StringComparison.Ordinal) ? uri.PathAndQuery : url ?? "";

    /// <summary>
    /// The query is dropped first. A segment between slashes, or at the end, that is all digits or
    /// GUID-shaped becomes "{id}", so "/orders/17/items" gives "/orders/{id}/items".
    /// </summary>
    private static string Template(string path)
        => Regex.Replace(path.Split('?')[0], @"(?<=/)([0-9]+|[0-9a-fA-F]{8}-[0-9a-fA-F-]{27})(?=/|$)", "{id}");

    /// <summary>1536 → "1.5 KB".</summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024d:0.#} KB",
        _ => $"{bytes / (1024d * 1024):0.#} MB",
    };
}

/// <summary>The hook added to pipelines built before BevTools attached: records through <see cref="BevToolsHooks.Http"/>.</summary>
internal sealed class BevToolsHttpHookHandler : DelegatingHandler
{
    /// <summary>
    /// Recording happens only when a recorder is registered and the call is not BevTools' own work;
    /// attachedSessionsOnly is passed as true. Otherwise the request goes straight on.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => BevToolsHooks.Http is { } recorder && !BevToolsHooks.IsOwnWork
            ? recorder.SendAsync(request, base.SendAsync, attachedSessionsOnly: true, cancellationToken)
            : base.SendAsync(request, cancellationToken);
}
