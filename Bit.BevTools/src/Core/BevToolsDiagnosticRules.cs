/*
 * Defines the built-in diagnostic rules as delegates wrapped by the private Rule class. Each rule
 * turns the evaluation context into findings, judged against thresholds read from
 * BevToolsDiagnosticsOptions. Rules about components and timeline events use the context's own
 * collections. Rules about HTTP, JS interop, errors, logs and services reach the session by
 * casting the context to BevToolsDiagnosticContext, and yield nothing when that cast fails. Every
 * rule here that builds findings not tied one-to-one to a component sets a Fingerprint, so those
 * findings stay distinct across evaluations and can be dismissed one by one.
 */
namespace Bit.BevTools;

/// <summary>The built-in diagnostic rules, with their thresholds in <see cref="BevToolsDiagnosticsOptions"/>.</summary>
internal static class BevToolsDiagnosticRules
{
    /// <summary>
    /// Each Id equals the RuleId its findings carry, which is also the first part of the default
    /// fingerprint RuleId:ComponentInstanceId.
    /// </summary>
    public static readonly IReadOnlyList<IBevToolsDiagnosticRule> BuiltIn =
    [
        new Rule("render-storm", "Render storm", "A component rendered many times within a short window.", RenderStorm),
        new Rule("render-cascade", "Render cascade", "Very many components rendered in one batch.", RenderCascade),
        new Rule("wasted-renders", "Renders with unchanged parameters", "A component re-rendered because its parent did, with no parameter changed.", WastedRenders),
        new Rule("slow-render", "Slow render", "A component took longer than a frame to render.", SlowRender),
        new Rule("slow-event-handler", "Slow event handler", "An event handler took longer than the threshold.", SlowEventHandler),
        new Rule("duplicate-http", "Duplicate requests", "The same request was sent several times within a short window.", DuplicateHttp),
        new Rule("slow-http", "Slow request", "A request took longer than the threshold.", SlowHttp),
        new Rule("slow-js-interop", "Slow JS interop", "A JS interop call took longer than the threshold.", SlowInterop),
        new Rule("excessive-js-interop", "Excessive JS interop", "One identifier was called very many times within a second.", ExcessiveInterop),
        new Rule("repeated-error", "Repeated error", "The same error happened several times.", RepeatedError),
        new Rule("log-flood", "Log flood", "One log category wrote very many entries.", LogFlood),
        new Rule("di.lifetimes", "DI lifetime problems", "A singleton holds a scoped service, or services depend on themselves.", ServiceLifetimes),
    ];

    private static BevToolsDiagnosticsOptions Options(IBevToolsDiagnosticContext context) => context.GetOptions<BevToolsDiagnosticsOptions>();

    private static IEnumerable<BevToolsDiagnostic> RenderStorm(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        var window = TimeSpan.FromMilliseconds(options.RenderStormWindowMs);
        // Disposed components are skipped. Only the renders a record kept are counted, and those
        // are capped per component, so the count cannot exceed that cap.
        foreach (var component in context.Components.Where(c => !c.IsDisposed))
        {
            // A render counts when it happened no more than the window before context.Now. With a
            // 1000 ms window, renders 200 ms and 900 ms ago count, but one 1200 ms ago does not.
            var recent = component.Renders.Where(r => context.Now - r.At <= window).ToArray();
            if (recent.Length >= options.RenderStormCount)
            {
                yield return new BevToolsDiagnostic
                {
                    RuleId = "render-storm",
                    Title = $"{component.DisplayName} rendered {recent.Length} times in {options.RenderStormWindowMs} ms",
                    Evidence = $"{recent.Length} renders within {options.RenderStormWindowMs} ms (threshold {options.RenderStormCount}).",
                    Suggestion = "Look for a StateHasChanged in a loop, a timer, or a parameter that changes on every parent render.",
                    ComponentInstanceId = component.InstanceId,
                };
            }
        }
    }

    private static IEnumerable<BevToolsDiagnostic> WastedRenders(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        // WastedRenders counts the component's parent-caused renders with unchanged parameters
        // over its whole tracked life.
        return context.Components.Where(c => c.WastedRenders >= options.ParentDrivenRenderCount).Select(c => new BevToolsDiagnostic
        {
            RuleId = "wasted-renders",
            Title = $"{c.DisplayName} re-rendered {c.WastedRenders} times with unchanged parameters",
            Severity = BevToolsDiagnosticSeverity.Info,
            Evidence = $"{c.WastedRenders} of {c.RenderCount} renders followed a parent render with no parameter changed.",
            Suggestion = "Override ShouldRender, or pass parameters of immutable types so the framework can skip the render.",
            ComponentInstanceId = c.InstanceId,
        });
    }

