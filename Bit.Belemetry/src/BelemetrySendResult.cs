namespace Bit.Belemetry;

/// <summary>
/// The outcome of sending a request. It also holds the request still to be sent and how many
/// items were delivered and how many were rejected for good.
/// </summary>
internal readonly record struct BelemetrySendResult(BelemetrySendOutcome Outcome, BelemetryHttpRequest Remaining, int Delivered, int Rejected);
