namespace Bit.BevTools;

/// <summary>Persistent, URL-backed view parameters for the Network panel: grouping, the selected endpoint, and the sort state of the requests and endpoints tables.</summary>
internal sealed class BevToolsNetworkView
{
    public bool ByEndpoint { get; set; }

    public string? Endpoint { get; set; }

    /// <summary>
    /// Requests start sorted by time and endpoints by request count, each with the flag false.
    /// </summary>
    public BevToolsSortState Requests { get; } = new("time", false);

    public BevToolsSortState Endpoints { get; } = new("requests", false);
}
