using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Bit.Belemetry;

internal sealed class BelemetryAzureMonitorLiveMetrics : IAsyncDisposable
{
    private readonly BelemetryAzureMonitorExporter _exporter;

    private readonly BelemetrySettings _settings;

    private readonly HttpClient _client;

    private readonly Action<Exception, string> _diagnostic;

    private readonly TimeProvider _time;

    private readonly string _streamId = Guid.NewGuid().ToString("N");

    private readonly List<Document> _documents = [];

    private readonly object _documentsLock = new();

    private BelemetryPipeline? _pipeline;

    private volatile BelemetryAzureMonitorLiveConfiguration? _configuration;

    private Uri _endpoint;

    private string? _etag;

    private Task? _loop;

    private int _documentCount;

    private int _sampleFailed;

    private double _requests;

    private double _requestsFailed;

    private double _requestTicks;

    private double _dependencies;

    private double _dependenciesFailed;

    private double _dependencyTicks;

    private double _exceptions;

    private TimeSpan _lastCpu;

    private long _lastCpuTimestamp;
    public BelemetryAzureMonitorLiveMetrics(BelemetryAzureMonitorExporter exporter, BelemetrySettings settings, Action<Exception, string> diagnostic, HttpMessageHandler? handler = null, TimeProvider? time = null)
    {
        _exporter = exporter;
        _settings = settings;
        _diagnostic = diagnostic;
        _time = time ?? TimeProvider.System;
        _endpoint = exporter.ConnectionString.LiveEndpoint;
        // A handler passed in belongs to the caller and is not disposed along with the client.
        _client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _client.Timeout = TimeSpan.FromSeconds(10);
        // Caps buffered responses at 1 MiB, so a configuration body larger than that fails the
        // read and is reported by the loop as a request failure.
        _client.MaxResponseContentBufferSize = 1024 * 1024;
    }

