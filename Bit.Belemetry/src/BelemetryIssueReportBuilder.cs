/*
 * Turns one diagnostic capture into an issue report. It picks out the subject event and its
 * exception, works out the route and the action that likely triggered it, and builds findings
 * marked as observed, inferred or user-provided, each citing the event ids it rests on. Closeness
 * in time uses a fixed five-second window in Unix nanoseconds, doubled for circuit changes. Failed
 * HTTP requests are deduplicated once, then reused for findings, trace ids, the summary and the
 * request list. Private helpers format steps, request lines, origins, durations and type names.
 */
namespace Bit.Belemetry;

internal static class BelemetryIssueReportBuilder
{
    /// <summary>
    /// Five seconds expressed in nanoseconds, so it compares directly with TimeUnixNano
    /// differences: 5 s is 50,000,000 ticks of 100 ns each, which gives 5,000,000,000 ns.
    /// </summary>
    private static readonly long _nearby = TimeSpan.FromSeconds(5).Ticks * TimeSpan.NanosecondsPerTick;

    /// <summary>
    /// Only reads the capture; content is used only as a fallback for the service name. Findings
    /// come out in a fixed order: the exception description first, then the trigger, then the other
    /// signals in section order, and the user's description last.
    /// </summary>
    public static BelemetryIssueReport Build(BelemetryDiagnosticCapture capture, BelemetryCaptureContent content)
    {
        var events = capture.Events;
        var subject = capture.Subject;
        var exception = subject?.Exception;
        var release = capture.Release;
        var findings = new List<BelemetryIssueFinding>();

        // Groups and navigation -------------------------------------------------------------
        var group = exception is null
            ? null
            : capture.ExceptionGroups.FirstOrDefault(g => g.Fingerprint == exception.Fingerprint);
        // With no subject, long.MaxValue puts every navigation event "before" it, so lastRoute
        // falls back to the newest route in the capture.
        var subjectTime = subject?.TimeUnixNano ?? long.MaxValue;
        // The best attribution available is temporal: the last route change before the subject event.
        var lastRoute = events.LastOrDefault(e =>
            e.Category == BelemetryDiagnosticCategories.Navigation
            && e.Route is not null && e.TimeUnixNano <= subjectTime);
        var route = subject?.Route ?? lastRoute?.Route;
        // The source comes from whichever event supplied route, and anything other than
        // "framework" counts as templated. With no route on either event this is true, but route
        // is then null, so the templated finding is skipped.
        var routeIsTemplated = (subject?.Route is not null ? subject.RouteSource : lastRoute?.RouteSource)
            != "framework";

        // Triggering action -----------------------------------------------------------------
        string? trigger = null;
        var trace = subject?.TraceId;
        // A handle_event on the subject's own trace is direct evidence, so it wins over timing and
        // is reported as Observed. Without a subject trace id, no handler lookup happens.
        var handler = trace is null ? null : events.LastOrDefault(e =>
            e.Category == BelemetryDiagnosticCategories.Component && e.Name == "handle_event"
            && e.TraceId == trace);
        if (handler is not null)
        {
            var handlerName = capture.Attribute(handler, "code.function.name");
            var eventName = capture.Attribute(handler, "aspnetcore.components.attribute.name");
            // For an event name onclick, component Counter and handler IncrementCount this gives
            // "onclick on Counter.IncrementCount". A missing event name becomes "event", and a
            // missing handler name drops the suffix.
            trigger = (eventName ?? "event") + " on " + handler.ComponentType + (handlerName is null ? string.Empty : "." + handlerName);
            findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Observed,
                $"It happened while {handler.ComponentType} handled {eventName ?? "a UI event"}{(handlerName is null ? string.Empty : " in " + handlerName)} (same trace {handler.TraceId}).",
                [Id(subject), Id(handler)]));
        }
        else if (subject is not null)
        {
            // Only a browser interaction at most five seconds before the subject qualifies. Later
            // or older interactions are ignored, and the link is Inferred because it rests on
            // timing alone.
            var interaction = events.LastOrDefault(e =>
                e.Category == BelemetryDiagnosticCategories.Browser && e.Name == "interaction"
                && e.TimeUnixNano <= subjectTime && subjectTime - e.TimeUnixNano <= _nearby);
            if (interaction is not null)
            {
                var eventType = capture.Attribute(interaction, "event.type") ?? "interaction";
                var target = capture.Attribute(interaction, "target.element");
                trigger = eventType + (target is null ? string.Empty : " on " + target);
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Inferred,
                    $"The user's last {eventType}{(target is null ? string.Empty : " on a " + target)} came {Ms(subjectTime - interaction.TimeUnixNano)} before the failure; it may have triggered it.",
                    [Id(interaction)]));
            }
        }

        // Root-cause signals ----------------------------------------------------------------
        if (exception is not null)
        {
            // Inserted at index 0 so the exception description leads the findings, even though a
            // trigger finding may already be in the list.
            findings.Insert(0, new BelemetryIssueFinding(BelemetryIssueFindingKind.Observed,
                $"{exception.Type} was {OriginText(exception.Origin)}{(route is null ? string.Empty : " on " + route)}{(release?.ServiceVersion is null ? string.Empty : " in release " + release.ServiceVersion)}{(release?.Environment is null ? string.Empty : " (" + release.Environment + ")")}.",
                [Id(subject)]));
            // A single occurrence adds nothing beyond the subject itself, so repetition is
            // reported only from two occurrences up.
            if (group is not null && group.Count > 1)
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Observed,
                    $"This failure (fingerprint {group.Fingerprint}) happened {group.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} times between {group.FirstSeen.ToUniversalTime():u} and {group.LastSeen.ToUniversalTime():u}{(group.Releases.Count > 0 ? ", in releases " + string.Join(", ", group.Releases) : string.Empty)}."));
            // A non-null exception implies a non-null subject, since exception was read from
            // subject. The stack-derived component is reported only when it differs from the
            // handler's component, so it does not repeat the trigger finding.
            if (subject!.ComponentSource == "stack" && subject.ComponentType is { } suspect
                && suspect != handler?.ComponentType)
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Inferred,
                    $"The first application frame ({exception.Anchor}) suggests it was thrown in {suspect}.",
                    [Id(subject)]));
            if (route is not null && routeIsTemplated)
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Inferred,
                    "The route " + route + " was templated from the page's URL (values replaced), not reported by the router.",
                    lastRoute is null ? [] : [Id(lastRoute)]));

            foreach (var inner in exception.InnerExceptions)
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Observed,
                    "Its inner exception is " + inner.Type + (inner.Message is null ? string.Empty : ": " + inner.Message) + ".",
                    [Id(subject)]));
        }

        // Failed requests close to the failure ----------------------------------------------
        var failedRequests = events.Where(e => e.Category == BelemetryDiagnosticCategories.Http
            && e.Outcome == BelemetryDiagnosticOutcome.Failure).ToList();
        // A server span whose parent is a failed browser request duplicates it: the browser one is kept.
        var browserSpans = failedRequests.Where(e => e.Source == BelemetryDiagnosticSource.Browser
            && e.TraceId is not null && e.SpanId is not null).Select(e => (e.TraceId!, e.SpanId!)).ToHashSet();
        // Keeps every browser request, plus server requests that have no trace or parent or whose
        // parent is not a failed browser span. Entries sharing trace and span (or, lacking those,
        // event id) collapse to one, preferring the browser copy and then the earliest. Example: a
        // failed browser fetch with span A and a failed server span whose parent is A leave only
        // the fetch. The result is ordered by time.
        List<BelemetryDiagnosticEvent> requests =
            [.. failedRequests
            .Where(e => e.Source == BelemetryDiagnosticSource.Browser || e.TraceId is null
                || e.ParentSpanId is null || !browserSpans.Contains((e.TraceId, e.ParentSpanId)))
            .GroupBy(e => e.TraceId is not null && e.SpanId is not null
                ? e.TraceId + "/" + e.SpanId : BelemetryDiagnosticJson.EventId(e), StringComparer.Ordinal)
            .Select(g => g.OrderBy(e => e.Source == BelemetryDiagnosticSource.Browser ? 0 : 1)
                .ThenBy(e => e.TimeUnixNano).First())
            .OrderBy(e => e.TimeUnixNano)];
        foreach (var request in requests)
        {
            // Without a subject there is nothing to relate requests to; the list itself still
            // feeds the summary, trace ids and FailedRequests.
            if (subject is null) break;
            // A shared trace id makes an Observed finding. Otherwise only requests within five
            // seconds before the subject are reported, as Inferred. Requests after the subject on
            // another trace are left out.
            if (request.TraceId is not null && request.TraceId == subject.TraceId)
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Observed,
                    "The request " + RequestText(capture, request) + " failed in the same trace.", [Id(request), Id(subject)]));
            else if (request.TimeUnixNano <= subjectTime && subjectTime - request.TimeUnixNano <= _nearby)
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Inferred,
                    $"The request {RequestText(capture, request)} failed {Ms(subjectTime - request.TimeUnixNano)} before the failure; it may be the cause.",
                    [Id(request)]));
        }

        // Circuit and connection ------------------------------------------------------------
        var circuit = events.Where(e => e.Category == BelemetryDiagnosticCategories.Circuit).ToList();
        // Failures and reconnect-prefixed transitions count when they fall within ten seconds of
        // the subject. Math.Abs makes that window symmetric, covering both before and after.
        foreach (var transition in circuit.Where(e => e.Outcome == BelemetryDiagnosticOutcome.Failure || e.Name.StartsWith("reconnect", StringComparison.Ordinal)))
            if (subject is not null && Math.Abs(subjectTime - transition.TimeUnixNano) <= _nearby * 2)
                findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Inferred,
                    "The connection to the server changed (" + transition.Name + ") around the failure; it may be related.",
                    [Id(transition)]));

        // Browser-side errors ---------------------------------------------------------------
        var browser = events.Where(e => e.Source == BelemetryDiagnosticSource.Browser && e.Exception is not null && e != subject).ToList();
        // The subject itself is excluded, so a JavaScript subject is not counted as an extra
        // error. The count covers all such errors, but only the newest three are cited as
        // evidence.
        if (browser.Count > 0)
            findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.Observed,
                $"The page reported {browser.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} JavaScript error(s), the last a {browser[^1].Exception!.Type}.",
                browser.TakeLast(3).Select(Id).ToList()));

        // User description -----------------------------------------------------------------
        if (capture.Description is { } description)
            findings.Add(new BelemetryIssueFinding(BelemetryIssueFindingKind.UserProvided, description));

        // Trace identifiers: the subject first, then the failed requests, then the other failures --------
        var traceIds = new List<string>();
        // Accepts only 32-character ids, skips duplicates and stops at 20. The call order below
        // therefore sets priority: the subject first, then failed requests, then other failures.
        void AddTrace(string? id) { if (id is { Length: 32 } && !traceIds.Contains(id) && traceIds.Count < 20) traceIds.Add(id!); }
        AddTrace(subject?.TraceId);
        foreach (var request in requests)
            AddTrace(request.TraceId);
        foreach (var failure in events.Where(e => e.IsFailure))
            AddTrace(failure.TraceId);

        // Prefers the capture's own release, then the content's, then a generic label that appears
        // only in the no-exception title.
        var service = release?.ServiceName ?? content.Release?.ServiceName ?? "the app";
        var page = handler?.ComponentType ?? subject?.ComponentType ?? route;
        // Example: System.InvalidOperationException with page MyApp.Pages.Counter gives
        // "InvalidOperationException in Counter". Without an exception, the title is the trigger
        // reason, or "Diagnostic capture" when the reason is null or empty, followed by " - " and
        // the service.
        var title = exception is not null
            ? ShortType(exception.Type) + (page is null ? string.Empty : " in " + ShortType(page))
            : (string.IsNullOrEmpty(capture.Trigger.Reason) ? "Diagnostic capture" : capture.Trigger.Reason) + " - " + service;

        // requests is the deduplicated list, so a failed browser request and its failed server
        // child are counted once here.
        var summary = exception is not null
            ? $"{exception.Type}{(exception.Message is null ? string.Empty : ": " + exception.Message)}. {requests.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} failed request(s), {events.Count(e => e.IsFailure).ToString(System.Globalization.CultureInfo.InvariantCulture)} failure event(s) and {events.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} event(s) in total were captured."
            : "No exception is the subject of this capture. " + events.Count(e => e.IsFailure).ToString(System.Globalization.CultureInfo.InvariantCulture) + " failure event(s) and " + events.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " event(s) in total were captured.";

        // Each timeline list keeps at most the last 20 matching entries in capture order, and
        // Runtime is built only when a release exists. InteropFailures lists every JS interop
        // event, described by its exception, else its message, else its name.
        return new BelemetryIssueReport
        {
            Title = title,
            Summary = summary,
            CaptureId = capture.Id,
            CreatedAt = capture.CreatedAt,
            Trigger = capture.Trigger.Reason ?? (capture.Trigger.Kind == BelemetryCaptureTriggerKind.Manual ? "manual" : "automatic"),
            ExceptionType = exception?.Type,
            ExceptionMessage = exception?.Message,
            Fingerprint = exception?.Fingerprint,
            ExceptionOrigin = exception?.Origin,
            Occurrences = group?.Count,
            Service = release?.ServiceName,
            Release = release?.ServiceVersion,
            Environment = release?.Environment,
            Commit = release?.Commit,
            Runtime = release is null ? null : $"{release.Host}, {release.Runtime}",
            Route = route,
            TriggeringAction = trigger,
            Navigation = events.Where(e => e.Category == BelemetryDiagnosticCategories.Navigation && e.Route is not null)
                .TakeLast(20).Select(e => Step(e, e.Route + (e.RouteSource == "framework" ? string.Empty : " (inferred)"))).ToList(),
            FailedRequests = requests.TakeLast(20).Select(e => Step(e, RequestText(capture, e))).ToList(),
            InteropFailures = events.Where(e => e.Category == BelemetryDiagnosticCategories.JsInterop).TakeLast(20)
                .Select(e => Step(e, e.Exception is { } ex ? ex.Type + (ex.Message is null ? string.Empty : ": " + ex.Message) : e.Message ?? e.Name)).ToList(),
            CircuitTransitions = circuit.TakeLast(20).Select(e => Step(e, e.Name + (e.Message is null ? string.Empty : ": " + e.Message))).ToList(),
            Components = capture.Components.Select(c => c.Type + " (" + c.Association + ")").ToList(),
            TraceIds = traceIds,
            Prerequisites = capture.Snapshots.Where(s => s.Status == BelemetrySnapshotStatus.Captured)
                .Select(s => $"Snapshot {s.Name}{(s.Label is null ? string.Empty : " (" + s.Label + ")")}: {s.Data?.Count ?? 0} values").ToList(),
            MissingEvidence = capture.MissingEvidence,
            Findings = findings,
            UserDescription = capture.Description
        };
    }

    /// <summary>
    /// Converts the Unix-nanosecond timestamp to a DateTime and carries the trace and event id, so
    /// each timeline step leads back to its event.
    /// </summary>
    private static BelemetryIssueStep Step(BelemetryDiagnosticEvent e, string text)
        => new(BelemetryTime.ToDateTime(e.TimeUnixNano), text, e.TraceId, Id(e));

    /// <summary>
    /// One id scheme is shared by finding evidence, timeline steps and the fallback key of the
    /// request grouping.
    /// </summary>
    private static string Id(BelemetryDiagnosticEvent e) => BelemetryDiagnosticJson.EventId(e);

    private static string RequestText(BelemetryDiagnosticCapture capture, BelemetryDiagnosticEvent e)
    {
        // Prefers the URL template over the route, and the status code over the error type. For an
        // event named GET this gives "GET /orders/{id} 500 (132 ms)", or "GET (url unknown)
        // failed" when no attributes or duration are present.
        var url = capture.Attribute(e, "url.template") ?? e.Route;
        var status = capture.Attribute(e, "http.response.status_code");
        var error = capture.Attribute(e, "error.type");
        return $"{e.Name} {url ?? "(url unknown)"} {status ?? error ?? "failed"}{(e.DurationMilliseconds is { } d ? " (" + d.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms)" : string.Empty)}";
    }

    /// <summary>
    /// Unrecognized origin values fall through to "logged". The text is spliced after "was" in the
    /// leading finding.
    /// </summary>
    private static string OriginText(string origin) => origin switch
    {
        "unhandled" => "not handled (the renderer, the circuit or the runtime reported it)",
        "error-boundary" => "caught by an error boundary",
        "js-interop" => "thrown by a JS interop call",
        "circuit" => "reported by the circuit",
        "browser" => "thrown in the page (JavaScript)",
        "tracked" => "handled and reported by the app",
        _ => "logged"
    };

    /// <summary>
    /// Rounds to whole milliseconds in the invariant culture: 2,600,000 ns gives "3 ms" and 400,000
    /// ns gives "0 ms".
    /// </summary>
    private static string Ms(long nanoseconds)
        => (nanoseconds / 1_000_000d).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms";

    private static string ShortType(string type)
    {
        // Keeps the text after the last dot. A string with no dot, or one ending in a dot, comes
        // back unchanged, so a route such as /counter passes through.
        var dot = type.LastIndexOf('.');
        return dot < 0 || dot >= type.Length - 1 ? type : type[(dot + 1)..];
    }
}
