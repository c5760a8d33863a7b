/*
 * A flag set of conditions that can trigger a diagnostic capture; members combine bitwise.
 */
namespace Bit.Belemetry;

[Flags]
public enum BelemetryDiagnosticTriggers
{
    None = 0,
    UnhandledExceptions = 1 << 0,
    ErrorBoundary = 1 << 1,
    BrowserErrors = 1 << 2,
    CircuitFailures = 1 << 3,
    AllExceptions = 1 << 4,
    Critical = 1 << 5,
    /// <summary>
    /// Sets bits 0, 3 and 5, so Default equals 1 + 8 + 32 = 41.
    /// </summary>
    Default = UnhandledExceptions | CircuitFailures | Critical
}
