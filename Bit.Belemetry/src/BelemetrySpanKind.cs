/*
 * Span kind, with Unspecified at zero ahead of the five named kinds.
 */
namespace Bit.Belemetry;

public enum BelemetrySpanKind
{
    Unspecified,
    Internal,
    Server,
    Client,
    Producer,
    Consumer
}
