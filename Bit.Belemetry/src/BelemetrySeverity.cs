namespace Bit.Belemetry;

/// <summary>
/// Spaced values (1, 5, 9, 13, 17, 21) follow OpenTelemetry severity numbers.
/// </summary>
public enum BelemetrySeverity
{
    Unspecified = 0,
    Trace = 1,
    Debug = 5,
    Info = 9,
    Warn = 13,
    Error = 17,
    Fatal = 21,
    /// <summary>
    /// Above every OpenTelemetry severity number, so a minimum of Off lets no record through.
    /// </summary>
    Off = 25
}
