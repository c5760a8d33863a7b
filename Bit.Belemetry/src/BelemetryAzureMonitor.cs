using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// Azure Monitor exporter options.
/// </summary>
public sealed class BelemetryAzureMonitorExporterOptions
{
    /// <summary>
    /// All options are backed by private fields and exposed read-only; the defaults below are the
    /// effective values.
    /// </summary>
    private Func<CancellationToken, ValueTask<string>>? _accessTokenProvider;
    private BelemetryCompression _compression;
    /// <summary>
    /// Masking is on unless explicitly disabled.
    /// </summary>
    private bool _maskIp = true;
    /// <summary>
    /// Applied to each ingestion request separately, not to a whole flush.
    /// </summary>
    private TimeSpan _timeout = TimeSpan.FromSeconds(30);
    private bool _enableLiveMetrics;
    private bool _includeInBrowser = true;
    /// <summary>
    /// Defaults to every signal; narrowing it stops that signal at this exporter.
    /// </summary>
    private BelemetrySignals _signals = BelemetrySignals.All;
    /// <summary>
    /// Null means no severity filter at all.
    /// </summary>
    private LogLevel? _minimumLogLevel;

    /// <summary>`!` Connection string from the Azure portal.</summary>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// `?` Returns an Entra ID access token for the Azure Monitor audience:
    /// <c>https://monitor.azure.com//.default</c>. When set, the exporter sends an
    /// <c>Authorization: Bearer</c> header instead of authenticating with the
    /// connection string's instrumentation key. This enables workload identity,
    /// managed identity, and certificate-based authentication.
    /// </summary>
    public Func<CancellationToken, ValueTask<string>>? AccessTokenProvider { get => _accessTokenProvider; set => _accessTokenProvider = value; }

    /// <summary>
    /// `?` Mask the final octet of client IP addresses. Default: true. Set to false to collect exact IP addresses.
    /// Use this only when your privacy policy permits collecting exact client IP addresses.
    /// </summary>
    public bool MaskIp { get => _maskIp; set => _maskIp = value; }

    /// <summary>`?` Compression for ingestion requests.</summary>
    public BelemetryCompression Compression { get => _compression; set => _compression = value; }

    /// <summary>`?` HTTP timeout per ingestion request. Default: 30s.</summary>
    public TimeSpan Timeout { get => _timeout; set => _timeout = value; }

    /// <summary>`?` When true, metric documents are also sent to the live metrics feed. Default: false.</summary>
    public bool EnableLiveMetrics { get => _enableLiveMetrics; set => _enableLiveMetrics = value; }

    /// <summary>`?` When true, in-browser spans, logs, and metrics are exported to the same Azure Monitor resource. Default: true.</summary>
    public bool IncludeInBrowser { get => _includeInBrowser; set => _includeInBrowser = value; }

    /// <summary>`?` Signals exported from this process. Default: spans, logs, and metrics.</summary>
    public BelemetrySignals Signals { get => _signals; set => _signals = value; }

    /// <summary>
    /// `?` Minimum severity of log records forwarded to Azure Monitor. Records below this
    /// level are dropped before they reach a batch, which is the primary control on
    /// what leaves the application. Unset means all log records are forwarded.
    /// </summary>
    public LogLevel? MinimumLogLevel { get => _minimumLogLevel; set => _minimumLogLevel = value; }
}

/// <summary>`?` Batch worker tuning for Azure Monitor export.</summary>
public sealed class BelemetryBatchOptions
{
    /// <summary>
    /// Queue capacity should be at least the batch size, or a full batch can never build up.
    /// </summary>
    private int _maxQueueSize = 2048;
    private int _maxBatchSize = 512;
    /// <summary>
    /// Flushes come either from this interval or from a full batch, whichever happens first.
    /// </summary>
    private TimeSpan _flushInterval = TimeSpan.FromSeconds(5);

    /// <summary>`?` Bounded queue capacity. Default: 2048.</summary>
    public int MaxQueueSize { get => _maxQueueSize; set => _maxQueueSize = value; }

    /// <summary>`?` Maximum items per request. Default: 512.</summary>
    public int MaxBatchSize { get => _maxBatchSize; set => _maxBatchSize = value; }

    /// <summary>`?` Flush cadence when batch is not full. Default: 5s.</summary>
    public TimeSpan FlushInterval { get => _flushInterval; set => _flushInterval = value; }
}

