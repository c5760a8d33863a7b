/*
 * Renders an edge label as an SVG group moved to (X,Y). The optional background rectangle and the
 * text are both centred on that point. The rectangle's size comes from an estimated label width
 * and fixed text height plus padding.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Blow;

/// <summary>
/// A text label drawn on an edge, optionally over a rounded background rectangle.
/// </summary>
public class BlowEdgeText : ComponentBase
{
    [Parameter]
    public double X { get; set; }

    [Parameter]
    public double Y { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Parameter]
    public string? BgStyle { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public bool ShowBg { get; set; } = true;

    [Parameter]
    public double PaddingX { get; set; } = 4d;

    [Parameter]
    public double PaddingY { get; set; } = 2d;

    [Parameter]
    public double BorderRadius { get; set; } = 3d;

    /// <summary>
    /// The label width is estimated at font size 11, halved and padded, with a floor of 6. Example:
    /// an estimate of 40 gives 20+4=24, so the rectangle is 48 wide.
    /// </summary>
    private double HalfWidth => Math.Max(6d, BlowTextMetrics.EstimateWidth(Label, 11d) / 2d + PaddingX);

    /// <summary>
    /// Half of an 11-unit line (5.5) plus PaddingY plus 2; with the default padding this is 9.5,
    /// giving a height of 19.
    /// </summary>
    private double HalfHeight => 5.5 + PaddingY + 2d;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, as in translate(10.5,20); a
    /// comma-decimal culture would produce an SVG transform with extra commas.
    /// </summary>
    private string Transform => string.Create(CultureInfo.InvariantCulture, $"translate({X},{Y})");

    private static string Inv(double v)
    {
        return v.ToString(CultureInfo.InvariantCulture);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "g");
        __builder.AddAttribute(1, "transform", Transform);
        __builder.AddAttribute(2, "class", "bit-blow-edge-text " + Class);
        if (ShowBg)
        {
            __builder.OpenElement(3, "rect");
            __builder.AddAttribute(4, "class", "bit-blow-edge-label-bg");
            // The rectangle is centred on the group origin, which the transform places at (X,Y).
            __builder.AddAttribute(5, "x", Inv(-HalfWidth));
            __builder.AddAttribute(6, "y", Inv(-HalfHeight));
            __builder.AddAttribute(7, "width", Inv(HalfWidth * 2d));
            __builder.AddAttribute(8, "height", Inv(HalfHeight * 2d));
            __builder.AddAttribute(9, "rx", Inv(BorderRadius));
            __builder.AddAttribute(10, "style", BgStyle);
            __builder.CloseElement();
        }
        __builder.OpenElement(11, "text");
        __builder.AddAttribute(12, "class", "bit-blow-edge-label");
        __builder.AddAttribute(13, "x", "0");
        __builder.AddAttribute(14, "y", "0");
        // A central baseline and middle anchor centre the text on the same origin as the
        // rectangle.
        __builder.AddAttribute(15, "dominant-baseline", "central");
        __builder.AddAttribute(16, "text-anchor", "middle");
        __builder.AddAttribute(17, "style", Style);
        __builder.AddContent(18, Label);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
