using Microsoft.JSInterop;

namespace Bit.Butil;

/// <summary>
/// The browser's session history (window.history).
/// </summary>
public class History(IJSRuntime js)
{
    /// <summary>
    /// Changes the address of the current entry without navigating.
    /// </summary>
    public ValueTask ReplaceState(object? state, string? url = null) => ButilModule.InvokeVoid(js, "historyReplaceState", state, url);
}
