using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// Configures browser-native .NET diagnostics captured through
/// <c>System.Diagnostics.DiagnosticListener</c> and
/// <c>System.Diagnostics.Metrics</c>.
/// </summary>
public sealed class BelemetryDiagnosticsOptions
{
    /// <summary>Gets or sets whether the diagnostics recorder is active.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets the maximum retained events: an in-memory eviction ring in
    /// sustained mode, and the deterministic per-capture timeline cap.
    /// </summary>
    public int MaxEvents { get => maxEvents; set => maxEvents = value; }

    /// <summary>
    /// Gets the maximum captured failure events retained in memory.
    /// Older failure events are evicted first; 0 disables failure history.
    /// </summary>
    public int MaxFailureEvents { get => maxFailureEvents; set => maxFailureEvents = value; }

    /// <summary>
    /// Gets the approximate retained event memory budget in bytes; 0 = unlimited.
    /// The byte budget bounds bytes, not event count: events carry
    /// variable-size telemetry values.
    /// </summary>
    public int MaxMemoryBytes { get => maxMemoryBytes; set => maxMemoryBytes = value; }

    /// <summary>Gets the listened diagnostic categories.</summary>
    public BelemetryDiagnosticCategories Categories { get => categories; set => categories = value; }

    /// <summary>
    /// Gets the minimum severity for .NET <c>ILogger</c> messages captured into
    /// the bounded diagnostic timeline. <see cref="LogLevel.None"/> disables
    /// the log source even when <see cref="BelemetryDiagnosticCategories.Log"/>
    /// is present.
    /// </summary>
    public LogLevel MinimumLogLevel { get => minimumLogLevel; set => minimumLogLevel = value; }

    /// <summary>
    /// Gets whether finished successful activities enter the bounded
    /// diagnostic timeline. Failed and Error/Critical activities are retained
    /// independently for deterministic automatic evidence selection.
    /// </summary>
    public bool IncludeSuccessfulActivity { get => includeSuccessfulActivity; set => includeSuccessfulActivity = value; }

    /// <summary>
    /// Gets whether failure event, activity, and log summaries may include their
    /// message text, which can be useful but may contain sensitive data.
    /// </summary>
    public bool IncludeLogMessages { get => includeLogMessages; set => includeLogMessages = value; }

    /// <summary>
    /// Gets whether failure records may include exception messages.
    /// </summary>
    public bool IncludeExceptionMessages { get => includeExceptionMessages; set => includeExceptionMessages = value; }

    /// <summary>
    /// Gets tag, metadata, and resource names whose values may be recorded
    /// locally. All other values are replaced with type-preserving tokens.
    /// </summary>
    public List<string> AllowedAttributes { get; } = new();

    /// <summary>
    /// Gets query string parameters allowed in navigation event URLs.
    /// </summary>
    public List<string> AllowedQueryParameters { get; } = new();

    /// <summary>
    /// Gets additional value-suppression key names. Defaults cover Blazor
    /// circuit identifiers in addition to common secret-like names.
    /// </summary>
    public List<string> RedactedKeys { get; } = new()
    {
        "circuitid",
        "circuitidsecret",
        "connectionid",
        "circuit.id",
        "aspnetcore.components.circuit.id"
    };

    /// <summary>Gets the automatic-capture trigger mask.</summary>
    public BelemetryDiagnosticTriggers AutoCaptureTriggers { get => autoCaptureTriggers; set => autoCaptureTriggers = value; }

    /// <summary>
    /// Gets how long after a trigger more events accumulate into the same
    /// capture before it finalizes (burst coalescing). Default 2 seconds.
    /// A failure after finalization opens a new capture,
    /// subject to <see cref="AutoCaptureCooldown"/>.
    /// </summary>
    public TimeSpan PostTriggerWindow { get => postTriggerWindow; set => postTriggerWindow = value; }

    /// <summary>
    /// Gets the minimum delay between distinct automatic captures;
    /// 0 disables (every trigger captures). Default 10 minutes.
    /// </summary>
    public TimeSpan AutoCaptureCooldown { get => autoCaptureCooldown; set => autoCaptureCooldown = value; }

    /// <summary>
    /// Gets the cap on completed automatic captures whose upload failed and
    /// which are retained for a later save; oldest evicted first.
    /// 0 disables retaining failed captures. Default 3.
    /// </summary>
    public int MaxPendingCaptures { get => maxPendingCaptures; set => maxPendingCaptures = value; }

    /// <summary>
    /// Gets the pending-capture retention period; stale captures are evicted
    /// on first touch. Default 30 minutes.
    /// </summary>
    public TimeSpan CaptureRetention { get => captureRetention; set => captureRetention = value; }

    /// <summary>
    /// Gets the compressed-upload target; a larger capture file is saved but
    /// not uploaded. Default 4 MiB.
    /// </summary>
    public int MaxBundleBytes { get => maxBundleBytes; set => maxBundleBytes = value; }

