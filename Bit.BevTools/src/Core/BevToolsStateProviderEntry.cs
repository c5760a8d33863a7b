namespace Bit.BevTools;

/// <summary>One state provider and the changes recorded of it.</summary>
public sealed class BevToolsStateProviderEntry
{
    public required IBevToolsStateProvider Provider { get; init; }

    public string Name => Provider.Name;

    public string? Description => Provider.Description;

    /// <summary>Where the provider came from: an extension, or found in the app's services.</summary>
    public string Origin { get; init; } = "";

    public List<BevToolsStateChangeRecord> Changes { get; } = [];

    public int ChangeCount { get; set; }

    public DateTimeOffset? LastChangedAt { get; set; }

    /// <summary>Why the provider could not be read, when it failed.</summary>
    public string? Error { get; set; }
}
