using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Bit.Bmotion;

/// <summary>
/// Animates its content: from <see cref="Initial"/> to <see cref="Animate"/> once shown, and to
/// <see cref="WhileInView"/> while it is scrolled into view. The browser runs the animation with
/// CSS transitions (keyframes through the Web Animations API) and an IntersectionObserver.
/// </summary>
public class Bmotion : ComponentBase, IAsyncDisposable
{
    private ElementReference _element;
    private IJSObjectReference? _module;
    private IJSObjectReference? _handle;
    private BmotionTarget? _animated;
    private bool _disposed;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [CascadingParameter] private BmotionConfig? Config { get; set; }

    /// <summary>The look before the element appears.</summary>
    [Parameter] public BmotionTarget? Initial { get; set; }

    /// <summary>The look the element animates to as soon as it is shown, and whenever this changes.</summary>
    [Parameter] public BmotionTarget? Animate { get; set; }

    /// <summary>The look the element animates to while it is in view.</summary>
    [Parameter] public BmotionTarget? WhileInView { get; set; }

    /// <summary>Plays <see cref="WhileInView"/> only the first time the element comes into view.</summary>
    [Parameter] public bool Once { get; set; }

    [Parameter] public BmotionTransition? Transition { get; set; }

    [Parameter] public string? Class { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", string.IsNullOrEmpty(Class) ? "bmotion" : "bmotion " + Class);
        builder.AddAttribute(2, "style", Initial?.ToStyle());
        builder.AddElementReferenceCapture(3, r => _element = r);
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Bit.Bmotion/bit-bmotion.js");
                if (_disposed) return;
                _animated = Animate;
                _handle = await _module.InvokeAsync<IJSObjectReference>("start", _element, new
                {
                    initial = Initial?.ToJs(),
                    animate = Animate?.ToJs(),
                    whileInView = WhileInView?.ToJs(),
                    once = Once,
                    transition = (Transition ?? new BmotionTransition()).ToJs(),
                    reducedMotion = Config?.ReducedMotion ?? BitBmotion.Options.ReducedMotion,
                });
            }
            else if (_handle is not null && Animate is { } animate && animate != _animated)
            {
                _animated = animate;
                await _handle.InvokeVoidAsync("animate", animate.ToJs(), (Transition ?? new BmotionTransition()).ToJs());
            }
        }
        catch (Exception e) when (e is JSDisconnectedException or ObjectDisposedException or TaskCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        try
        {
            if (_handle is not null)
            {
                await _handle.InvokeVoidAsync("dispose");
                await _handle.DisposeAsync();
            }
            if (_module is not null) await _module.DisposeAsync();
        }
        catch (Exception e) when (e is JSDisconnectedException or ObjectDisposedException or TaskCanceledException or JSException)
        {
        }
    }
}
