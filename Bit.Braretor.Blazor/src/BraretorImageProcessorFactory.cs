/*
 * Builds one image processor whose codec registry starts from the managed defaults and then adds
 * browser codecs, depending on the environment the capability provider reports. GetAsync reads the
 * capabilities under a single-entry semaphore and caches the finished processor unless the
 * environment is DotNet. In BrowserPreferred mode, a format that already has a managed decoder is
 * registered as a fallback decoder. That decoder is built from the managed decoder, the browser
 * decoder and a HasWideGamutProfile predicate. The predicate inspects AVIF color signalling, or an
 * ICC profile read from a JPEG, PNG or WebP container, and compares the profile description
 * against a fixed list of sRGB names.
 */
using System.Buffers.Binary;
using System.Text;

namespace Bit.Braretor;

/// <summary>
/// Creates cached Blazor processors backed by browser-native codecs, with .NET managed codecs
/// registered for formats that the current browser cannot provide or encode.
/// </summary>
public sealed class BraretorImageProcessorFactory
{
    private readonly BraretorBrowserImageInterop _interop;
    private readonly IBraretorImageCapabilityProvider _capabilities;
    private readonly BraretorOptions _options;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Cached processor. It is read without the lock as a fast path and written only while the lock
    /// is held.
    /// </summary>
    private BraretorImageProcessor? _processor;

    public BraretorImageProcessorFactory(
        BraretorBrowserImageInterop interop,
        IBraretorImageCapabilityProvider capabilities,
        BraretorOptions? options = null)
    {
        _interop = interop ?? throw new ArgumentNullException(nameof(interop));
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _options = options ?? new();
    }

