/*
 * Renders ChildContent with a typography class plus optional foreground, colour, weight and layout
 * classes. The element is the one Element names or, failing that, one chosen from Typography.
 */
namespace Bit.BlazorUI;

/// <summary>A piece of text in one of the typography styles, rendered in a fitting element.</summary>
public class BitText : BitComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public string? Element { get; set; }
    [Parameter] public BitColorKind? Foreground { get; set; }
    [Parameter] public bool Block { get; set; }
    [Parameter] public bool Monospace { get; set; }
    [Parameter] public bool NoWrap { get; set; }
    [Parameter] public bool Numeric { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public BitTypography? Typography { get; set; }
    [Parameter] public BitFontWeight? Weight { get; set; }

    protected override string RootElementClass => "bit-txt";

    protected override void RegisterCssClasses()
    {
        // Without Typography the Body1 class is used, matching the p element that DefaultElement
        // gives.
        ClassBuilder.Register(() => $"bit-txt-{Lower(Typography ?? BitTypography.Body1)}")
                    .Register(() => Foreground is { } f ? $"bit-txt-fg-{Lower(f)}" : null)
                    .Register(() => Color is { } c ? $"bit-clr-{Lower(c)}" : null)
                    .Register(() => Weight is { } w ? $"bit-txt-w-{Lower(w)}" : null)
                    .Register(() => Join(Block ? "bit-txt-blk" : null, Monospace ? "bit-txt-mono" : null, NoWrap ? "bit-txt-nwr" : null, Numeric ? "bit-txt-num" : null));
    }

    /// <summary>
    /// H1 to H6 map to heading elements; Body1, Body2 and no typography map to p; any other
    /// typography maps to span.
    /// </summary>
    private string DefaultElement => Typography switch
    {
        BitTypography.H1 => "h1", BitTypography.H2 => "h2", BitTypography.H3 => "h3",
        BitTypography.H4 => "h4", BitTypography.H5 => "h5", BitTypography.H6 => "h6",
        BitTypography.Body1 or BitTypography.Body2 or null => "p",
        _ => "span"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, Element ?? DefaultElement);
        builder.AddAttribute(8, "title", Title);
        builder.AddContent(9, ChildContent);
        builder.CloseElement();
    }
}
