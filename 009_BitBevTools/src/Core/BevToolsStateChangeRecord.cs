namespace Bit.BevTools;

/// <summary>One change of a state provider's state.</summary>
public sealed class BevToolsStateChangeRecord
{
    public long Id { get; init; }

    public DateTimeOffset At { get; init; }

    public string Action { get; init; } = "";

    public string? Detail { get; init; }

    public object? Snapshot { get; init; }

    public IReadOnlyList<string> Changes { get; init; } = [];

    /// <summary>Handed to the provider's restorer to go back to this state; null when it cannot.</summary>
    public string? RestoreToken { get; init; }

    public long? TriggerEventId { get; init; }

    public long TimelineEventId { get; set; }
}