    private static string MachineName
    {
        get
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return "unknown";
            }
        }
    }
    public async ValueTask DisposeAsync()
    {
        if (_loop is not null)
        {
            try
            {
                // Awaiting the loop first means its own Stop has run. The Stop below still matters
                // when Start was never called but Attach was.
                await _loop;
            }
            catch
            {
                // the loop observed its token already.
            }
        }

        Stop();
        _client.Dispose();
    }

    public void Start(BelemetryPipeline pipeline, CancellationToken stopping)
    {
        Attach(pipeline);
        _loop = RunAsync(pipeline, stopping);
    }

    /// <summary>Subscribes to acceptance, so <see cref="Start"/> and the test seam wire the pipeline up the same way.</summary>
    internal void Attach(BelemetryPipeline pipeline)
    {
        _pipeline = pipeline;
        pipeline.RecordAccepted += OnRecord;
    }

    /// <summary>
    /// Runs on the instrumented thread at acceptance: the record is counted, and while a
    /// collection configuration is held its documents are built here.
    /// </summary>
    internal void OnRecord(object record)
    {
        // The counters count every accepted item — Live Metrics reports what the service received, not just what the user's settings export.
        switch (record)
        {
            case BelemetrySpan span:
                var request = BelemetryAzureMonitorEnvelopeSerializer.IsRequest(span);
                // A span counts as failed by the same rule the serializer uses, so failure rates
                // match what the service receives.
                var succeeded = BelemetryAzureMonitorEnvelopeSerializer.IsSuccess(span, request, span.Attributes.GetInt64("http.response.status_code"));
                // Counters are weighted by the number of items the sample stands for. For example,
                // a ratio of 0.25 makes one span count as about 4 requests, and its duration
                // counts 4 times toward the average.
                var span_weight = BelemetryAzureMonitorEnvelopeSerializer.ItemCount(span.SamplingRatio);
                if (request)
                {
                    Add(ref _requests, span_weight);
                    // Summed as duration multiplied by weight, so that dividing by the weighted
                    // count in CreateDataPoint gives a weighted mean duration.
                    Add(ref _requestTicks, span.Duration.Ticks * span_weight);
                    if (!succeeded)
                    {
                        Add(ref _requestsFailed, span_weight);
                    }
                }
                else
                {
                    Add(ref _dependencies, span_weight);
                    Add(ref _dependencyTicks, span.Duration.Ticks * span_weight);
                    if (!succeeded)
                    {
                        Add(ref _dependenciesFailed, span_weight);
                    }
                }
                foreach (var @event in span.Events)
                {
                    // A recorded exception counts once: a logging-library exception arrives both as the event and as its log line, and the exporter sends it once under whichever shape the user's traces and logs settings select. A record the caps altered stands for nothing the service can match.
                    if (@event is { IsException: true, Attributes.HasException: true, Limited: false, LoggedAs: null })
                    {
                        Add(ref _exceptions, span_weight);
                    }
                }
                break;
            case BelemetryLogRecord log when log.HasException:
                Add(ref _exceptions, BelemetryAzureMonitorEnvelopeSerializer.ItemCount(log.SamplingRatio));
                break;
        }

        // Read once into a local: the volatile field can be swapped or cleared by the loop at any
        // time, and sampling must use a single configuration from start to end.
        if (_configuration is not { } configuration)
        {
            return;
        }

        try
        {
            Sample(configuration, record);
        }
        catch (Exception error)
        {
            // Only the first sampling failure is reported. This runs on every accepted record, and
            // a fault that repeats would otherwise flood the diagnostic callback.
            if (Interlocked.Exchange(ref _sampleFailed, 1) == 0)
            {
                _diagnostic(error, "Live Metrics: a record could not be sampled.");
            }
        }
    }

    /// <summary>
    /// Mirrors, item for item, the walks in the serializer's Write*Item — same eligibility
    /// predicates, same order — so a message goes to exactly the streams its item reaches.
    /// </summary>
    private void Sample(BelemetryAzureMonitorLiveConfiguration configuration, object record)
    {
        var options = _exporter.Options;
        switch (record)
        {
            case BelemetrySpan span:
                if (options.Signals.HasFlag(BelemetrySignals.Traces))
                {
                    if (configuration.Takes(BelemetryAzureMonitorLiveItem.TypeOf(span)))
                    {
                        Sample(configuration, BelemetryAzureMonitorLiveItem.FromSpan(span), span.Feature);
                    }

                    var exceptions = configuration.Takes(BelemetryAzureMonitorLiveTelemetryType.Exception);
                    var traces = configuration.Takes(BelemetryAzureMonitorLiveTelemetryType.Trace);
                    if (exceptions || traces)
                    {
                        foreach (var @event in span.Events)
                        {
                            if (!BelemetryAzureMonitorEnvelopeSerializer.IsItem(@event, _exporter.Context))
                            {
                                continue;
                            }

                            if (@event.IsException)
                            {
                                if (exceptions)
                                {
                                    // Exception events are tagged with the Errors feature rather
                                    // than the span's own feature, so withdrawing consent for
                                    // Errors drops them.
                                    Sample(configuration, BelemetryAzureMonitorLiveItem.FromException(@event.Attributes, default, span.SamplingRatio), BelemetryFeatures.Errors);
                                }
                            }
                            else if (traces)
                            {
                                Sample(configuration, BelemetryAzureMonitorLiveItem.FromSpanEvent(@event, span.SamplingRatio), span.Feature);
                            }
                        }
                    }
                }
                break;
            case BelemetryLogRecord log:
                // Whether the record carries an event name changes the minimum-severity check, in
                // the same way the exporter set filters it.
                var carries = log.EventName is not null;
                if (options.Signals.HasFlag(BelemetrySignals.Logs)
                    && BelemetryExporterSet.PassesMinimumSeverity(carries, log.Severity, _exporter.MinimumSeverity))
                {
                    // The same decision the serializer makes on this line: whichever shape the user's settings export it under, the service receives it once — so its counts account for it once.
                    if (BelemetryAzureMonitorLiveItem.TypeOf(log) is { } type && configuration.Takes(type))
                    {
                        Sample(configuration, BelemetryAzureMonitorLiveItem.FromLog(log), log.Feature);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Takes the document budget for an item the configuration takes and the serializer sends,
    /// matches it against the document streams, and commits it — or
    /// records that it was lost. Whatever happens, the item is projected from its telemetry so
    /// averages are over matching telemetry.
    /// </summary>
    private void Sample(BelemetryAzureMonitorLiveConfiguration configuration, BelemetryAzureMonitorLiveItem item, BelemetryFeatures feature)
    {
        if (TryReserve())
        {
            // The counted budget is released only when the document was not kept: a kept document leaves the count and the collection together, under the one lock that counts it.
            var kept = false;
            try
            {
                if (configuration.Sample(item) is { } streams)
                {
                    // Streams outlive the configuration they were matched against: a message built after a configuration change is committed under the configuration it is now sent with, and is discarded at commit when that no longer contains every one of its streams.
                    var document = new Document(streams, item.ToDocument(streams), _pipeline?.Revocations.Mark(feature));
                    lock (_documentsLock)
                    {
                        // Kept if the configuration is the one it was matched against, or if its
                        // replacement still contains every stream the document matched. This check
                        // runs under the lock ApplyConfiguration and StopSampling take, so a
                        // document cannot slip in after they filter or clear the list.
                        if (_configuration is { } current && (ReferenceEquals(current, configuration) || current.Has(streams)))
                        {
                            _documents.Add(document);
                            kept = true;
                        }
                        // Otherwise this configuration was replaced while the document was being built, and no remaining configuration contains the document's streams — it is lost like any other item with nowhere to go.
                    }
                }
            }
            finally
            {
                if (!kept)
                {
                    Interlocked.Decrement(ref _documentCount);
                }
            }
        }

        // Projected whether or not a document was kept, so configured metrics still count items
        // that went over the budget of 100 or were dropped at commit.
        configuration.Project(item);
    }

    /// <summary>
    /// Takes one slot of the document budget of 100, or reports that there is none.
    /// Lock-free — sampling runs on the instrumented thread; everything else
    /// under the lock drains <see cref="_documents"/> and this count together.
    /// </summary>
    private bool TryReserve()
    {
        // The count may briefly exceed the documents held: a slot is taken before the document
        // exists and returned in Sample's finally if it is not kept. A compare-and-swap loop keeps
        // the count at or below 100 even when many instrumented threads reserve at once.
        var observed = Volatile.Read(ref _documentCount);
        while (observed < 100)
        {
            var prior = Interlocked.CompareExchange(ref _documentCount, observed + 1, observed);
            if (prior == observed)
            {
                return true;
            }
            observed = prior;
        }
        return false;
    }

    /// <summary>
    /// Runs the long-lived loop whose exit the caller observes; the exporter owns its shutdown cancellation.
    /// </summary>
    private async Task RunAsync(BelemetryPipeline pipeline, CancellationToken stopping)
    {
        try
        {
            await LoopAsync(pipeline, stopping);
        }
        finally
        {
            // The loop ending — shutdown, or a fault: the pipeline's record hook is released either way.
            Stop();
        }
    }

    async Task LoopAsync(BelemetryPipeline pipeline, CancellationToken stopping)
    {
        // Yielding first returns control to Start before any work runs.
        await Task.Yield();

        var interval = TimeSpan.FromSeconds(5);
        var cycleTicks = Stopwatch.GetTimestamp();
        var withdrawn = pipeline.Revocations.Mark(BelemetryFeatures.Metrics);
        var subscribed = false;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // Once subscribed, a post goes out every second. Until then, the loop pings at the
                // interval the service hints, which starts at 5 seconds.
                await Task.Delay(subscribed ? TimeSpan.FromSeconds(1) : interval, stopping);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The mark is taken again right after it is found withdrawn, so a later withdrawal can
            // be detected and this one is not acted on again.
            if (withdrawn.IsWithdrawn)
            {
                // Consent was withdrawn since the last mark: everything this route collected is discarded.
                withdrawn = pipeline.Revocations.Mark(BelemetryFeatures.Metrics);
                subscribed = false;
                StopSampling();
            }

            // A server keeps going after the consent check fails, but the withdrawn-mark check
            // above still clears what was collected.
            if (!_settings.IsServer && !pipeline.CanRecord(BelemetryFeatures.Metrics))
            {
                // Without consent nothing is sent, and consent is re-checked every cycle.
                subscribed = false;
                StopSampling();
                continue;
            }

            try
            {
                // Suppresses this exporter's own HTTP traffic, so the requests it sends are not
                // recorded and sampled back into the live view.
                using var suppression = BelemetrySuppression.Begin();
                if (subscribed)
                {
                    // Elapsed time is measured between posts, not taken from the delay, so the
                    // per-second rates include time spent on the request itself.
                    var ticks = Stopwatch.GetTimestamp();
                    var elapsed = Stopwatch.GetElapsedTime(cycleTicks, ticks);
                    cycleTicks = ticks;
                    subscribed = await PostAsync(elapsed, stopping);
                }
                else if ((await PingAsync(stopping)) is var (isSubscribed, hint))
                {
                    subscribed = isSubscribed;
                    if (hint is { } hinted)
                    {
                        interval = hinted;
                    }
                    if (subscribed)
                    {
                        // The first post covers the whole interval since the subscription was learned.
                        ResetCounters();
                        cycleTicks = Stopwatch.GetTimestamp();
                    }
                }
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                // Any failure drops back to pinging and discards the configuration and collected
                // documents. The service then has to send the configuration again.
                subscribed = false;
                StopSampling();
                _diagnostic(error, "Live Metrics: request failed.");
            }
        }
    }

    /// <summary>The body every ping and post carries: one data point.</summary>
    private void WriteDataPoint(Utf8JsonWriter w, IReadOnlyList<(string Name, double Value)>? metrics, BelemetryAzureMonitorLiveConfiguration? configuration, Document[] documents)
    {
        w.WriteStartObject();
        w.WriteString("Version"u8, BelemetrySettings.SdkVersion);
        w.WriteNumber("InvariantVersion"u8, 5);
        w.WriteString("Instance"u8, _settings.ServiceInstanceId);
        w.WriteString("RoleName"u8, _settings.ServiceName);
        w.WriteString("MachineName"u8, MachineName);
        w.WriteString("StreamId"u8, _streamId);
        w.WriteString("Timestamp"u8, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        w.WriteBoolean("IsWebApp"u8, _settings.IsServer);
        w.WriteBoolean("PerformanceCollectionSupported"u8, true);
        // A ping has no metrics and sends only its identity fields, with no arrays.
        if (metrics is not null)
        {
            w.WriteStartArray("Metrics"u8);
            foreach (var (name, value) in metrics)
            {
                w.WriteStartObject();
                w.WriteString("Name"u8, name);
                // NaN or infinity would make Utf8JsonWriter throw, which would fail the whole
                // post, so non-finite values are written as 0.
                w.WriteNumber("Value"u8, double.IsFinite(value) ? value : 0);
                w.WriteNumber("Weight"u8, 1);
                w.WriteEndObject();
            }
            configuration?.WriteMetrics(w);
            w.WriteEndArray();
            w.WriteStartArray("Documents"u8);
            foreach (var document in documents)
            {
                // A document whose feature's consent was withdrawn after it was sampled is left out.
                if (document.Mark?.IsWithdrawn != true)
                {
                    w.WriteRawValue(document.Json, skipInputValidation: true);
                }
            }
            w.WriteEndArray();
            w.WriteStartArray("TopCpuProcesses"u8);
            w.WriteEndArray();
            w.WriteStartArray("CollectionConfigurationErrors"u8);
            configuration?.WriteErrors(w);
            w.WriteEndArray();
        }
        w.WriteEndObject();
    }

    /// <summary>Discards the collection configuration and everything collected under it.</summary>
    private void StopSampling()
    {
        lock (_documentsLock)
        {
            _configuration = null;
            _etag = null;
            // The count is lowered by exactly the documents cleared. Slots reserved for documents
            // still being built are returned when those are not kept.
            Interlocked.Add(ref _documentCount, -_documents.Count);
            _documents.Clear();
        }
    }

    private void Stop()
    {
        if (_pipeline is { } pipeline)
        {
            pipeline.RecordAccepted -= OnRecord;
        }
        StopSampling();
    }

    private static string? Header(HttpResponseMessage response, string name)
    {
        return response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
    }

    private (string Name, double Value)[] CreateDataPoint(TimeSpan elapsed)
    {
        // The floor of one millisecond prevents division by zero. For example, 3 requests over 0
        // seconds are reported as 3000 per second rather than infinity.
        var seconds = Math.Max(elapsed.TotalSeconds, 0.001);
        var requests = Interlocked.Exchange(ref _requests, 0);
        var requestsFailed = Interlocked.Exchange(ref _requestsFailed, 0);
        var requestTicks = Interlocked.Exchange(ref _requestTicks, 0);
        var dependencies = Interlocked.Exchange(ref _dependencies, 0);
        var dependenciesFailed = Interlocked.Exchange(ref _dependenciesFailed, 0);
        var dependencyTicks = Interlocked.Exchange(ref _dependencyTicks, 0);
        var exceptions = Interlocked.Exchange(ref _exceptions, 0);
        return [
            (@"\ApplicationInsights\Requests/Sec", requests / seconds),
            (@"\ApplicationInsights\Request Duration", requests == 0 ? 0 : requestTicks / requests / TimeSpan.TicksPerMillisecond),
            (@"\ApplicationInsights\Requests Failed/Sec", requestsFailed / seconds),
            (@"\ApplicationInsights\Requests Succeeded/Sec", (requests - requestsFailed) / seconds),
            (@"\ApplicationInsights\Dependency Calls/Sec", dependencies / seconds),
            (@"\ApplicationInsights\Dependency Call Duration", dependencies == 0 ? 0 : dependencyTicks / dependencies / TimeSpan.TicksPerMillisecond),
            (@"\ApplicationInsights\Dependency Calls Failed/Sec", dependenciesFailed / seconds),
            (@"\ApplicationInsights\Dependency Calls Succeeded/Sec", (dependencies - dependenciesFailed) / seconds),
            (@"\ApplicationInsights\Exceptions/Sec", exceptions / seconds),
            (@"\Memory\Committed Bytes", Environment.WorkingSet),
            (@"\Processor(_Total)\% Processor Time", CpuPercent()),
        ];
    }

    private static void Add(ref double location, double value)
    {
        var observed = Volatile.Read(ref location);
        while (true)
        {
            // Interlocked has no Add for double, so the sum is retried until no other thread
            // changed the value between the read and the exchange.
            var prior = Interlocked.CompareExchange(ref location, observed + value, observed);
            // Compared as bit patterns, not with ==, so a NaN location cannot make the loop spin
            // forever (NaN never equals itself) and 0.0 and -0.0 are not mistaken for each other.
            if (BitConverter.DoubleToInt64Bits(prior) == BitConverter.DoubleToInt64Bits(observed))
            {
                return;
            }
            observed = prior;
        }
    }

    private void ResetCounters()
    {
        Interlocked.Exchange(ref _requests, 0);
        Interlocked.Exchange(ref _requestsFailed, 0);
        Interlocked.Exchange(ref _requestTicks, 0);
        Interlocked.Exchange(ref _dependencies, 0);
        Interlocked.Exchange(ref _dependenciesFailed, 0);
        Interlocked.Exchange(ref _dependencyTicks, 0);
        Interlocked.Exchange(ref _exceptions, 0);
    }

    /// <summary>
    /// The body of a post: the cycle's counters and the documents collected since the last one,
    /// as one data point in an array.
    /// </summary>
    internal byte[] CreatePostBody(TimeSpan elapsed)
    {
        // The documents are taken under the same lock they are sampled into, so one matched document and its streams never commit under different configurations.
        Document[] documents;
        // The configuration is read before the lock. WriteDataPoint then writes the metrics and
        // errors of that configuration, even if it is replaced before the body is written.
        var configuration = _configuration;
        // Counters are reset here, before the documents are taken. Records that arrive in between
        // are counted in this post and show their documents in the next one.
        var metrics = CreateDataPoint(elapsed);
        lock (_documentsLock)
        {
            // Copied and cleared under the lock, and the count is lowered by the same number, so
            // the budget frees up for the next cycle.
            documents = [.. _documents];
            _documents.Clear();
            Interlocked.Add(ref _documentCount, -documents.Length);
        }
        return WriteBody(w =>
        {
            w.WriteStartArray();
            WriteDataPoint(w, metrics, configuration, documents);
            w.WriteEndArray();
        });
    }

    private static byte[] WriteBody(Action<Utf8JsonWriter> write)
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>(1024);
        using (var w = new Utf8JsonWriter(buffer))
        {
            write(w);
        }
        return buffer.WrittenSpan.ToArray();
    }

    private double CpuPercent()
    {
        try
        {
            var total = Process.GetCurrentProcess().TotalProcessorTime;
            var ticks = Stopwatch.GetTimestamp();
            var percent = 0.0;
            if (_lastCpuTimestamp != 0)
            {
                // The first call only records a baseline and reports 0. Dividing by processor
                // count and clamping keeps the result between 0 and 100 for the whole machine.
                var elapsed = Stopwatch.GetElapsedTime(_lastCpuTimestamp, ticks).TotalMilliseconds;
                if (elapsed > 0)
                {
                    percent = Math.Clamp((total - _lastCpu).TotalMilliseconds / (elapsed * Environment.ProcessorCount) * 100, 0, 100);
                }
            }
            _lastCpu = total;
            _lastCpuTimestamp = ticks;
            return percent;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Sends the cycle's data point and reports whether the service is still subscribed.
    /// </summary>
    internal async Task<bool> PostAsync(TimeSpan elapsed, CancellationToken cancellationToken)
    {
        using var message = CreateMessage("post", CreatePostBody(elapsed));
        await _exporter.PrepareAsync(message, cancellationToken);
        using var response = await _client.SendAsync(message, cancellationToken);
        return (await ReadResponseAsync(response, cancellationToken)).Subscribed;
    }

    internal async Task<(bool Subscribed, TimeSpan? PollingHint)> PingAsync(CancellationToken cancellationToken)
    {
        using var message = CreateMessage("ping", WriteBody(w =>
        {
            WriteDataPoint(w, default, null, []);
        }));
        await _exporter.PrepareAsync(message, cancellationToken);
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadResponseAsync(response, cancellationToken);
    }

    private HttpRequestMessage CreateMessage(string operation, byte[] body)
    {
        var url = BelemetryAzureMonitorConnectionString.Combine(_endpoint, $"QuickPulseService.svc/{operation}?api-version=2024-04-01-preview&ikey={Uri.EscapeDataString(_exporter.ConnectionString.InstrumentationKey)}");
        var message = new HttpRequestMessage(HttpMethod.Post, url);
        message.Content = new ByteArrayContent(body);
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The transmission time is in .NET ticks since year 1, UTC, written with invariant culture
        // so the digits do not depend on locale.
        message.Headers.TryAddWithoutValidation("x-ms-qps-transmission-time", DateTimeOffset.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        message.Headers.TryAddWithoutValidation("x-ms-qps-machine-name", MachineName);
        message.Headers.TryAddWithoutValidation("x-ms-qps-instance-name", _settings.ServiceInstanceId);
        message.Headers.TryAddWithoutValidation("x-ms-qps-stream-id", _streamId);
        message.Headers.TryAddWithoutValidation("x-ms-qps-role-name", _settings.ServiceName);
        message.Headers.TryAddWithoutValidation("x-ms-qps-invariant-version", 5.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The held ETag is sent so the service can skip resending an unchanged configuration.
        // StopSampling clears it, so after a reset the configuration is fetched again.
        if (_etag is not null)
        {
            message.Headers.TryAddWithoutValidation("x-ms-qps-configuration-etag", _etag);
        }
        return message;
    }

    private async Task<(bool Subscribed, TimeSpan? PollingHint)> ReadResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var subscribed = Header(response, "x-ms-qps-subscribed") is { } header && bool.TryParse(header, out var parsed) && parsed;
        // A malformed hint is treated the way an absent one is: any positive hint overrides the polling interval.
        var pollingHint = Header(response, "x-ms-qps-service-polling-interval-hint") is { } hint && long.TryParse(hint, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var milliseconds) && milliseconds > 0 ? TimeSpan.FromMilliseconds(milliseconds) : (TimeSpan?)null;
        // A redirect is followed only to an absolute https address. Any other value leaves the
        // endpoint unchanged.
        if ((Header(response, "x-ms-qps-service-endpoint-redirect-v2") is { } redirect) && Uri.TryCreate(redirect, UriKind.Absolute, out var redirected) && redirected.Scheme == Uri.UriSchemeHttps)
        {
            _endpoint = redirected;
        }
        if (!subscribed)
        {
            // An unsubscribed answer discards the configuration and documents whatever the status
            // code is, and the loop goes back to pinging.
            StopSampling();
            return (false, pollingHint);
        }
        if (response.IsSuccessStatusCode)
        {
            // A success whose ETag the client already holds is not re-applied.
            var etag = Header(response, "x-ms-qps-configuration-etag");
            if (etag is not null && etag != _etag)
            {
                ApplyConfiguration(await response.Content.ReadAsByteArrayAsync(cancellationToken), etag);
            }
        }
        return (true, pollingHint);
    }

    internal void ApplyConfiguration(byte[] body, string etag)
    {
        // An empty body carries nothing to apply, and nothing is recorded against it either.
        if (body.Length == 0)
        {
            return;
        }
        BelemetryAzureMonitorLiveConfiguration configuration;
        try
        {
            // The current configuration is passed in, so Parse can carry state over from it.
            configuration = BelemetryAzureMonitorLiveConfiguration.Parse(body, etag, _time, _configuration);
        }
        catch (JsonException error)
        {
            // An unreadable body replaces the configuration with one that reports the error.
            _diagnostic(error, "Live Metrics: the collection configuration the service sent is unreadable; nothing is sampled until it sends a readable one.");
            configuration = BelemetryAzureMonitorLiveConfiguration.Unreadable(etag, error.Message);
        }
        lock (_documentsLock)
        {
            // Documents whose streams the new configuration does not contain are dropped and release their budget.
            var removed = _documents.RemoveAll(d => !configuration.Has(d.Streams));
            Interlocked.Add(ref _documentCount, -removed);
            _configuration = configuration;
            // The ETag is stored even for an unreadable body, so the same broken configuration is
            // not parsed again on every response.
            _etag = etag;
        }
    }

    /// <summary>One reportable document: its matched streams, its wire bytes, and the consent mark by which it is left out once its feature is withdrawn.</summary>
    private readonly record struct Document(List<BelemetryAzureMonitorLiveConfiguration.DocumentStream> Streams, byte[] Json, BelemetryConsentMark? Mark);
}
