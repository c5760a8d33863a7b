/*
 * Renders a button, or an anchor when Href is set, holding a spinner or an icon plus the child
 * content. A click passes the Disabled and loading checks and then raises OnClick. With
 * AutoLoading, _autoLoading stays true while the handler runs, which drives the spinner, the
 * loading class, aria-busy and disabled. All class names are derived from parameters each time the
 * builder is read.
 */
namespace Bit.BlazorUI;

/// <summary>A button (or a link looking like one when Href is given) with an optional icon and loading state.</summary>
public class BitButton : BitComponentBase
{
    /// <summary>
    /// Set only for the length of one AutoLoading click handler; the finally block clears it.
    /// </summary>
    private bool _autoLoading;

    [Parameter] public bool AutoLoading { get; set; }
    [Parameter] public BitButtonType? ButtonType { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitButtonClassStyles? Classes { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public bool Draggable { get; set; }
    [Parameter] public bool FixedColor { get; set; }
    [Parameter] public bool Float { get; set; }
    [Parameter] public string? FloatOffset { get; set; }
    [Parameter] public BitPosition? FloatPosition { get; set; }
    [Parameter] public bool FullWidth { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public bool IconOnly { get; set; }
    [Parameter] public BitPlacement? IconPlacement { get; set; }
    [Parameter] public bool Loading { get; set; }
    [Parameter] public string? LoadingLabel { get; set; }
    /// <summary>Raised on a click; the value is always true (the button was pressed).</summary>
    [Parameter] public EventCallback<bool> OnClick { get; set; }
    [Parameter] public bool NoWrap { get; set; }
    [Parameter] public BitLinkRels? Rel { get; set; }
    [Parameter] public bool Rounded { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitButtonClassStyles? Styles { get; set; }
    [Parameter] public string? Target { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public BitVariant? Variant { get; set; }

    private bool IsLoading => Loading || _autoLoading;

    protected override string RootElementClass => "bit-btn";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => $"bit-btn-{Lower(Variant ?? BitVariant.Fill)}")
                    .Register(() => $"bit-clr-{Lower(Color ?? BitColor.Primary)}")
                    .Register(() => Size is { } s ? $"bit-btn-{Lower(s)}" : null)
                    .Register(() => Join(IconOnly || (ChildContent is null && IconName.HasValue(true)) ? "bit-btn-ico" : null,
                                         Rounded ? "bit-btn-rnd" : null, FullWidth ? "bit-btn-ful" : null, FixedColor ? "bit-btn-fxc" : null, NoWrap ? "bit-btn-nwr" : null,
                                         Float ? $"bit-btn-flt bit-btn-flt-{Lower(FloatPosition ?? BitPosition.BottomEnd)}" : null,
                                         IsLoading ? "bit-btn-ldg" : null));
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root)
                    .Register(() => Float && FloatOffset.HasValue(true) ? $"--bit-btn-flt-off:{FloatOffset}" : null);
    }

    /// <summary>Moves the focus to the button.</summary>
    public ValueTask FocusAsync() => RootElement.FocusAsync();

    private async Task HandleOnClick()
    {
        // This check blocks repeat clicks while a handler is still loading, and it covers anchors,
        // which the disabled attribute does not.
        if (Disabled || IsLoading) return;

        // The flag is set before the await. The render that follows the handler's first yield
        // therefore already shows the spinner.
        if (AutoLoading) _autoLoading = true;
        try
        {
            await OnClick.InvokeAsync(true);
        }
        finally
        {
            // Clearing the flag in finally keeps a throwing handler from leaving the button stuck
            // in loading.
            _autoLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var isAnchor = Href.HasValue(true);
        OpenRoot(builder, isAnchor ? "a" : "button");
        if (isAnchor)
        {
            // A disabled anchor drops its href so it cannot navigate, and marks itself with
            // aria-disabled.
            if (Disabled is false) builder.AddAttribute(8, "href", Href);
            builder.AddAttribute(9, "target", Target);
            builder.AddAttribute(10, "rel", BitLink.RelValue(Rel, Target));
            builder.AddAttribute(11, "aria-disabled", Disabled ? "true" : null);
        }
        else
        {
            // ButtonType defaults to Button, so the attribute is "button"; Submit gives "submit".
            builder.AddAttribute(12, "type", (ButtonType ?? BitButtonType.Button).ToString().ToLowerInvariant());
            builder.AddAttribute(13, "disabled", Disabled || IsLoading);
        }
        builder.AddAttribute(14, "title", Title);
        builder.AddAttribute(15, "tabindex", TabIndex);
        builder.AddAttribute(16, "draggable", Draggable ? "true" : null);
        builder.AddAttribute(17, "aria-busy", IsLoading ? "true" : null);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create(this, HandleOnClick));
        // The captured reference is what FocusAsync uses.
        builder.AddElementReferenceCapture(19, e => RootElement = e);

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", Join("bit-btn-cnt", Classes?.Container, IconPlacement == BitPlacement.End ? "bit-btn-end" : null));
        builder.AddAttribute(22, "style", Styles?.Container);
        // While loading, the spinner takes the icon's place.
        if (IsLoading)
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", Join("bit-spn", Classes?.Spinner));
            builder.AddAttribute(25, "role", "progressbar");
            builder.AddAttribute(26, "aria-label", LoadingLabel);
            builder.CloseElement();
        }
        else if (IconName.HasValue(true) || Classes?.Icon is not null)
        {
            builder.OpenElement(27, "i");
            builder.AddAttribute(28, "class", Join("bit-btn-icn", IconName.HasValue(true) ? $"bit-icon bit-icon--{IconName}" : null, Classes?.Icon));
            builder.AddAttribute(29, "style", Styles?.Icon);
            builder.AddAttribute(30, "aria-hidden", "true");
            builder.CloseElement();
        }
        if (ChildContent is not null)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", Join("bit-btn-txt", Classes?.Primary));
            builder.AddContent(33, ChildContent);
            builder.CloseElement();
        }
        // These two closes end the container span and then the root element.
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// Holds per-part values; the render reads Root, Icon, Container, Primary and Spinner.
/// </summary>
public class BitButtonClassStyles
{
    public string? Root { get; set; }
    public string? Icon { get; set; }
    public string? Container { get; set; }
    public string? Primary { get; set; }
    public string? Secondary { get; set; }
    public string? HiddenContent { get; set; }
    public string? LoadingContainer { get; set; }
    public string? Spinner { get; set; }
    public string? LoadingLabel { get; set; }
}
