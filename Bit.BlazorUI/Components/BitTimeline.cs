/*
 * Renders an ordered list whose items come from the child content. Each BitTimelineOption renders
 * one li holding a dot with an optional icon, then a block with the primary text followed by the
 * secondary template.
 */
namespace Bit.BlazorUI;

/// <summary>A vertical list of events given as BitTimelineOption children.</summary>
public class BitTimeline : BitComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override string RootElementClass => "bit-tln";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "ol");
        builder.AddContent(8, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>An event of a <see cref="BitTimeline"/>: a dot (or icon), a primary text and secondary content.</summary>
public class BitTimelineOption : ComponentBase
{
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public string? PrimaryText { get; set; }
    [Parameter] public RenderFragment<BitTimelineOption>? SecondaryContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "li");
        // The color class is added only when Color is set; otherwise the item has just its base
        // class.
        builder.AddAttribute(1, "class", BitComponentBase.Join("bit-tln-itm", Color is { } c ? $"bit-clr-{BitComponentBase.Lower(c)}" : null));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "bit-tln-dot");
        BitComponentBase.AddIcon(builder, 4, IconName);
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "bit-tln-cnt");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "bit-tln-ptx");
        builder.AddContent(12, PrimaryText);
        builder.CloseElement();
        // The secondary template receives this option as its context, so it can read PrimaryText,
        // Color and IconName.
        builder.AddContent(13, SecondaryContent?.Invoke(this));
        builder.CloseElement();
        builder.CloseElement();
    }
}
