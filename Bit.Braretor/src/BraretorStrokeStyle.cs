namespace Bit.Braretor;

/// <summary>How a line is drawn: its width, ends, corners and dashes.</summary>
public sealed record BraretorStrokeStyle
{
    public static BraretorStrokeStyle Default { get; } = new();

    public float Width { get; init; } = 1F;

    public BraretorLineCap Cap { get; init; } = BraretorLineCap.Butt;

    public BraretorLineJoin Join { get; init; } = BraretorLineJoin.Miter;

    /// <summary>The longest miter, in stroke widths, before a corner is bevelled.</summary>
    public float MiterLimit { get; init; } = 4F;

    /// <summary>Alternating dash and gap lengths, in pixels; null draws a solid line.</summary>
    public float[]? DashPattern { get; init; }

    public float DashOffset { get; init; }

    public BraretorStrokeStyle ForScale(double scale) => scale == 1d ? this : this with
    {
        Width = (float)(Width * scale),
        DashPattern = DashPattern?.Select(d => (float)(d * scale)).ToArray(),
        DashOffset = (float)(DashOffset * scale),
    };
}
