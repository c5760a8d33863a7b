using System;

namespace Bit.Belemetry;

/// <summary>
/// Configures browser error capture.
/// </summary>
public sealed class BelemetryErrorOptions
{
    /// <summary>Gets whether uncaught exceptions are captured as error records.</summary>
    public bool CaptureUnhandledExceptions { get; set; } = true;

    /// <summary>
    /// Gets the window during which an identical error fingerprint is deduplicated.
    /// </summary>
    public TimeSpan DuplicateWindow { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Gets the maximum error captures retained per minute.</summary>
    public int MaxPerMinute { get; set; } = 100;
}
