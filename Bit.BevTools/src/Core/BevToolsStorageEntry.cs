namespace Bit.BevTools;

/// <summary>One key of the browser's local or session storage.</summary>
public sealed record BevToolsStorageEntry(string Key, string Preview, bool Redacted, int Size);
