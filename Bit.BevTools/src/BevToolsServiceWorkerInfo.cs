namespace Bit.BevTools;

/// <summary>Service worker registration state shown in BevTools.</summary>
public sealed class BevToolsServiceWorkerInfo
{
    /// <summary>Gets or sets the full service worker scope URL.</summary>
    public string Scope { get; set; } = "";

    /// <summary>Gets or sets the active service worker script URL.</summary>
    public string? Active { get; set; }

    /// <summary>Gets or sets the active service worker lifecycle state text.</summary>
    public string? ActiveState { get; set; }

    /// <summary>Gets or sets the waiting service worker script URL.</summary>
    public string? Waiting { get; set; }

    /// <summary>Gets or sets the installing service worker script URL.</summary>
    public string? Installing { get; set; }
}
