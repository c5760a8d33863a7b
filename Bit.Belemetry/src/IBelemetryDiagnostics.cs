/*
 * The diagnostics contract: an on-demand capture with optional settings, read-only views of
 * recorded events and exception groups, the list of pending captures, and downloading a capture.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bit.Belemetry;

public interface IBelemetryDiagnostics
{
    bool IsEnabled { get; }

    /// <summary>
    /// Callable with no arguments, because options default to null and the token to none.
    /// </summary>
    ValueTask<BelemetryDiagnosticCapture> CaptureAsync(BelemetryDiagnosticCaptureOptions? options = null, CancellationToken cancellationToken = default);

    IReadOnlyList<BelemetryDiagnosticEvent> GetEvents();

    IReadOnlyList<BelemetryExceptionGroup> GetExceptionGroups();

    IReadOnlyList<BelemetryDiagnosticCapture> PendingCaptures { get; }

    ValueTask<bool> DownloadAsync(BelemetryDiagnosticCapture capture, CancellationToken cancellationToken = default);
}
