/*
 * Holds an RGBA8 image in an array rented from an allocator and sized to at least width × height ×
 * 4. Every span accessor slices the array to exactly the image's bytes. Create validates the size
 * against limits and optionally zeroes the array. Copies take the source's allocator unless one is
 * given. Dispose hands the array back once, after which any data access throws
 * ObjectDisposedException.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Bit.Braretor;

/// <summary>
/// An RGBA8 image (straight alpha, rows top to bottom, no padding) in an array taken from an
/// <see cref="IBraretorPixelAllocator"/> and given back on <see cref="Dispose"/>.
/// </summary>
public sealed class BraretorImageBuffer : IDisposable
{
    /// <summary>
    /// Set to null on Dispose, which is how IsDisposed and the Data accessor detect disposal.
    /// </summary>
    private byte[]? _data;
    private readonly IBraretorPixelAllocator _allocator;

    private BraretorImageBuffer(int width, int height, byte[] data, IBraretorPixelAllocator allocator)
    {
        Width = width;
        Height = height;
        _data = data;
        _allocator = allocator;
    }

    /// <summary>Creates a buffer; <paramref name="clear"/> zeroes it (transparent black).</summary>
    public static BraretorImageBuffer Create(
        int width,
        int height,
        IBraretorPixelAllocator? allocator = null,
        bool clear = true,
        BraretorImageLimits? limits = null)
    {
        // Zero or negative sizes are rejected before the limits are checked.
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height), "Image dimensions must be positive.");
        }

        (limits ?? BraretorImageLimits.Default).Validate(width, height);
        // Without an explicit allocator, the shared pooled allocator is used.
        allocator ??= BraretorPooledPixelAllocator.Shared;
        // checked turns a byte count overflowing int into an OverflowException. The rented array
        // may be longer than this, which is why every accessor slices it.
        var length = checked(width * height * 4);
        var data = allocator.Rent(length);
        // When not cleared, the buffer holds whatever the allocator's array contained, so the
        // caller must overwrite every byte.
        if (clear)
        {
            data.AsSpan(0, length).Clear();
        }

        return new BraretorImageBuffer(width, height, data, allocator);
    }

    /// <summary>Creates a buffer holding a copy of RGBA bytes.</summary>
    public static BraretorImageBuffer FromBytes(int width, int height, ReadOnlySpan<byte> rgba, IBraretorPixelAllocator? allocator = null)
    {
        // The rgba slice throws if the input is shorter than width × height × 4. Extra input bytes
        // are ignored.
        var buffer = Create(width, height, allocator, false, BraretorImageLimits.Unrestricted);
        rgba[..buffer.Bytes.Length].CopyTo(buffer.Bytes);
        return buffer;
    }

    public int Width { get; }

    public int Height { get; }

    public Size Size => new(Width, Height);

    public Rectangle Bounds => new(0, 0, Width, Height);

    public long PixelCount => (long)Width * Height;

    public BraretorImageMetadata Metadata { get; set; } = BraretorImageMetadata.Empty;

    public bool IsDisposed => _data is null;

    private byte[] Data => _data ?? throw new ObjectDisposedException(nameof(BraretorImageBuffer));

    /// <summary>The RGBA bytes, four a pixel.</summary>
    public Span<byte> Bytes => Data.AsSpan(0, Width * Height * 4);

    public Span<BraretorRgba32> Pixels => MemoryMarshal.Cast<byte, BraretorRgba32>(Bytes);

    public Span<BraretorRgba32> GetRow(int y)
    {
        // The unsigned comparison rejects negative rows and rows at or past Height with one test.
        if ((uint)y >= (uint)Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y));
        }

        // A row starts at y × Width × 4 because rows have no padding.
        return MemoryMarshal.Cast<byte, BraretorRgba32>(Data.AsSpan(y * Width * 4, Width * 4));
    }

    public Span<byte> GetRowBytes(int y)
    {
        if ((uint)y >= (uint)Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y));
        }

        return Data.AsSpan(y * Width * 4, Width * 4);
    }

    public BraretorRgba32 this[int x, int y]
    {
        get => GetRow(y)[x];
        set => GetRow(y)[x] = value;
    }

    public BraretorImageBuffer Clone(IBraretorPixelAllocator? allocator = null)
    {
        // Metadata is assigned as is after the byte copy.
        var copy = Create(Width, Height, allocator ?? _allocator, false, BraretorImageLimits.Unrestricted);
        Bytes.CopyTo(copy.Bytes);
        copy.Metadata = Metadata;
        return copy;
    }

    /// <summary>Copies every pixel into a buffer of the same size.</summary>
    public void CopyTo(BraretorImageBuffer target)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Width != Width || target.Height != Height)
        {
            throw new ArgumentException("The target must have the same size.", nameof(target));
        }

        Bytes.CopyTo(target.Bytes);
    }

    /// <summary>Copies a region (clipped to the image) into a new buffer.</summary>
    public BraretorImageBuffer CopyRegion(Rectangle region, IBraretorPixelAllocator? allocator = null)
    {
        // The region is clipped to the image first, so a partly outside region is trimmed rather
        // than rejected.
        region.Intersect(Bounds);
        if (region.Width <= 0 || region.Height <= 0)
        {
            throw new ArgumentException("The region lies outside the image.", nameof(region));
        }

        var copy = Create(region.Width, region.Height, allocator ?? _allocator, false, BraretorImageLimits.Unrestricted);
        for (var y = 0; y < region.Height; y++)
        {
            GetRow(region.Y + y).Slice(region.X, region.Width).CopyTo(copy.GetRow(y));
        }

        copy.Metadata = Metadata;
        return copy;
    }

    /// <summary>True when any pixel is not fully opaque.</summary>
    public bool HasTransparency()
    {
        // Returns on the first pixel that isn't fully opaque.
        foreach (var pixel in Pixels)
        {
            if (pixel.A != 255)
            {
                return true;
            }
        }

        return false;
    }

    public void Fill(BraretorRgba32 color) => Pixels.Fill(color);

    public void Clear() => Bytes.Clear();

    public byte[] ToArray() => Bytes.ToArray();

    public void Dispose()
    {
        // The exchange lets only one caller take the array, so repeated or concurrent Dispose
        // calls return it once.
        var data = Interlocked.Exchange(ref _data, null);
        if (data is not null)
        {
            _allocator.Return(data);
        }
    }
}
