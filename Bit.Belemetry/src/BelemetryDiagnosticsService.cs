using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// The diagnostics of one session (a circuit on the server, the app elsewhere): it owns the
/// session's recorder in the hub, answers the timeline queries and builds captures.
/// </summary>
internal sealed class BelemetryDiagnosticsService : IBelemetryDiagnostics, IDisposable
{
    private readonly BelemetryDiagnosticHub _hub;
    private readonly object _lock = new();
    private BelemetryDiagnosticRecorder? _recorder;
    private SynchronizationContext? _context;

    public BelemetryDiagnosticsService(BelemetryPipeline pipeline, BelemetryJsBridge bridge, IServiceProvider services)
    {
        _hub = pipeline.Diagnostics;
        Bridge = bridge;
        Services = services;
        if (!_hub.Enabled) return;
        Attach();
        Bridge.DiagnosticTriggered += OnBrowserError;
    }

    public BelemetryJsBridge Bridge { get; }

    /// <summary>The services of the session's scope, for scoped providers.</summary>
    public IServiceProvider Services { get; }

    public bool IsDisposed { get; private set; }

    public bool IsEnabled => _hub.Enabled;

    /// <summary>
    /// Takes the session's recorder: the global one outside the server; on the server the one of
    /// the current synchronization context (the circuit's), once code runs on it.
    /// </summary>
    internal BelemetryDiagnosticRecorder? Attach()
    {
        if (!_hub.Enabled || IsDisposed) return null;
        lock (_lock)
        {
            if (_recorder is not null) return _recorder;
            if (_hub.Global is { } global) return _recorder = global;
            if (SynchronizationContext.Current is not { } context) return null;
            _context = context;
            return _recorder = _hub.Acquire(context, this);
        }
    }

    public IReadOnlyList<BelemetryDiagnosticEvent> GetEvents() => Attach()?.Events() ?? [];

    public IReadOnlyList<BelemetryExceptionGroup> GetExceptionGroups() => Attach()?.Groups() ?? [];

    public IReadOnlyList<BelemetryDiagnosticCapture> PendingCaptures => Attach()?.Pending() ?? [];

    public ValueTask<BelemetryDiagnosticCapture> CaptureAsync(BelemetryDiagnosticCaptureOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new();
        var trigger = new BelemetryCaptureTrigger(BelemetryCaptureTriggerKind.Manual, options.Reason ?? "manual");
        return Capture(options, trigger, cancellationToken);
    }

    public ValueTask<BelemetryDiagnosticCapture> CaptureForTriggerAsync(BelemetryDiagnosticCaptureOptions options, BelemetryCaptureTrigger trigger)
        => Capture(options, trigger, CancellationToken.None);

    private ValueTask<BelemetryDiagnosticCapture> Capture(BelemetryDiagnosticCaptureOptions options, BelemetryCaptureTrigger trigger, CancellationToken cancellationToken)
    {
        if (Attach() is not { } recorder)
            return ValueTask.FromResult(BelemetryDiagnosticCapture.Failed(trigger,
                _hub.Enabled ? "No diagnostics are recorded for this session." : "Diagnostics are turned off (BelemetryOptions.Diagnostics.Enabled)."));
        return new BelemetryDiagnosticCaptureBuilder(_hub, recorder, this).BuildAsync(options, trigger, cancellationToken);
    }

    public async ValueTask<bool> DownloadAsync(BelemetryDiagnosticCapture capture, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(capture);
        var bytes = await capture.ExportAsync(cancellationToken);
        return await Bridge.DownloadAsync(capture.SuggestedFileName, bytes, cancellationToken);
    }

    /// <summary>Drops what the session recorded for withdrawn features, pending captures included.</summary>
    internal void Purge(BelemetryFeatures revoked) => _recorder?.Purge(revoked, true);

    /// <summary>
    /// A browser error reported by the page's script starts an automatic capture when the
    /// BrowserErrors trigger is on; the event itself reaches the capture with the browser evidence.
    /// </summary>
    private void OnBrowserError(string type, string message)
    {
        if (!_hub.Options.AutoCaptureTriggers.HasFlag(BelemetryDiagnosticTriggers.BrowserErrors) ||
            Attach() is not { } recorder || !_hub.MayCapture(BelemetryFeatures.Errors)) return;
        var counters = new BelemetrySanitizeCounters();
        var exception = _hub.Factory.FromText(type, message, null, "browser", ref counters);
        _hub.ScheduleAutomaticCapture(recorder, new BelemetryDiagnosticEvent
        {
            Sequence = recorder.NextSequence(),
            TimeUnixNano = BelemetryTime.ToUnixNano(DateTime.UtcNow),
            Category = BelemetryDiagnosticCategories.Exception,
            Name = exception.Type,
            Severity = BelemetrySeverity.Error,
            Outcome = BelemetryDiagnosticOutcome.Failure,
            Source = BelemetryDiagnosticSource.Browser,
            Feature = BelemetryFeatures.Errors,
            Exception = exception,
        }, "browser-error");
    }

    internal static void LogFailure(IServiceProvider services, Exception exception, string message)
    {
        // Suppressed, so the failure report does not itself land in the timeline it failed on.
        using var suppression = BelemetryDiagnosticHub.Suppress();
        try { services.GetService<ILoggerFactory>()?.CreateLogger("Bit.Belemetry.Diagnostics").LogWarning(exception, "{Message}", message); }
        catch { }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (IsDisposed) return;
            IsDisposed = true;
            Bridge.DiagnosticTriggered -= OnBrowserError;
            if (_context is not null && _recorder is not null) _hub.Release(_context, _recorder, this);
            _recorder = null;
        }
    }
}