    private static IEnumerable<BevToolsDiagnostic> SlowRender(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        // Compares the slowest render in the record's totals, and disposed components are
        // included, so one slow render keeps the finding while the record exists.
        return context.Components.Where(c => c.MaxRenderMs >= options.SlowRenderMs).Select(c => new BevToolsDiagnostic
        {
            RuleId = "slow-render",
            Title = $"{c.DisplayName} rendered slowly",
            Evidence = $"Slowest render {BevToolsFmt.Ms(c.MaxRenderMs)} (threshold {BevToolsFmt.Ms(options.SlowRenderMs)}).",
            Suggestion = "Move work out of BuildRenderTree, or virtualize long lists.",
            ComponentInstanceId = c.InstanceId,
        });
    }

    private static IEnumerable<BevToolsDiagnostic> DuplicateHttp(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        var requests = Http(context);
        var window = TimeSpan.FromMilliseconds(options.DuplicateHttpWindowMs);
        // Requests are grouped by Signature with ordinal comparison.
        foreach (var group in requests.GroupBy(r => r.Signature, StringComparer.Ordinal))
        {
            var sorted = group.OrderBy(r => r.StartedAt).ToArray();
            // Slides a window of DuplicateHttpCount consecutive requests over the sorted group.
            // For example, with count 3, a 1000 ms window and starts at 0, 400 and 900 ms, the
            // span is 900 ≤ 1000, giving a finding whose related events are those three.
            for (var i = 0; i + options.DuplicateHttpCount - 1 < sorted.Length; i++)
            {
                var last = sorted[i + options.DuplicateHttpCount - 1];
                if (last.StartedAt - sorted[i].StartedAt > window)
                    continue;
                yield return new BevToolsDiagnostic
                {
                    RuleId = "duplicate-http",
                    Title = $"{sorted[i].Method} {sorted[i].EndpointTemplate} sent {options.DuplicateHttpCount} times within {options.DuplicateHttpWindowMs} ms",
                    Evidence = $"{group.Count()} identical requests in the session.",
                    Suggestion = "Cache the answer, or share one request between the components that need it.",
                    RelatedEventIds = [.. sorted.Skip(i).Take(options.DuplicateHttpCount).Select(r => r.TimelineEventId)],
                    Fingerprint = "duplicate-http:" + group.Key,
                };
                // At most one finding per signature: the first window that fits ends the scan,
                // matching the per-signature fingerprint.
                break;
            }
        }
    }

    private static IEnumerable<BevToolsDiagnostic> SlowHttp(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        // One finding per slow request, fingerprinted by the request's id.
        return Http(context).Where(r => r.DurationMs >= options.SlowHttpMs).Select(r => new BevToolsDiagnostic
        {
            RuleId = "slow-http",
            Title = $"Slow request: {r.Method} {r.EndpointTemplate}",
            Evidence = $"{BevToolsFmt.Ms(r.DurationMs)} (threshold {BevToolsFmt.Ms(options.SlowHttpMs)}).",
            RelatedEventIds = [r.TimelineEventId],
            Fingerprint = "slow-http:" + r.Id,
        });
    }

    private static IEnumerable<BevToolsDiagnostic> SlowInterop(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        // Without the concrete context there is no session, and the rule yields nothing.
        var session = (context as BevToolsDiagnosticContext)?.Session;
        // Aggregates are per identifier, so one slow call flags the identifier. Count is the
        // number of calls kept for it.
        return (session?.Interop.Aggregates() ?? []).Where(a => a.MaxMs >= options.SlowJsInteropMs).Select(a => new BevToolsDiagnostic
        {
            RuleId = "slow-js-interop",
            Title = $"Slow JS interop: {a.Identifier}",
            Evidence = $"Slowest call {BevToolsFmt.Ms(a.MaxMs)} of {a.Count} (threshold {BevToolsFmt.Ms(options.SlowJsInteropMs)}).",
            Fingerprint = "slow-js-interop:" + a.Identifier,
        });
    }

    private static IEnumerable<BevToolsDiagnostic> RepeatedError(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        var session = (context as BevToolsDiagnosticContext)?.Session;
        // Each error entry carries its own count and fingerprint, and the finding reuses that
        // fingerprint, so one repeated error gives one finding.
        return (session?.Errors.Snapshot() ?? []).Where(e => e.Count >= options.RepeatedErrorCount).Select(e => new BevToolsDiagnostic
        {
            RuleId = "repeated-error",
            Title = $"{BevToolsErrorCenter.ShortTypeName(e.ExceptionType)} happened {e.Count} times",
            Severity = BevToolsDiagnosticSeverity.Error,
            Evidence = e.MessageTemplate,
            ComponentInstanceId = e.ComponentInstanceId,
            RelatedEventIds = [e.TimelineEventId],
            Fingerprint = "repeated-error:" + e.Fingerprint,
        });
    }

    private static IEnumerable<BevToolsDiagnostic> LogFlood(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        var session = (context as BevToolsDiagnosticContext)?.Session;
        // Counts only the log entries the log store still keeps, per category.
        return (session?.Logs.Snapshot() ?? []).GroupBy(l => l.Category).Where(g => g.Count() >= options.LogFloodCount).Select(g => new BevToolsDiagnostic
        {
            RuleId = "log-flood",
            Title = $"{g.Key} wrote {g.Count()} log entries",
            Severity = BevToolsDiagnosticSeverity.Info,
            Evidence = $"{g.Count()} entries kept (threshold {options.LogFloodCount}).",
            Suggestion = "Raise the category's minimum level.",
            Fingerprint = "log-flood:" + g.Key,
        });
    }

