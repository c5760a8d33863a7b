namespace Bit.Belemetry;

/// <summary>One recorded occurrence of an exception.</summary>
public sealed record BelemetryExceptionOccurrence(long? Sequence, DateTimeOffset Time, string? Release, string? TraceId, string? Route, string? ComponentType, string? Message, string? Origin);
