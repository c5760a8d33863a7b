using System;
using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// Central Belemetry configuration shared by the browser and .NET hosts.
/// </summary>
public sealed class BelemetryOptions
{
    /// <summary>Backing store for <see cref="ServiceName"/>.</summary>
    private string serviceName;
    /// <summary>Backing store for <see cref="ServiceVersion"/>.</summary>
    private string serviceVersion;
    /// <summary>Backing store for <see cref="ServiceNamespace"/>.</summary>
    private string serviceNamespace;
    /// <summary>Backing store for <see cref="ServiceInstanceId"/>.</summary>
    private string serviceInstanceId;
    /// <summary>Backing store for <see cref="Environment"/>.</summary>
    private string environment;
    /// <summary>Backing store for <see cref="Features"/>.</summary>
    private BelemetryFeatures features = BelemetryFeatures.All;
    /// <summary>Backing store for <see cref="Host"/>.</summary>
    private BelemetryHostKind host = BelemetryHostKind.Auto;
    /// <summary>Backing store for <see cref="UseEnvironmentVariables"/>.</summary>
    private bool useEnvironmentVariables = true;
    /// <summary>Backing store for <see cref="MaxValueLength"/>.</summary>
    private int maxValueLength = 32_768;
    /// <summary>Backing store for <see cref="ConsoleExporter"/>.</summary>
    private BelemetryConsoleExporterOptions consoleExporter;
    /// <summary>Backing store for <see cref="Debug"/>.</summary>
    private bool debug;

    /// <summary>Gets or sets whether Belemetry capture and export are active.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Gets the logical service name used as the trace/resource service name.</summary>
    public string ServiceName { get => serviceName; set => serviceName = value; }

    /// <summary>Gets the service version/release identifier.</summary>
    public string ServiceVersion { get => serviceVersion; set => serviceVersion = value; }

    /// <summary>Gets the logical service namespace.</summary>
    public string ServiceNamespace { get => serviceNamespace; set => serviceNamespace = value; }

    /// <summary>
    /// Gets the stable service instance identifier.
    /// </summary>
    public string ServiceInstanceId { get => serviceInstanceId; set => serviceInstanceId = value; }

    /// <summary>Gets the deployment environment name.</summary>
    public string Environment { get => environment; set => environment = value; }

    /// <summary>Gets extra OpenTelemetry resource attributes for every browser signal.</summary>
    public Dictionary<string, object> ResourceAttributes { get; } = new();

    /// <summary>Gets the enabled browser signals and browser-side feature areas.</summary>
    public BelemetryFeatures Features { get => features; set => features = value; }

    /// <summary>
    /// Gets the host integration mode selecting the .NET host's OpenTelemetry and
    /// diagnostics strategy; see <see cref="BelemetryHostKind"/>.
    /// </summary>
    public BelemetryHostKind Host { get => host; set => host = value; }

    /// <summary>
    /// Gets consent and ordering behavior.
    /// </summary>
    public BelemetryConsentOptions Consent { get; } = new();

    /// <summary>
    /// Gets privacy-by-default routing, attribute, and URL sanitization settings.
    /// </summary>
    public BelemetryPrivacyOptions Privacy { get; } = new();

    /// <summary>Gets error capture and deduplication settings.</summary>
    public BelemetryErrorOptions Errors { get; } = new();

    /// <summary>
    /// Gets the .NET diagnostics capture settings: DiagnosticListener,
    /// Activity, Log, and Exception records stitched and bounded locally.
    /// </summary>
    public BelemetryDiagnosticsOptions Diagnostics { get; } = new();

    /// <summary>
    /// Gets whether supported
    /// <see href="https://opentelemetry.io">OpenTelemetry</see> SDK environment variables are
    /// merged over programmatic options (default <c>true</c>). Supported variables include
    /// <c>OTEL_SERVICE_NAME</c>, <c>OTEL_SERVICE_NAMESPACE</c>, <c>OTEL_SERVICE_INSTANCE_ID</c>,
    /// <c>OTEL_SERVICE_VERSION</c>, <c>OTEL_RESOURCE_ATTRIBUTES</c>, <c>DOTNET_ENVIRONMENT</c>
    /// (also <c>ASPNETCORE_ENVIRONMENT</c>), <c>OTEL_EXPORTER_OTLP_ENDPOINT</c>,
    /// <c>OTEL_EXPORTER_OTLP_HEADERS</c>, <c>OTEL_EXPORTER_OTLP_PROTOCOL</c>,
    /// <c>OTEL_EXPORTER_OTLP_COMPRESSION</c>, <c>OTEL_EXPORTER_OTLP_TIMEOUT</c>,
    /// <c>OTEL_METRIC_EXPORT_INTERVAL</c>, <c>BELEMETRY_ENABLED</c>, and <c>BELEMETRY_DEBUG</c>.
    /// With <c>false</c>, programmatic options win.
    /// </summary>
    public bool UseEnvironmentVariables { get => useEnvironmentVariables; set => useEnvironmentVariables = value; }

    /// <summary>Gets the maximum retained extended-property value length in characters.</summary>
    public int MaxValueLength { get => maxValueLength; set => maxValueLength = value; }

    /// <summary>
    /// Gets durable browser storage and retry behavior.
    /// </summary>
    public BelemetryPersistenceOptions Persistence { get; } = new();

    /// <summary>
    /// Gets SignalR upload batching and flush behavior.
    /// </summary>
    public BelemetryBatchOptions Batch { get; } = new();

    /// <summary>
    /// Gets browser-page span and startup attachment settings.
    /// </summary>
    public BelemetryBrowserOptions Browser { get; } = new();

