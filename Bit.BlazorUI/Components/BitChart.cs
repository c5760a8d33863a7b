/*
 * Draws a doughnut chart as SVG paths in a 100×100 viewBox, with an optional legend list. Segments
 * turns the first dataset of the config into ring sectors, each swept in proportion to its share
 * of the total. Arc produces the path text for one sector. The render pass draws each sector with
 * a title tooltip, then lists the same tooltip texts in the legend.
 */
namespace Bit.BlazorUI;

/// <summary>A chart drawn as SVG from <see cref="BitChartConfig"/> (the doughnut type: one segment per data point).</summary>
public class BitChart : BitComponentBase
{
    [Parameter] public BitChartConfig? Config { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? Width { get; set; }

    protected override string RootElementClass => "bit-cht";

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Width.HasValue(true) ? $"width:{Width}" : null)
                    .Register(() => Height.HasValue(true) ? $"height:{Height}" : null);
    }

    /// <summary>One drawn segment: its label, value and the SVG path.</summary>
    public sealed record Segment(string? Label, double Value, string Color, string Path, string? Tooltip);

    /// <summary>The segments of the first dataset, each a ring sector sized by its share of the total.</summary>
    public static IReadOnlyList<Segment> Segments(BitChartConfig? config)
    {
        // Only the first dataset is drawn. Any further datasets are ignored.
        var dataset = config?.Data?.Datasets?.FirstOrDefault();
        if (dataset?.Data is null) return [];

        var options = config!.Options;
        // Null and negative values both count as 0, so [3, null, -2, 1] becomes [3, 0, 0, 1].
        var values = dataset.Data.Select(v => Math.Max(0, v ?? 0)).ToList();
        var total = values.Sum();
        // With no positive value there is no share to compute, and the chart draws nothing.
        if (total <= 0) return [];

        const double outer = 50;
        // The ring's outer radius is 50, filling the viewBox around the centre (50, 50). A cutout
        // of 50 gives an inner radius of 25. The clamp keeps it between 0 and 49.5, so the ring
        // never collapses to zero width.
        var inner = outer * Math.Clamp(options?.CutoutPercentage ?? 50, 0, 99) / 100;
        var sweepAll = options?.CircumferenceDegrees ?? 360;
        // A gap is only applied between two or more visible segments. A single full ring stays
        // closed.
        var gap = values.Count(v => v > 0) > 1 ? dataset.SpacingArc : 0;
        // In SVG's downward y axis, -90° points to the top, and angles increase clockwise.
        var angle = options?.RotationDegrees ?? -90;
        var segments = new List<Segment>();
        for (var i = 0; i < values.Count; i++)
        {
            // For example, values [1, 3] over 360° sweep 90° and 270°. Zero values produce no
            // segment but still advance i, so labels and colors stay aligned with the data.
            var sweep = sweepAll * values[i] / total;
            if (sweep <= 0) continue;

            var label = config.Data!.Labels?.ElementAtOrDefault(i);
            // Without a given color, the hue steps by 67° per index; index 2 gives hsl(134 60%
            // 50%).
            var color = dataset.BackgroundColors?.ElementAtOrDefault(i) ?? $"hsl({i * 67 % 360} 60% 50%)";
            // The default text is "label: value". A missing label gives ": 3".
            var tooltip = options?.Plugins?.Tooltip?.LabelFormatter is { } format ? format(label, values[i]) : $"{label}: {values[i]}";
            // Half the gap is trimmed from each end. With [1, 3] and a gap of 4, the first sector
            // starts at -88° and sweeps 86°, and the second starts at 2° and sweeps 266°. The
            // sweep never drops below 0.01°.
            segments.Add(new(label, values[i], color, Arc(angle + gap / 2, Math.Max(0.01, sweep - gap), inner, outer), tooltip));
            angle += sweep;
        }
        return segments;
    }

    private static string Arc(double start, double sweep, double inner, double outer)
    {
        // An SVG arc whose end point equals its start point draws nothing, so a full 360° sector
        // is capped just short of the full circle.
        sweep = Math.Min(sweep, 359.99);
        static (double X, double Y) At(double degrees, double radius)
            => (50 + radius * Math.Cos(degrees * Math.PI / 180), 50 + radius * Math.Sin(degrees * Math.PI / 180));
        var (x1, y1) = At(start, outer);
        var (x2, y2) = At(start + sweep, outer);
        var (x3, y3) = At(start + sweep, inner);
        var (x4, y4) = At(start, inner);
        // SVG needs the large-arc flag for sweeps over 180°, or it would take the short way
        // between the two points.
        var large = sweep > 180 ? 1 : 0;
        // The outer arc runs clockwise, a line drops to the inner radius, and the inner arc
        // returns counter-clockwise before closing. Invariant culture keeps the decimal point as
        // "." in every locale.
        return string.Create(CultureInfo.InvariantCulture,
            $"M{x1:0.###} {y1:0.###}A{outer} {outer} 0 {large} 1 {x2:0.###} {y2:0.###}L{x3:0.###} {y3:0.###}A{inner} {inner} 0 {large} 0 {x4:0.###} {y4:0.###}Z");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var segments = Segments(Config);
        OpenRoot(builder, "figure");
        builder.OpenElement(8, "svg");
        builder.AddAttribute(9, "viewBox", "0 0 100 100");
        builder.AddAttribute(10, "role", "img");
        builder.AddAttribute(11, "aria-label", AriaLabel);
        foreach (var segment in segments)
        {
            builder.OpenElement(12, "path");
            builder.AddAttribute(13, "class", "bit-cht-seg");
            builder.AddAttribute(14, "d", segment.Path);
            builder.AddAttribute(15, "fill", segment.Color);
            builder.OpenElement(16, "title");
            builder.AddContent(17, segment.Tooltip);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // The legend shows unless Display is explicitly false, including when Config, Options or
        // Plugins is null.
        if (Config?.Options?.Plugins?.Legend?.Display is not false)
        {
            builder.OpenElement(18, "ul");
            builder.AddAttribute(19, "class", "bit-cht-lgd");
            foreach (var segment in segments)
            {
                builder.OpenElement(20, "li");
                builder.AddAttribute(21, "style", $"--bit-cht-clr:{segment.Color}");
                builder.AddContent(22, segment.Tooltip);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class BitChartConfig
{
    public BitChartType Type { get; set; }
    public BitChartData? Data { get; set; }
    public BitChartOptions? Options { get; set; }
}

public class BitChartData
{
    public List<string>? Labels { get; set; }
    public List<BitChartDataset> Datasets { get; set; } = [];
}

public class BitChartDataset
{
    public List<string>? BackgroundColors { get; set; }
    public double BorderWidth { get; set; }
    public List<double?>? Data { get; set; }
    /// <summary>The gap between two segments, in degrees.</summary>
    public double SpacingArc { get; set; }
}

public class BitChartOptions
{
    public double CircumferenceDegrees { get; set; } = 360;
    /// <summary>The share of the radius left empty in the middle.</summary>
    public double CutoutPercentage { get; set; } = 50;
    public bool MaintainAspectRatio { get; set; } = true;
    public BitChartPlugins? Plugins { get; set; }
    public double RotationDegrees { get; set; } = -90;
}

public class BitChartPlugins
{
    public BitChartLegend? Legend { get; set; }
    public BitChartTooltip? Tooltip { get; set; }
}

public class BitChartLegend
{
    public bool Display { get; set; } = true;
}

public class BitChartTooltip
{
    /// <summary>Makes a segment's text from its label and value.</summary>
    public Func<string?, double, string>? LabelFormatter { get; set; }
}