    /// <summary>
    /// Gets the deduplication-map bound. Each distinct failure shape adds a
    /// record; oldest evicted first. Default 50.
    /// </summary>
    public int MaxExceptionGroups { get => maxExceptionGroups; set => maxExceptionGroups = value; }

    /// <summary>
    /// Gets whether the deduplication signature spans releases, so identical
    /// failure shapes across versions share one record. Default true.
    /// </summary>
    public bool GroupAcrossReleases { get => groupAcrossReleases; set => groupAcrossReleases = value; }

    /// <summary>
    /// Gets whether component renders create render activities.
    /// Default <c>false</c>: component-render traffic otherwise dominates a
    /// retained trace by count.
    /// </summary>
    public bool ComponentRenderStatistics { get => componentRenderStatistics; set => componentRenderStatistics = value; }

    /// <summary>
    /// Gets whether the hosts create ASP.NET Core framework activities.
    /// Default <c>null</c>.
    /// </summary>
    public bool? CreateFrameworkActivities { get => createFrameworkActivities; set => createFrameworkActivities = value; }

    /// <summary>
    /// Gets the browser-side diagnostics event cap; 0 = unlimited.
    /// Default 200 (separate from <see cref="MaxEvents"/>).
    /// </summary>
    public int BrowserMaxEvents { get => browserMaxEvents; set => browserMaxEvents = value; }

    /// <summary>
    /// Gets whether browser-side diagnostics events persist to localStorage so
    /// a page reload keeps the prior timeline. Default true.
    /// </summary>
    public bool PersistBrowserTimeline { get => persistBrowserTimeline; set => persistBrowserTimeline = value; }

    /// <summary>Gets build identity metadata stamped on captured activities.</summary>
    public BelemetryReleaseOptions Release { get; } = new();

    /// <summary>Gets argument and exception-object snapshot depth, count, and budget.</summary>
    public BelemetrySnapshotOptions Snapshots { get; } = new();

    /// <summary>Backing store for <see cref="MaxEvents"/>.</summary>
    private int maxEvents = 300;
    /// <summary>Backing store for <see cref="MaxFailureEvents"/>.</summary>
    private int maxFailureEvents = 50;
    /// <summary>Backing store for <see cref="MaxMemoryBytes"/>.</summary>
    private int maxMemoryBytes = 1_048_576;
    /// <summary>Backing store for <see cref="Categories"/>.</summary>
    private BelemetryDiagnosticCategories categories = BelemetryDiagnosticCategories.All;
    /// <summary>Backing store for <see cref="MinimumLogLevel"/>.</summary>
    private LogLevel minimumLogLevel = LogLevel.Warning;
    /// <summary>Backing store for <see cref="IncludeSuccessfulActivity"/>.</summary>
    private bool includeSuccessfulActivity = true;
    /// <summary>Backing store for <see cref="IncludeLogMessages"/>.</summary>
    private bool includeLogMessages = false;
    /// <summary>Backing store for <see cref="IncludeExceptionMessages"/>.</summary>
    private bool includeExceptionMessages = true;
    /// <summary>Backing store for <see cref="AutoCaptureTriggers"/>.</summary>
    private BelemetryDiagnosticTriggers autoCaptureTriggers =
        BelemetryDiagnosticTriggers.Default;
    /// <summary>Backing store for <see cref="PostTriggerWindow"/>.</summary>
    private TimeSpan postTriggerWindow = TimeSpan.FromSeconds(2);
    /// <summary>Backing store for <see cref="AutoCaptureCooldown"/>.</summary>
    private TimeSpan autoCaptureCooldown = TimeSpan.FromMinutes(10);
    /// <summary>Backing store for <see cref="MaxPendingCaptures"/>.</summary>
    private int maxPendingCaptures = 3;
    /// <summary>Backing store for <see cref="CaptureRetention"/>.</summary>
    private TimeSpan captureRetention = TimeSpan.FromMinutes(30);
    /// <summary>Backing store for <see cref="MaxBundleBytes"/>.</summary>
    private int maxBundleBytes = 4_194_304;
    /// <summary>Backing store for <see cref="MaxExceptionGroups"/>.</summary>
    private int maxExceptionGroups = 50;
    /// <summary>Backing store for <see cref="GroupAcrossReleases"/>.</summary>
    private bool groupAcrossReleases = true;
    /// <summary>Backing store for <see cref="ComponentRenderStatistics"/>.</summary>
    private bool componentRenderStatistics = false;
    /// <summary>Backing store for <see cref="CreateFrameworkActivities"/>.</summary>
    private bool? createFrameworkActivities;
    /// <summary>Backing store for <see cref="BrowserMaxEvents"/>.</summary>
    private int browserMaxEvents = 200;
    /// <summary>Backing store for <see cref="PersistBrowserTimeline"/>.</summary>
    private bool persistBrowserTimeline = true;
}
