namespace Bit.BevTools;

/// <summary>One distinct type among the <see cref="BevToolsRetainedComponents.Descendants"/> of a retained component.</summary>
public sealed record BevToolsRetainedTypeCount(string DisplayName, int Count);
