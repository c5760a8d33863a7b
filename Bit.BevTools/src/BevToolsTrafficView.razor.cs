namespace Bit.BevTools;

/// <summary>
/// Companion view of the Network tab for WebSockets (Blazor Server's circuit included) and
/// the render batches that cross them. Only aggregates are kept browser-side; these numbers
/// tell what the stream costs and whether render batches are large, frequent or arriving
/// before anything processed them.
/// </summary>
public partial class BevToolsTrafficView : BevToolsTab
{
    // Batches this size and up are worth a look: they are what makes a circuit heavy.
    internal const long LargeBatch = 128 * 1024;

    private IReadOnlyList<BevToolsSocketStats> _sockets = [];

    /// <summary>
    /// Open sockets sort before closed ones, and within each group the busiest (sent plus received
    /// bytes) comes first. The list is rebuilt on every parameter set so it follows the latest
    /// browser report.
    /// </summary>
    protected override void OnParametersSet()
        => _sockets = [.. Session.Browser.Sockets
            .OrderBy(s => s.IsClosed)
            .ThenByDescending(s => s.Received.Bytes + s.Sent.Bytes)];

    private void ShowHttp()
    {
        // Clearing the query value returns the Network tab to its HTTP view; Touch and RefreshView
        // then make the host re-render with that change.
        Ui.SetQuery("network-view", null);
        Ui.Touch();
        Host.RefreshView();
    }

    private static string KindLabel(string kind) => kind switch
    {
        "blazor-circuit" => "Blazor circuit",
        "signalr" => "SignalR hub",
        _ => "WebSocket",
    };

    /// <summary>
    /// The browser reports times as Unix milliseconds in a double; the fraction is cut off before
    /// conversion.
    /// </summary>
    private static string Ago(double unixMs)
        => BevToolsFmt.Ago(DateTimeOffset.FromUnixTimeMilliseconds((long)unixMs));
}
