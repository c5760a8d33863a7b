namespace Bit.Belemetry;

/// <summary>One statement in the report, labelled by how much it is known to be true.</summary>
public sealed record BelemetryIssueFinding(BelemetryIssueFindingKind Kind, string Text, IReadOnlyList<string>? Evidence = null)
{
    public IReadOnlyList<string> Evidence { get; init; } = Evidence ?? [];
}
