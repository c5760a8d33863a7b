namespace Bit.BevTools;

/// <summary>Persistent, URL-backed view parameters for the Logs panel.</summary>
internal sealed class BevToolsLogsView
{
    /// <summary>
    /// Set from the page URL so the panel's grouping and filter survive a reload.
    /// </summary>
    public bool ByCategory { get; set; }

    public bool ByCommand { get; set; }

    public string? Command { get; set; }
}
