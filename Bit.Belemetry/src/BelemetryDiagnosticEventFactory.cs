/*
 * Turns log records, spans and framework Activity objects into diagnostic events, and exceptions
 * into trees of BelemetryDiagnosticException. Each entry point starts its own sanitize counters,
 * drops input by outcome and by the category flags in Options, copies a fixed list of attribute
 * keys through the sanitizer, and only then takes a sequence number and elapsed time from the
 * recorder it is given. The exception paths all end in Build, which sanitizes the message and
 * stack, computes the anchor and fingerprint, and lets the registered classifiers replace or drop
 * the result. The only mutable state is the occurrence counter and the weak table that maps logged
 * exception instances to their occurrence ids: FromLog writes to it and OccurrenceOf reads it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Bit.Belemetry;

/// <summary>Attribute semantics:
/// HTTP spans https://opentelemetry.io/docs/specs/semconv/http/http-spans/;
/// DB spans https://opentelemetry.io/docs/specs/semconv/db/database-spans/;
/// ASP.NET Core and Kestrel https://opentelemetry.io/docs/specs/semconv/dotnet/aspnetcore/,
/// https://opentelemetry.io/docs/specs/semconv/dotnet/kestrel-metrics/;
/// Logs https://opentelemetry.io/docs/specs/semconv/general/logs/;
/// Exceptions https://opentelemetry.io/docs/specs/semconv/exceptions/exceptions-spans/.</summary>
internal sealed class BelemetryDiagnosticEventFactory
{
    /// <summary>
    /// Fixed keys copied from HTTP spans. The next arrays serve component activities, non-HTTP
    /// spans and logs. Keep copies these keys before any allowed-list extras.
    /// </summary>
    private static readonly string[] _httpKeys = ["http.request.method", "http.response.status_code", "server.address", "server.port", "error.type", "http.route", "network.protocol.name"];
    private static readonly string[] _componentKeys = ["code.function.name", "aspnetcore.components.attribute.name", "error.type"];
    private static readonly string[] _traceKeys = ["error.type", "db.system.name", "db.operation.name", "messaging.system", "rpc.system"];
    private static readonly string[] _logKeys = ["log.event.id", "log.event.name", "error.type"];

    private readonly BelemetrySettings _settings;
    private readonly BelemetryDiagnosticSanitizer _sanitizer;
    private readonly IBelemetryExceptionClassifier[] _classifiers;
    /// <summary>
    /// Last issued occurrence id. It only moves through Interlocked.Increment, so concurrent
    /// FromLog calls get distinct ids starting at 1. An event whose OccurrenceId is 0 has no
    /// occurrence.
    /// </summary>
    private long _lastOccurrence;
    /// <summary>
    /// Keyed weakly by exception instance, so an entry does not keep its exception alive. Logging
    /// the same instance again replaces its id through AddOrUpdate.
    /// </summary>
    private readonly ConditionalWeakTable<Exception, StrongBox<long>> _occurrences = [];

    public BelemetryDiagnosticEventFactory(
        BelemetrySettings settings,
        BelemetryDiagnosticSanitizer sanitizer,
        IEnumerable<IBelemetryExceptionClassifier>? classifiers)
    {
        _settings = settings;
        _sanitizer = sanitizer;
        // A null classifier sequence becomes an empty array, and Build then skips classification
        // entirely.
        _classifiers = classifiers?.ToArray() ?? [];
    }

    /// <summary>
    /// Options are read through the sanitizer, so the factory and the sanitizer always see the same
    /// settings.
    /// </summary>
    private BelemetryDiagnosticsOptions Options => _sanitizer.Options;

    public string? Release => _settings.ServiceVersion;

    /// <summary>Distinguishes repeated instances of the same process-local diagnostic event before it has a recorder sequence.</summary>
    public long? OccurrenceOf(Exception exception)
        => _occurrences.TryGetValue(exception, out var occurrence) ? occurrence.Value : null;

    /// <summary>
    /// Returns null when a classifier ignores the exception or the chosen category is disabled.
    /// NextSequence is called only while building the result, so a dropped log consumes no sequence
    /// number.
    /// </summary>
    public BelemetryDiagnosticEvent? FromLog(BelemetryLogRecord log, BelemetryDiagnosticRecorder recorder)
    {
        var counters = default(BelemetrySanitizeCounters);
        var scope = log.Scope.Name;
        BelemetryDiagnosticException? exception = null;

        // A log counts as an exception if it carries the object, or only sets HasException; in
        // that second case the type, message and stack come only from the exception.* attributes.
        if (log.Exception is not null || log.HasException)
        {
            // The recorded exception.type attribute takes precedence over the runtime type name
            // when choosing the origin.
            var origin = OriginOf(scope, log.Attributes.GetString("exception.type") ?? log.Exception?.GetType().FullName);
            exception = log.Exception is { } value
                ? FromRecordedException(value, log.Attributes, origin, ref counters)
                : FromText(log.Attributes.GetString("exception.type"), log.Attributes.GetString("exception.message"),
                    log.Attributes.GetString("exception.stacktrace"), origin, ref counters);
            // Build returns null only when a classifier asked to ignore the exception, and then
            // the whole log is dropped.
            if (exception is null) return null;
        }

        // For example, type "Microsoft.JSInterop.JSException" gives JsInterop whatever the origin,
        // origin "circuit" gives Circuit, and anything else gives Exception. A log without an
        // exception starts as Log.
        var category = exception is null ? BelemetryDiagnosticCategories.Log :
            exception.Type.StartsWith("Microsoft.JSInterop.", StringComparison.Ordinal) ? BelemetryDiagnosticCategories.JsInterop :
            exception.Origin == "circuit" ? BelemetryDiagnosticCategories.Circuit : BelemetryDiagnosticCategories.Exception;
        if (exception is null && IsCircuitScope(scope)) category = BelemetryDiagnosticCategories.Circuit;
        // Categories is a flags value, so a zero intersection means this category is switched off.
        if ((Options.Categories & category) == 0) return null;

        // Every log event carries log.category, which is the scope name sanitized and capped at
        // 256 characters.
        var attributes = new Dictionary<string, object?>(StringComparer.Ordinal) { ["log.category"] = _sanitizer.Text(scope, 256, ref counters) };
        Keep(log.Attributes, _logKeys, attributes, ref counters);

        string? message;
        // The rendered body is used only when options allow it and no attribute under a redacted
        // key has a value. Otherwise the unrendered template is used, so values substituted into
        // the body do not reach the event.
        if (Options.IncludeLogMessages && !RendersRedactedValue(log))
            message = _sanitizer.Text(log.Body, 2048, ref counters);
        else
        {
            message = _sanitizer.Text(log.MessageTemplate, 1024, ref counters);
            // If there is no template but there is a body, the omission is counted and flagged so
            // the event shows that text was dropped.
            if (message is null && log.Body is not null) { counters.Omissions++; attributes["log.message_omitted"] = true; }
        }

        long occurrence = 0;
        // Only a real exception object gets an occurrence id. Text-only exceptions keep 0 because
        // there is no instance to key the weak table on.
        if (exception is not null && log.Exception is { } sourceException)
        {
            occurrence = Interlocked.Increment(ref _lastOccurrence);
            _occurrences.AddOrUpdate(sourceException, new StrongBox<long>(occurrence));
        }

        // Unspecified severity becomes Info, and Microsoft.AspNetCore scopes are marked as
        // Framework. ComponentSource is "stack" only when InferComponent actually found a type.
        return new BelemetryDiagnosticEvent
        {
            Sequence = recorder.NextSequence(),
            TimeUnixNano = log.TimeUnixNano,
            ElapsedMilliseconds = recorder.ElapsedMilliseconds(),
            Category = category,
            Name = exception is null ? "log" : "exception",
            Severity = log.Severity == BelemetrySeverity.Unspecified ? BelemetrySeverity.Info : log.Severity,
            Outcome = exception is null ? BelemetryDiagnosticOutcome.Unknown : BelemetryDiagnosticOutcome.Failure,
            Source = scope.StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal)
                ? BelemetryDiagnosticSource.Framework : BelemetryDiagnosticSource.Dotnet,
            Feature = log.Feature,
            TraceId = log.TraceId,
            SpanId = log.SpanId,
            ComponentType = exception is null ? null : InferComponent(exception),
            ComponentSource = exception is null || InferComponent(exception) is null ? null : "stack",
            Exception = exception,
            Message = message,
            Attributes = attributes,
            Redactions = counters.Redactions,
            Truncated = counters.Truncations > 0,
            OccurrenceId = occurrence,
        };
    }

    public BelemetryDiagnosticEvent? FromSpan(BelemetrySpan span, BelemetryDiagnosticRecorder recorder)
    {
        var counters = default(BelemetrySanitizeCounters);
        // A cancelled span counts as not failed, just like a successful one, so both are dropped
        // unless IncludeSuccessfulActivity is set.
        var outcome = OutcomeOf(span);
        var failed = outcome == BelemetryDiagnosticOutcome.Failure;
        if (!failed && !Options.IncludeSuccessfulActivity) return null;

        var method = span.Attributes.GetString("http.request.method");
        // The pattern binds as method is not null && (Server or Client), so an HTTP method on an
        // internal span becomes a Trace event.
        var http = method is not null && span.Kind is BelemetrySpanKind.Server or BelemetrySpanKind.Client;
        // HTTP spans become Http events; every other span, including one with a method but an
        // internal kind, becomes a Trace event.
        var category = http ? BelemetryDiagnosticCategories.Http : BelemetryDiagnosticCategories.Trace;
        if ((Options.Categories & category) == 0) return null;

        var attributes = new Dictionary<string, object?>(StringComparer.Ordinal);
        // HTTP spans keep the HTTP key list and other spans the trace list. In both cases allowed
        // extras are added by Keep.
        Keep(span.Attributes, http ? _httpKeys : _traceKeys, attributes, ref counters);
        string? route = null;
        if (http)
        {
            // url.full is preferred over url.path. The sanitizer's URL form is stored as
            // url.template and is left out when it returns null.
            var template = _sanitizer.Url(span.Attributes.GetString("url.full") ?? span.Attributes.GetString("url.path"), ref counters);
            if (template is not null) attributes["url.template"] = template;
            // Only server spans get a route, taken from http.route. Client spans leave Route and
            // RouteSource null.
            route = span.Kind == BelemetrySpanKind.Server ? span.Attributes.GetString("http.route") : null;
        }

        // An HTTP event is named by its method, for example "GET". Other spans use the sanitized
        // span name (at most 128 characters), or "span" if that is null. A failed span with status
        // 404 is Warn, a failed span with 500 or no status is Error, and anything else is Debug.
        return new BelemetryDiagnosticEvent
        {
            Sequence = recorder.NextSequence(),
            TimeUnixNano = span.StartTimeUnixNano,
            ElapsedMilliseconds = recorder.ElapsedMilliseconds(),
            Category = category,
            Name = http ? method! : _sanitizer.Text(span.Name, 128, ref counters) ?? "span",
            Severity = failed ? IsClientError(span) ? BelemetrySeverity.Warn : BelemetrySeverity.Error : BelemetrySeverity.Debug,
            Outcome = outcome,
            Source = BelemetryDiagnosticSource.Dotnet,
            Feature = span.Feature,
            TraceId = span.TraceId,
            SpanId = span.SpanId,
            ParentSpanId = span.ParentSpanId,
            Route = route,
            RouteSource = route is null ? null : "framework",
            DurationMilliseconds = span.Duration.TotalMilliseconds,
            Message = failed ? _sanitizer.Text(span.StatusMessage, 512, ref counters) : null,
            Attributes = attributes,
            Redactions = counters.Redactions,
            Truncated = counters.Truncations > 0,
        };
    }

    /// <summary>Captures Blazor navigation/component spans bridged from noisy framework activity sources.</summary>
    public BelemetryDiagnosticEvent? FromFrameworkActivity(Activity activity, BelemetryDiagnosticRecorder recorder)
    {
        // Failure is an Error status or any string error.type tag. The tag also becomes the
        // message, ahead of StatusDescription.
        var counters = default(BelemetrySanitizeCounters);
        var error = activity.GetTagItem("error.type") as string;
        var failed = activity.Status == ActivityStatusCode.Error || error is not null;
        if (!failed && !Options.IncludeSuccessfulActivity) return null;

        BelemetryDiagnosticCategories category;
        string name;
        // Only three framework operation names are mapped; any other activity returns null before
        // any attributes are built.
        switch (activity.OperationName)
        {
            case "Microsoft.AspNetCore.Components.Navigate": category = BelemetryDiagnosticCategories.Navigation; name = "navigate"; break;
            case "Microsoft.AspNetCore.Components.HandleEvent": category = BelemetryDiagnosticCategories.Component; name = "handle_event"; break;
            case "Microsoft.AspNetCore.Components.Server.Circuits.StartCircuit": category = BelemetryDiagnosticCategories.Circuit; name = "circuit.start"; break;
            default: return null;
        }
        if ((Options.Categories & category) == 0) return null;

        var attributes = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Only the component keys are copied here; unlike Keep, allowed-list attributes are not
        // added.
        foreach (var key in _componentKeys)
        {
            var value = activity.GetTagItem(key);
            if (value is not null)
            {
                var safe = _sanitizer.Scalar(key, value, ref counters, 256);
                if (safe is not null) attributes[key] = safe;
            }
        }
        var route = activity.GetTagItem("aspnetcore.components.route") as string;
        var componentType = activity.GetTagItem("aspnetcore.components.type") as string;

        // Trace and span ids are filled only for W3C-format activities. A default ParentSpanId,
        // meaning a root activity, stays null. Navigation events are filed under PageViews and the
        // rest under Traces.
        return new BelemetryDiagnosticEvent
        {
            Sequence = recorder.NextSequence(),
            TimeUnixNano = BelemetryTime.ToUnixNano(activity.StartTimeUtc),
            ElapsedMilliseconds = recorder.ElapsedMilliseconds(),
            Category = category,
            Name = name,
            Severity = failed ? BelemetrySeverity.Error : BelemetrySeverity.Debug,
            Outcome = failed ? BelemetryDiagnosticOutcome.Failure : BelemetryDiagnosticOutcome.Success,
            Source = BelemetryDiagnosticSource.Framework,
            Feature = category == BelemetryDiagnosticCategories.Navigation ? BelemetryFeatures.PageViews : BelemetryFeatures.Traces,
            TraceId = activity.IdFormat == ActivityIdFormat.W3C ? activity.TraceId.ToHexString() : null,
            SpanId = activity.IdFormat == ActivityIdFormat.W3C ? activity.SpanId.ToHexString() : null,
            ParentSpanId = activity.IdFormat == ActivityIdFormat.W3C && activity.ParentSpanId != default ? activity.ParentSpanId.ToHexString() : null,
            Route = route is null ? null : _sanitizer.Text(route, 512, ref counters),
            RouteSource = route is null ? null : "framework",
            ComponentType = componentType is null ? null : _sanitizer.Text(componentType, 512, ref counters),
            ComponentSource = componentType is null ? null : "framework",
            DurationMilliseconds = activity.Duration.TotalMilliseconds,
            Message = failed ? _sanitizer.Text(error ?? activity.StatusDescription, 256, ref counters) : null,
            Attributes = attributes,
            Redactions = counters.Redactions,
            Truncated = counters.Truncations > 0,
        };
    }

    /// <summary>
    /// Recurses while depth is below 3, so a tree has at most four levels, and an
    /// AggregateException contributes only its first three inner exceptions. Only the root (depth
    /// 0) is classified, so classifiers can never drop an inner exception.
    /// </summary>
    public BelemetryDiagnosticException FromException(Exception exception, string origin,
        ref BelemetrySanitizeCounters counters, int depth = 0)
    {
        var type = exception.GetType().FullName ?? exception.GetType().Name;
        var inner = new List<BelemetryDiagnosticException>();
        if (depth < 3)
        {
            if (exception is AggregateException aggregate)
            {
                foreach (var value in aggregate.InnerExceptions.Take(3))
                    if (FromException(value, origin, ref counters, depth + 1) is { } child) inner.Add(child);
            }
            else if (exception.InnerException is { } value && FromException(value, origin, ref counters, depth + 1) is { } child)
                inner.Add(child);
        }

        return Build(type, exception.Message, exception.StackTrace, origin, inner,
            ref counters, classify: depth == 0);
    }

    /// <summary>
    /// Type, message and stack come from the log's exception.* attributes, with the type falling
    /// back to the runtime name. If the message attribute is missing, the message stays null even
    /// when the object has one. Inner exceptions come from the object graph.
    /// </summary>
    private BelemetryDiagnosticException FromRecordedException(Exception exception, BelemetryAttributes attributes,
        string origin, ref BelemetrySanitizeCounters counters)
    {
        var type = attributes.GetString("exception.type") ?? exception.GetType().FullName ?? exception.GetType().Name;
        var stack = attributes.GetString("exception.stacktrace");
        var inner = new List<BelemetryDiagnosticException>();
        foreach (var value in InnerOf(exception))
            if (Inner(value, stack, origin, ref counters, 1) is { } child) inner.Add(child);
        // OuterStack trims the recorded text to the outermost exception's part, because inner
        // stacks are rebuilt separately by Inner.
        return Build(type, attributes.GetString("exception.message"), OuterStack(stack),
            origin, inner, ref counters, classify: true);
    }

    /// <summary>
    /// Called with depth 1 from FromRecordedException, so inner levels stop once depth reaches 3.
    /// Inner nodes are never classified.
    /// </summary>
    private BelemetryDiagnosticException? Inner(Exception exception, string? stackText, string origin,
        ref BelemetrySanitizeCounters counters, int depth)
    {
        var inner = new List<BelemetryDiagnosticException>();
        if (depth < 3)
        {
            foreach (var value in InnerOf(exception))
                if (Inner(value, stackText, origin, ref counters, depth + 1) is { } child) inner.Add(child);
        }

        // Keep an inner message only when the recorded stack text already contains it.
        var candidate = exception.Message.Length > 0 && stackText is not null &&
            (stackText.Contains(exception.Message, StringComparison.Ordinal) ||
             _sanitizer.Text(exception.Message, 2048, ref counters) is { } safe && stackText.Contains(safe, StringComparison.Ordinal))
            ? exception.Message
            : null;
        // An inner stack trace is kept only when the log recorded stack text at all; otherwise
        // both the message and the stack of the inner node are null.
        return Build(exception.GetType().FullName ?? exception.GetType().Name, candidate,
            stackText is null ? null : exception.StackTrace, origin, inner, ref counters, classify: false);
    }

    /// <summary>
    /// An AggregateException yields its first three inner exceptions; any other exception yields
    /// its single InnerException or nothing.
    /// </summary>
    private static IEnumerable<Exception> InnerOf(Exception exception)
        => exception is AggregateException aggregate
            ? aggregate.InnerExceptions.Take(3)
            : exception.InnerException is { } inner ? [inner] : [];

    /// <summary>Returns the part of the stack after the last inner-exception separator.</summary>
    private static string? OuterStack(string? stackTrace)
    {
        if (stackTrace is null) return null;
        // For "A\n--- End of inner exception stack trace ---\n   at X" this returns "\n   at X",
        // leading newline included. Text without a separator comes back whole.
        var separator = stackTrace.LastIndexOf("--- End of inner exception stack trace ---", StringComparison.Ordinal);
        if (separator < 0) return stackTrace;
        return stackTrace[(separator + "--- End of inner exception stack trace ---".Length)..];
    }

    /// <summary>When message exposure is disabled, preserve recognized location-only frames
    /// (including app frames), never the exception message that begins the stack.</summary>
    private static string? FramesOnly(string? stack)
    {
        // Keeps only separator lines starting with "--- " and lines that NormalizeFrame
        // recognizes, joined with '\n'. A stack where no line qualifies becomes null.
        if (stack is null) return null;
        var output = new StringBuilder(stack.Length);
        foreach (var line in stack.AsSpan().EnumerateLines())
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("--- ", StringComparison.Ordinal) ||
                BelemetryExceptionFingerprint.NormalizeFrame(trimmed.ToString()) is not null)
            {
                if (output.Length > 0) output.Append('\n');
                // The untrimmed line is appended, so frame indentation survives.
                output.Append(line);
            }
        }
        return output.Length == 0 ? null : output.ToString();
    }

    /// <summary>True when the log carries a value under a redacted key.</summary>
    private bool RendersRedactedValue(BelemetryLogRecord log)
    {
        // A null value under a redacted key does not count; only a present value forces the
        // template path in FromLog.
        foreach (var (key, value) in log.Attributes)
            if (value is not null && _sanitizer.IsRedactedKey(key)) return true;
        return false;
    }

    /// <summary>
    /// A missing type becomes "Error". No inner exceptions are attached, and only the outer part of
    /// the stack is used.
    /// </summary>
    public BelemetryDiagnosticException FromText(string? type, string? message, string? stackTrace, string origin, ref BelemetrySanitizeCounters counters)
        => Build(type ?? "Error", message, OuterStack(stackTrace), origin, new(), ref counters, classify: true)!;

    private BelemetryDiagnosticException? Build(string type, string? rawMessage, string? rawStack, string origin,
        List<BelemetryDiagnosticException> inner, ref BelemetrySanitizeCounters counters, bool classify)
    {
        // The type is normalized first, so the fingerprint and the classifiers all see the same
        // form.
        type = BelemetryExceptionFingerprint.NormalizeType(type);
        var message = _sanitizer.Text(rawMessage, 2048, ref counters);
        // Paths are stripped before sanitizing, and both steps cap the stack at 8192 characters.
        var stack = rawStack is null ? null : _sanitizer.Text(BelemetryExceptionFingerprint.StripPaths(rawStack, 8192), 8192, ref counters);
        // Unless GroupAcrossReleases is set, the release is part of the fingerprint, so the same
        // error in two service versions forms two groups.
        var optionalRelease = Options.GroupAcrossReleases ? null : Release;
        var anchors = BelemetryExceptionFingerprint.MeaningfulFrames(stack);
        // The fingerprint uses this template; safeTemplate is a separately sanitized copy capped
        // at 512 characters and is used only for display.
        var template = BelemetryExceptionFingerprint.TemplateFor(message, anchors);
        var safeTemplate = _sanitizer.Text(template, 512, ref counters);
        // The fingerprint and anchor are computed whether or not messages are exposed, so grouping
        // does not change with IncludeExceptionMessages.
        var exception = new BelemetryDiagnosticException
        {
            Type = type,
            Message = Options.IncludeExceptionMessages ? message : null,
            MessageTemplate = Options.IncludeExceptionMessages ? safeTemplate : null,
            StackTrace = Options.IncludeExceptionMessages ? stack : FramesOnly(stack),
            Fingerprint = BelemetryExceptionFingerprint.FromParts(type, template, anchors, null, optionalRelease),
            Anchor = anchors.Count > 0 ? anchors[0] : null,
            Origin = origin,
            // Only a known capture origin decides whether the exception is handled; others stay unknown.
            Handled = origin switch { "error-boundary" or "tracked" => true, "unhandled" => false, _ => null },
            InnerExceptions = inner,
        };
        // Classifiers run in registration order. A classifier that throws or returns null is
        // skipped, and the first non-null result decides, so later classifiers never run.
        if (!classify || _classifiers.Length == 0) return exception;
        foreach (var classifier in _classifiers)
        {
            BelemetryExceptionClassification? result;
            try { result = classifier.Classify(exception); } catch { continue; }
            if (result is null) continue;
            if (result.Ignore) return null;
            // A non-empty custom fingerprint replaces the computed one. Otherwise the sanitized
            // category, capped at 64 characters, is added to the computed fingerprint's parts.
            var custom = !string.IsNullOrEmpty(result.Fingerprint);
            var category = result.Category is null ? null : _sanitizer.Text(result.Category, 64, ref counters);
            return new BelemetryDiagnosticException
            {
                Type = exception.Type,
                Message = exception.Message,
                MessageTemplate = exception.MessageTemplate,
                StackTrace = exception.StackTrace,
                Fingerprint = custom ? BelemetryExceptionFingerprint.FromKey(result.Fingerprint!)
                    : BelemetryExceptionFingerprint.FromParts(type, template, anchors, category, optionalRelease),
                CustomFingerprint = custom, Anchor = exception.Anchor, Origin = exception.Origin,
                Handled = exception.Handled, Classification = category, Critical = result.Critical, InnerExceptions = exception.InnerExceptions,
            };
        }
        // Reached when every classifier returned null or threw, and the unclassified exception is
        // kept.
        return exception;
    }

    /// <summary>
    /// The order of checks matters. A scope containing "ErrorBoundary" wins over everything else.
    /// "Microsoft.AspNetCore.Components.Server.Circuits.CircuitHost" gives "unhandled", while other
    /// circuit scopes give "circuit".
    /// </summary>
    internal static string OriginOf(string scope, string? exceptionType)
    {
        if (scope.Contains("ErrorBoundary", StringComparison.Ordinal)) return "error-boundary";
        if (scope == "Bit.Belemetry.Api") return "tracked";
        if (IsFrameworkRendererScope(scope) ||
            (IsCircuitScope(scope) && scope.EndsWith(".CircuitHost", StringComparison.Ordinal)) ||
            scope is "Microsoft.AspNetCore.Components.WebAssembly.Hosting.WebAssemblyHost" or
                     "Bit.Belemetry.UnhandledExceptions")
            return "unhandled";
        if (IsCircuitScope(scope)) return "circuit";
        if (scope.StartsWith("Microsoft.JSInterop", StringComparison.Ordinal)) return "js-interop";
        if (exceptionType?.StartsWith("Microsoft.JSInterop.", StringComparison.Ordinal) == true) return "js-interop";
        return "log";
    }

    /// <summary>
    /// For example, "Microsoft.AspNetCore.Components.RenderTree.Renderer" matches because it has
    /// the prefix and ends in "Renderer".
    /// </summary>
    private static bool IsFrameworkRendererScope(string scope)
        => scope.StartsWith("Microsoft.AspNetCore.Components.", StringComparison.Ordinal)
            && scope.EndsWith("Renderer", StringComparison.Ordinal);

    /// <summary>
    /// ComponentHub scopes are treated like circuit scopes, both for origin and for the Circuit
    /// category of plain logs.
    /// </summary>
    internal static bool IsCircuitScope(string scope) =>
        scope.StartsWith("Microsoft.AspNetCore.Components.Server.Circuits", StringComparison.Ordinal) ||
        scope.StartsWith("Microsoft.AspNetCore.Components.Server.ComponentHub", StringComparison.Ordinal);

    /// <summary>Derives the declaring component type from the first meaningful non-framework frame.</summary>
    internal static string? InferComponent(BelemetryDiagnosticException exception)
    {
        // For the anchor "App.Pages.Counter+<Inc>d__2.MoveNext", the member is cut at the last '.'
        // to give "App.Pages.Counter+<Inc>d__2", and then the first '+' gives "App.Pages.Counter".
        // Anchors that contain '@', are framework frames or have no usable '.' return null.
        var anchor = exception.Anchor;
        if (anchor is null || anchor.Contains('@') || BelemetryExceptionFingerprint.IsFrameworkFrame(anchor)) return null;
        var memberSeparator = anchor.LastIndexOf('.');
        if (memberSeparator <= 0) return null;
        var type = anchor[..memberSeparator];
        var nestedSeparator = type.IndexOf('+');
        return nestedSeparator <= 0 ? type : type[..nestedSeparator];
    }

    /// <summary>
    /// Fixed keys are copied first, capped at 256 characters. Allowed-list extras follow, capped at
    /// 512 characters. They never overwrite a fixed key, and they stop once the target holds 32
    /// entries, counting entries it already had such as log.category.
    /// </summary>
    private void Keep(BelemetryAttributes source, string[] keys, Dictionary<string, object?> target, ref BelemetrySanitizeCounters counters)
    {
        foreach (var key in keys)
            if (source.TryGetValue(key, out var value) && _sanitizer.Scalar(key, value, ref counters, 256) is { } safe)
                target[key] = safe;

        // With an empty allow list, the scan over every source attribute is skipped.
        if (Options.AllowedAttributes.Count == 0) return;
        foreach (var (key, value) in source)
        {
            if (target.Count >= 32) break;
            if (_sanitizer.IsAllowedAttribute(key) && !target.ContainsKey(key) &&
                _sanitizer.Scalar(key, value, ref counters, 512) is { } safe)
                target[key] = safe;
        }
    }

    /// <summary>
    /// Only status codes 400 to 499 count; a missing status code is not a client error, so the span
    /// stays Error.
    /// </summary>
    private static bool IsClientError(BelemetrySpan span) =>
        span.Attributes.GetInt64("http.response.status_code") is { } status && status is >= 400 and < 500;

    /// <summary>True when the span's outcome is a failure.</summary>
    internal static bool IsFailure(BelemetrySpan span) =>
        OutcomeOf(span) == BelemetryDiagnosticOutcome.Failure;

    /// <summary>
    /// Span outcome depends only on its status and its error.type attribute.
    /// </summary>
    private static BelemetryDiagnosticOutcome OutcomeOf(BelemetrySpan span) =>
        OutcomeOf(span.Status, span.Attributes.GetString("error.type"));

    /// <summary>Cancellation wins over any status; otherwise an error status is a failure and anything else a success.</summary>
    internal static BelemetryDiagnosticOutcome OutcomeOf(BelemetryStatusCode status, string? errorType)
    {
        // These names win even over an Error status. For example, Error with
        // "System.OperationCanceledException" gives Cancelled, so FromSpan treats that span as not
        // failed.
        if (errorType is "AbortError" or
            "System.Threading.Tasks.TaskCanceledException" or
            "System.OperationCanceledException")
            return BelemetryDiagnosticOutcome.Cancelled;
        return status == BelemetryStatusCode.Error
            ? BelemetryDiagnosticOutcome.Failure : BelemetryDiagnosticOutcome.Success;
    }
}