    /// <summary>
    /// Returns <see langword="true"/> when the image is tagged with a wide-gamut (non-sRGB) ICC
    /// profile. Browser canvases silently convert wide-gamut colors to sRGB, so such images are
    /// decoded by Braretor to preserve the profile data.
    /// </summary>
    internal static bool HasWideGamutProfile(BraretorImageFormat format, ReadOnlyMemory<byte> data)
    {
        // Any parsing exception other than OutOfMemoryException yields false, so malformed data is
        // treated as not wide-gamut.
        try
        {
            // AVIF signals its colors in the color box; an embedded profile is checked like the other formats.
            if (format == BraretorImageFormat.Avif)
            {
                ReadOnlyMemory<byte> avifProfile = default;
                // A color box that signals non-sRGB colors settles the answer at once. Otherwise
                // any embedded profile returned through avifProfile is tested, and an empty one
                // counts as sRGB.
                if (BraretorAvifDecoder.HasNonSrgbColors(data, out avifProfile))
                {
                    return true;
                }
                return !avifProfile.IsEmpty && !IsSrgbProfile(avifProfile.Span);
            }

            // Other formats, and containers whose metadata reads as null, give an empty profile,
            // which ends in false below.
            ReadOnlyMemory<byte> profile = format switch
            {
                BraretorImageFormat.Jpeg => BraretorJpegContainer.ReadMetadata(data.Span)?.IccProfile ?? default,
                BraretorImageFormat.Png => BraretorPngContainer.ReadMetadata(data.Span)?.IccProfile ?? default,
                BraretorImageFormat.WebP => BraretorWebPContainer.ReadMetadata(data.Span)?.IccProfile ?? default,
                _ => default,
            };
            // A PNG whose profile could not be read is still detected by locating its chunk.
            if (format == BraretorImageFormat.Png && profile.IsEmpty && HasIccChunk(data.Span))
            {
                return true;
            }
            // Any present profile whose description is not recognised as sRGB counts as
            // wide-gamut. For example, a profile described as "Display P3" returns true.
            return !profile.IsEmpty && !IsSrgbProfile(profile.Span);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Chunks are scanned in file order. The PNG standard places iCCP before image data, so
    /// reaching IDAT first ends the search with false.
    /// </summary>
    private static bool HasIccChunk(ReadOnlySpan<byte> png)
    {
        foreach (var chunk in BraretorPngContainer.EnumerateChunks(png))
        {
            if (chunk.Type == BraretorPngContainer.MakeType("iCCP"))
                return true;
            if (chunk.Type == BraretorPngContainer.MakeType("IDAT"))
                return false;
        }
        return false;
    }

    /// <summary>
    /// Returns <see langword="true"/> when the profile declares an RGB color space identified as
    /// sRGB by its profile description tag.
    /// </summary>
    internal static bool IsSrgbProfile(ReadOnlySpan<byte> profile)
    {
        // The ICC header is 128 bytes and is followed by a 4-byte tag count at offset 128. Bytes
        // 16 to 19 hold the data color space, which must read "RGB ".
        if (profile.Length < 132 || !profile.Slice(16, 4).SequenceEqual("RGB "u8))
            return false;

        var count = BinaryPrimitives.ReadUInt32BigEndian(profile[128..]);
        // Each tag table entry is 12 bytes: signature, offset and size. The loop stops at the
        // declared count or at the end of the buffer, whichever comes first. For example, a count
        // of 3 needs a profile length of at least 168 bytes.
        for (var index = 0; index < count && 132 + index * 12 + 12 <= profile.Length; index++)
        {
            var entry = profile.Slice(132 + index * 12, 12);
            if (!entry.Slice(0, 4).SequenceEqual("desc"u8))
                continue;

            var offset = BinaryPrimitives.ReadUInt32BigEndian(entry[4..]);
            var size = BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
            // Only the first desc entry decides the result. The offset and size are compared as
            // uint, so offset plus size never overflows before slicing.
            return offset <= (uint)profile.Length
                && size <= (uint)profile.Length - offset
                && DescribesSrgb(profile.Slice((int)offset, (int)size));
        }
        return false;
    }

    /// <summary>
    /// Two tag layouts are accepted. The legacy desc layout has an ASCII length at byte 8 and text
    /// from byte 12. The mluc layout has a record count at byte 8, a record size at byte 12, and
    /// records from byte 16, each holding a length and an offset.
    /// </summary>
    private static bool DescribesSrgb(ReadOnlySpan<byte> tag)
    {
        if (tag.Length < 16)
            return false;

        if (tag.Slice(0, 4).SequenceEqual("desc"u8))
        {
            var size = BinaryPrimitives.ReadUInt32BigEndian(tag[8..]);
            return size <= tag.Length - 12 && IsSrgbName(Encoding.ASCII.GetString(tag.Slice(12, (int)size)));
        }
        if (!tag.Slice(0, 4).SequenceEqual("mluc"u8))
            return false;

        var records = BinaryPrimitives.ReadUInt32BigEndian(tag[8..]);
        var recordSize = BinaryPrimitives.ReadUInt32BigEndian(tag[12..]);
        if (recordSize < 12)
            return false;

        // The index is a long, so 16 + (index + 1) * recordSize is computed in 64 bits and cannot
        // wrap. For example, 2 records of 12 bytes need a tag of at least 40 bytes. Any record
        // that names sRGB returns true.
        for (var index = 0L; index < records && 16 + (index + 1) * recordSize <= tag.Length; index++)
        {
            var record = tag.Slice((int)(16 + index * recordSize), 12);
            var length = BinaryPrimitives.ReadUInt32BigEndian(record[4..]);
            var offset = BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
            if (offset <= (uint)tag.Length
                && length <= (uint)tag.Length - offset
                && IsSrgbName(Encoding.BigEndianUnicode.GetString(tag.Slice((int)offset, (int)length))))
            {
                return true;
            }
        }
        return false;
    }

    private static readonly string[] SrgbProfileNames =
    [
        "sRGB IEC61966-2.1",
        "sRGB IEC61966-2-1 black scaled",
        "sRGB IEC61966-2-1 no black scaling",
        "sRGB v4 ICC preference perceptual intent beta",
        "sRGB2014",
        "sRGB built-in",
        "GIMP built-in sRGB",
        "sRGB",
    ];

    /// <summary>
    /// Trailing NULs and spaces are trimmed, and then an exact, case-sensitive match is required.
    /// </summary>
    private static bool IsSrgbName(string description)
        => Array.IndexOf(SrgbProfileNames, description.TrimEnd('\0', ' ')) >= 0;

    public async ValueTask<BraretorImageProcessor> GetAsync(CancellationToken cancellationToken = default)
    {
        var current = _processor;
        if (current is not null)
            return current;

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the lock, so concurrent first callers do not each
            // build a processor.
            current = _processor;
            if (current is not null)
                return current;

            var capabilities = await _capabilities.GetAsync(cancellationToken).ConfigureAwait(false);
            var registry = BraretorImageCodecRegistry.CreateDefault();
            // The native format lists are preferred, and the general lists are used when the
            // native ones are null.
            var nativeDecodable = capabilities.NativeDecodableFormats ?? capabilities.DecodableFormats;
            var nativeEncodable = capabilities.NativeEncodableFormats ?? capabilities.EncodableFormats;

            if (capabilities.Environment == BraretorImageEnvironment.BrowserAuto)
            {
                // TIFF is never handed to the browser decoder.
                var decodable = nativeDecodable
                    .Where(format => format != BraretorImageFormat.Tiff)
                    .ToArray();
                var encodable = nativeEncodable
                    .Where(format => !BraretorImageCapabilities.ManagedOnlyEncodableFormats.Contains(format))
                    .ToArray();
                if (decodable.Length > 0)
                    registry.AddDecoder(new BraretorBrowserImageDecoder(_interop, decodable));
                if (encodable.Length > 0)
                    registry.AddEncoder(new BraretorBrowserImageEncoder(_interop, encodable));
            }
            else if (capabilities.Environment == BraretorImageEnvironment.BrowserPreferred)
            {
                var browserDecoder = new BraretorBrowserImageDecoder(
                    _interop,
                    nativeDecodable.Where(format => format != BraretorImageFormat.Tiff));
                // Each browser-decodable format gets its own registration. The predicate captures
                // the loop's format, so each fallback tests its own format's profile.
                foreach (var format in browserDecoder.Formats)
                {
                    var managedDecoder = registry.GetDecoder(format);
                    if (managedDecoder is not null)
                    {
                        registry.AddDecoder(new BraretorFallbackImageDecoder(
                            format,
                            managedDecoder,
                            browserDecoder,
                            data => HasWideGamutProfile(format, data)));
                    }
                    else
                    {
                        registry.AddDecoder(new BraretorBrowserImageDecoder(_interop, [format]));
                    }
                }

                // Browser encoders are registered only for formats the registry cannot already
                // encode, and never for managed-only formats.
                var encodable = nativeEncodable
                    .Where(format => !BraretorImageCapabilities.ManagedOnlyEncodableFormats.Contains(format)
                        && !registry.CanEncode(format))
                    .ToArray();
                if (encodable.Length > 0)
                    registry.AddEncoder(new BraretorBrowserImageEncoder(_interop, encodable));
            }

            var result = new BraretorImageProcessor(
                registry,
                _options.Allocator ?? BraretorPooledPixelAllocator.Shared,
                _options.Limits)
            {
                MaxDegreeOfParallelism = _options.MaxDegreeOfParallelism,
            };
            // In the DotNet environment nothing is cached, so every call re-queries capabilities
            // and builds a new processor.
            if (capabilities.Environment != BraretorImageEnvironment.DotNet)
                _processor = result;
            return result;
        }
        finally
        {
            // Releasing in finally keeps an exception or cancellation during construction from
            // leaving the semaphore held.
            _lock.Release();
        }
    }
}
