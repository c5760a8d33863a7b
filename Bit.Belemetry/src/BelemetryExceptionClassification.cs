namespace Bit.Belemetry;

/// <summary>
/// What a classifier decided about one exception: drop it, group it under its own fingerprint,
/// give it a category, or mark it critical.
/// </summary>
public sealed class BelemetryExceptionClassification
{
    public bool Ignore { get; init; }
    public string? Fingerprint { get; init; }
    public string? Category { get; init; }
    public bool Critical { get; init; }
}