/// <summary>`?` Belemetry browser SDK options, including Application Insights parity controls.</summary>
public sealed class BelemetryBrowserOptions
{
    private bool _enabled = true;
    /// <summary>
    /// Browser data is relayed through the server by default, so server-side relay limits apply.
    /// </summary>
    private BelemetryBrowserTransport _transport = BelemetryBrowserTransport.Relay;
    private bool _trackHashChanges;
    private bool _discoverPageRoutes = true;
    private bool _captureInteractionText;
    /// <summary>
    /// Used only when interaction text capture is enabled.
    /// </summary>
    private int _maxInteractionTextLength = 64;
    private bool _trackRageClicks = true;
    private bool _webVitals = true;
    private bool _documentLoad = true;
    private bool _resourceTiming;
    private bool _longTasks;
    private bool _fetch = true;
    private bool _xhr = true;
    private bool _captureConsole;
    private TimeSpan _sessionInactivityTimeout = TimeSpan.FromMinutes(30);
    private TimeSpan _sessionMaxDuration = TimeSpan.FromHours(24);
    /// <summary>
    /// A probability in the range 0..1, applied per session, not per item.
    /// </summary>
    private double _sessionSampleRatio = 1;
    private int _maxQueueSize = 1024;
    private int _maxBatchSize = 100;
    private TimeSpan _flushInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Counts successfully relayed items only, over a one-minute window.
    /// </summary>
    private int _maxRelayedPerMinute = 3000;
    /// <summary>
    /// 16 * 1024 = 16,384 bytes per relay message payload.
    /// </summary>
    private int _maxRelayMessageBytes = 16 * 1024;
    private bool _debug;

    public BelemetryBrowserOptions()
    {
        // `!` Initialized here so callers may append to the lists without assigning them first.
        PageRoutes = [];
        // Empty means the entry assembly is scanned.
        PageRouteAssemblies = [];
        // These are defaults placed in mutable lists; callers add to or clear them instead of
        // assigning them.
        InteractionEvents = ["click"];
        PropagateTraceContextTo = ["same-origin"];
        // These entries are regular expressions, so a "." in them matches any character.
        IgnoreUrls = ["/_framework/", "/_blazor", "/_content/"];
        // The anchored pattern matches only the exact "Script error" message, with an optional
        // trailing period.
        IgnoreErrorMessages = ["ResizeObserver loop", "^Script error\\.?$"];
        ConsoleLevels = ["error", "warn"];
    }

    /// <summary>`?` Inject the browser SDK when the service targets a browser platform. Default: true.</summary>
    public bool Enabled { get => _enabled; set => _enabled = value; }

    /// <summary>`?` Default ingestion path.</summary>
    public BelemetryBrowserTransport Transport { get => _transport; set => _transport = value; }

    /// <summary>`?` Track location.hash changes. Default: false.</summary>
    public bool TrackHashChanges { get => _trackHashChanges; set => _trackHashChanges = value; }

    /// <summary>`?` Sent by the browser bundle on each subsequent SPA route change. Default: false.</summary>
    public bool TrackPageVisitTime { get; set; }

    /// <summary>
    /// `!` Literal page paths to seed route discovery.
    /// For Blazor, discovery does not require literal entries: every routable component's <see cref="Microsoft.AspNetCore.Components.RouteAttribute"/>
    /// templates are used automatically. Seed explicit paths only for pages that are not in a referenced assembly.
    /// </summary>
    public List<string> PageRoutes { get; }

    /// <summary>`?` Automatically discover SPA page routes from component templates. Default: true.</summary>
    public bool DiscoverPageRoutes { get => _discoverPageRoutes; set => _discoverPageRoutes = value; }

    /// <summary>
    /// `?` Assemblies scanned for <see cref="Microsoft.AspNetCore.Components.RouteAttribute"/> page templates during route discovery.
    /// Empty (the default) scans the entry assembly, which transitively includes every application
    /// assembly. Add explicit entries to also scan framework assemblies such as Radzen.Blazor.
    /// </summary>
    public List<System.Reflection.Assembly> PageRouteAssemblies { get; }

    /// <summary>`?` DOM events instrumented automatically. Default: ["click"].</summary>
    public List<string> InteractionEvents { get; }

