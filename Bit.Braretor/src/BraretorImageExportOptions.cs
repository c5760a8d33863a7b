/*
 * Holds immutable export settings with ready-made presets. Format, Quality, Lossless, Metadata,
 * PngCompressionLevel, MaxColors and the two file-size settings can be set in an initializer,
 * while Background, Dither, MinQuality and Extensions cannot.
 */
namespace Bit.Braretor;

public sealed record BraretorImageExportOptions
{
    public static BraretorImageExportOptions Png { get; } = new() { Format = BraretorImageFormat.Png };
    public static BraretorImageExportOptions Jpeg { get; } = new() { Format = BraretorImageFormat.Jpeg };
    public static BraretorImageExportOptions WebP { get; } = new() { Format = BraretorImageFormat.WebP };
    private static readonly BraretorImageExportOptions avif = new() { Format = BraretorImageFormat.Avif };

    public BraretorImageFormat Format { get; init; } = BraretorImageFormat.Png;
    public double Quality { get; init; } = .85;
    public bool Lossless { get; init; }
    /// <summary>
    /// True only when Lossless is set and Format is WebP, so Lossless with Png, for example, yields
    /// false.
    /// </summary>
    internal bool EncodesLosslessly => Lossless && Format == BraretorImageFormat.WebP;
    public BraretorMetadataPolicy Metadata { get; init; }
    public BraretorRgba32 Background { get; } = BraretorRgba32.White;
    public int PngCompressionLevel { get; init; } = 6;
    public int? MaxColors
    {
        get;
        // Null is accepted because the relational patterns never match null. A value of 1 or 257
        // throws, while 2 and 256 are kept.
        init => field = value is < 2 or > 256
            ? throw new ArgumentOutOfRangeException(nameof(MaxColors), value, "A palette holds between 2 and 256 colours.")
            : value;
    }
    public bool Dither { get; } = true;
    public long? MaxFileSize { get; init; }
    public BraretorMaxFileSizeStrategy MaxFileSizeStrategy { get; init; }
    public double MinQuality { get; } = .4;
    public IReadOnlyDictionary<string, object?> Extensions { get; }
}
