/*
 * Renders a button whose Template content toggles a callout holding Body. ToggleAsync is the only
 * place IsOpen changes. It flips the flag, reports it through IsOpenChanged, then raises OnOpen or
 * OnDismiss to match the new state. DismissAsync wraps it so that Escape on the root and clicks on
 * the overlay only ever close the menu. The button's aria-controls and the callout's id are both
 * built from _Id, which links them.
 */
namespace Bit.BlazorUI;

/// <summary>A button (Template) that opens a callout (Body); Escape and a click outside close it.</summary>
public class BitDropMenu : BitComponentBase
{
    [Parameter] public RenderFragment? Body { get; set; }
    [Parameter] public BitDropMenuClassStyles? Classes { get; set; }
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
    /// <summary>Renders the body only while open.</summary>
    [Parameter] public bool LazyRender { get; set; }
    [Parameter] public string? MaxWidth { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }
    [Parameter] public EventCallback OnOpen { get; set; }
    /// <summary>Shows the callout as a bottom sheet on small screens.</summary>
    [Parameter] public bool Responsive { get; set; }
    [Parameter] public RenderFragment? Template { get; set; }
    [Parameter] public bool Transparent { get; set; }
    [Parameter] public string? Width { get; set; }

    protected override string RootElementClass => "bit-drm";

    protected override void RegisterCssClasses()
    {
        // The lambda is re-evaluated, so the open, transparent and responsive classes follow the
        // current parameters on each render.
        ClassBuilder.Register(() => Join(IsOpen ? "bit-drm-opn" : null, Transparent ? "bit-drm-trn" : null, Responsive ? "bit-drm-rsp" : null));
    }

    /// <summary>
    /// Both the button and the dismiss paths end here, so a disabled menu can neither open nor
    /// close.
    /// </summary>
    private async Task ToggleAsync()
    {
        if (Disabled) return;

        IsOpen = !IsOpen;
        await IsOpenChanged.InvokeAsync(IsOpen);
        // The event is chosen after the flip: opening raises OnOpen and closing raises OnDismiss.
        await (IsOpen ? OnOpen : OnDismiss).InvokeAsync();
    }

    private async Task DismissAsync()
    {
        // The IsOpen check makes a dismiss on a closed menu do nothing, instead of reopening it.
        if (IsOpen) await ToggleAsync();
    }

    private async Task HandleOnKeyDown(KeyboardEventArgs e)
    {
        if (e.IsPlainEscape()) await DismissAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        // The handler sits on the root, so key presses that bubble up from the button or from
        // inside the callout reach it.
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", Join("bit-drm-btn", Classes?.Button));
        builder.AddAttribute(12, "aria-haspopup", "dialog");
        builder.AddAttribute(13, "aria-expanded", IsOpen ? "true" : "false");
        builder.AddAttribute(14, "aria-controls", $"{_Id}-callout");
        builder.AddAttribute(15, "aria-label", AriaLabel);
        builder.AddAttribute(16, "disabled", Disabled);
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create(this, ToggleAsync));
        builder.AddContent(18, Template);
        builder.CloseElement();
        // The overlay exists only while open; a click on it dismisses the menu.
        if (IsOpen)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "bit-drm-ovl");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create(this, DismissAsync));
            builder.CloseElement();
        }
        // With LazyRender off, the callout stays in the tree while closed, marked hidden below.
        // Body then stays rendered instead of being torn down and rebuilt on each open.
        if (IsOpen || LazyRender is false)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "id", $"{_Id}-callout");
            builder.AddAttribute(24, "role", "dialog");
            builder.AddAttribute(25, "aria-label", AriaLabel);
            builder.AddAttribute(26, "class", Join("bit-drm-cal", Classes?.Callout));
            // Width and MaxWidth are written into the inline style only when set, so with neither
            // the callout has no inline size.
            builder.AddAttribute(27, "style", Join(Width.HasValue(true) ? $"width:{Width};" : null, MaxWidth.HasValue(true) ? $"max-width:{MaxWidth};" : null));
            if (IsOpen is false) builder.AddAttribute(28, "hidden", true);
            builder.AddContent(29, Body);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class BitDropMenuClassStyles
{
    public string? Button { get; set; }
    public string? Callout { get; set; }
}
