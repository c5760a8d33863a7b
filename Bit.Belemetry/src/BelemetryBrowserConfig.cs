/*
 * Holds the browser telemetry settings that BelemetryBrowserConfigFactory fills from server
 * options and serializes to JSON. Nested classes group the settings by area. Flag enums travel as
 * plain ints, and durations are flattened to milliseconds, minutes or hours.
 */
namespace Bit.Belemetry;

internal sealed class BelemetryBrowserConfig
{
    public required ServiceConfig Service { get; set; }
    public required string SdkVersion { get; set; }
    /// <summary>
    /// The factory writes "relay" or "direct", and it adds exporter entries only in the direct
    /// case.
    /// </summary>
    public string Transport { get; set; } = "direct";
    /// <summary>
    /// Integer form of the BelemetryFeatures flags; the factory writes 0 when either the global or
    /// the browser switch is off.
    /// </summary>
    public int Features { get; set; }
    public required ConsentConfig Consent { get; set; }
    public required PageViewsConfig PageViews { get; set; }
    public required InteractionsConfig Interactions { get; set; }
    public required PerformanceConfig Performance { get; set; }
    public required DependenciesConfig Dependencies { get; set; }
    public required ErrorsConfig Errors { get; set; }
    public required LogsConfig Logs { get; set; }
    public required PrivacyConfig Privacy { get; set; }
    public required SessionConfig Session { get; set; }
    public required SamplingConfig Sampling { get; set; }
    public required BatchConfig Batch { get; set; }
    public required PersistenceConfig Persistence { get; set; }
    /// <summary>
    /// Holds service.namespace plus normalized resource attributes; the factory skips attributes
    /// whose normalized value is null.
    /// </summary>
    public Dictionary<string, object?> Resource { get; set; } = new();
    public List<ExporterConfig> Exporters { get; set; } = new();
    /// <summary>
    /// The factory clamps negative lengths to 0.
    /// </summary>
    public int MaxValueLength { get; set; }
    public bool Debug { get; set; }
    /// <summary>
    /// Null when diagnostics are disabled in options.
    /// </summary>
    public DiagnosticsConfig? Diagnostics { get; set; }

    internal sealed class DiagnosticsConfig
    {
        /// <summary>
        /// The factory never sets this, so every DiagnosticsConfig it builds reports true.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// The factory clamps this to the range 1 to 1000.
        /// </summary>
        public int MaxEvents { get; set; }
        /// <summary>
        /// Integer form of the diagnostics category flags.
        /// </summary>
        public int Categories { get; set; }
        public bool IncludeSuccessfulActivity { get; set; }
        public bool IncludeLogMessages { get; set; }
        public List<string> AllowedQueryParameters { get; set; } = new();
        public bool Persist { get; set; }
        public bool TriggerBrowserErrors { get; set; }
    }

    internal sealed class ServiceConfig
    {
        public required string Name { get; set; }
        public string? Version { get; set; }
        public string? Namespace { get; set; }
        /// <summary>
        /// The factory always leaves this null.
        /// </summary>
        public string? InstanceId { get; set; }
        public string? Environment { get; set; }
    }

    /// <summary>
    /// One shape serves every exporter type, and only the fields for the given Type are set, e.g.
    /// Dsn and Release for "sentry" or ConnectionString for "azureMonitor".
    /// </summary>
    internal sealed class ExporterConfig
    {
        public required string Type { get; set; }
        public string? Endpoint { get; set; }
        public string? TracesEndpoint { get; set; }
        public string? LogsEndpoint { get; set; }
        public string? Protocol { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public string? Compression { get; set; }
        /// <summary>
        /// Carries only the traces and logs bits; Sentry and console entries leave it null.
        /// </summary>
        public int? Signals { get; set; }
        public string? ConnectionString { get; set; }
        public bool? MaskIp { get; set; }
        public string? Dsn { get; set; }
        public string? Release { get; set; }
        public int? MinimumSeverity { get; set; }
    }

    internal sealed class ConsentConfig
    {
        /// <summary>
        /// Integer form of the configured default consent value.
        /// </summary>
        public int Default { get; set; }
        public bool Persist { get; set; }
        public bool HonorGlobalPrivacyControl { get; set; }
        public int PendingLimit { get; set; }
    }

    internal sealed class PageViewsConfig
    {
        public bool TrackHashChanges { get; set; }
        public bool TrackVisitTime { get; set; }
        /// <summary>
        /// Null unless page views are enabled and the chosen route list has entries.
        /// </summary>
        public IReadOnlyList<string>? Routes { get; set; }
    }

    internal sealed class InteractionsConfig
    {
        public List<string> Events { get; set; } = new();
        public bool CaptureText { get; set; }
        public int MaxTextLength { get; set; }
        public bool RageClicks { get; set; }
    }

    internal sealed class PerformanceConfig
    {
        public bool WebVitals { get; set; }
        public bool DocumentLoad { get; set; }
        public bool Resources { get; set; }
        public bool LongTasks { get; set; }
    }

    internal sealed class DependenciesConfig
    {
        public bool Fetch { get; set; }
        public bool Xhr { get; set; }
        public List<string> PropagateTraceContextTo { get; set; } = new();
        /// <summary>
        /// Configured patterns with user info removed, followed on non-server hosts by escaped
        /// exporter URLs.
        /// </summary>
        public List<string> IgnoreUrls { get; set; } = new();
    }

    internal sealed class ErrorsConfig
    {
        public List<string> IgnoreMessages { get; set; } = new();
        /// <summary>
        /// Clamped to the range 0 to int.MaxValue milliseconds.
        /// </summary>
        public int DuplicateWindowMs { get; set; }
        public int MaxPerMinute { get; set; }
    }

    internal sealed class LogsConfig
    {
        public bool CaptureConsole { get; set; }
        public List<string> ConsoleLevels { get; set; } = new();
    }

    internal sealed class PrivacyConfig
    {
        public List<string> RedactQueryParameters { get; set; } = new();
        public bool StripQueryString { get; set; }
        public bool StripFragment { get; set; }
        public bool ScrubPatterns { get; set; }
        public bool CollectUserAgent { get; set; }
        /// <summary>
        /// Copied without deduplication, unlike RedactedAttributes.
        /// </summary>
        public List<string> BlockedAttributes { get; set; } = new();
        public List<string> RedactedAttributes { get; set; } = new();
    }

    internal sealed class SessionConfig
    {
        /// <summary>
        /// Fractional minutes taken from a TimeSpan, e.g. 90 seconds gives 1.5.
        /// </summary>
        public double InactivityTimeoutMinutes { get; set; }
        public double MaxDurationMinutes { get; set; }
    }

    internal sealed class SamplingConfig
    {
        public double SessionRatio { get; set; }
    }

    internal sealed class BatchConfig
    {
        public int MaxQueueSize { get; set; }
        public int MaxBatchSize { get; set; }
        /// <summary>
        /// Never below 250 ms.
        /// </summary>
        public int FlushIntervalMs { get; set; }
    }

    internal sealed class PersistenceConfig
    {
        public bool Enabled { get; set; }
        public long MaxBytes { get; set; }
        public double MaxAgeHours { get; set; }
        /// <summary>
        /// At least 1000 ms when the option is positive, and 60000 when it is zero or negative.
        /// </summary>
        public int RetryIntervalMs { get; set; }
    }
}
