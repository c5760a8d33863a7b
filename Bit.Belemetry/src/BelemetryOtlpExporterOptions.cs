using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// Direct OTLP export configuration. Endpoints and headers are intentionally
/// explicit; environment-variable discovery belongs in service composition, not
/// in this reusable package.
/// </summary>
public sealed class BelemetryOtlpExporterOptions
{
    // Nullable backing fields carry provenance: an explicitly-assigned property
    // is distinguishable from the library default, even when equal to it.
    private BelemetryOtlpProtocol? _protocol;
    /// <summary>
    /// A null value means "not assigned". The Timeout getter then reports 10 seconds while
    /// IsTimeoutSet stays false.
    /// </summary>
    private TimeSpan? _timeout;
    /// <summary>
    /// A null value means "not assigned". The Compression getter reports Gzip while
    /// IsCompressionSet stays false.
    /// </summary>
    private BelemetryCompression? _compression;

    /// <summary>Backing store for <see cref="IncludeInBrowser"/>.</summary>
    private bool includeInBrowser = true;
    /// <summary>Backing store for <see cref="Signals"/>.</summary>
    private BelemetrySignals signals = BelemetrySignals.All;
    /// <summary>Backing store for <see cref="MinimumLogLevel"/>.</summary>
    private LogLevel? minimumLogLevel;
    /// <summary>Gets or sets the base OTLP/HTTP endpoint; signal paths may follow it.</summary>
    public Uri? Endpoint { get; set; }

    /// <summary>Gets or sets a trace-specific endpoint that takes precedence over <see cref="Endpoint"/>.</summary>
    public Uri? TracesEndpoint { get; set; }

    /// <summary>Gets or sets a log-specific endpoint that takes precedence over <see cref="Endpoint"/>.</summary>
    public Uri? LogsEndpoint { get; set; }

    /// <summary>Gets or sets a metrics-specific endpoint that takes precedence over <see cref="Endpoint"/>.</summary>
    public Uri? MetricsEndpoint { get; set; }

    /// <summary>Gets or sets an optional browser-side endpoint override.</summary>
    public Uri? BrowserEndpoint { get; set; }

    /// <summary>Gets or sets the OTLP transport protocol; Belemetry exports HTTP protobuf.</summary>
    public BelemetryOtlpProtocol Protocol
    {
        // Reading the property never sets the field. A getter-only access therefore leaves
        // IsProtocolSet false.
        get => _protocol ?? BelemetryOtlpProtocol.HttpProtobuf;
        // Any assignment counts as explicit, including assigning HttpProtobuf, which equals the
        // default.
        set => _protocol = value;
    }

    /// <summary>
    /// Because the field is nullable, this can tell "never assigned" apart from "assigned the
    /// default value".
    /// </summary>
    internal bool IsProtocolSet => _protocol is not null;

    /// <summary>Gets the HTTP headers sent with each export request.</summary>
    public Dictionary<string, string> Headers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets headers sent only on browser uploads.</summary>
    public Dictionary<string, string> BrowserHeaders { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets or sets request-body compression. See <see cref="BelemetryCompression"/>.</summary>
    public BelemetryCompression Compression
    {
        // This falls back to Gzip without recording it, so the reported value alone cannot show
        // whether compression was configured.
        get => _compression ?? BelemetryCompression.Gzip;
        // Assigning Gzip explicitly still makes IsCompressionSet true.
        set => _compression = value;
    }

    /// <summary>
    /// This is true only after the setter has run, whatever value was assigned.
    /// </summary>
    internal bool IsCompressionSet => _compression is not null;

    /// <summary>Gets or sets the per-request HTTP timeout. The default is 10 seconds.</summary>
    public TimeSpan Timeout
    {
        // The 10-second fallback is applied on every read. The field stays null until the setter
        // runs.
        get => _timeout ?? TimeSpan.FromSeconds(10);
        // Any value is stored as given, including zero or a negative span, and it marks the
        // timeout as explicitly set.
        set => _timeout = value;
    }

    /// <summary>
    /// This is true only after the setter has run, even if the assigned value is exactly 10
    /// seconds.
    /// </summary>
    internal bool IsTimeoutSet => _timeout is not null;

    /// <summary>Gets whether browser ingestion forwards records through SignalR.</summary>
    public bool IncludeInBrowser { get => includeInBrowser; set => includeInBrowser = value; }

    /// <summary>Gets browser signals sent to this destination; default is all supported.</summary>
    public BelemetrySignals Signals { get => signals; set => signals = value; }

    /// <summary>
    /// Gets the direct-OTLP severity floor for browser log records addressed
    /// to this destination. <c>null</c> (default) inherits the shared
    /// payload's effective minimum.
    /// </summary>
    public LogLevel? MinimumLogLevel { get => minimumLogLevel; set => minimumLogLevel = value; }
}
