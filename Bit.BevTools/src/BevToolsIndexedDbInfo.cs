namespace Bit.BevTools;

/// <summary>
/// Version is a long because IndexedDB versions can exceed int range.
/// </summary>
public sealed class BevToolsIndexedDbInfo
{
    /// <summary>
    /// Database name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// IndexedDB version.
    /// </summary>
    public long Version { get; set; }
}
