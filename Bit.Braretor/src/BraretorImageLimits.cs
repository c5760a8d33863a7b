namespace Bit.Braretor;

/// <summary>Upper bounds on decoded dimensions and encoded input size.</summary>
public sealed record BraretorImageLimits
{
    /// <summary>64 megapixels, 16384 pixels a side and 256 MB of encoded data.</summary>
    public static BraretorImageLimits Default { get; } = new();

    public static BraretorImageLimits Unrestricted { get; } = new()
    {
        MaxWidth = int.MaxValue,
        MaxHeight = int.MaxValue,
        MaxPixels = long.MaxValue,
        MaxEncodedBytes = long.MaxValue,
    };

    public int MaxWidth { get; init; } = 16_384;

    public int MaxHeight { get; init; } = 16_384;

    public long MaxPixels { get; init; } = 64L * 1024 * 1024;

    public long MaxEncodedBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>Throws when the dimensions are not positive or exceed the limits.</summary>
    public void Validate(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new BraretorImageDecodeException($"Invalid image dimensions {width}x{height}.");
        }

        if (width > MaxWidth || height > MaxHeight || (long)width * height > MaxPixels)
        {
            throw new BraretorImageLimitExceededException(
                $"The image is {width}x{height}, larger than the allowed {MaxWidth}x{MaxHeight} and {MaxPixels} pixels.");
        }

        // One RGBA buffer must fit a single array.
        if ((long)width * height * 4 > Array.MaxLength)
        {
            throw new BraretorImageLimitExceededException($"The image is {width}x{height}, too large for one buffer.");
        }
    }

    public void ValidateEncodedSize(long length)
    {
        if (length > MaxEncodedBytes)
        {
            throw new BraretorImageLimitExceededException(
                $"The encoded image is {length} bytes, more than the allowed {MaxEncodedBytes}.");
        }
    }
}
