namespace Bit.BevTools;

/// <summary>A finding of the disposed-component leak detector: disposed Razor components of one type that are still alive.</summary>
/// <remarks>Holds the count, the oldest disposal, the full collection count, the reachability causes that explain why they survive, the instance ids, and a summary of their descendants.</remarks>
public sealed record BevToolsRetainedComponents(string TypeName, string DisplayName, int Count, DateTimeOffset OldestDisposal, int FullCollections, IReadOnlyList<BevToolsRetentionCause> Causes, IReadOnlyList<long> InstanceIds)
{
    /// <summary>Gets the count of components attached under any of these components.</summary>
    public int DescendantCount { get; init; }

    /// <summary>Gets the distinct types among the <see cref="DescendantCount"/> descendants. Empty when there are no descendants.</summary>
    public IReadOnlyList<BevToolsRetainedTypeCount> Descendants { get; init; } = Array.Empty<BevToolsRetainedTypeCount>();
}
