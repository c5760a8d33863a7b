/*
 * Names how a diagnostic operation ended: unknown, succeeded, failed, or was cancelled.
 */
namespace Bit.Belemetry;

public enum BelemetryDiagnosticOutcome
{
    Unknown,
    Success,
    Failure,
    Cancelled
}
