namespace Bit.BlazorUI;

/// <summary>
/// Watches Escape inside an element for a component that closes on Escape: elements marked
/// <c>data-bit-esc="claim"</c> inside it take Escape for themselves. For each Escape the script tells the
/// component (its <c>OnEscapeVerdict(bool foreign)</c>, which hands the verdict to <see cref="SetVerdict"/>)
/// whether such an inner claimant took it; the component's own key handler then asks <see cref="TakeForeign"/>.
/// </summary>
public sealed class BitEscapeClaimWatch<T>(IJSRuntime js, T component) : IAsyncDisposable where T : class
{
    private readonly string _id = $"bit-esc-{Guid.NewGuid():N}";
    private DotNetObjectReference<T>? _dotnetObj;
    private bool _foreign;

    public async ValueTask WatchAsync(ElementReference element)
    {
        _dotnetObj ??= DotNetObjectReference.Create(component);
        await js.InvokeVoid("BitBlazorUI.EscapeClaim.watch", _id, element, _dotnetObj);
    }

    public void SetVerdict(bool foreign) => _foreign = foreign;

    /// <summary>Whether the last Escape was taken by an inner claimant; the verdict is used up.</summary>
    public bool TakeForeign()
    {
        var foreign = _foreign;
        _foreign = false;
        return foreign;
    }

    public async ValueTask DisposeAsync()
    {
        if (_dotnetObj is null) return;

        try
        {
            await js.InvokeVoid("BitBlazorUI.EscapeClaim.unwatch", _id);
        }
        catch (JSDisconnectedException) { }
        _dotnetObj.Dispose();
        _dotnetObj = null;
    }
}
