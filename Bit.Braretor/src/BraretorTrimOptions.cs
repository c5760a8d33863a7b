namespace Bit.Braretor;

/// <summary>How <see cref="BraretorContentBounds"/> tells background from content.</summary>
public sealed record BraretorTrimOptions
{
    public static BraretorTrimOptions Default { get; } = new();

    /// <summary>Transparent or a colour; Auto picks transparency when a corner is transparent.</summary>
    public BraretorTrimMode Mode { get; init; } = BraretorTrimMode.Auto;

    /// <summary>The background colour in colour mode; null takes the top-left pixel.</summary>
    public BraretorRgba32? Color { get; init; }

    /// <summary>How far (0..1) a channel may differ and still count as background.</summary>
    public float Tolerance { get; init; } = 0.1F;

    /// <summary>Pixels kept around the content.</summary>
    public int Padding { get; init; }
}
