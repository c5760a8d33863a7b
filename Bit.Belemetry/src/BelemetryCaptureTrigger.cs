namespace Bit.Belemetry;

/// <summary>What caused a capture to start.</summary>
public sealed record BelemetryCaptureTrigger(
    BelemetryCaptureTriggerKind Kind,
    string Reason,
    long? EventSequence = null,
    string? Fingerprint = null);
