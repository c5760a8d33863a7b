namespace Bit.BevTools;

/// <summary>One reachability finding about a batch of retained disposed components.</summary>
public sealed record BevToolsRetentionCause(string Holder, string Detail, string Suggestion)
{
    /// <summary>Gets whether this finding is a bounded summary.</summary>
    public bool Bounded { get; init; }
}
