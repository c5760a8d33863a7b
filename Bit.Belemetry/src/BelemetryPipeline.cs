/*
 * Collects spans, log records and metrics, filters them by consent, privacy rules and processors,
 * and queues them for a background loop that exports them in batches. Records come in through
 * Enqueue, for records made in this process, or through Relay, for records a page sends. Each
 * record is scrubbed, enriched with session and user ids and passed through the processors. Add
 * then either parks it in the pending list while consent is undecided or appends it to the queue.
 * The loop that Start launches wakes on a signal or after the flush interval, drains the queue
 * through ExportQueuedAsync, and exports metrics and retries stored requests on their own
 * schedules. Consent changes move or drop pending and queued records and clear the store, and the
 * exit paths drain the queue into unload requests or into files instead of exporting it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

internal sealed class BelemetryPipeline : IAsyncDisposable
{
    /// <summary>
    /// Guards _queue, _pending, _queuedSpans and _queuedLogs, and the revocation marks taken while
    /// draining, so that a drain, an Add and a consent change never interleave.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Queue in arrival order. A linked list lets AddToQueue remove the oldest record of one kind
    /// and OnConsentChanged remove nodes in place while walking it.
    /// </summary>
    private readonly LinkedList<Entry> _queue = [];
    /// <summary>
    /// Records held until consent is decided, oldest first, capped at Consent.PendingLimit by
    /// dropping the oldest.
    /// </summary>
    private readonly List<Entry> _pending = [];
    /// <summary>
    /// Lets only one export run at a time, whether it comes from the loop, FlushAsync or the
    /// metrics path.
    /// </summary>
    private readonly SemaphoreSlim _exportLock = new(1, 1);
    /// <summary>
    /// The maximum count of 1 collapses several Signal calls made before the loop waits into a
    /// single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    /// <summary>
    /// Cancelled by DisposeAsync after the final flush, which ends RunAsync.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private readonly IServiceProvider _services;
    private readonly BelemetryConsentState _consent;
    private readonly BelemetryPrivacy _privacy;
    /// <summary>
    /// Null on the server, where no error limit applies: the checks `_errors?.ShouldRecord(...) ==
    /// false` then stay false and every error is recorded.
    /// </summary>
    private readonly BelemetryErrorLimiter? _errors;
    /// <summary>
    /// Keyed by reference, so a processor that overrides Equals is still reported once per
    /// instance; the byte value is not used.
    /// </summary>
    private readonly ConcurrentDictionary<IBelemetryProcessor, byte> _failedProcessors = new(ReferenceEqualityComparer.Instance);
    private BelemetryExporterSet? _exporters;
    private BelemetryActivityCollector? _activities;
    private BelemetryMeterCollector? _meters;
    private BelemetryAspNetCoreRequests? _requests;
    private ILogger? _diagnostics;
    private Task? _loop;
    /// <summary>
    /// _started and _disposed are 0/1 flags flipped with Interlocked.Exchange so Start and
    /// DisposeAsync run once. _queuedSpans and _queuedLogs count queued entries by kind under
    /// _lock. _exitHolds counts BeginExitHold calls not yet ended.
    /// </summary>
    private int _started, _disposed, _queuedSpans, _queuedLogs, _exitHolds;

    /// <summary>
    /// Exceptions logged while a span was live, by span id, for pairing with that span's exception events.
    /// </summary>
    private readonly Dictionary<string, List<BelemetryLoggedException>> _loggedExceptions
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Written with Volatile.Write in OnConsentChanged and read with Volatile.Read, so a reader on
    /// another thread sees the task of the latest withdrawal.
    /// </summary>
    private Task _storeCleared = Task.CompletedTask;

    /// <summary>
    /// Marks taken when records leave the queue report whether one of their features was withdrawn
    /// afterwards; Revoke is called under _lock, the same lock the marks are taken under.
    /// </summary>
    internal BelemetryRevocations Revocations { get; } = new();
    internal BelemetrySelfTelemetry Self { get; } = new();

    public BelemetryPipeline(BelemetrySettings settings, BelemetryConsentState consent, IServiceProvider services)
    {
        Settings = settings;
        _consent = consent;
        _services = services;
        _privacy = new(settings.Options.Privacy);
        // The server gets no error limiter.
        _errors = settings.IsServer ? null : new(settings.Options.Errors);
        // Unsubscribed again in DisposeAsync.
        _consent.Changed += OnConsentChanged;
        Diagnostics = new(settings, consent, services);
        UnhandledExceptions = new(this);
    }

    public BelemetrySettings Settings { get; }
    public BelemetryDiagnosticHub Diagnostics { get; }
    /// <summary>
    /// Needs Start to have run, .NET collection to be configured and at least one exporter.
    /// </summary>
    public bool IsCollecting => _started == 1 && Settings.CollectDotnet && Settings.HasExporters;
    /// <summary>
    /// Created on first use, including from the constructor of nothing else: the first access
    /// builds the exporter set.
    /// </summary>
    internal BelemetryExporterSet Exporters => _exporters ??= new(Settings, _services, this);

    /// <summary>
    /// Completes when the persisted telemetry has been deleted after a consent withdrawal; completed from the
    /// start and replaced by a fresh task at each withdrawal.
    /// </summary>
    internal Task StoreCleared => Volatile.Read(ref _storeCleared);
    internal BelemetryUnhandledExceptions UnhandledExceptions { get; }

    /// <summary>Raised for every record that enters the queue.</summary>
    internal event Action<object>? RecordAccepted;

    public void Start()
    {
        // A second call returns at once; the flag is set even when Options.Enabled is false, so a
        // later call does not start anything either.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        if (!Settings.Options.Enabled) return;
        Diagnostics.Start();
        // Subscribed before the exporter check, so unhandled exceptions can reach the diagnostics
        // even when nothing is exported.
        if (BelemetryUnhandledExceptions.AppliesTo(Settings, Diagnostics.Enabled))
        {
            UnhandledExceptions.Subscribe();
        }
        // Without exporters no collectors are created and no loop runs, but the diagnostics and
        // the exception hook started above remain.
        if (!Settings.HasExporters) return;
        if (Settings.CollectDotnet)
        {
            if ((Settings.ConfiguredFeatures & BelemetryFeatures.Traces) != 0)
            {
                _activities = new(Settings, this);
            }
            // Metrics are collected only when configured and the exporters are not limited to
            // Sentry.
            if ((Settings.ConfiguredFeatures & BelemetryFeatures.Metrics) != 0 && !Settings.ExportsSentryOnly)
            {
                // Sentry has no metrics endpoint.
                _meters = new(Settings);
            }
            // Server request tagging needs both the activity collector and trace recording allowed
            // by the server features.
            if (_activities is not null && Settings.IsServer && CanRecord(BelemetryFeatures.Traces))
            {
                BelemetryAspNetCoreRequests.EnableNativeTags();
                _requests = new();
            }
        }

        // ExecutionContext.SuppressFlow throws when flow is already suppressed, so that case
        // starts the loop directly.
        if (ExecutionContext.IsFlowSuppressed())
        {
            _loop = StartLoop();
            return;
        }
        // Suppressing the flow keeps the long-running loop from capturing the caller's
        // ExecutionContext and its AsyncLocal values; the using restores the flow when Start
        // returns.
        using var flow = ExecutionContext.SuppressFlow();
        _loop = StartLoop();
    }

    private Task StartLoop()
        => Task.Run(() => RunAsync(_stopping.Token));

    /// <summary>
    /// A feature must be configured first. On the server only Options.Server.Features decides.
    /// Elsewhere a grant decides, and allowPending also admits undecided consent: with Traces
    /// configured and consent undecided, CanRecord(Traces) is false and CanRecord(Traces, true) is
    /// true, while after a refusal both are false.
    /// </summary>
    public bool CanRecord(BelemetryFeatures feature, bool allowPending = false)
    {
        if ((Settings.ConfiguredFeatures & feature) == 0) return false;
        if (Settings.IsServer) return (Settings.Options.Server.Features & feature) != 0;
        if (_consent.IsGranted(feature)) return true;
        return allowPending && !_consent.IsDecided;
    }

    /// <summary>
    /// Whether the value under this key must be hidden: by the privacy rules, and outside the server the user ids
    /// while user tracking is not granted.
    /// </summary>
    internal bool HidesValue(string key)
        => _privacy.HidesValue(key)
            || (!Settings.IsServer && !_consent.IsGranted(BelemetryFeatures.UserTracking) && IsUserId(key));

    /// <summary>
    /// The same two keys are removed by RemoveUserIds and withheld by HidesValue.
    /// </summary>
    internal static bool IsUserId(string key) => key is "enduser.pseudo.id" or "user.id";

    /// <summary>
    /// Drops the UserTracking bit unless user tracking is granted; DrainForUnload uses it for the
    /// features its unload requests carry.
    /// </summary>
    internal BelemetryFeatures BrowserFeatures(BelemetryFeatures features)
        => _consent.IsGranted(BelemetryFeatures.UserTracking) ? features : features & ~BelemetryFeatures.UserTracking;

    /// <summary>
    /// Queues a span. Pre-consent spans are held in memory until someone says yes or no; refusal
    /// discards them.
    /// </summary>
    public void Enqueue(BelemetrySpan span, BelemetryResource? resource = null, bool relayed = false)
    {
        // Relayed spans skip the local consent check here; Relay has already filtered them by
        // configured feature and session sampling.
        var export = Settings.HasExporters && (relayed || CanRecord(span.Feature, allowPending: true));
        // True only for spans made in this process that the diagnostics accept; relayed spans
        // never reach the diagnostics through this method.
        var relayOnly = !relayed && Diagnostics.Enabled && Diagnostics.CanRecordFor(span.Feature);
        // A span with neither an export nor a diagnostics destination is not scrubbed or processed
        // at all.
        if (!export && !relayOnly) return;
        // Scrubbing happens before export and diagnostics alike: the diagnostics show what gets exported, not more.
        _privacy.Apply(span);
        BelemetryValueLimit.Apply(span, Settings.Options.MaxValueLength);
        // True when Enrich added user ids under a user tracking grant, so that Add can strip them
        // if the grant is withdrawn before the span is queued; always false on the server.
        var userIds = !Settings.IsServer && Enrich(span, relayed);
        // Processors run in configured order, and the first one that returns false drops the span
        // before later ones see it. A processor that throws is reported and treated as if it had
        // returned true.
        foreach (var processor in Settings.Options.Processors)
        {
            try
            {
                if (!processor.OnSpan(span))
                {
                    Self.Dropped("filtered", true);
                    return;
                }
            }
            catch (Exception exception) { ReportProcessorFailure(processor, exception); }
        }
        if (export)
        {
            // Pairs the span's exception events with the exceptions logged while it was live.
            if (!relayed)
            {
                // Runs even for spans without exception events, because the remembered logs of
                // this span id must be taken either way.
                PrepareExceptionEvents(span);
            }
            else if ((Settings.ConfiguredFeatures & BelemetryFeatures.Errors) == 0)
            {
                // Errors are not configured: a relayed span's exception events go.
                RemoveExceptionEvents(span);
            }
            // Sentry only takes spans that carry exception events.
            if (!Settings.ExportsSentryOnly || HasExceptionEvents(span))
            {
                // The Entry's PreConsented flag is the relayed flag, so relayed spans skip the
                // pending and consent checks in Add.
                Add(new(span, resource ?? Settings.Resource, span.Feature, relayed, userIds));
            }
        }
        // Diagnostics see the span after scrubbing and processing, whether or not it is exported.
        if (relayOnly) Diagnostics.OnSpan(span, relayed);
    }

    /// <summary>Pairs the span's exception events with the exceptions its logs already recorded, and
    /// marks the others that the error limit withholds.</summary>
    private void PrepareExceptionEvents(BelemetrySpan span)
    {
        // Taken even without exception events to pair: the remembered logs must not outlive the span.
        var logged = TakeLoggedExceptions(span.SpanId);
        // The remembered logs were already removed above, so returning here still releases them.
        if (!HasExceptionEvents(span)) return;
        // With errors undecided the events stay, and Add then decides whether the span waits for
        // consent or loses them.
        if (!CanRecord(BelemetryFeatures.Errors, allowPending: true))
        {
            RemoveExceptionEvents(span);
            return;
        }
        foreach (var e in span.Events)
        {
            // Only exception events that carry exception attributes can be paired or limited.
            if (!e.IsException || !e.Attributes.HasException) continue;
            // The first matching logged exception is used and removed, so one log pairs with at
            // most one event. With two identical exceptions logged and two matching events, the
            // first event takes the first log and the second takes the second.
            var matched = logged?.FindIndex(candidate => candidate.Matches(e.Attributes)) ?? -1;
            if (matched >= 0)
            {
                e.LoggedAs = logged![matched];
                logged!.RemoveAt(matched);
            }
            else if (_errors?.ShouldRecord(span, e) == false)
            {
                // The event is flagged rather than removed. Events paired with a log are not
                // checked against the error limit here.
                e.Limited = true;
            }
        }
    }

    /// <summary>
    /// Called after the log's entry has been added, keyed by the span id the log carried.
    /// </summary>
    private void RememberLoggedException(string spanId, BelemetryLoggedException logged)
    {
        lock (_loggedExceptions)
        {
            if (!_loggedExceptions.TryGetValue(spanId, out var pending))
            {
                // At 256 remembered span ids, a new span id clears all of them before its own list
                // is created.
                if (_loggedExceptions.Count >= 256)
                {
                    // A span that never ended must not hold its pairing forever; clearing everything only ever
                    // drops pairs still waiting.
                    _loggedExceptions.Clear();
                }
                _loggedExceptions[spanId] = pending = [];
            }
            // At most 16 logs are remembered per span; events matching later ones go through the
            // error limiter instead of being paired.
            if (pending.Count < 16) pending.Add(logged);
        }
    }

    /// <summary>
    /// Removes the list, so the pairs of a span id are consumed once, by the first span that ends
    /// with that id.
    /// </summary>
    private List<BelemetryLoggedException>? TakeLoggedExceptions(string spanId)
    {
        // Skips the lock when nothing is remembered.
        if (_loggedExceptions.Count == 0) return null;
        lock (_loggedExceptions)
        {
            return _loggedExceptions.Remove(spanId, out var pending) ? pending : null;
        }
    }

    private static bool HasExceptionEvents(BelemetrySpan span)
    {
        foreach (var e in span.Events) if (e.IsException) return true;
        return false;
    }

    private static void RemoveExceptionEvents(BelemetrySpan span)
        => span.Events.RemoveAll(e => e.IsException);

    /// <summary>
    /// The public overload always allows export; only the internal one can restrict a log to the
    /// diagnostics.
    /// </summary>
    public void Enqueue(BelemetryLogRecord log, BelemetryResource? resource = null, bool relayed = false)
        => Enqueue(log, resource, relayed, export: true);

    /// <param name="export">
    /// Whether the record may be exported; otherwise it only goes to the diagnostics.
    /// </param>
    internal void Enqueue(BelemetryLogRecord log, BelemetryResource? resource, bool relayed, bool export)
    {
        // `&=` means a caller's export of false cannot be turned on by the consent check.
        export &= Settings.HasExporters && (relayed || CanRecord(log.Feature, allowPending: true));
        var relayOnly = !relayed && Diagnostics.Enabled && Diagnostics.CanRecordFor(log.Feature);
        if (!export && !relayOnly) return;
        // The error limit applies only to locally made error logs and is checked before scrubbing,
        // so a limited log costs no further work; on the server _errors is null and nothing is
        // limited.
        if (!relayed && log.Feature == BelemetryFeatures.Errors && _errors?.ShouldRecord(log) == false)
        {
            Self.Dropped("error_limit", span: false);
            return;
        }
        _privacy.Apply(log);
        BelemetryValueLimit.Apply(log, Settings.Options.MaxValueLength);
        var userIds = !Settings.IsServer && Enrich(log, relayed);
        foreach (var processor in Settings.Options.Processors)
        {
            try
            {
                if (!processor.OnLog(log))
                {
                    Self.Dropped("filtered", span: false);
                    return;
                }
            }
            catch (Exception exception) { ReportProcessorFailure(processor, exception); }
        }
        // With Sentry-only exporting, a log the Sentry serializer would not take at the configured
        // minimum severity is not exported, but may still reach the diagnostics.
        if (export && Settings.ExportsSentryOnly && !BelemetrySentryEnvelopeSerializer.IsCandidate(log, Settings.SentryMinimumSeverity))
        {
            export = false;
        }
        if (export)
        {
            // A log with an exception inside a span is remembered under the span's id, so that the span's
            // matching exception event is paired with it.
            var logged = !relayed && log.SpanId is not null && log.HasException && CanRecord(BelemetryFeatures.Traces, allowPending: true)
                ? BelemetryLoggedException.Of(log) : null;
            // The entry carries the pairing so that dropping the entry also drops the pairing.
            Add(new(log, resource ?? Settings.Resource, log.Feature, relayed, userIds, logged));
            // Remembered after Add, whether Add queued the entry or parked it as pending.
            if (logged is not null) RememberLoggedException(log.SpanId!, logged);
        }
        if (relayOnly) Diagnostics.OnLog(log, relayed);
    }

    /// <summary>
    /// Takes a page's relayed records: limited by the source's rate, sampled by session and enqueued as relayed.
    /// </summary>
    public void Relay(BelemetryRelayBatch batch, BelemetryRelaySource? source = null)
    {
        // Relayed records are ignored entirely when the pipeline is disabled or has no exporters.
        if (!Settings.Options.Enabled || !Settings.HasExporters) return;
        var budget = int.MaxValue;
        var limiter = source?.Limiter;
        if (limiter is not null)
        {
            // Each count is capped at 5000 before asking the limiter. Example: 4000 logs and 2000
            // spans ask for 6000; a grant of 3000 drops 3000, counted as max(0, 4000 - 3000) =
            // 1000 logs and min(2000, 3000) = 2000 spans.
            var logs = Math.Min(5000, batch.Logs?.Count ?? 0);
            var spans = Math.Min(5000, batch.Spans?.Count ?? 0);
            budget = limiter.Take(logs + spans);
            if (budget < logs + spans)
            {
                // The warning is logged only while the source's dropped count is still zero, that
                // is, on its first overflow.
                if (source!.Dropped == 0) LogDiagnostic(null,
                    "A page relays more records than its rate limit allows; the excess is dropped.",
                    LogLevel.Warning);
                source!.Dropped += logs + spans - budget;
                // Logs take the budget first, as they are enqueued first.
                Self.Dropped("relay_limit", false, Math.Max(0, logs - budget));
                Self.Dropped("relay_limit", true, Math.Min(spans, logs + spans - budget));
            }
            // A budget of zero means nothing from this batch is taken.
            if (budget == 0) return;
        }
        var resource = RelayResource(batch, source);
        // One ratio applies to every record of the batch.
        var ratio = RelayedSessionRatio(batch.SessionRatio);
        foreach (var log in BelemetryRelayConverter.ToLogs(batch))
        {
            // The budget is spent per converted record, including records then skipped by feature
            // or sampling; logs spend it first and spans get the rest.
            if (budget-- <= 0) return;
            if ((Settings.ConfiguredFeatures & log.Feature) == 0) continue;
            if (IsSampledOut(log.Attributes, ratio, span: false)) continue;
            // Kept records carry the ratio they were sampled at.
            log.SamplingRatio = ratio;
            Enqueue(log, resource, relayed: true);
        }
        foreach (var span in BelemetryRelayConverter.ToSpans(batch))
        {
            if (budget-- <= 0) return;
            if ((Settings.ConfiguredFeatures & span.Feature) == 0) continue;
            if (IsSampledOut(span.Attributes, ratio, span: true)) continue;
            span.SamplingRatio = ratio;
            Enqueue(span, resource, relayed: true);
        }
    }

    /// <summary>
    /// The page's session ratio when it is valid (0 &lt; ratio &lt;= 1), the configured one otherwise; on the
    /// server never below the configured one.
    /// </summary>
    private double RelayedSessionRatio(double? pageRatio)
    {
        var ceiling = Settings.Options.Browser.SessionSampleRatio;
        // Example with a configured ratio of 0.5: a page ratio of 0.2 gives 0.5 on the server and
        // 0.2 elsewhere; a page ratio of 0, 1.5 or none gives 0.5.
        if (pageRatio is > 0 and <= 1) return Settings.IsServer ? Math.Max(ceiling, pageRatio.Value) : pageRatio.Value;
        return ceiling;
    }

    /// <summary>
    /// The decision depends only on the record's session id and the ratio passed in.
    /// </summary>
    private bool IsSampledOut(BelemetryAttributes attributes, double ratio, bool span)
    {
        // A full ratio samples nothing out, and a record without a session id is kept.
        if (ratio < 1 && attributes.GetString("session.id") is { } sessionId
            && !BelemetrySampler.IsSessionSampled(sessionId, ratio))
        {
            Self.Dropped("sampled_out", span);
            return true;
        }
        return false;
    }

    private BelemetryResource RelayResource(BelemetryRelayBatch batch, BelemetryRelaySource? source)
    {
        // The cache key joins each key with the raw JSON of its value, using control characters as
        // separators; a batch without a resource gets the empty key.
        var wire = batch.Resource is null ? "" : string.Join('\u0001',
            batch.Resource.Select(p => p.Key + '\u0002' + p.Value.GetRawText()));
        // An unchanged page resource reuses the resource built for the source last time.
        if (source is not null && source.ResourceKey == wire && source.Resource is { } cached) return cached;
        var relayed = BelemetryRelayConverter.ToAttributes(batch.Resource);
        BelemetryResource resource;
        if (Settings.IsServer)
        {
            // A page's resource may not change what identifies this service.
            resource = new(null);
            foreach (var attribute in ServiceIdentity)
            {
                resource.Attributes.Set(attribute, Settings.Resource.Attributes[attribute]);
            }
            foreach (var (key, value) in relayed)
            {
                if (Array.IndexOf(ServiceIdentity, key) < 0) resource.Attributes.Set(key, value);
            }
        }
        else
        {
            // Outside the server the page attributes are merged into this process's resource.
            resource = Settings.Resource.Merge(relayed);
        }
        // Without a source nothing is cached and the resource is rebuilt for every batch.
        if (source is not null)
        {
            source.ResourceKey = wire;
            source.Resource = resource;
        }
        return resource;
    }

    /// <summary>
    /// Attributes a relayed resource can never override on the server.
    /// </summary>
    private static readonly string[] ServiceIdentity = ["service.name", "service.namespace", "service.version", "deployment.environment.name"];

    /// <summary>
    /// Drains the queue batch by batch until ExportQueuedAsync reports it empty or an exit hold
    /// stops it, then exports the metrics if asked.
    /// </summary>
    public async Task FlushAsync(bool includeMetrics, CancellationToken cancellationToken)
    {
        if (!Settings.HasExporters) return;
        while (await ExportQueuedAsync(cancellationToken)) { }
        if (includeMetrics) await ExportMetricsAsync(cancellationToken);
    }

    /// <summary>
    /// Takes every queued record, and the metrics when they may be recorded, and builds the requests the HTTP
    /// exporters would send, for the caller to send as the page unloads.
    /// </summary>
    public List<BelemetryHttpRequest> DrainForUnload()
    {
        // Nothing is exported here: the queue is drained into requests for the caller to send.
        var requests = new List<BelemetryHttpRequest>();
        if (!Settings.HasExporters) return requests;
        List<Entry> entries;
        lock (_lock)
        {
            entries = TakeReady(int.MaxValue);
        }
        // Metrics are included only when granted, since CanRecord is called without allowPending.
        var metrics = _meters is null || !CanRecord(BelemetryFeatures.Metrics) ? [] : RunMetricProcessors(_meters.Collect());
        // The features the requests carry are taken from the drained entries, without UserTracking
        // unless it is granted.
        var unloadFeatures = BrowserFeatures(FeaturesOf(entries, metrics.Count > 0));
        foreach (var batch in BuildBatches(entries, metrics))
        {
            foreach (var exporter in Exporters.HttpExporters)
            {
                // Each HTTP exporter gets the batch filtered to its own minimum severity and
                // produces its own requests.
                requests.AddRange(exporter.CreateRequests(BelemetryExporterSet.WithMinimumSeverity(batch, exporter.MinimumSeverity))
                    .Select(request => request.ForBrowser(exporter.Headers, unloadFeatures)));
            }
        }
        return requests;
    }

    /// <summary>
    /// As the process ends, writes the queued records synchronously to the file request store, newest first; in
    /// the browser they are handed to the bridge instead. Stored only while persistence may be recorded, and
    /// deleted again when a consent withdrawal happened meanwhile.
    /// </summary>
    internal void PersistForExit()
    {
        if (!Settings.HasExporters) return;
        if (Settings.IsBrowser)
        {
            var bridge = _services.GetService<BelemetryBrowserBridgeRegistry>();
            // Without a bridge that can send, the queue is not drained and the records stay where
            // they are.
            if (bridge?.SendRequests is not { } send) return;
            if (DrainForUnload() is { Count: > 0 } unloaded)
            {
                send(unloaded);
            }
            return;
        }
        // Only a file request store can persist at exit, and only while persistence is allowed.
        if (Exporters.Store is not BelemetryFileRequestStore store
            || !CanRecord(BelemetryFeatures.Persistence))
        {
            return;
        }
        List<Entry> entries;
        BelemetryConsentMark mark;
        lock (_lock)
        {
            entries = TakeReady(int.MaxValue);
            // Under the same lock that drains the queue: a consent withdrawal cannot fall between the drain and
            // the mark.
            mark = Revocations.Mark(FeaturesOf(entries));
        }
        // Requests of at most MaxBatchSize records each.
        var chunkSize = Math.Max(1, Settings.Options.Batch.MaxBatchSize);
        var planned = new List<(IBelemetryHttpExporter Exporter, BelemetryHttpRequest Request, bool Required)>();
        for (var offset = 0; offset < entries.Count; offset += chunkSize)
        {
            var count = Math.Min(chunkSize, entries.Count - offset);
            // Only the requests of the last chunk are required. Example: 250 entries in chunks of
            // 100 give chunks of 100, 100 and 50, and only the last chunk's requests are required;
            // because the writes run backwards, those are written first.
            var required = offset + count == entries.Count;
            foreach (var batch in BuildBatches(entries.GetRange(offset, count), []))
            {
                foreach (var exporter in Exporters.HttpExporters)
                {
                    foreach (var request in exporter.CreateRequests(BelemetryExporterSet.WithMinimumSeverity(batch, exporter.MinimumSeverity)))
                    {
                        planned.Add((exporter, request, required));
                    }
                }
            }
        }
        var written = new List<BelemetryHttpRequest>();
        // Newest first.
        for (var index = planned.Count - 1; index >= 0 && !mark.IsWithdrawn; index--)
        {
            var (exporter, request, required) = planned[index];
            try
            {
                // The requests already written are passed along. A request SaveNow declines is
                // deleted and counted as failed unless it is required, in which case it is kept in
                // written anyway.
                if (!store.SaveNow(request, written)
                    && !required)
                {
                    store.DeleteNow(request);
                    Self.Exported(exporter.Name, "failed", request.Count);
                    continue;
                }
                written.Add(request);
                Self.Exported(exporter.Name, "stored", request.Count);
            }
            catch (Exception exception)
            {
                // A failing write loses only that request; the loop goes on with the older ones.
                LogDiagnostic(exception, "Persisting a request as the process ends failed; it is dropped.");
            }
        }
        // A withdrawal during the writes deletes what was written.
        if (mark.IsWithdrawn || !CanRecord(BelemetryFeatures.Persistence))
        {
            foreach (var request in written)
            {
                store.DeleteNow(request);
            }
        }
    }

    /// <summary>
    /// While the count is above zero ExportQueuedAsync takes nothing, so the records stay queued
    /// for a drain such as PersistForExit.
    /// </summary>
    internal void BeginExitHold()
        => Interlocked.Increment(ref _exitHolds);

    internal void EndExitHold()
        => Interlocked.Decrement(ref _exitHolds);

    /// <param name="metrics">The batch carries metrics.</param>
    private static BelemetryFeatures FeaturesOf(List<Entry> entries, bool metrics = false)
    {
        var features = BelemetryFeatures.UserTracking | (metrics ? BelemetryFeatures.Metrics : 0);
        foreach (var entry in entries)
        {
            features |= entry.Feature;
            if (entry.Record is BelemetrySpan span && span.Events is { Count: > 0 } && HasExceptionEvents(span))
            {
                // A span with exception events also needs the errors grant.
                features |= BelemetryFeatures.Errors;
            }
        }
        return features;
    }

    /// <summary>
    /// Returns true when user ids were allowed, whether or not any were set; the result becomes
    /// Entry.UserIds.
    /// </summary>
    private bool Enrich(object record, bool relayed)
    {
        // A record that is neither a span nor a log record fails this cast.
        var attributes = record is BelemetrySpan span ? span.Attributes : ((BelemetryLogRecord)record).Attributes;
        var sessionId = _consent.SessionId;
        // The session id is added regardless of user tracking, unless the privacy rules block that
        // key; a value the record already carries is kept.
        if (sessionId is not null && !_privacy.IsBlocked("session.id")) attributes.SetIfAbsent("session.id", sessionId);
        if (_consent.IsGranted(BelemetryFeatures.UserTracking))
        {
            // The pseudonymous visitor id and the account id, unless blocked; values the record already
            // carries stay.
            if (_consent.PseudoId is { } pseudoId && !_privacy.IsBlocked("enduser.pseudo.id")) attributes.SetIfAbsent("enduser.pseudo.id", pseudoId);
            if (_consent.UserId is { } userId && !_privacy.IsBlocked("user.id")) attributes.SetIfAbsent("user.id", userId);
            return true;
        }
        // Relayed records keep the user ids they arrived with.
        if (!relayed)
        {
            // User tracking is not granted: user ids the record carries go.
            RemoveUserIds(record);
        }
        return false;
    }

    private static void RemoveUserIds(object record)
    {
        if (record is BelemetrySpan span)
        {
            RemoveUserIds(span.Attributes);
            foreach (var spanEvent in span.Events) RemoveUserIds(spanEvent.Attributes);
            foreach (var link in span.Links) RemoveUserIds(link.Attributes);
        }
        else
        {
            var log = (BelemetryLogRecord)record;
            RemoveUserIds(log.Attributes);
            // A templated body falls back to its template.
            if (log.BodyTemplate is { } template) log.Body = template;
        }
    }

    private static void RemoveUserIds(BelemetryAttributes attributes)
    {
        attributes.Remove("enduser.pseudo.id");
        attributes.Remove("user.id");
    }

    /// <summary>
    /// Everything in Add that reads consent runs under _lock, so it cannot interleave with
    /// OnConsentChanged.
    /// </summary>
    private void Add(Entry entry)
    {
        var full = false;
        lock (_lock)
        {
            // User ids the record was enriched with go when user tracking is no longer granted.
            if (entry.UserIds && !entry.PreConsented && !_consent.IsGranted(BelemetryFeatures.UserTracking))
            {
                RemoveUserIds(entry.Record);
            }
            // Locally made records wait while their feature is not granted; the server and relayed
            // records never wait.
            var pending = !entry.PreConsented && !Settings.IsServer && !_consent.IsGranted(entry.Feature);
            if (!pending && !entry.PreConsented && !Settings.IsServer && entry.Record is BelemetrySpan span
                && span.Events is { Count: > 0 } && !_consent.IsGranted(BelemetryFeatures.Errors) && HasExceptionEvents(span))
            {
                // Exception events need the errors grant: refused, they go; undecided, the span waits.
                if (_consent.IsDecided)
                {
                    RemoveExceptionEvents(span);
                }
                else
                {
                    pending = true;
                }
            }
            if (pending)
            {
                // A limit of zero or less turns holding off: the record is dropped at once.
                if (Settings.Options.Consent.PendingLimit <= 0)
                {
                    Drop(entry, "pending_full");
                    return;
                }
                // A full pending list drops its oldest record. Example: with a limit of 2 and A
                // and B pending, C arriving drops A and leaves B and C.
                if (_pending.Count >= Settings.Options.Consent.PendingLimit)
                {
                    Drop(_pending[0], "pending_full");
                    _pending.RemoveAt(0);
                }
                _pending.Add(entry);
                return;
            }
            AddToQueue(entry);
            var count = _queuedSpans + _queuedLogs;
            // Reaching MaxBatchSize queued records wakes the loop at once instead of waiting for
            // the flush interval.
            full = count >= Settings.Options.Batch.MaxBatchSize;
            if (!Settings.IsServer)
            {
                // On the client the event runs under _lock, ordered with the releases raised by
                // OnConsentChanged; on the server it runs after the lock is released.
                RecordAccepted?.Invoke(entry.Record);
            }
        }
        if (Settings.IsServer)
        {
            RecordAccepted?.Invoke(entry.Record);
        }

        // Signalled outside the lock.
        if (full) Signal();
    }

    private void AddToQueue(Entry entry)
    {
        // Spans and logs are capped separately, each at MaxQueueSize (at least 1). When spans are
        // full, the oldest queued span is dropped and the logs are untouched.
        var max = Math.Max(1, Settings.Options.Batch.MaxQueueSize);
        var isSpan = entry.Record is BelemetrySpan;
        if ((isSpan ? _queuedSpans : _queuedLogs) >= max)
        {
            for (var node = _queue.First; node is not null; node = node.Next)
            {
                if (node.Value.Record is BelemetrySpan == isSpan)
                {
                    _queue.Remove(node);
                    if (isSpan) _queuedSpans--; else _queuedLogs--;
                    Drop(node.Value, "queue_full");
                    break;
                }
            }
        }
        _queue.AddLast(entry);
        if (isSpan) _queuedSpans++; else _queuedLogs++;
    }

    /// <summary>
    /// Counts the drop and releases the record's exception pairing.
    /// </summary>
    private void Drop(Entry entry, string reason)
    {
        Self.Dropped(reason, entry.Record is BelemetrySpan);
        // The pairing goes with the record.
        entry.Logged?.Drop();
    }

    internal void WarnIfNoPageRoutes()
    {
        // Returns early when Settings.TakeNoPageRoutesWarning returns false.
        if (!Settings.TakeNoPageRoutesWarning()) return;
        var incomplete = Settings.PageRoutesIncomplete;
        LogDiagnostic(null, (incomplete
                ? "Some @page routes may be missing (Browser.DiscoverPageRoutes): the references of an assembly could not be read (NativeAOT keeps no metadata of them), so the component libraries it references were not searched, and their page views are named after their paths with the ids replaced "
                : "No @page routes were found (Browser.DiscoverPageRoutes), so page views are named after their paths with the ids replaced ")
            + "(url.template /orders/{n}, not /orders/{id:int}). List the router's assemblies in Browser.PageRouteAssemblies, or the routes in Browser.PageRoutes.",
            LogLevel.Warning);
    }

    /// <summary>
    /// The caller must hold _lock. The oldest entries are taken up to max and the per-kind counts
    /// are decreased; the Min keeps int.MaxValue from sizing the list.
    /// </summary>
    private List<Entry> TakeReady(int max)
    {
        var list = new List<Entry>(Math.Min(max, _queue.Count));
        while (list.Count < max && _queue.First is { } node)
        {
            _queue.RemoveFirst();
            if (node.Value.Record is BelemetrySpan) _queuedSpans--; else _queuedLogs--;
            list.Add(node.Value);
        }
        return list;
    }

    private void OnConsentChanged(BelemetryFeatures previous, BelemetryFeatures current)
    {
        // The server's consent never changes.
        if (Settings.IsServer) return;
        // Bits granted before and not now. Example: previous Traces | Errors | UserTracking and
        // current Traces give Errors | UserTracking.
        var revoked = previous & ~current;
        TaskCompletionSource? cleared = null;
        List<Entry>? granted = null;
        lock (_lock)
        {
            if (revoked != 0)
            {
                // Continuations awaiting StoreCleared run asynchronously, not inline inside
                // ClearStoreAsync's finally.
                cleared = new(TaskCreationOptions.RunContinuationsAsynchronously);
                Volatile.Write(ref _storeCleared, cleared.Task);
                // Revoked under _lock, where the drains take their marks, so a mark taken before
                // this point sees the withdrawal.
                Revocations.Revoke(revoked);
                // Queued records of a withdrawn feature are dropped before they can be exported.
                for (var node = _queue.First; node is not null;)
                {
                    var next = node.Next;
                    if ((node.Value.Feature & revoked) != 0)
                    {
                        _queue.Remove(node);
                        if (node.Value.Record is BelemetrySpan) _queuedSpans--; else _queuedLogs--;
                        Drop(node.Value, "consent_revoked");
                    }
                    node = next;
                }
            }
            // Once consent is decided, pending records of granted features join the queue, the
            // others are dropped, and spans lose their exception events without the errors grant;
            // while undecided the pending list stays as it is.
            if (_consent.IsDecided)
            {
                var errorsGranted = _consent.IsGranted(BelemetryFeatures.Errors);
                foreach (var entry in _pending)
                {
                    if (!_consent.IsGranted(entry.Feature))
                    {
                        Drop(entry, "not_consented");
                        continue;
                    }
                    if (!errorsGranted && entry.Record is BelemetrySpan span)
                    {
                        RemoveExceptionEvents(span);
                    }
                    AddToQueue(entry);
                    (granted ??= []).Add(entry);
                }
                _pending.Clear();
            }
            // A withdrawal of user tracking or errors strips the queued and pending records alike.
            if ((revoked & BelemetryFeatures.UserTracking) != 0)
            {
                // The pending list is already empty here when consent was decided above.
                foreach (var entry in _queue.Concat(_pending))
                {
                    RemoveUserIds(entry.Record);
                }
            }
            if ((revoked & BelemetryFeatures.Errors) != 0)
            {
                foreach (var entry in _queue.Concat(_pending))
                {
                    if (entry.Record is BelemetrySpan span)
                    {
                        RemoveExceptionEvents(span);
                    }
                }
            }
            if (granted is not null)
            {
                // Records released from the pending list are announced under the lock, the same
                // way Add announces them on the client.
                foreach (var entry in granted) RecordAccepted?.Invoke(entry.Record);
            }
        }
        // The store is cleared in the background after the lock is released. Signal wakes the loop
        // so records moved to the queue go out without waiting for the interval.
        if (cleared is not null) _ = ClearStoreAsync(cleared);
        Signal();
    }

    /// <summary>
    /// Deletes the persisted requests after a consent withdrawal, then completes <see cref="StoreCleared"/>.
    /// </summary>
    private async Task ClearStoreAsync(TaskCompletionSource cleared)
    {
        // The completion is set in every case, even when there is no store or clearing fails, so
        // StoreCleared always completes.
        try
        {
            if (Exporters.Store is { } store)
            {
                await store.ClearAsync();
            }
        }
        catch (Exception exception)
        {
            LogDiagnostic(exception, "Clearing the persisted telemetry failed.");
        }
        finally
        {
            cleared.TrySetResult();
        }
    }

    private async Task RunAsync(CancellationToken stopping)
    {
        var options = Settings.Options;
        // Zero or negative settings fall back to 5 seconds for flushing, one minute for metrics
        // and one minute between retries; the first retry comes 10 seconds after the loop starts.
        var interval = options.Batch.FlushInterval > TimeSpan.Zero ? options.Batch.FlushInterval : TimeSpan.FromSeconds(5);
        var metricsInterval = options.Metrics.ExportInterval > TimeSpan.Zero ? options.Metrics.ExportInterval : TimeSpan.FromMinutes(1);
        var retryInterval = options.Persistence.RetryInterval > TimeSpan.Zero ? options.Persistence.RetryInterval : TimeSpan.FromMinutes(1);
        var nextMetrics = DateTime.UtcNow + metricsInterval;
        var nextRetry = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        if (_meters is not null && Settings.Meters.Count > 0 && !Settings.MetricsSupported)
        {
            LogDiagnostic(null,
                "System.Diagnostics.Metrics is turned off in this app (MetricsSupport=false), so no Meter records anything and no metrics are exported. " +
                "The WebAssembly SDK defaults to that; the Bit.Belemetry package turns it back on unless the project sets it, " +
                "or references Bit.Belemetry as a project rather than a package. Set <MetricsSupport>true</MetricsSupport> in the project file, " +
                "or remove BelemetryFeatures.Metrics from BelemetryOptions.Features to silence this warning.",
                LogLevel.Warning);
        }
        foreach (var warning in Settings.StartupWarnings)
        {
            LogDiagnostic(null, warning, LogLevel.Warning);
        }
        // Runs until stopping is cancelled.
        Exporters.StartLiveMetrics(stopping);

        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // Returns on a Signal or when the interval passes; both lead to a drain, so the
                // result is not checked.
                await _signal.WaitAsync(interval, stopping);
                // Drains batch by batch until the queue is empty or an exit hold is in place.
                while (await ExportQueuedAsync(stopping)) { }
                if (_meters is not null && DateTime.UtcNow >= nextMetrics)
                {
                    nextMetrics = DateTime.UtcNow + metricsInterval;
                    await ExportMetricsAsync(stopping);
                }
                if (DateTime.UtcNow >= nextRetry)
                {
                    nextRetry = DateTime.UtcNow + retryInterval;
                    // Told whether persistence is currently allowed.
                    await Exporters.RetryStoredAsync(CanRecord(BelemetryFeatures.Persistence), stopping);
                }
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                    // Any other failure, including a cancellation not caused by stopping, is
                    // logged and the loop waits for the next interval.
                    LogDiagnostic(exception, "The export loop failed; it continues with the next interval.");
            }
        }
    }

    /// <returns>True when records remain queued (callers keep draining until the queue is empty).</returns>
    private async Task<bool> ExportQueuedAsync(CancellationToken cancellationToken)
    {
        List<Entry> entries;
        BelemetryConsentMark mark;
        bool remaining;
        lock (_lock)
        {
            // While an exit hold is in place, nothing is taken.
            if (Volatile.Read(ref _exitHolds) > 0) return false;
            // At most MaxBatchSize entries, and at least one, are taken per call.
            entries = TakeReady(Math.Max(1, Settings.Options.Batch.MaxBatchSize));
            remaining = _queue.Count > 0;
            // Under the queue lock: the mark claims only what was taken.
            mark = Revocations.Mark(FeaturesOf(entries));
        }
        // An empty queue ends the caller's drain loop.
        if (entries.Count == 0) return false;
        // One mark covers every batch built from this drain, one batch per resource.
        foreach (var batch in BuildBatches(entries, []))
        {
            await ExportAsync(batch, mark, cancellationToken);
        }
        return remaining;
    }

    private async Task ExportMetricsAsync(CancellationToken cancellationToken)
    {
        // Nothing happens when metrics were not set up in Start.
        if (_meters is null) return;
        // Marked before collecting, so a withdrawal during this export is seen.
        var mark = Revocations.Mark(BelemetryFeatures.UserTracking | BelemetryFeatures.Metrics);
        var collected = RunMetricProcessors(_meters.Collect());
        // The points are collected even when metrics may not be recorded, and are then not
        // exported.
        if (collected.Count == 0 || !CanRecord(BelemetryFeatures.Metrics)) return;
        var batch = new BelemetryBatch(Settings.Resource, null, null, collected);
        await ExportAsync(batch, mark, cancellationToken);
    }

    /// <summary>
    /// Attributes are changed in place. A metric is kept only when every processor returns true;
    /// All stops at the first false, so later processors do not see a dropped metric, and a
    /// throwing processor counts as true.
    /// </summary>
    private List<BelemetryMetric> RunMetricProcessors(List<BelemetryMetric> metrics)
    {
        // Metric points bypass the record path, so the privacy rules and the user id removal apply here.
        var identified = Settings.IsServer || _consent.IsGranted(BelemetryFeatures.UserTracking);
        foreach (var metric in metrics)
        {
            foreach (var point in metric.Points)
            {
                _privacy.ApplyToAttributes(point.Attributes);
                if (!identified) RemoveUserIds(point.Attributes);
            }
        }
        if (Settings.Options.Processors.Count == 0) return metrics;
        return [.. metrics.Where(metric => Settings.Options.Processors.All(p =>
        {
            try { return p.OnMetric(metric); }
            catch (Exception exception) { ReportProcessorFailure(p, exception); return true; }
        }))];
    }

    /// <summary>
    /// Logged once per instance; later failures of the same processor are only skipped.
    /// </summary>
    private void ReportProcessorFailure(IBelemetryProcessor processor, Exception exception)
    {
        // One report per processor instance: a processor that throws does so on every record.
        if (!_failedProcessors.TryAdd(processor, 0)) return;
        LogDiagnostic(exception,
            $"The processor {processor.GetType().FullName} threw; it is skipped for every record it throws on (only this first failure is logged).",
            LogLevel.Warning);
    }

    private async Task ExportAsync(BelemetryBatch batch, BelemetryConsentMark mark, CancellationToken cancellationToken)
    {
        // Waits on the export lock with the caller's token, so a cancelled flush gives up its
        // wait.
        await _exportLock.WaitAsync(cancellationToken);
        try
        {
            // The suppression scope covers the whole export and ends before the lock is released.
            using var _ = BelemetrySuppression.Begin();
            await Exporters.ExportAsync(batch, mark, cancellationToken);
        }
        finally
        {
            _exportLock.Release();
        }
    }

    /// <summary>
    /// Lazy: one batch per distinct resource in the order first seen, using the resource's
    /// equality. Example: entries with this process's resource and two page resources give three
    /// batches, then one metrics batch under this process's resource.
    /// </summary>
    private IEnumerable<BelemetryBatch> BuildBatches(List<Entry> entries, List<BelemetryMetric> metrics)
    {
        foreach (var group in entries.GroupBy(e => e.Resource))
        {
            var spans = group.Select(e => e.Record).OfType<BelemetrySpan>().ToList();
            var logs = group.Select(e => e.Record).OfType<BelemetryLogRecord>().ToList();
            yield return new(group.Key, spans, logs);
        }
        if (metrics.Count > 0) yield return new(Settings.Resource, null, null, metrics);
    }

    /// <summary>
    /// The CurrentCount check avoids most releases of a full semaphore; the catch covers two
    /// callers that both saw zero.
    /// </summary>
    private void Signal()
    {
        try { if (_signal.CurrentCount == 0) _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    internal void LogDiagnostic(Exception? exception, string message)
        => LogDiagnostic(exception, message, Settings.Options.Debug ? LogLevel.Information : LogLevel.Debug);

    internal void LogDiagnostic(Exception? exception, string message, LogLevel level)
    {
        try
        {
            // The logger is created on first use; any failure in creating it or logging is
            // swallowed.
            _diagnostics ??= _services.GetService<ILoggerFactory>()?.CreateLogger("Bit.Belemetry");
            _diagnostics?.Log(level, exception, "{Message}", message);
        }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // First: unwires the handlers so teardown produces no records of its own.
        UnhandledExceptions.Dispose();
        _consent.Changed -= OnConsentChanged;
        // Collectors stop before the flush, so the flush exports what was already recorded.
        Diagnostics.Dispose();
        _activities?.Dispose();
        _requests?.Dispose();
        try
        {
            // Flushes the remaining records and the metrics.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The final flush, metrics included, gets at most 5 seconds; its failure or timeout
            // does not stop the disposal.
            await FlushAsync(true, timeout.Token);
        }
        catch { }
        // Meters are disposed after the flush, so the last collection still runs.
        _meters?.Dispose();
        // The loop is stopped only after the flush; a loop export still running meanwhile is
        // serialized with the flush by _exportLock.
        await _stopping.CancelAsync();
        if (_loop is not null)
        {
            // The loop's own failure is ignored, so the exporters are always disposed.
            try { await _loop; } catch { }
        }
        if (_exporters is not null)
        {
            await _exporters.DisposeAsync();
        }
        Self.Dispose();
        _stopping.Dispose();
    }

    /// <summary>
    /// PreConsented holds the relayed flag, UserIds the result of Enrich, and Logged the exception
    /// pairing released when the entry is dropped.
    /// </summary>
    private sealed record Entry(object Record, BelemetryResource Resource, BelemetryFeatures Feature, bool PreConsented, bool UserIds, BelemetryLoggedException? Logged = null);
}
