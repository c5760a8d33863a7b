/*
 * Builds one process's exporters from the settings: HTTP exporters for OTLP, Azure Monitor and
 * Sentry, in-process console and custom exporters, optional Azure Monitor live-metrics feeds, and,
 * when persistence is on, a request store for undelivered payloads. ExportAsync takes each batch
 * through every HTTP exporter using the shared sender, parks failed requests in the store, and
 * then hands the batch to each in-process exporter with a 30-second limit. Each outcome is counted
 * through the pipeline's Self. RetryStoredAsync later resends stored requests through the exporter
 * whose name they carry. A consent mark is checked between steps so that withdrawn telemetry is
 * neither sent nor kept.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Belemetry;

/// <summary>
/// The exporters of one process — the OTLP, Azure Monitor and Sentry ones and any custom
/// <see cref="IBelemetryExporter"/> — with the persistent request queue in front of them.
/// </summary>
internal sealed class BelemetryExporterSet : IAsyncDisposable
{
    private readonly BelemetrySettings _settings;
    private readonly BelemetryPipeline _pipeline;
    private readonly BelemetryHttpSender _sender;
    private readonly List<IBelemetryHttpExporter> _httpExporters = [];
    private readonly List<IBelemetryExporter> _exporters = [];
    private readonly List<BelemetryAzureMonitorLiveMetrics> _liveMetrics = [];

    public BelemetryExporterSet(BelemetrySettings settings, IServiceProvider services, BelemetryPipeline pipeline)
    {
        _settings = settings;
        _pipeline = pipeline;
        // The handler may be null when no provider is registered. The sender and the live-metrics
        // feeds share it.
        HttpMessageHandler? handler = services.GetService<BelemetryHttpMessageHandlerProvider>()?.Handler;
        // The sender's second callback logs its diagnostics at Warning level.
        _sender = new BelemetryHttpSender(
            handler,
            pipeline.LogDiagnostic,
            (exception, message) => pipeline.LogDiagnostic(
                exception, message, Microsoft.Extensions.Logging.LogLevel.Warning));

        BelemetryOptions optionsValue = settings.Options;

        // Names get the index as a suffix: "otlp", then "otlp1", then "otlp2". Stored requests are
        // matched back by these names in RetryStoredAsync.
        for (int index = 0; index < settings.OtlpExporters.Count; index++)
        {
            _httpExporters.Add(new BelemetryOtlpExporter(
                settings.OtlpExporters[index], optionsValue.Metrics.Temporality,
                "otlp" + (index == 0 ? string.Empty : index.ToString(CultureInfo.InvariantCulture))));
        }

        for (int index = 0; index < settings.AzureMonitorExporters.Count; index++)
        {
            BelemetryAzureMonitorExporterOptions options = settings.AzureMonitorExporters[index];

            // An invalid connection string skips only that exporter. Its index is still used up,
            // so the names of later exporters don't shift.
            try
            {
                var exporter = new BelemetryAzureMonitorExporter(
                    options, "azuremonitor" + (index == 0 ? string.Empty : index.ToString(CultureInfo.InvariantCulture)));
                _httpExporters.Add(exporter);

                // The live-metrics feed rides on the same connection string, and only outside the
                // browser.
                if (options.EnableLiveMetrics && !settings.IsBrowser)
                {
                    // Feeds are only created here, and StartLiveMetrics starts them.
                    _liveMetrics.Add(new BelemetryAzureMonitorLiveMetrics(
                        exporter, settings, pipeline.LogDiagnostic, handler, null));
                }
            }
            catch (FormatException exception)
            {
                pipeline.LogDiagnostic(
                    exception, "The Azure Monitor exporter is skipped: its connection string is invalid.");
            }
        }

        for (int index = 0; index < settings.SentryExporters.Count; index++)
        {
            BelemetrySentryExporterSettings sentry = settings.SentryExporters[index];
            _httpExporters.Add(new BelemetrySentryExporter(
                sentry.Options, sentry.Dsn,
                "sentry" + (index == 0 ? string.Empty : index.ToString(CultureInfo.InvariantCulture))));
        }

        if (optionsValue.ConsoleExporter is { } consoleOptions)
        {
            _exporters.Add(new BelemetryConsoleExporter(consoleOptions));
        }
        // Custom exporters run after the console exporter, in the order the options list them.
        _exporters.AddRange(optionsValue.Exporters);

        // Without persistence, Store stays null. StoreAsync then reports "failed" and
        // RetryStoredAsync returns at once.
        if (optionsValue.Persistence.Enabled)
        {
            // The browser store forwards requests to the service worker. The file store is bounded
            // by MaxBytes and MaxAge, and its default directory depends on the service name.
            Store = settings.IsBrowser
                ? new BelemetryBrowserRequestStore(services.GetRequiredService<BelemetryBrowserBridgeRegistry>())
                : new BelemetryFileRequestStore(
                    optionsValue.Persistence.Directory ?? BelemetryFileRequestStore.DefaultDirectory(settings.ServiceName),
                    optionsValue.Persistence.MaxBytes, optionsValue.Persistence.MaxAge);
        }
    }

    public IReadOnlyList<IBelemetryHttpExporter> HttpExporters => _httpExporters;
    public IBelemetryRequestStore? Store { get; }

    /// <summary>
    /// The feeds run until the stopping token is cancelled, or until DisposeAsync disposes them.
    /// </summary>
    public void StartLiveMetrics(CancellationToken stopping)
    {
        foreach (BelemetryAzureMonitorLiveMetrics feed in _liveMetrics)
        {
            feed.Start(_pipeline, stopping);
        }
    }

    public async Task ExportAsync(BelemetryBatch batch, BelemetryConsentMark mark, CancellationToken cancellationToken)
    {
        // HTTP exporters run one after another, each on its own severity-filtered view of the
        // batch.
        foreach (IBelemetryHttpExporter exporter in _httpExporters)
        {
            // The severity floor applies per exporter.
            BelemetryBatch filtered = WithMinimumSeverity(batch, exporter.MinimumSeverity);
            // The mark is checked again for each exporter, so a withdrawal partway through stops
            // every exporter that hasn't run yet.
            if (mark.IsWithdrawn)
            {
                // Withdrawn between collecting and delivering: nothing leaves the process.
                _pipeline.Self.Exported(exporter.Name, "withdrawn", exporter.CountItems(filtered));
                continue;
            }

            // An endpoint that failed this cycle isn't posted to again; its later requests go
            // straight to the store.
            HashSet<string>? unreachable = null;

            foreach (BelemetryHttpRequest request in exporter.CreateRequests(filtered))
            {
                // Example: an exporter yields three requests to one URL and the first fails. Its
                // remainder is stored and the URL is recorded, so the second and third are stored
                // without being sent.
                if (unreachable?.Contains(request.Url) == true)
                {
                    _pipeline.Self.Exported(exporter.Name, await StoreAsync(
                        exporter, request, mark, cancellationToken), request.Count);
                    continue;
                }

                // Live sends may retry and take the mark, so the sender can stop when consent is
                // withdrawn.
                BelemetrySendResult result = await _sender.SendWithResultAsync(
                    exporter, request, retry: true, mark, cancellationToken);

                // Delivered and rejected items are counted for every outcome, including a partly
                // accepted request.
                _pipeline.Self.Exported(exporter.Name, "delivered", result.Delivered);
                _pipeline.Self.Exported(exporter.Name, "rejected", result.Rejected);
                // On a withdrawal the remainder is only counted. It is neither stored nor sent.
                if (result.Outcome == BelemetrySendOutcome.Withdrawn)
                {
                    _pipeline.Self.Exported(exporter.Name, "withdrawn", result.Remaining.Count);
                }

                if (result.Outcome == BelemetrySendOutcome.Failed)
                {
                    // Remaining holds what is still undelivered, which can be a smaller request
                    // than the one sent.
                    BelemetryHttpRequest request2 = result.Remaining;
                    _pipeline.Self.Exported(exporter.Name, await StoreAsync(
                        exporter, request2, mark, cancellationToken), request2.Count);
                    (unreachable ??= new HashSet<string>(StringComparer.Ordinal)).Add(request2.Url);
                }
            }
        }

        // In-process exporters get the whole batch: the per-exporter severity floor applies only
        // to HTTP exporters.
        foreach (IBelemetryExporter exporter in _exporters)
        {
            if (mark.IsWithdrawn)
            {
                _pipeline.Self.Exported(exporter.Name, "withdrawn", Count(batch));
                continue;
            }

            string outcome = "failed";
            // A failure or a timeout is logged and counted as "failed". The exception filter lets
            // a cancellation by the caller's own token escape and end the export.
            try
            {
                // The linked source ends on the caller's cancellation or after 30 seconds,
                // whichever comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));

                // Any result other than Success counts as "failed".
                outcome = await exporter.ExportAsync(batch, timeout.Token)
                    is BelemetryExportResult.Success ? "delivered" : "failed";
            }
            catch (Exception exception) when (exception is not OperationCanceledException
                                              || !cancellationToken.IsCancellationRequested)
            {
                _pipeline.LogDiagnostic(exception, $"The exporter '{exporter.Name}' failed.");
            }

            // The count is taken from the full batch, not per signal.
            _pipeline.Self.Exported(exporter.Name, outcome, Count(batch));
        }
    }

    /// <summary>
    /// Example: 2 spans, 3 logs and one metric with 4 points count as 9 items.
    /// </summary>
    private static int Count(BelemetryBatch batch) =>
        batch.Spans.Count + batch.Logs.Count + batch.Metrics.Sum(m => m.Points.Count);

    /// <summary>Parks an undelivered request in the store, charging the outcome.</summary>
    private async Task<string> StoreAsync(
        IBelemetryHttpExporter exporter, BelemetryHttpRequest request,
        BelemetryConsentMark mark, CancellationToken cancellationToken)
    {
        // The returned label becomes the outcome key passed to Self.Exported by the caller.
        if (mark.IsWithdrawn)
        {
            return "withdrawn";
        }
        // With no store, or without consent to the persistence feature, the request is dropped and
        // counted as failed.
        if (Store is null || !_pipeline.CanRecord(BelemetryFeatures.Persistence))
        {
            return "failed";
        }

        try
        {
            // The browser store gets a copy shaped by ForBrowser, carrying the exporter's headers
            // and the consented features. It isn't checked again after saving, because the service
            // worker holds it.
            if (Store is BelemetryBrowserRequestStore)
            {
                await Store.SaveAsync(request.ForBrowser(
                    exporter.Headers, _pipeline.BrowserFeatures(mark.Features)),
                    cancellationToken);
                return "stored";
            }

            // A withdrawal during the save removes the request again.
            await Store.SaveAsync(request, cancellationToken);
            // Consent is checked again after the save, and the saved copy is deleted if it no
            // longer holds.
            if (mark.IsWithdrawn || !_pipeline.CanRecord(BelemetryFeatures.Persistence))
            {
                await Store.DeleteAsync(request.Id, cancellationToken);
                return mark.IsWithdrawn ? "withdrawn" : "failed";
            }
            return "stored";
        }
        catch (Exception exception)
        {
            // Any exception from saving or deleting drops the request, after logging.
            _pipeline.LogDiagnostic(exception, "Persisting an undelivered request failed; it is dropped.");
            return "failed";
        }
    }

    /// <summary>
    /// The minimum-severity filter: a log at a lower rank is dropped before export.
    /// Named events always pass.
    /// </summary>
    internal static BelemetryBatch WithMinimumSeverity(BelemetryBatch batch, BelemetrySeverity? minimum)
    {
        // With no floor, or with no logs, the same batch instance is returned.
        if (minimum is null || batch.Logs.Count == 0)
        {
            return batch;
        }

        // The list is made only at the first dropped log, seeded with the logs before it. Example:
        // with an Info floor and logs [Info, Debug, Warn], index 1 creates [Info], and Warn is
        // then added.
        List<BelemetryLogRecord>? kept = null;
        for (int index = 0; index < batch.Logs.Count; index++)
        {
            BelemetryLogRecord record = batch.Logs[index];
            if (PassesMinimumSeverity(record.EventName is not null, record.Severity, minimum))
            {
                kept?.Add(record);
            }
            else
            {
                kept ??= [.. batch.Logs.Take(index)];
            }
        }

        // If nothing was dropped, the original batch comes back. Otherwise a new batch shares the
        // spans and metrics and carries only the kept logs.
        return kept is null
            ? batch
            : new BelemetryBatch(batch.Resource, batch.Spans, kept, batch.Metrics);
    }

    /// <summary>Whether one log clears a severity floor — named events always do.</summary>
    internal static bool PassesMinimumSeverity(
        bool isEvent, BelemetrySeverity severity, BelemetrySeverity? minimum) =>
        minimum is null || isEvent || severity >= minimum;

    /// <summary>
    /// Makes one sweep over at most 50 stored requests, sending each once without retry.
    /// </summary>
    public async Task RetryStoredAsync(bool persistenceAllowed, CancellationToken cancellationToken)
    {
        if (Store is null || _settings.IsBrowser)
        {
            // In the browser the store belongs to the service worker.
            return;
        }

        // Without the persistence feature the stored requests are cleared.
        if (!persistenceAllowed)
        {
            // Without permission to persist, nothing is resent, and the whole store is emptied.
            await Store.ClearAsync();
            return;
        }

        // The sweep and a withdrawal can arrive concurrently. Taking this mark before reading what
        // to resend means the stop that follows can only wait for us — never interleave its file
        // deletion with our save-back of a request we sent.
        BelemetryConsentMark mark = _pipeline.Revocations.Mark(BelemetryFeatures.All);

        // Nor can a re-persisted item outlive a clear (see BelemetryFileRequestStore.ClearAsync):
        // if a withdrawal is clearing, let it finish before listing the store.
        await _pipeline.StoreCleared;

        // Requests beyond 50 are left for later sweeps.
        IReadOnlyList<BelemetryHttpRequest> requests = await Store.LoadAsync(max: 50, cancellationToken);
        HashSet<string>? unreachable = null;

        foreach (BelemetryHttpRequest request in requests)
        {
            if (mark.IsWithdrawn)
            {
                return;
            }

            // Requests are matched by the exporter name written when they were stored.
            IBelemetryHttpExporter? exporter = _httpExporters
                .FirstOrDefault(e => e.Name == request.Exporter);
            if (exporter is null || !exporter.PostsTo(request.Url))
            {
                // The exporter is gone, or now targets somewhere else entirely — resending this
                // payload (and its authorization header) to that URL would deliver it to the
                // wrong collector.
                await Store.DeleteAsync(request.Id, cancellationToken);
                continue;
            }

            // Once a URL fails in this sweep, its other requests stay in the store untouched.
            if (unreachable?.Contains(request.Url) == true)
            {
                continue;
            }

            using IDisposable _ = BelemetrySuppression.Begin();
            BelemetrySendResult sent = await _sender.SendWithResultAsync(
                exporter, request, retry: false, cancellationToken);
            _pipeline.Self.Exported(exporter.Name, "delivered", sent.Delivered);
            _pipeline.Self.Exported(exporter.Name, "rejected", sent.Rejected);

            // Any outcome except Failed, including full delivery, removes the stored copy.
            if (sent.Outcome != BelemetrySendOutcome.Failed)
            {
                await Store.DeleteAsync(request.Id, cancellationToken);
                continue;
            }

            // A different Remaining instance means part was accepted. The original is replaced by
            // the smaller remainder.
            if (!ReferenceEquals(sent.Remaining, request))
            {
                await Store.DeleteAsync(request.Id, cancellationToken);
                if (mark.IsWithdrawn)
                {
                    return;
                }

                // The remainder gets its own Id, and that Id is what a later withdrawal deletes.
                await Store.SaveAsync(sent.Remaining, cancellationToken);
                if (mark.IsWithdrawn)
                {
                    // The final state has no accepted telemetry left in the store.
                    await Store.DeleteAsync(sent.Remaining.Id, cancellationToken);
                }
                continue;
            }

            (unreachable ??= new HashSet<string>(StringComparer.Ordinal)).Add(request.Url);
        }
    }

    /// <summary>
    /// Feeds are disposed before the sender they may still be using. The store isn't disposed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (BelemetryAzureMonitorLiveMetrics feed in _liveMetrics)
        {
            await feed.DisposeAsync();
        }
        _sender.Dispose();
    }
}
