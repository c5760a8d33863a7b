namespace Bit.BevTools;

/// <summary>One change of a state provider's state.</summary>
public sealed class BevToolsStateChangeRecord
{
    public long Id { get; init; }

    public DateTimeOffset At { get; init; }

    public string Action { get; init; } = "";

    public string? Detail { get; init; }

    /// <summary>The provider's state after the change, flattened: member path → value as shown.</summary>
    public IReadOnlyDictionary<string, string> Snapshot { get; init; } = new Dictionary<string, string>();

    /// <summary>What differs from the state before, member by member.</summary>
    public IReadOnlyList<BevToolsStateDiff> Changes { get; init; } = [];

    /// <summary>Handed to the provider's restorer to go back to this state; null when it cannot.</summary>
    public string? RestoreToken { get; init; }

    public long? TriggerEventId { get; init; }

    public long TimelineEventId { get; set; }
}

/// <summary>One member of a state that changed: "added", "removed" or "changed", with the values as shown.</summary>
public sealed record BevToolsStateDiff(string Path, string Kind, string? Before, string? After);
