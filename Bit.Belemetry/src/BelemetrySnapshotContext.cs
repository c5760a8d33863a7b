using System;

namespace Bit.Belemetry;

/// <summary>
/// Context for a capture in flight.
/// </summary>
public sealed class BelemetrySnapshotContext
{
    /// <summary>
    /// Why the capture is being produced. Null when not supplied.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// True when the capture serves a report rather than automated telemetry.
    /// </summary>
    public bool ForCapture { get; init; }

    /// <summary>
    /// The exception behind the capture. Null for a non-exception capture.
    /// </summary>
    public BelemetryDiagnosticException? Exception { get; init; }

    /// <summary>
    /// The current route. Null when not in effect.
    /// </summary>
    public string? Route { get; init; }
}
