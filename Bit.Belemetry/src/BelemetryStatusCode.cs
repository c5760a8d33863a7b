/*
 * Span status code; Unset is zero, so default(BelemetryStatusCode) is Unset.
 */
namespace Bit.Belemetry;

public enum BelemetryStatusCode
{

    Unset,
    Ok,
    Error
}
