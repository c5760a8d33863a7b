/*
 * Renders a button, or an anchor when Href is set and the button is enabled. The element holds an
 * optional icon and a content span. Clicks go through a disabled check before OnClick is raised.
 * Classes and Styles add per-part values to the built-in class names.
 */
namespace Bit.BlazorUI;

/// <summary>A borderless button made of an icon and a text, for actions in lists and menus.</summary>
public class BitActionButton : BitComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitActionButtonClassStyles? Classes { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public bool FullWidth { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitActionButtonClassStyles? Styles { get; set; }
    [Parameter] public string? Target { get; set; }
    [Parameter] public string? Title { get; set; }

    protected override string RootElementClass => "bit-acb";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => Color is { } c ? $"bit-clr-{Lower(c)}" : null)
                    .Register(() => Size is { } s ? $"bit-acb-{Lower(s)}" : null)
                    .Register(() => FullWidth ? "bit-acb-ful" : null);
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    private async Task HandleOnClick(MouseEventArgs e)
    {
        // An anchor has no disabled attribute, so this check is what stops disabled clicks.
        if (Disabled) return;
        await OnClick.InvokeAsync(e);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled button with Href renders as a disabled button element, so it cannot navigate.
        var isAnchor = Href.HasValue(true) && Disabled is false;
        OpenRoot(builder, isAnchor ? "a" : "button");
        if (isAnchor)
        {
            builder.AddAttribute(8, "href", Href);
            builder.AddAttribute(9, "target", Target);
        }
        else
        {
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "disabled", Disabled);
        }
        builder.AddAttribute(12, "title", Title);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnClick));
        // A custom icon class alone is enough to render the icon element, even with no icon name.
        if (IconName.HasValue(true) || Classes?.Icon is not null)
        {
            builder.OpenElement(14, "i");
            // For example, IconName "Add" gives "bit-acb-icn bit-icon bit-icon--Add".
            builder.AddAttribute(15, "class", Join("bit-acb-icn", IconName.HasValue(true) ? $"bit-icon bit-icon--{IconName}" : null, Classes?.Icon));
            builder.AddAttribute(16, "style", Styles?.Icon);
            builder.AddAttribute(17, "aria-hidden", "true");
            builder.CloseElement();
        }
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", Join("bit-acb-cnt", Classes?.Content));
        builder.AddAttribute(20, "style", Styles?.Content);
        builder.AddContent(21, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// Holds per-part values used as classes in Classes and as inline styles in Styles.
/// </summary>
public class BitActionButtonClassStyles
{
    public string? Root { get; set; }
    public string? Icon { get; set; }
    public string? Content { get; set; }
    public string? LoadingLabel { get; set; }
    public string? Spinner { get; set; }
}
