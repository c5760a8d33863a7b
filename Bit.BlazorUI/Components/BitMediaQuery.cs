/*
 * Renders no markup. After a render it registers a media query with the browser script, and the
 * script reports matches back through OnMatchChange, which updates IsMatched and raises OnChange.
 * DisposeAsync unregisters the query under the same _Id and releases the .NET reference.
 */
namespace Bit.BlazorUI;

/// <summary>Tells (OnChange) whether the window matches a screen query, through the browser's matchMedia.</summary>
public class BitMediaQuery : BitComponentBase
{
    private DotNetObjectReference<BitMediaQuery>? _dotnetObj;
    private string? _setupQuery;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>Renders no wrapper element (the component renders nothing of its own either way).</summary>
    [Parameter] public bool NoWrapper { get; set; }
    [Parameter] public EventCallback<bool> OnChange { get; set; }
    [Parameter] public string? Query { get; set; }
    [Parameter] public BitScreenQuery? ScreenQuery { get; set; }

    /// <summary>Whether the query matched at the last report.</summary>
    public bool IsMatched { get; private set; }

    internal static string? ToMediaQuery(BitScreenQuery? query) => query switch
    {
        BitScreenQuery.LtSm => "(max-width: 599.98px)",
        BitScreenQuery.LtMd => "(max-width: 1023.98px)",
        _ => null
    };

    /// <summary>
    /// A raw Query wins over ScreenQuery. A ScreenQuery other than LtSm or LtMd maps to null, and
    /// then nothing is set up.
    /// </summary>
    private string? TheQuery => Query ?? ToMediaQuery(ScreenQuery);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // _setupQuery holds the query last sent to the browser, so renders with an unchanged query
        // skip the call. A changed query calls setup again with the same _Id.
        if (TheQuery is not { } query || query == _setupQuery) return;

        _setupQuery = query;
        // The reference is created once and reused for every setup, so there is a single one to
        // release on dispose.
        _dotnetObj ??= DotNetObjectReference.Create(this);
        await JSRuntime.InvokeVoid("BitBlazorUI.MediaQuery.setup", _Id, query, _dotnetObj);
    }

    /// <summary>
    /// The name given here is the one the browser script calls; renaming the method does not change
    /// it.
    /// </summary>
    [JSInvokable("OnMatchChange")]
    public async Task OnMatchChange(bool matched)
    {
        IsMatched = matched;
        await OnChange.InvokeAsync(matched);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) { }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        if (_dotnetObj is not null)
        {
            try
            {
                await JSRuntime.InvokeVoid("BitBlazorUI.MediaQuery.dispose", _Id);
            }
            catch (JSDisconnectedException) { }
            _dotnetObj.Dispose();
        }
        await base.DisposeAsync(disposing);
    }
}