    /// <summary>
    /// Gets log capture, include-scope, and exclusion settings.
    /// </summary>
    public BelemetryLoggingOptions Logs { get; } = new();

    /// <summary>
    /// Gets OpenTelemetry tracing source and retention settings.
    /// </summary>
    public BelemetryTracingOptions Traces { get; } = new();

    /// <summary>
    /// Gets metrics collection and export settings.
    /// </summary>
    public BelemetryMetricsOptions Metrics { get; } = new();

    /// <summary>
    /// Gets the .NET host's own OpenTelemetry capture and OTLP upload configuration.
    /// </summary>
    public BelemetryServerOptions Server { get; } = new();

    /// <summary>
    /// Gets direct OTLP export destinations. They are independent of this
    /// service's SignalR ingestion endpoint and do not replace it.
    /// </summary>
    public List<BelemetryOtlpExporterOptions> OtlpExporters { get; } = new();

    /// <summary>
    /// Gets reserved, disabled-by-default Azure Application Insights exporter
    /// options. This package intentionally has no Azure SDK or endpoint-specific
    /// exporter implementation.
    /// </summary>
    public List<BelemetryAzureMonitorExporterOptions> AzureMonitorExporters { get; } = new();

    /// <summary>
    /// Gets direct-Relay Sentry destinations for events, traces, spans, and logs.
    /// Browser ingress additionally requires the exact destination's
    /// <see cref="BelemetrySentryExporterOptions.IncludeInBrowser"/>.
    /// </summary>
    public List<BelemetrySentryExporterOptions> SentryExporters { get; } = new();

    /// <summary>
    /// Gets the console exporter (stdout) options.
    /// </summary>
    public BelemetryConsoleExporterOptions ConsoleExporter { get => consoleExporter; set => consoleExporter = value; }

    /// <summary>
    /// Gets whether Belemetry emits human-readable debug diagnostics from both
    /// the browser and .NET host. Default <c>false</c>. Debug diagnostics are
    /// independent of <see cref="ConsoleExporter"/>.
    /// </summary>
    public bool Debug { get => debug; set => debug = value; }

    /// <summary>
    /// Adds a direct OTLP exporter destination.
    /// </summary>
    public BelemetryOptions AddOtlpExporter(
        Action<BelemetryOtlpExporterOptions>? configure = null)
    {
        // Each call creates a new destination and appends it, so calling twice with the same
        // settings yields two independent exporters rather than replacing or merging the first
        // one.
        var exporter = new BelemetryOtlpExporterOptions();

        // The callback runs before the exporter is added to the list, so a callback that throws
        // leaves OtlpExporters unchanged. A null callback keeps the defaults.
        configure?.Invoke(exporter);

        // The list keeps insertion order and has no deduplication, so destinations appear in the
        // order the Add calls were made.
        OtlpExporters.Add(exporter);

        // Returning this lets several Add calls be chained on the same options instance.
        return this;
    }

    /// <summary>
    /// Adds a Sentry exporter destination.
    /// </summary>
    public BelemetryOptions AddSentryExporter(
        Action<BelemetrySentryExporterOptions>? configure = null)
    {
        // Each call creates a new Sentry destination. Two calls with the same DSN produce two
        // separate entries in SentryExporters.
        var exporter = new BelemetrySentryExporterOptions();

        // The callback sees a fresh instance before it joins the list, so an exception here never
        // leaves a partly configured destination registered.
        configure?.Invoke(exporter);

        // Insertion order is preserved and duplicates are not checked.
        SentryExporters.Add(exporter);

        return this;
    }

    /// <summary>Adds a direct OTLP exporter destination with the given absolute endpoint.</summary>
    public BelemetryOptions AddOtlpExporter(
        string endpoint,
        Action<BelemetryOtlpExporterOptions>? configure = null)
    {
        // This rejects null or empty input early with ArgumentNullException or ArgumentException,
        // before any exporter is created. Whitespace-only strings still pass this check and fail
        // later in the Uri constructor.
        ArgumentException.ThrowIfNullOrEmpty(endpoint);

        // The endpoint overload delegates to the callback overload, so the add-and-return behavior
        // stays in one place.
        return AddOtlpExporter(o =>
        {
            // UriKind.Absolute makes a relative string such as "/v1/traces" throw
            // UriFormatException. Because this runs inside the callback, the throw happens before
            // the exporter is added.
            o.Endpoint = new Uri(endpoint, UriKind.Absolute);
            // The user callback runs after Endpoint is assigned, so it can read the endpoint or
            // overwrite it.
            configure?.Invoke(o);
        });
    }

    /// <summary>
    /// Adds a Sentry exporter destination with the given DSN.
    /// </summary>
    public BelemetryOptions AddSentryExporter(
        string dsn,
        Action<BelemetrySentryExporterOptions>? configure = null)
    {
        // This rejects a null or empty DSN with an exception before any destination is created.
        // The DSN format itself is not validated here.
        ArgumentException.ThrowIfNullOrEmpty(dsn);

        return AddSentryExporter(o =>
        {
            // Dsn is assigned before the user callback, so the callback sees it and may replace
            // it.
            o.Dsn = dsn;
            // Because this runs last, a setting made in configure takes precedence over the dsn
            // argument.
            configure?.Invoke(o);
        });
    }

    /// <summary>
    /// Internal pipeline stages. Processors and transport exporters must not be
    /// forced into the browser package.
    /// </summary>
    public List<IBelemetryExporter> Exporters { get; } = new();

    /// <summary>
    /// Internal processors such as sanitization, sampling, moderation, and
    /// self-telemetry suppression.
    /// </summary>
    public List<IBelemetryProcessor> Processors { get; } = new();
}
