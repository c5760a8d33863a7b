/*
 * Renders a linear or circular progress indicator, or a meter. CurrentPercent reduces Percent, or
 * Value over Max, to a share between 0 and 100. That share drives the bar width or ring arc, the
 * ARIA value and the optional number label. Indeterminate mode drops the width and aria-valuenow
 * and leaves the animation to CSS classes.
 */
namespace Bit.BlazorUI;

/// <summary>A progress bar or ring (a meter with <see cref="Meter"/>), determinate or indeterminate.</summary>
public class BitProgress : BitComponentBase
{
    [Parameter] public string? AriaValueText { get; set; }
    [Parameter] public bool Circular { get; set; }
    [Parameter] public BitProgressClassStyles? Classes { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public int Diameter { get; set; } = 64;
    [Parameter] public bool Indeterminate { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public bool Meter { get; set; }
    [Parameter] public double? Percent { get; set; }
    [Parameter] public string PercentNumberFormat { get; set; } = "{0:F0}%";
    [Parameter] public bool Rounded { get; set; }
    [Parameter] public bool ShowPercentNumber { get; set; }
    [Parameter] public BitProgressClassStyles? Styles { get; set; }
    [Parameter] public int Thickness { get; set; } = 4;
    [Parameter] public double? Value { get; set; }

    /// <summary>The shown share in percent: <see cref="Percent"/>, else Value of Max, clamped to 0..100.</summary>
    public double CurrentPercent => Math.Clamp(Percent ?? (Value is { } v && Max > 0 ? v / Max * 100 : 0), 0, 100);

    protected override string RootElementClass => "bit-prg";

    protected override void RegisterCssClasses()
    {
        // Color defaults to Primary, so a color class is always present.
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => $"bit-clr-{Lower(Color ?? BitColor.Primary)}")
                    .Register(() => Join(Circular ? "bit-prg-cir" : null, Indeterminate ? "bit-prg-ind" : null, Rounded ? "bit-prg-rnd" : null));
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render: Value 30 with Max 60 gives 50, Percent 130 gives 100, and a
        // missing Value or a Max of 0 gives 0.
        var percent = CurrentPercent;
        OpenRoot(builder);
        if (Label.HasValue(true))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", Join("bit-prg-lbl", Classes?.Label));
            builder.AddContent(10, Label);
            builder.CloseElement();
        }
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "role", Meter ? "meter" : "progressbar");
        builder.AddAttribute(13, "aria-label", AriaLabel ?? Label);
        // The ARIA range is fixed at 0 to 100 because aria-valuenow carries the percent, not the
        // raw Value.
        builder.AddAttribute(14, "aria-valuemin", "0");
        builder.AddAttribute(15, "aria-valuemax", "100");
        // Omitted when indeterminate, since there is no current value to announce.
        if (Indeterminate is false) builder.AddAttribute(16, "aria-valuenow", percent.ToString("0.##", CultureInfo.InvariantCulture));
        builder.AddAttribute(17, "aria-valuetext", AriaValueText);
        if (Circular)
        {
            // The radius leaves room for the stroke, which is centred on the circle. With the
            // defaults 64 and 4, the radius is 30 and the circumference is about 188.5.
            var radius = (Diameter - Thickness) / 2d;
            var circumference = 2 * Math.PI * radius;
            builder.AddAttribute(18, "class", Join("bit-prg-rng", Classes?.BarContainer));
            builder.OpenElement(19, "svg");
            builder.AddAttribute(20, "width", Diameter);
            builder.AddAttribute(21, "height", Diameter);
            builder.AddAttribute(22, "viewBox", $"0 0 {Diameter} {Diameter}");
            // Written with the invariant culture so decimals use a dot. At 25%, the dash offset is
            // 188.5 × 0.75 ≈ 141.37, leaving a quarter of the ring drawn, starting from the top
            // through the -90° rotation.
            builder.AddMarkupContent(23, string.Create(CultureInfo.InvariantCulture,
                $"<circle class=\"bit-prg-trk\" cx=\"{Diameter / 2d}\" cy=\"{Diameter / 2d}\" r=\"{radius}\" stroke-width=\"{Thickness}\" fill=\"none\"></circle>" +
                $"<circle class=\"bit-prg-bar\" cx=\"{Diameter / 2d}\" cy=\"{Diameter / 2d}\" r=\"{radius}\" stroke-width=\"{Thickness}\" fill=\"none\" " +
                $"stroke-dasharray=\"{circumference:0.##}\" stroke-dashoffset=\"{circumference * (1 - percent / 100):0.##}\" transform=\"rotate(-90 {Diameter / 2d} {Diameter / 2d})\"></circle>"));
            builder.CloseElement();
        }
        else
        {
            // In linear mode this role element is the track, with height set by Thickness, and its
            // child is the bar.
            builder.AddAttribute(24, "class", Join("bit-prg-trk", Classes?.Track));
            builder.AddAttribute(25, "style", $"height:{Thickness}px");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", Join("bit-prg-bar", Classes?.Bar));
            // Indeterminate bars get no width, only any custom bar style.
            builder.AddAttribute(28, "style", Indeterminate ? Styles?.Bar : string.Create(CultureInfo.InvariantCulture, $"width:{percent:0.##}%;{Styles?.Bar}"));
            builder.CloseElement();
        }
        builder.CloseElement();
        if (ShowPercentNumber)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", Join("bit-prg-pct", Classes?.PercentNumber));
            // Formatted with the current culture and PercentNumberFormat, so 42.6 gives "43%" by
            // default. The number is shown even when indeterminate.
            builder.AddContent(31, string.Format(CultureInfo.CurrentCulture, PercentNumberFormat, percent));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class BitProgressClassStyles
{
    public string? Root { get; set; }
    public string? Label { get; set; }
    public string? PercentNumber { get; set; }
    public string? BarContainer { get; set; }
    public string? Track { get; set; }
    public string? Buffer { get; set; }
    public string? Bar { get; set; }
    public string? Description { get; set; }
}
