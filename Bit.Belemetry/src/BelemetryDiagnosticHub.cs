/*
 * Routes telemetry logs, spans, Blazor framework activities and render-duration measurements into
 * diagnostic recorders, and starts automatic captures when a recorded event matches the configured
 * triggers. Resolve picks the recorder: the single Global recorder on clients, otherwise the
 * recorder registered for the current SynchronizationContext through Acquire and Release, or one
 * tagged onto an ancestor Activity. On servers, failure events with no recorder can still go to
 * TraceIndex. Start must be called to attach the activity and meter listeners, and Dispose
 * detaches them and the consent handler. An AsyncLocal flag keeps the hub from recording its own
 * capture work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

internal sealed class BelemetryDiagnosticHub : IDisposable
{
    /// <summary>
    /// AsyncLocal makes the flag flow with the async execution context, so an async method started
    /// while it is set keeps seeing it in its continuations.
    /// </summary>
    private static readonly AsyncLocal<bool> _suppressed = new();

    public static bool IsSuppressed => _suppressed.Value;

    /// <summary>
    /// Dispose restores the value seen before Suppress instead of writing false, so nested scopes
    /// unwind correctly: if the outer scope sets true (previous false) and the inner one sets true
    /// (previous true), disposing the inner scope leaves the flag true.
    /// </summary>
    private sealed class Restore : IDisposable
    {
        private readonly bool _previous;
        public Restore(bool previous) => _previous = previous;
        
        public void Dispose() => _suppressed.Value = _previous;
    }
    public static IDisposable Suppress()
    {
        var previous = _suppressed.Value;
        _suppressed.Value = true;
        return new Restore(previous);
    }

    private readonly BelemetrySettings _settings;
    private readonly BelemetryConsentState _consent;
    private readonly IServiceProvider _services;
    private BelemetryDiagnosticEventFactory? _factory;
    private BelemetryDiagnosticSanitizer? _sanitizer;
    private IBelemetryDiagnosticComponentFilter[]? _componentFilters;
    private ActivityListener? _listener;
    private MeterListener? _meters;
    /// <summary>
    /// Keys are held weakly, so an entry disappears once its SynchronizationContext is collected,
    /// even if Release was never called.
    /// </summary>
    private readonly ConditionalWeakTable<SynchronizationContext, BelemetryDiagnosticRecorder> _byContext = new();
    /// <summary>
    /// A recorder with default options, created on the first event that goes to the trace index, so
    /// the factory has a recorder to work against when no real one resolves.
    /// </summary>
    private readonly Lazy<BelemetryDiagnosticRecorder> _indexRecorder = new(() => new BelemetryDiagnosticRecorder(new BelemetryDiagnosticsOptions()));
    private readonly object _registrationLock = new();
    /// <summary>
    /// Used with Interlocked.Exchange so Start runs its body once, even with concurrent callers.
    /// </summary>
    private int _started;
    private int _disposed;

    public BelemetryDiagnosticHub(BelemetrySettings settings, BelemetryConsentState consent, IServiceProvider services)
    {
        _settings = settings; _consent = consent; _services = services;
        // Both the global and the diagnostics switch must be on; otherwise the constructor returns
        // early, leaving Global and TraceIndex null and the consent event unsubscribed, which
        // Dispose relies on.
        Enabled = settings.Options.Enabled && settings.Options.Diagnostics.Enabled;
        if (!Enabled) return;
        // Clients keep one recorder for the whole process, while servers instead index failures
        // and rely on per-context recorders.
        Global = settings.IsServer ? null : new BelemetryDiagnosticRecorder(Options);
        TraceIndex = settings.IsServer ? new BelemetryTraceIndex(1000, 16) : null;
        _consent.Changed += OnConsentChanged;
    }

    public bool Enabled { get; }
    public BelemetryDiagnosticsOptions Options => _settings.Options.Diagnostics;
    public BelemetrySettings Settings => _settings;
    public BelemetryDiagnosticRecorder? Global { get; }
    public BelemetryTraceIndex? TraceIndex { get; }
    /// <summary>
    /// Built on first use, resolving the registered sanitizers at that moment; the factory below
    /// resolves classifiers the same way and uses this sanitizer.
    /// </summary>
    public BelemetryDiagnosticSanitizer Sanitizer => _sanitizer ??= new BelemetryDiagnosticSanitizer(_settings.Options, _services.GetServices<IBelemetryDiagnosticSanitizer>());
    public BelemetryDiagnosticEventFactory Factory => _factory ??= new BelemetryDiagnosticEventFactory(_settings, Sanitizer, _services.GetServices<IBelemetryExceptionClassifier>());

    public void Start()
    {
        // Exchange returns the previous value, so only the first call sees 0 and continues.
        if (!Enabled || Interlocked.Exchange(ref _started, 1) == 1) return;
        // The activity listener is only needed when navigation, component or circuit events are
        // wanted.
        if ((Options.Categories & (BelemetryDiagnosticCategories.Navigation | BelemetryDiagnosticCategories.Component | BelemetryDiagnosticCategories.Circuit)) != 0)
        {
            _listener = new ActivityListener
            {
                ShouldListenTo = static source => source.Name ==
                    "Microsoft.AspNetCore.Components" ||
                    source.Name == "Microsoft.AspNetCore.Components.Server.Circuits",
                Sample = (ref ActivityCreationOptions<ActivityContext> o) => Sample(o.Source.Name, o.Name),
                SampleUsingParentId = (ref ActivityCreationOptions<string> o) => Sample(o.Source.Name, o.Name),
                ActivityStarted = OnActivityStarted,
                ActivityStopped = OnActivityStopped
            };
            ActivitySource.AddActivityListener(_listener);
        }
        if (Options.ComponentRenderStatistics && _settings.MetricsSupported)
        {
            _meters = new MeterListener
            {
                InstrumentPublished = static (instrument, listener) =>
                {
                    // Of all published instruments, only this render-diff duration instrument is
                    // enabled for measurement callbacks.
                    if (instrument.Meter.Name == "Microsoft.AspNetCore.Components.Lifecycle" &&
                        instrument.Name == "aspnetcore.components.render_diff.duration")
                        listener.EnableMeasurementEvents(instrument, null);
                }
            };
            _meters.SetMeasurementEventCallback<double>(OnRenderMeasured);
            _meters.Start();
        }
    }

    /// <summary>
    /// PropagationData makes the framework create the Activity, which fires the start and stop
    /// callbacks, without marking it as recorded; None stops it from being created at all.
    /// </summary>
    private ActivitySamplingResult Sample(string source, string name)
        => !BelemetrySuppression.IsActive && CreatesActivity(source, name)
            ? ActivitySamplingResult.PropagationData
            : ActivitySamplingResult.None;

    /// <summary>
    /// When this source's traces are exported, creation depends only on the ignored-name list.
    /// Otherwise an ignored name vetoes creation, and CreateFrameworkActivities decides, defaulting
    /// to true on clients and false on servers. For example, a server with no exporters and the
    /// option unset creates none.
    /// </summary>
    internal bool CreatesActivity(string source, string name)
    {
        if (_settings.CollectDotnet && _settings.HasExporters &&
            (_settings.ConfiguredFeatures & BelemetryFeatures.Traces) != 0 && _settings.ExportsTraceSource(source))
            return _settings.Options.Traces.IgnoredActivityNames.Count == 0 ||
                !BelemetrySettings.Matches(name, _settings.Options.Traces.IgnoredActivityNames);
        if (BelemetrySettings.Matches(name, _settings.Options.Traces.IgnoredActivityNames))
            return false;
        return Options.CreateFrameworkActivities ?? !_settings.IsServer;
    }

    /// <summary>
    /// A closed recorder for the context is replaced by a fresh one. Every owner is added, so
    /// services sharing a context share a recorder, and the lock keeps this consistent with
    /// Release.
    /// </summary>
    public BelemetryDiagnosticRecorder Acquire(SynchronizationContext context, BelemetryDiagnosticsService owner)
    {
        lock (_registrationLock)
        {
            if (!_byContext.TryGetValue(context, out var recorder) || recorder.IsClosed)
            {
                recorder = new BelemetryDiagnosticRecorder(Options);
                _byContext.AddOrUpdate(context, recorder);
            }
            recorder.AddOwner(owner);
            return recorder;
        }
    }

    public void Release(SynchronizationContext context, BelemetryDiagnosticRecorder recorder,
        BelemetryDiagnosticsService owner)
    {
        lock (_registrationLock)
        {
            // The mapping is kept while the removal reports a positive count and is dropped only
            // when it reports zero.
            if (recorder.RemoveOwner(owner, true) > 0) return;
            // The identity check keeps this release from removing a newer recorder that Acquire
            // installed after this one closed.
            if (_byContext.TryGetValue(context, out var current) && ReferenceEquals(current, recorder))
                _byContext.Remove(context);
        }
    }

    public BelemetryDiagnosticRecorder? Resolve()
    {
        if (!Enabled) return null;
        if (Global is not null) return Global;
        // An exact context match wins, but a closed recorder yields null rather than a fallback to
        // the Activity chain.
        if (SynchronizationContext.Current is { } sync && _byContext.TryGetValue(sync, out var exact))
            return exact.IsClosed ? null : exact;
        var activity = Activity.Current;
        // Walks at most 32 ancestors, and the nearest one carrying the property decides: a stopped
        // activity, a collected target or a closed recorder returns null instead of searching
        // further up.
        for (int depth = 0; activity is not null && depth < 32; depth++, activity = activity.Parent)
            if (activity.GetCustomProperty("Bit.Belemetry.DiagnosticRecorder") is WeakReference<BelemetryDiagnosticRecorder> weak)
                return activity.IsStopped || !weak.TryGetTarget(out var recorder) || recorder.IsClosed ? null : recorder;
        return null;
    }

    public bool WantsLog(LogLevel level)
    {
        // A cheap pre-check for loggers. LogLevel.None is excluded explicitly because it orders
        // above every real level.
        if (!Enabled || IsSuppressed || level < Options.MinimumLogLevel || level == LogLevel.None) return false;
        const BelemetryDiagnosticCategories captureable =
            BelemetryDiagnosticCategories.Exception |
            BelemetryDiagnosticCategories.JsInterop |
            BelemetryDiagnosticCategories.Circuit |
            BelemetryDiagnosticCategories.Log;
        if ((Options.Categories & captureable) == 0) return false;
        // Without Global, Warning and higher pass without resolving because they may still reach
        // the trace index, while lower levels need a recorder.
        return Global is not null || level >= LogLevel.Warning || Resolve() is not null;
    }

    public void OnLog(BelemetryLogRecord log, bool relayed)
    {
        if (!Enabled || relayed || IsSuppressed) return;
        // The severity floor applies only to records from the logs feature.
        if (log.Feature == BelemetryFeatures.Logs && BelemetryLogger.ToMinimumSeverity(Options.MinimumLogLevel) is { } minimum && log.Severity < minimum) return;
        try
        {
            var recorder = Resolve();
            // With neither a recorder nor an index there is nowhere to put the event, so the
            // factory is skipped.
            if (recorder is null && TraceIndex is null) return;
            // When no recorder resolves, the shared index recorder takes its place for building
            // the event.
            var e = Factory.FromLog(log, recorder ?? _indexRecorder.Value);
            if (e is null)
            {
                // A factory rejection is counted as filtered only on a real recorder, and the
                // index-only path counts nothing.
                recorder?.CountDropped("filtered");
                return;
            }
            if (recorder is null)
            {
                // Only failures are kept in the index, and successful events are discarded here.
                if (e.IsFailure) TraceIndex!.Add(e);
                return;
            }
            Record(recorder, e);
        }
        catch { /* Diagnostics must never disrupt the application. */ }
    }

    public void OnSpan(BelemetrySpan span, bool relayed)
    {
        if (!Enabled || relayed || IsSuppressed) return;
        // Spans from the Components sources are left to the activity listener set up in Start.
        if (span.Scope.Name.StartsWith("Microsoft.AspNetCore.Components", StringComparison.Ordinal)) return;
        try
        {
            var recorder = Resolve();
            if (recorder is null)
            {
                // The failure test runs before any event is built, so successful spans cost
                // nothing on this path.
                if (TraceIndex is null || !BelemetryDiagnosticEventFactory.IsFailure(span)) return;
                var indexed = Factory.FromSpan(span, _indexRecorder.Value);
                if (indexed is not null) TraceIndex.Add(indexed);
                return;
            }
            if (Factory.FromSpan(span, recorder) is { } e) Record(recorder, e);
        }
        catch { /* Diagnostics must never disrupt the application. */ }
    }

    public void Record(BelemetryDiagnosticRecorder recorder, BelemetryDiagnosticEvent e)
    {
        // The category check lives here so that every caller of Record honors it, not only OnLog
        // and OnSpan.
        if ((Options.Categories & e.Category) == 0)
        {
            recorder.CountDropped("category_off");
            return;
        }
        recorder.Add(e);
        // Exceptions are also aggregated per recorder with their occurrence details, alongside the
        // event itself.
        if (e.Exception is { } exception)
            recorder.CountException(exception, new BelemetryExceptionOccurrence(
                e.Sequence, BelemetryTime.ToDateTime(e.TimeUnixNano), Factory.Release, e.TraceId, e.Route,
                e.ComponentType, exception.Message, exception.Origin));
        // The trigger is checked after Add, so the event is already in the recorder when a capture
        // is scheduled.
        if (TriggerOf(e) is { } reason)
            ScheduleAutomaticCapture(recorder, e, reason);
    }

    /// <summary>
    /// The first matching rule wins, so with both Critical and UnhandledExceptions set, a critical
    /// unhandled exception yields "critical-exception". Events without an exception trigger only as
    /// circuit failures.
    /// </summary>
    internal string? TriggerOf(BelemetryDiagnosticEvent e)
    {
        var triggers = Options.AutoCaptureTriggers;
        if (triggers == BelemetryDiagnosticTriggers.None) return null;
        if (e.Exception is { } exception)
        {
            if (triggers.HasFlag(BelemetryDiagnosticTriggers.Critical) && exception.Critical) return "critical-exception";
            if (triggers.HasFlag(BelemetryDiagnosticTriggers.UnhandledExceptions) && exception.Origin == "unhandled") return "unhandled-exception";
            if (triggers.HasFlag(BelemetryDiagnosticTriggers.ErrorBoundary) && exception.Origin == "error-boundary") return "error-boundary";
            if (triggers.HasFlag(BelemetryDiagnosticTriggers.CircuitFailures) && exception.Origin == "circuit") return "circuit-failure";
            if (triggers.HasFlag(BelemetryDiagnosticTriggers.BrowserErrors) && exception.Origin == "browser") return "browser-error";
            return triggers.HasFlag(BelemetryDiagnosticTriggers.AllExceptions) ? "exception" : null;
        }
        return triggers.HasFlag(BelemetryDiagnosticTriggers.CircuitFailures) &&
            e.Category == BelemetryDiagnosticCategories.Circuit && e.Outcome == BelemetryDiagnosticOutcome.Failure ?
            "circuit-failure" : null;
    }

    public void ScheduleAutomaticCapture(BelemetryDiagnosticRecorder recorder, BelemetryDiagnosticEvent trigger,
        string reason)
    {
        // The dedup key is the exception fingerprint, or reason and event name joined by a colon.
        // The recorder decides from this key and the current time whether a new capture may start,
        // and returns a generation to hand back later.
        var key = trigger.Exception?.Fingerprint ?? $"{reason}:{trigger.Name}";
        if (!recorder.TryBeginAutomaticCapture(key, DateTimeOffset.UtcNow, out var generation)) return;
        // The capture starts inside the suppression scope, so its async flow keeps the flag and
        // its own logs and spans are not recorded. The using block restores the caller's value
        // once the call returns at its first await, and the task is discarded because failures are
        // handled inside.
        using var suppression = Suppress();
        _ = RunAutomaticCaptureAsync(recorder, new BelemetryCaptureTrigger(
            BelemetryCaptureTriggerKind.Automatic, reason, trigger.Sequence,
            trigger.Exception?.Fingerprint), generation);
    }

    private async Task RunAutomaticCaptureAsync(BelemetryDiagnosticRecorder recorder, BelemetryCaptureTrigger trigger,
        long generation)
    {
        BelemetryDiagnosticCapture? capture = null;
        try
        {
            // The delay lets events that follow the trigger land in the capture.
            if (Options.PostTriggerWindow > TimeSpan.Zero) await Task.Delay(Options.PostTriggerWindow);
            var options = new BelemetryDiagnosticCaptureOptions { Reason = trigger.Reason };
            var owner = recorder.Owner;
            // A live owning service builds the capture; otherwise the hub builds it directly with
            // the recorder.
            capture = owner is not null && !owner.IsDisposed
                ? await owner.CaptureForTriggerAsync(options, trigger)
                : await new BelemetryDiagnosticCaptureBuilder(this, recorder, null).BuildAsync(options, trigger, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // Failures are counted and logged rather than rethrown, since no caller awaits this
            // task.
            recorder.CountDropped("automatic_capture_failed");
            BelemetryDiagnosticsService.LogFailure(_services, exception, "An automatic diagnostic capture failed.");
        }
        finally
        {
            // Runs on every path with the matching generation, passing the capture only when it
            // succeeded.
            recorder.EndAutomaticCapture(capture is { Succeeded: true } ? capture : null, generation);
        }
    }

    private void OnActivityStarted(Activity activity)
    {
        // Only servers tag activities. The reference is weak, so a long-lived Activity does not
        // keep a recorder alive.
        if (!_settings.IsServer || IsSuppressed) return;
        if (SynchronizationContext.Current is { } sync && _byContext.TryGetValue(sync, out var recorder) && !recorder.IsClosed)
            activity.SetCustomProperty("Bit.Belemetry.DiagnosticRecorder", new WeakReference<BelemetryDiagnosticRecorder>(recorder));
    }

    private void OnActivityStopped(Activity activity)
    {
        if (IsSuppressed) return;
        try
        {
            // Global wins, then the recorder tagged at start, then normal resolution for
            // activities started before any tag was set.
            var recorder = Global ??
                (activity.GetCustomProperty("Bit.Belemetry.DiagnosticRecorder") is WeakReference<BelemetryDiagnosticRecorder> weak && weak.TryGetTarget(out var captured) ? captured : null) ??
                Resolve();
            if (recorder is null || recorder.IsClosed) return;
            if (activity.GetTagItem("aspnetcore.components.type") is string componentType && IsExcludedComponent(componentType)) return;
            if (Factory.FromFrameworkActivity(activity, recorder) is { } e && CanRecordFor(e.Feature)) Record(recorder, e);
        }
        catch { /* Diagnostics must never disrupt component lifecycle. */ }
    }

    internal bool IsExcludedComponent(string componentType)
    {
        // Filters are resolved once and cached, and a resolution error leaves an empty list, so
        // nothing is excluded.
        if (_componentFilters is null)
        {
            try { _componentFilters = _services.GetServices<IBelemetryDiagnosticComponentFilter>().ToArray(); }
            catch { _componentFilters = []; }
        }
        foreach (var filter in _componentFilters)
        {
            // A throwing filter counts as not excluding, and the remaining filters are still
            // consulted.
            try { if (filter.IsExcluded(componentType)) return true; }
            catch { /* A filter must never affect component execution. */ }
        }
        return false;
    }

    private void OnRenderMeasured(Instrument instrument, double measurement, ReadOnlySpan<KeyValuePair<string, object?>> tags, object? state)
    {
        if (IsSuppressed) return;
        try
        {
            var recorder = Resolve();
            if (recorder is null) return;
            foreach (var tag in tags)
                if (tag.Key == "aspnetcore.components.type" && tag.Value is string component)
                { recorder.CountRender(component, measurement * 1000); return; }
        }
        catch { }
    }

    public bool CanRecordFor(BelemetryFeatures feature)
    {
        if ((_settings.ConfiguredFeatures & feature) == 0) return false;
        // On clients, recording is also allowed while consent is still undecided, unlike
        // MayCapture, which requires an explicit grant.
        return _settings.IsServer ? (_settings.Options.Server.Features & feature) != 0 : _consent.IsGranted(feature) || !_consent.IsDecided;
    }

    /// <summary>Determines whether an emission for the given feature may be captured under the current consent.</summary>
    public bool MayCapture(BelemetryFeatures feature)
    {
        // Emissions tied to no feature are never blocked by consent.
        if (feature == BelemetryFeatures.None) return true;
        return _settings.IsServer
            ? (_settings.Options.Server.Features & feature) != 0
            : _consent.IsGranted(feature);
    }

    /// <summary>
    /// Servers report consent as always decided, limited to the features both configured and
    /// enabled for the server.
    /// </summary>
    public (BelemetryFeatures Features, bool IsDecided) ConsentState() => _settings.IsServer
        ? (_settings.Options.Server.Features & _settings.ConfiguredFeatures, true)
        : (_consent.Granted, _consent.IsDecided);

    private void OnConsentChanged(BelemetryFeatures previous, BelemetryFeatures current)
    {
        // Revoked features are bits in previous but not in current: previous 0b0110 and current
        // 0b0010 give 0b0100.
        var revoked = previous & ~current;
        if (revoked != BelemetryFeatures.None) Global?.Purge(revoked, true);
        // The remaining bits within the 0xFFF mask that are neither granted nor just revoked are
        // purged with false, but only after consent is decided.
        var unknown = ~current & (BelemetryFeatures)0xFFF & ~revoked;
        if (_consent.IsDecided && unknown != BelemetryFeatures.None) Global?.Purge(unknown, false);
    }

    public void Dispose()
    {
        // Dispose runs its body once, and the unsubscription happens only when the constructor
        // subscribed.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        if (Enabled) _consent.Changed -= OnConsentChanged;
        _listener?.Dispose(); _meters?.Dispose();
    }
}