    private static IEnumerable<BevToolsDiagnostic> RenderCascade(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        // Reads the "count" that the component store writes as an int into a batch event's data. A
        // value of any other type is ignored.
        foreach (var batch in context.Events.Where(e => e.Kind == BevToolsEventKind.RenderBatch))
        {
            if (batch.TryGetData("count", out var value) && value is int count && count >= options.RenderCascadeSize)
            {
                yield return new BevToolsDiagnostic
                {
                    RuleId = "render-cascade",
                    Title = $"{count} components rendered in one batch",
                    Evidence = $"{count} components in one batch (threshold {options.RenderCascadeSize}): {batch.Detail}",
                    Suggestion = "Look for a cascading value or a parent state that changes for the whole page, or override ShouldRender below it.",
                    RelatedEventIds = [batch.Id],
                    Fingerprint = "render-cascade:" + batch.Id,
                };
            }
        }
    }

    private static IEnumerable<BevToolsDiagnostic> SlowEventHandler(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        // Only UI events with a measured duration can match, because a null DurationMs fails the
        // comparison.
        return context.Events.Where(e => e.Kind == BevToolsEventKind.UiEvent && e.DurationMs >= options.SlowEventHandlerMs).Select(e => new BevToolsDiagnostic
        {
            RuleId = "slow-event-handler",
            Title = $"Slow event handler: {e.Title}",
            Evidence = $"{BevToolsFmt.Ms(e.DurationMs ?? 0)} (threshold {BevToolsFmt.Ms(options.SlowEventHandlerMs)}).",
            Suggestion = "Await the slow work after a first render, or move it off the handler.",
            ComponentInstanceId = e.ComponentInstanceId,
            RelatedEventIds = [e.Id],
            Fingerprint = "slow-event-handler:" + e.Id,
        });
    }

    private static IEnumerable<BevToolsDiagnostic> ExcessiveInterop(IBevToolsDiagnosticContext context)
    {
        var options = Options(context);
        var session = (context as BevToolsDiagnosticContext)?.Session;
        foreach (var group in (session?.Interop.Snapshot() ?? []).GroupBy(r => r.Identifier, StringComparer.Ordinal))
        {
            // The most calls within any one second.
            var calls = group.OrderBy(r => r.At).ToArray();
            // Two-pointer window over the calls sorted by time. Each call adds its CallCount, and
            // calls a full second or more older than the newest are dropped. Counts 2, 3 and 1 at
            // 0, 500 and 1200 ms give sums 2, 5, then 4 after dropping the first, so the peak is
            // 5.
            int peak = 0, sum = 0;
            for (int from = 0, to = 0; to < calls.Length; to++)
            {
                sum += calls[to].CallCount;
                while (calls[to].At - calls[from].At >= TimeSpan.FromSeconds(1))
                    sum -= calls[from++].CallCount;
                peak = Math.Max(peak, sum);
            }
            if (peak >= options.ExcessiveJsInteropCount)
            {
                yield return new BevToolsDiagnostic
                {
                    RuleId = "excessive-js-interop",
                    Title = $"{group.Key} called {peak} times in one second",
                    Evidence = $"{peak} calls/s, {group.Sum(r => r.CallCount)} kept in all (threshold {options.ExcessiveJsInteropCount} calls/s to one identifier).",
                    Suggestion = "Batch the calls into one, or throttle the code that makes them.",
                    Fingerprint = "excessive-js-interop:" + group.Key,
                };
            }
        }
    }

    /// <summary>
    /// Passes on the service graph's findings when a graph was built; otherwise there are none.
    /// </summary>
    private static IEnumerable<BevToolsDiagnostic> ServiceLifetimes(IBevToolsDiagnosticContext context)
        => (context as BevToolsDiagnosticContext)?.Session.Registry.ServiceGraph?.Findings ?? [];

    /// <summary>
    /// An empty array when the context gives no session.
    /// </summary>
    private static BevToolsHttpRecord[] Http(IBevToolsDiagnosticContext context)
        => (context as BevToolsDiagnosticContext)?.Session.Http.Snapshot() ?? [];

    /// <summary>
    /// Adapts an id, title, description and evaluation delegate to IBevToolsDiagnosticRule.
    /// </summary>
    private sealed class Rule(string id, string title, string description, Func<IBevToolsDiagnosticContext, IEnumerable<BevToolsDiagnostic>> evaluate) : IBevToolsDiagnosticRule
    {
        public string Id => id;

        public string Title => title;

        public string Description => description;

        public IEnumerable<BevToolsDiagnostic> Evaluate(IBevToolsDiagnosticContext context) => evaluate(context);
    }
}
