/*
 * Renders ChildContent in one element, a div unless Element names another. Boolean flags become
 * CSS classes, and gap, padding and alignment become inline flex styles.
 */
namespace Bit.BlazorUI;

/// <summary>Lays its children out in a row or a column with a gap (a flex box).</summary>
public class BitStack : BitComponentBase
{
    [Parameter] public BitAlignment? Alignment { get; set; }
    [Parameter] public bool AutoSize { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Element { get; set; }
    [Parameter] public bool FillContent { get; set; }
    [Parameter] public bool FitHeight { get; set; }
    [Parameter] public bool FitSize { get; set; }
    [Parameter] public bool FitWidth { get; set; }
    [Parameter] public bool FullWidth { get; set; }
    [Parameter] public string? Gap { get; set; }
    [Parameter] public bool Grows { get; set; }
    [Parameter] public bool Horizontal { get; set; }
    [Parameter] public BitAlignment? HorizontalAlign { get; set; }
    [Parameter] public bool NoShrink { get; set; }
    [Parameter] public string? Padding { get; set; }
    [Parameter] public bool Shrinkable { get; set; }
    [Parameter] public BitAlignment? VerticalAlign { get; set; }
    [Parameter] public bool Wrap { get; set; }

    protected override string RootElementClass => "bit-stc";

    protected override void RegisterCssClasses()
    {
        // FitSize turns on both the fit-width and the fit-height class, the same as setting
        // FitWidth and FitHeight.
        ClassBuilder.Register(() => Join(Horizontal ? "bit-stc-hrz" : null, Wrap ? "bit-stc-wrp" : null, Grows ? "bit-stc-grw" : null,
                                         NoShrink ? "bit-stc-nsh" : null, FitWidth || FitSize ? "bit-stc-fwi" : null,
                                         FitHeight || FitSize ? "bit-stc-fhe" : null, FullWidth ? "bit-stc-ful" : null,
                                         FillContent ? "bit-stc-fil" : null, AutoSize ? "bit-stc-aut" : null));
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Gap.HasValue(true) ? $"gap:{Gap}" : null)
                    .Register(() => Padding.HasValue(true) ? $"padding:{Padding}" : null)
                    .Register(() => Shrinkable ? "min-width:0;min-height:0" : null)
                    .Register(() => (Horizontal ? HorizontalAlign : VerticalAlign ?? Alignment) is { } main ? $"justify-content:{Css(main)}" : null)
                    .Register(() => (Horizontal ? VerticalAlign ?? Alignment : HorizontalAlign) is { } cross ? $"align-items:{Css(cross)}" : null);
    }

    /// <summary>
    /// Start, End, SpaceBetween and Stretch map to their flex keywords; every other value becomes
    /// center.
    /// </summary>
    private static string Css(BitAlignment alignment) => alignment switch
    {
        BitAlignment.Start => "flex-start",
        BitAlignment.End => "flex-end",
        BitAlignment.SpaceBetween => "space-between",
        BitAlignment.Stretch => "stretch",
        _ => "center"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, Element ?? "div");
        builder.AddContent(8, ChildContent);
        builder.CloseElement();
    }
}
