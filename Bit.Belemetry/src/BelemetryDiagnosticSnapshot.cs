namespace Bit.Belemetry;

/// <summary>
/// One snapshot provider's sanitized key/value state, with how much of it was redacted, cut or left
/// out.
/// </summary>
public sealed record BelemetryDiagnosticSnapshot
{
    public required string Name { get; init; }
    public string? Label { get; init; }
    public BelemetrySnapshotStatus Status { get; init; }
    public DateTimeOffset Time { get; init; }
    public int Redactions { get; init; }
    public int Truncations { get; init; }
    public int Omissions { get; init; }
    public string? Error { get; init; }
    public IReadOnlyDictionary<string, object?>? Data { get; init; }

    public BelemetryDiagnosticSnapshot WithStatus(BelemetrySnapshotStatus status) => this with { Status = status };
}
