/*
 * Renders a tag as a span, or as a toggle button when SelectedChanged has a delegate, holding an
 * optional icon, Text, ChildContent and SuffixTemplate in that order. Its classes come from
 * Variant, Color, Size, Shape and Selected, plus per-part class names and inline styles from
 * Classes and Styles. A click only reports the flipped value; the tag looks selected once the
 * parent passes Selected back.
 */
namespace Bit.BlazorUI;

/// <summary>A small label with an optional icon; selectable when SelectedChanged is given.</summary>
public class BitTag : BitComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitTagClassStyles? Classes { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public bool Selected { get; set; }
    [Parameter] public EventCallback<bool> SelectedChanged { get; set; }
    [Parameter] public BitShape? Shape { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitTagClassStyles? Styles { get; set; }
    [Parameter] public RenderFragment? SuffixTemplate { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public BitVariant? Variant { get; set; }

    protected override string RootElementClass => "bit-tag";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => $"bit-tag-{Lower(Variant ?? BitVariant.Fill)} bit-clr-{Lower(Color ?? BitColor.Primary)}")
                    .Register(() => Size is { } s ? $"bit-tag-{Lower(s)}" : null)
                    .Register(() => Join(Shape == BitShape.Circular ? "bit-tag-cir" : null, Selected ? Join("bit-tag-sel", Classes?.Selected) : null));
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    private async Task HandleOnClick()
    {
        // Disabled tags ignore clicks; the button is also rendered disabled.
        if (Disabled) return;
        await SelectedChanged.InvokeAsync(!Selected);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Whether the tag is selectable depends only on a SelectedChanged delegate, not on
        // Selected.
        var selectable = SelectedChanged.HasDelegate;
        OpenRoot(builder, selectable ? "button" : "span");
        builder.AddAttribute(8, "title", Title);
        if (selectable)
        {
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "disabled", Disabled);
            builder.AddAttribute(11, "aria-pressed", Selected ? "true" : "false");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, HandleOnClick));
        }
        // The icon element is rendered when either an icon name or an icon class is given, so a
        // class alone can supply the glyph.
        if (IconName.HasValue(true) || Classes?.Icon is not null)
        {
            builder.OpenElement(13, "i");
            builder.AddAttribute(14, "class", Join(IconName.HasValue(true) ? $"bit-icon bit-icon--{IconName}" : null, Classes?.Icon));
            builder.AddAttribute(15, "style", Styles?.Icon);
            builder.AddAttribute(16, "aria-hidden", "true");
            builder.CloseElement();
        }
        // An empty Text still renders an empty span; only null leaves it out.
        if (Text is not null)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", Join("bit-tag-txt", Classes?.Text));
            builder.AddContent(19, Text);
            builder.CloseElement();
        }
        builder.AddContent(20, ChildContent);
        builder.AddContent(21, SuffixTemplate);
        builder.CloseElement();
    }
}

/// <summary>
/// Per-part class names or inline styles; BitTag reads Root, Icon, Text and Selected from Classes,
/// and Root and Icon from Styles.
/// </summary>
public class BitTagClassStyles
{
    public string? Root { get; set; }
    public string? Content { get; set; }
    public string? Label { get; set; }
    public string? Text { get; set; }
    public string? SecondaryText { get; set; }
    public string? Icon { get; set; }
    public string? Image { get; set; }
    public string? SecondaryIcon { get; set; }
    public string? Selected { get; set; }
    public string? SelectedIcon { get; set; }
    public string? DismissButton { get; set; }
    public string? DismissIcon { get; set; }
}
