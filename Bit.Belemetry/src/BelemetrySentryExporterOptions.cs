using System;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// Configures a direct-Relay Sentry destination fed by selected server
/// telemetry and exact browser deliveries.
/// </summary>
public sealed class BelemetrySentryExporterOptions
{
    /// <summary>Backing store for <see cref="Release"/>.</summary>
    private string? release;

    /// <summary>Backing store for <see cref="MinimumEventLevel"/>.</summary>
    private LogLevel minimumEventLevel = LogLevel.Error;

    /// <summary>Backing store for <see cref="IncludeUnhandledExceptions"/>.</summary>
    private bool includeUnhandledExceptions = true;

    /// <summary>Backing store for <see cref="MaskIp"/>.</summary>
    private bool maskIp = true;

    /// <summary>Backing store for <see cref="Compression"/>.</summary>
    private BelemetryCompression compression = BelemetryCompression.Gzip;

    /// <summary>Backing store for <see cref="Timeout"/>.</summary>
    private TimeSpan timeout = TimeSpan.FromSeconds(30);

    /// <summary>Backing store for <see cref="IncludeInBrowser"/>.</summary>
    private bool includeInBrowser = true;

    /// <summary>
    /// Gets or sets the full DSN copied into the in-memory startup snapshot.
    /// The Blazor package may expose the browser Relay endpoint, but not this
    /// credential-bearing value.
    /// </summary>
    public string? Dsn { get; set; }

    /// <summary>
    /// Gets the Sentry release override.
    /// </summary>
    public string? Release { get => release; set => release = value; }

    /// <summary>
    /// Gets the exporter-local minimum log severity for DSN delivery, independent
    /// of collector filters. Defaults to Error.
    /// See <see cref="IncludeUnhandledExceptions"/> for synthetic upload failures.
    /// </summary>
    public LogLevel MinimumEventLevel { get => minimumEventLevel; set => minimumEventLevel = value; }

    /// <summary>
    /// Gets whether a synthetic unhandled-exception failure log is sent even
    /// when its severity is below the ordinary log-level floor. Defaults to
    /// true.
    /// </summary>
    public bool IncludeUnhandledExceptions { get => includeUnhandledExceptions; set => includeUnhandledExceptions = value; }

    /// <summary>Gets whether the operational client, user, session, and browser host IP are omitted; default true.</summary>
    public bool MaskIp { get => maskIp; set => maskIp = value; }

    /// <summary>
    /// Gets the request-body compression.
    /// </summary>
    public BelemetryCompression Compression { get => compression; set => compression = value; }

    /// <summary>Gets the per-envelope HTTP timeout; default 30 seconds.</summary>
    public TimeSpan Timeout { get => timeout; set => timeout = value; }

    /// <summary>Gets whether the configuration-created browser instance may deliver this destination; default true.</summary>
    public bool IncludeInBrowser { get => includeInBrowser; set => includeInBrowser = value; }
}
