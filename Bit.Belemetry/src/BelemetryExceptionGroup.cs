namespace Bit.Belemetry;

/// <summary>
/// Occurrences of one exception fingerprint: how often, when, in which releases, and the latest few.
/// </summary>
public sealed class BelemetryExceptionGroup
{
    public required string Fingerprint { get; init; }
    /// <summary>"1" for the built-in fingerprint, "custom" when a classifier supplied it.</summary>
    public string FingerprintVersion { get; init; } = "1";
    public required string ExceptionType { get; init; }
    public string? MessageTemplate { get; init; }
    /// <summary>The first application frame, the place the group is anchored to.</summary>
    public string? Anchor { get; init; }
    public string? Classification { get; init; }
    public int Count { get; init; }
    public DateTimeOffset FirstSeen { get; init; }
    public DateTimeOffset LastSeen { get; init; }
    public IReadOnlyList<string> Releases { get; init; } = [];
    public IReadOnlyList<BelemetryExceptionOccurrence> Occurrences { get; init; } = [];
}
