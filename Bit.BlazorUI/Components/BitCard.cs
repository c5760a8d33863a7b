/*
 * Renders a card whose root is a link, a button-like div or a plain div, chosen from Href,
 * Disabled and OnClick. The CSS class list is built from registered lambdas over the appearance
 * parameters. The render pass emits an optional header block, then ChildContent, then an optional
 * footer. Each header part and the footer also take the matching extra class from Classes.
 */
namespace Bit.BlazorUI;

/// <summary>A surface grouping a title, content, actions and a footer; a link or a button when Href/OnClick is given.</summary>
public class BitCard : BitComponentBase
{
    [Parameter] public RenderFragment? Actions { get; set; }
    [Parameter] public BitColorKind? Background { get; set; }
    [Parameter] public BitColorKind? Border { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitCardClassStyles? Classes { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }
    [Parameter] public bool FullHeight { get; set; }
    [Parameter] public bool FullSize { get; set; }
    [Parameter] public bool FullWidth { get; set; }
    [Parameter] public RenderFragment? HeaderTemplate { get; set; }
    [Parameter] public int? HeadingLevel { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public bool NoPadding { get; set; }
    [Parameter] public bool NoShadow { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public bool Outlined { get; set; }
    [Parameter] public BitLinkRels? Rel { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitCardClassStyles? Styles { get; set; }
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public string? Target { get; set; }
    [Parameter] public string? Title { get; set; }

    protected override string RootElementClass => "bit-crd";

    protected override void RegisterCssClasses()
    {
        // FullSize turns on both the full-width and the full-height class. The clickable class is
        // added whenever OnClick has a handler or Href has a value, whether or not the card is
        // disabled.
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => Background is { } b ? $"bit-crd-bg-{Lower(b)}" : null)
                    .Register(() => Border is { } b ? $"bit-crd-bd-{Lower(b)}" : null)
                    .Register(() => Size is { } s ? $"bit-crd-{Lower(s)}" : null)
                    .Register(() => Join(FullWidth || FullSize ? "bit-crd-fwi" : null, FullHeight || FullSize ? "bit-crd-fhe" : null,
                                         NoPadding ? "bit-crd-npd" : null, NoShadow ? "bit-crd-nsd" : null, Outlined ? "bit-crd-otl" : null,
                                         OnClick.HasDelegate || Href.HasValue(true) ? "bit-crd-clk" : null));
    }

    /// <summary>
    /// Of Styles, just Root is applied, on the root element. The part entries of BitCardClassStyles
    /// are only read from Classes.
    /// </summary>
    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    private async Task HandleOnClick(MouseEventArgs e)
    {
        // A disabled card can still render with role button and this handler. The guard drops the
        // click so OnClick never fires while Disabled.
        if (Disabled) return;
        await OnClick.InvokeAsync(e);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Href takes precedence: a non-disabled card with Href becomes an anchor, and OnClick is
        // then not wired at all. A disabled card with Href falls back to a div, so it has no
        // navigable link.
        var isAnchor = Href.HasValue(true) && Disabled is false;
        OpenRoot(builder, isAnchor ? "a" : "div");
        if (isAnchor)
        {
            builder.AddAttribute(8, "href", Href);
            builder.AddAttribute(9, "target", Target);
            // The rel value is computed from both Rel and Target rather than copied from Rel
            // alone.
            builder.AddAttribute(10, "rel", BitLink.RelValue(Rel, Target));
        }
        else if (OnClick.HasDelegate)
        {
            // Only reached when there is no usable Href. The div gets button semantics so
            // assistive technology announces it as clickable.
            builder.AddAttribute(11, "role", "button");
            // TabIndex defaults to "0" so the div-as-button joins the normal tab order. An
            // explicit TabIndex overrides this.
            builder.AddAttribute(12, "tabindex", TabIndex ?? "0");
            builder.AddAttribute(13, "aria-disabled", Disabled ? "true" : null);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnClick));
        }
        // The header wrapper is emitted only if at least one of its four parts is set, so a card
        // with only ChildContent has no empty header div.
        if (HeaderTemplate is not null || Title is not null || Subtitle is not null || Actions is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", Join("bit-crd-hdr", Classes?.Header));
            // HeaderTemplate is rendered before the title, subtitle and actions, not in place of
            // them.
            builder.AddContent(17, HeaderTemplate);
            if (Title is not null)
            {
                // HeadingLevel 3 renders an h3. A null value or anything outside 1–6, such as 0 or
                // 7, renders a div instead.
                builder.OpenElement(18, HeadingLevel is >= 1 and <= 6 ? $"h{HeadingLevel}" : "div");
                builder.AddAttribute(19, "class", Join("bit-crd-ttl", Classes?.Title));
                builder.AddContent(20, Title);
                builder.CloseElement();
            }
            if (Subtitle is not null)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", Join("bit-crd-sub", Classes?.Subtitle));
                builder.AddContent(23, Subtitle);
                builder.CloseElement();
            }
            if (Actions is not null)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", Join("bit-crd-act", Classes?.Actions));
                builder.AddContent(26, Actions);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.AddContent(27, ChildContent);
        if (Footer is not null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", Join("bit-crd-ftr", Classes?.Footer));
            builder.AddContent(30, Footer);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>
/// Holds optional per-part class or style strings. The same type serves both the Classes and Styles
/// parameters.
/// </summary>
public class BitCardClassStyles
{
    public string? Root { get; set; }
    public string? Header { get; set; }
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Actions { get; set; }
    public string? Footer { get; set; }
}
