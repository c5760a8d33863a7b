namespace Bit.BevTools;

/// <summary>
/// A live state surface shown in DevTools: any source of named application state.
/// </summary>
public interface IBevToolsStateProvider
{
    /// <summary>The stable, human-readable name shown as the provider's section header.</summary>
    string Name { get; }

    /// <summary>
    /// An optional one-line description of what this provider covers.
    /// Returning null hides the subtitle.
    /// </summary>
    string? Description => null;

    /// <summary>
    /// Returns the provider's current state — any JSON-serializable shape your panel wants to
    /// display.
    /// </summary>
    object? GetSnapshot();

    /// <summary>Raised when the state may have changed, so the panel can refresh immediately.</summary>
    event Action<BevToolsStateChangeInfo>? Changed;
}
