/*
 * Keeps ordered lists of decoders and encoders and finds one by format, scanning from the most
 * recently added entry backwards, so a codec added later for a format takes precedence over
 * earlier ones. A lookup with no match returns null.
 */
namespace Bit.Braretor;

public sealed class BraretorImageCodecRegistry
{
    private readonly List<IBraretorImageDecoder> _decoders = new();
    private readonly List<IBraretorImageEncoder> _encoders = new();

    /// <summary>
    /// The default set has decoders and encoders for PNG, BMP, JPEG, GIF, ICO and WebP but only a
    /// decoder for AVIF, so CanEncode(Avif) stays false until an AVIF encoder is added.
    /// </summary>
    public static BraretorImageCodecRegistry CreateDefault() => new BraretorImageCodecRegistry()
        .AddDecoder(new BraretorPngDecoder()).AddEncoder(new BraretorPngEncoder())
        .AddDecoder(new BraretorBmpDecoder()).AddEncoder(new BraretorBmpEncoder())
        .AddDecoder(new BraretorJpegDecoder()).AddEncoder(new BraretorJpegEncoder())
        .AddDecoder(new BraretorGifDecoder()).AddEncoder(new BraretorGifEncoder())
        .AddDecoder(new BraretorIcoDecoder()).AddEncoder(new BraretorIcoEncoder())
        .AddDecoder(new BraretorWebPDecoder()).AddEncoder(new BraretorWebPEncoder())
        .AddDecoder(new BraretorAvifDecoder());

    /// <summary>
    /// Returns the same registry so calls chain, and a null codec throws ArgumentNullException
    /// before the list changes.
    /// </summary>
    public BraretorImageCodecRegistry AddDecoder(IBraretorImageDecoder decoder)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        _decoders.Add(decoder);
        return this;
    }

    public BraretorImageCodecRegistry AddEncoder(IBraretorImageEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        _encoders.Add(encoder);
        return this;
    }

    public IBraretorImageDecoder? GetDecoder(BraretorImageFormat format)
    {
        for (var index = _decoders.Count - 1; index >= 0; index--)
        {
            if (_decoders[index].Formats.Contains(format))
                return _decoders[index];
        }
        return null;
    }

    public IBraretorImageEncoder? GetEncoder(BraretorImageFormat format)
    {
        for (var index = _encoders.Count - 1; index >= 0; index--)
        {
            if (_encoders[index].Formats.Contains(format))
                return _encoders[index];
        }
        return null;
    }

    public bool CanEncode(BraretorImageFormat format) => GetEncoder(format) is not null;
}