    /// <summary>`?` Include interaction target text. Default: false.</summary>
    public bool CaptureInteractionText { get => _captureInteractionText; set => _captureInteractionText = value; }

    /// <summary>`?` Maximum interaction text length. Default: 64.</summary>
    public int MaxInteractionTextLength { get => _maxInteractionTextLength; set => _maxInteractionTextLength = value; }

    /// <summary>`?` Detect rapid repeated clicks on the same target. Default: true.</summary>
    public bool TrackRageClicks { get => _trackRageClicks; set => _trackRageClicks = value; }

    /// <summary>`?` Observe Core Web Vitals. Default: true.</summary>
    public bool WebVitals { get => _webVitals; set => _webVitals = value; }

    /// <summary>`?` Observe navigation document load. Default: true.</summary>
    public bool DocumentLoad { get => _documentLoad; set => _documentLoad = value; }

    /// <summary>`?` Observe resource timing rows. Default: false.</summary>
    public bool ResourceTiming { get => _resourceTiming; set => _resourceTiming = value; }

    /// <summary>`?` Observe long tasks. Default: false.</summary>
    public bool LongTasks { get => _longTasks; set => _longTasks = value; }

    /// <summary>`?` Instrument fetch requests. Default: true.</summary>
    public bool Fetch { get => _fetch; set => _fetch = value; }

    /// <summary>`?` Instrument XMLHttpRequest calls. Default: true.</summary>
    public bool Xhr { get => _xhr; set => _xhr = value; }

    /// <summary>`?` Same-origin target, relative "/" prefix, or origin URL prefix for outgoing trace context. Default: same-origin.</summary>
    public List<string> PropagateTraceContextTo { get; }

    /// <summary>`?` URL regular expressions skipped by browser request telemetry. Default: the Blazor framework, hub, and content paths.</summary>
    public List<string> IgnoreUrls { get; }

    /// <summary>`?` Browser error message regular expressions that are skipped. Default: ResizeObserver loop and script errors.</summary>
    public List<string> IgnoreErrorMessages { get; }

    /// <summary>`?` Capture selected browser console levels. Default: false.</summary>
    public bool CaptureConsole { get => _captureConsole; set => _captureConsole = value; }

    /// <summary>`?` Console methods forwarded when console capture is enabled. Default: ["error", "warn"].</summary>
    public List<string> ConsoleLevels { get; }

    /// <summary>`?` Start a new session after this much user inactivity. Default: 30 minutes.</summary>
    public TimeSpan SessionInactivityTimeout { get => _sessionInactivityTimeout; set => _sessionInactivityTimeout = value; }

    /// <summary>`?` Start a new session after this maximum duration. Default: 24 hours.</summary>
    public TimeSpan SessionMaxDuration { get => _sessionMaxDuration; set => _sessionMaxDuration = value; }

    /// <summary>`?` Browser session sampling probability. Default: 1.0.</summary>
    public double SessionSampleRatio { get => _sessionSampleRatio; set => _sessionSampleRatio = value; }

    /// <summary>`?` BOUND-QUEUE. Maximum number of in-browser spans, logs, and metrics queued before drop counting. Default: 1024.</summary>
    public int MaxQueueSize { get => _maxQueueSize; set => _maxQueueSize = value; }

    /// <summary>`?` Maximum in-browser spans, logs, and metrics per export request. Default: 100.</summary>
    public int MaxBatchSize { get => _maxBatchSize; set => _maxBatchSize = value; }

    /// <summary>`?` In-browser flush interval. Default: 5 seconds.</summary>
    public TimeSpan FlushInterval { get => _flushInterval; set => _flushInterval = value; }

    /// <summary>`?` Maximum successfully relayed browser items per minute before rate limiting.
    /// Default: 3000.</summary>
    public int MaxRelayedPerMinute { get => _maxRelayedPerMinute; set => _maxRelayedPerMinute = value; }

    /// <summary>`?` BOUND-STRING. Maximum bytes accepted per browser relay message payload. Default: 16384.</summary>
    public int MaxRelayMessageBytes { get => _maxRelayMessageBytes; set => _maxRelayMessageBytes = value; }

    /// <summary>`?` Print browser SDK diagnostics to the browser console. Default: false.</summary>
    public bool Debug { get => _debug; set => _debug = value; }
}
