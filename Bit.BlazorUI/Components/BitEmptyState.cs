/*
 * Renders an empty-state block: an icon, a heading, a description paragraph and, when given, a
 * content box. Each part takes an extra class from Classes and an inline style from Styles.
 */
namespace Bit.BlazorUI;

/// <summary>What a view shows when it has nothing: an icon, a title, a description and optional content.</summary>
public class BitEmptyState : BitComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitEmptyStateClassStyles? Classes { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public RenderFragment? DescriptionTemplate { get; set; }
    [Parameter] public int? HeadingLevel { get; set; }
    [Parameter] public BitIconInfo? Icon { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public RenderFragment? IconTemplate { get; set; }
    [Parameter] public BitEmptyStateClassStyles? Styles { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? TitleTemplate { get; set; }

    protected override string RootElementClass => "bit-est";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        // The icon comes from the first source present: IconTemplate, then a non-empty Icon, then
        // IconName. With none of these, the i element carries only its base and custom classes.
        if (IconTemplate is not null)
        {
            builder.AddContent(8, IconTemplate);
        }
        else
        {
            var iconClasses = Icon is { IsEmpty: false } ? Icon.GetCssClasses() : IconName.HasValue(true) ? $"bit-icon bit-icon--{IconName}" : null;
            builder.OpenElement(9, "i");
            builder.AddAttribute(10, "class", Join("bit-est-icn", iconClasses, Classes?.Icon));
            builder.AddAttribute(11, "style", Styles?.Icon);
            builder.AddAttribute(12, "aria-hidden", "true");
            builder.CloseElement();
        }
        // Levels 1 to 6 map straight to h1 to h6; null, 0 or 7 fall back to h2.
        builder.OpenElement(13, HeadingLevel is >= 1 and <= 6 ? $"h{HeadingLevel}" : "h2");
        builder.AddAttribute(14, "class", Join("bit-est-ttl", Classes?.Title));
        builder.AddAttribute(15, "style", Styles?.Title);
        // A template, when present, replaces the plain text entirely.
        if (TitleTemplate is not null) builder.AddContent(16, TitleTemplate); else builder.AddContent(17, Title);
        builder.CloseElement();
        // The description paragraph is always rendered, even when it has neither text nor a
        // template.
        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", Join("bit-est-dsc", Classes?.Description));
        builder.AddAttribute(20, "style", Styles?.Description);
        if (DescriptionTemplate is not null) builder.AddContent(21, DescriptionTemplate); else builder.AddContent(22, Description);
        builder.CloseElement();
        if (ChildContent is not null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", Join("bit-est-cnt", Classes?.Content));
            builder.AddAttribute(25, "style", Styles?.Content);
            builder.AddContent(26, ChildContent);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class BitEmptyStateClassStyles
{
    public string? Root { get; set; }
    public string? Icon { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Content { get; set; }
}
