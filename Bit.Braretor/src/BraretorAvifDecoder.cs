/*
 * Reads AVIF files by parsing the HEIF container, then decoding the AV1 data with the managed
 * decoder. Size queries and full decodes go through the same steps to find the primary item and
 * apply the clean-aperture crop and the rotation and mirror properties, so both report matching
 * dimensions. A file with no primary item is handled as an image sequence: only the first sample
 * of its video track is decoded. A full decode converts the colour image to RGB, writes any alpha
 * item into the same buffer and unpremultiplies it when a 'prem' link says so. It then crops,
 * optionally rotates, and attaches the Exif, ICC and XMP metadata.
 */
using System.Buffers.Binary;
using System.Drawing;

namespace Bit.Braretor;

/// <summary>Decodes HEIF AVIF files using parsed boxes and the managed AV1 decoder.</summary>
public sealed class BraretorAvifDecoder : IBraretorImageDecoder
{
    /// <summary>
    /// Backing array for Formats; AVIF is the only format this decoder claims.
    /// </summary>
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Avif];

    /// <inheritdoc />
    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    /// <inheritdoc />
    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data)
    {
        // Only the size and alpha flag are passed on: the reported size already has any
        // quarter-turn swap applied, and the orientation reported is always Normal.
        if (ReadSize(data, cropped: true) is not var (width, height, hasAlpha, orientation))
        {
            return null;
        }

        return new BraretorImageInfo(width, height, BraretorImageFormat.Avif, BraretorOrientation.Normal, HasAlpha: hasAlpha);
    }

    /// <summary>
    /// Reads the image size without the clean aperture's crop, with the container's rotation applied.
    /// </summary>
    internal static (int Width, int Height)? UncroppedSize(ReadOnlySpan<byte> data)
        => ReadSize(data, cropped: false) is var (width, height, _, _) ? (width, height) : null;

    /// <summary>The orientation the container's rotation and mirror properties describe.</summary>
    internal static BraretorOrientation ContainerOrientation(ReadOnlySpan<byte> data)
        => ReadSize(data, cropped: true) is var (_, _, _, orientation) ? orientation : BraretorOrientation.Normal;

    /// <summary>
    /// The image size with its container's transforms applied, and whether the image carries alpha.
    /// </summary>
    private static (int Width, int Height, bool HasAlpha, BraretorOrientation Orientation)? ReadSize(ReadOnlySpan<byte> data, bool cropped)
    {
        // The signature check lets non-AVIF input return null without parsing or throwing.
        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.Avif)
        {
            return null;
        }

        try
        {
            var file = BraretorAvifContainer.ParseHeaders(data);
            // With no primary item the size comes from the track header, with no alpha and no
            // transforms; a zero track width or height yields null.
            if (PrimaryItem(file) is not { } item)
            {
                if (file.TrackAv1C is not null)
                {
                    var (trackWidth, trackHeight) = file.TrackSize;
                    return trackWidth > 0 && trackHeight > 0 ? (trackWidth, trackHeight, false, BraretorOrientation.Normal) : null;
                }

                return null;
            }

            // The 'ispe' payload is a 4-byte version and flags field followed by big-endian 32-bit
            // width and height, so 12 bytes are needed.
            if (file.FindProperty(item, BraretorAvifContainer.Ispe) is not { Length: >= 12 } ispe)
            {
                return null;
            }

            var span = file.PropertyData(ispe);
            // Values above int.MaxValue are clamped rather than wrapped to a negative number, so
            // 0x80000000 becomes 2147483647; only a zero size is rejected below.
            var logicalWidth = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(span[4..]), int.MaxValue);
            var logicalHeight = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(span[8..]), int.MaxValue);
            if (logicalWidth <= 0 || logicalHeight <= 0)
            {
                return null;
            }

            // The crop comes from 'clap' and the orientation from 'irot' and 'imir', taken in
            // property order.
            var (crop, orientation) = Transforms(file, item, logicalWidth, logicalHeight);

            // The crop is taken in the stored image's terms, so its size is swapped along with the axes
            // when the rotation turns the image's sides.
            var width = cropped ? crop.Width : logicalWidth;
            var height = cropped ? crop.Height : logicalHeight;
            // For example, an 'ispe' of 4000x3000 with a quarter-turn 'irot' reports 3000x4000.
            if (BraretorOrientationMath.SwapsDimensions(orientation))
            {
                (width, height) = (height, width);
            }

            // Alpha is judged only by whether an alpha auxiliary item is linked; its data is not
            // read.
            return (width, height, FindAlpha(file, item) is not null, orientation);
        }
        catch (Exception exception) when (exception is BraretorImageException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public ValueTask<BraretorImageBuffer> DecodeAsync(
        ReadOnlyMemory<byte> data,
        BraretorDecodeOptions options,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken = default)
        => new(Decode(data, options, allocator, false, cancellationToken));

    /// <summary>
    /// Decodes an AVIF image.
    /// </summary>
    internal static BraretorImageBuffer Decode(ReadOnlyMemory<byte> data, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, bool nearestChroma, CancellationToken cancellationToken = default)
    {
        // Null options or allocator fall back to the shared defaults.
        options ??= BraretorDecodeOptions.Default;
        allocator ??= BraretorPooledPixelAllocator.Shared;
        // The encoded-size limit is enforced before the signature check and any parsing.
        options.Limits.ValidateEncodedSize(data.Length);

        if (BraretorImageFormats.Detect(data.Span) != BraretorImageFormat.Avif)
        {
            throw new BraretorImageDecodeException("Not an AVIF image.");
        }

        try
        {
            return DecodeCore(data, options, allocator, nearestChroma, cancellationToken);
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            throw new BraretorImageDecodeException("Corrupt AVIF image data.", exception);
        }
    }

    private static BraretorImageBuffer DecodeCore(ReadOnlyMemory<byte> data, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, bool nearestChroma, CancellationToken cancellationToken)
    {
        // The whole file is parsed here because item data is read, not just the headers.
        var file = BraretorAvifContainer.Parse(data);
        var primary = PrimaryItem(file);
        // On the sequence path orientation stays Normal, since no item rotation or mirror applies.
        var orientation = BraretorOrientation.Normal;
        BraretorImageBuffer result;
        if (primary is null)
        {
            // An image sequence ('avis') has no 'pitm', so the video track's first frame is decoded instead.
            using var frame = file.FirstTrackSample is var (sampleOffset, sampleLength)
                && file.TrackAv1C is var (av1COffset, av1CLength)
                ? DecodeAv1(Concat(data.Span.Slice(av1COffset, av1CLength), data.Span.Slice(sampleOffset, sampleLength)), options, cancellationToken)
                : throw new BraretorImageDecodeException("The AVIF file has no primary image item and no image sequence.");

            // The buffer takes the frame's decoded size with no crop; the frame itself is released
            // by the using when this block ends.
            result = BraretorImageBuffer.Create(frame.Width, frame.Height, allocator, false, options.Limits);
            try
            {
                // No item colour boxes apply, so the colours the sequence header declares are used.
                BraretorAvifColor.WriteRgb(frame, ColorOf(file, null, frame.Seq), result, 0, 0, nearestChroma);
            }
            catch
            {
                // The buffer is disposed before rethrowing so its pixels return to the allocator.
                result.Dispose();
                throw;
            }
        }
        else
        {
            // The declared size is checked against the limits before any AV1 data is decoded.
            if (file.FindProperty(primary, BraretorAvifContainer.Ispe) is { Length: >= 12 } primaryIspe)
            {
                // Unlike ReadSize, which clamps, a declared size over int.MaxValue is an error
                // here; a missing 'ispe' skips this early check.
                var declared = file.PropertyData(primaryIspe);
                var declaredWidth = BinaryPrimitives.ReadUInt32BigEndian(declared[4..]);
                var declaredHeight = BinaryPrimitives.ReadUInt32BigEndian(declared[8..]);
                if (declaredWidth == 0 || declaredHeight == 0 || declaredWidth > int.MaxValue || declaredHeight > int.MaxValue)
                {
                    throw new BraretorImageDecodeException("Invalid AVIF image size.");
                }

                options.Limits.Validate((int)declaredWidth, (int)declaredHeight);
            }

            // The buffer belongs to this method until it is returned; every failure path below
            // disposes it.
            result = DecodeItem(file, primary, alphaOnly: false, nearestChroma, options, allocator, cancellationToken);
            try
            {
                // Alpha is written in place into the colour buffer, so both must be the same size.
                if (FindAlpha(file, primary) is { } alpha)
                {
                    DecodeAlpha(file, alpha, result, options, allocator, cancellationToken);
                    // Unpremultiplying needs the alpha values, so it runs only after DecodeAlpha
                    // has filled them.
                    if (IsPremultiplied(primary, alpha))
                    {
                        BraretorAvifColor.Unpremultiply(result);
                    }
                }

                (var crop, orientation) = Transforms(file, primary, result.Width, result.Height);
                // The crop is computed against the decoded size; when it covers the whole image
                // the buffer is kept and no copy is made.
                if (crop.Width != result.Width || crop.Height != result.Height)
                {
                    // If CopyRegion throws, the catch below disposes the uncropped buffer; on
                    // success the old one is released here.
                    var cropped = result.CopyRegion(crop, allocator);
                    result.Dispose();
                    result = cropped;
                }
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        // Both decode paths share this block, which owns result and disposes it on any failure.
        try
        {
            BraretorImageMetadata metadata;
            if (options.ReadMetadata)
            {
                try
                {
                    // A metadata failure degrades to empty metadata rather than failing the
                    // decode; a null primary also yields empty metadata.
                    metadata = ReadMetadata(file, primary, options.FileName);
                }
                catch (Exception exception) when (exception is BraretorImageException or ArgumentException or IndexOutOfRangeException)
                {
                    metadata = new BraretorImageMetadata(null, default, default, BraretorImageFormat.Avif, options.FileName);
                }
            }
            else
            {
                metadata = new BraretorImageMetadata(null, default, default, BraretorImageFormat.Avif, options.FileName);
            }

            // When pixels are rotated, the metadata orientation is reset to Normal so consumers do
            // not apply the turn a second time.
            if (options.AutoOrient)
            {
                if (orientation != BraretorOrientation.Normal)
                {
                    var context = new BraretorOperationContext(allocator, options.Limits, cancellationToken, maxDegreeOfParallelism: options.MaxDegreeOfParallelism);
                    var rotated = new BraretorOrientationOperation(orientation).Apply(result, context);
                    // Apply can hand back the same buffer; disposing it in that case would destroy
                    // the image being returned.
                    if (!ReferenceEquals(rotated, result))
                    {
                        result.Dispose();
                    }

                    result = rotated;
                }

                metadata = metadata.WithOrientation(BraretorOrientation.Normal);
            }
            else
            {
                // Report the image as stored, with the container's rotation and mirror as its orientation.
                metadata = metadata.Exif is not null
                    ? metadata.WithOrientation(orientation)
                    : orientation == BraretorOrientation.Normal
                        ? metadata
                        : new BraretorImageMetadata(BraretorExifData.FromOrientation(orientation), metadata.IccProfile, metadata.Xmp, BraretorImageFormat.Avif, metadata.FileName);
            }

            // Callers see metadata only after the orientation decision above has been applied.
            result.Metadata = metadata;
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Parses the full file and reads metadata without decoding pixels.
    /// </summary>
    internal static BraretorImageMetadata ReadMetadata(ReadOnlyMemory<byte> avif, string? fileName = null)
    {
        var file = BraretorAvifContainer.Parse(avif);
        return ReadMetadata(file, PrimaryItem(file), fileName);
    }

    private static BraretorImageMetadata ReadMetadata(BraretorAvifContainer file, BraretorHeifItem? primary, string? fileName)
    {
        BraretorExifData? exif = null;
        var icc = ReadOnlyMemory<byte>.Empty;
        var xmp = ReadOnlyMemory<byte>.Empty;

        if (primary is not null)
        {
            // ToArray copies the ICC bytes out of the container, and yields an empty array when
            // there is no 'prof' or 'rICC' colour box.
            icc = IccProfile(file, primary).ToArray();
            foreach (var item in file.Items.Values)
            {
                // HEIF's cdsc associations say which image a metadata item describes.
                if (!item.References.Any(r => r.Type == BraretorAvifContainer.Cdsc && r.ToItemId == primary.Id))
                {
                    continue;
                }

                // Only the first linked Exif item is used; later ones are ignored.
                if (item.Type == BraretorAvifContainer.Exif && exif is null)
                {
                    var payload = file.GetItemData(item);
                    if (payload.Length >= 4)
                    {
                        // An Exif item starts with a big-endian 32-bit offset to the TIFF header,
                        // counted from the end of that field: offset 0 reads from byte 4, and
                        // offset 6 from byte 10. The comparison rejects offsets past the payload's
                        // end.
                        var offset = BinaryPrimitives.ReadUInt32BigEndian(payload);
                        if (offset <= payload.Length - 4)
                        {
                            exif = BraretorExifReader.Read(payload.AsSpan(4 + (int)offset));
                        }
                    }
                }
                else if (item.Type == BraretorAvifContainer.Mime && xmp.IsEmpty && item.ContentType == "application/rdf+xml")
                {
                    xmp = file.GetItemData(item);
                }
            }
        }

        return new BraretorImageMetadata(exif, icc, xmp, BraretorImageFormat.Avif, fileName);
    }

    /// <summary>
    /// Reports whether the file declares any colour that is not sRGB.
    /// </summary>
    internal static bool HasNonSrgbColors(ReadOnlyMemory<byte> avif, out ReadOnlyMemory<byte> iccProfile)
    {
        // The ICC output is set only for a primary item with a 'prof' or 'rICC' colour box, and it
        // can be set even when the method returns false.
        var file = BraretorAvifContainer.Parse(avif);
        var primary = PrimaryItem(file);
        iccProfile = default;

        BraretorAvifNclx? color;
        if (primary is null)
        {
            // For a sequence the colours come from the sequence header in the track's 'av1C';
            // without one, color stays null and the result is false.
            color = file.TrackAv1C is var (offset, length)
                && BraretorAv1Decoder.FindSequenceHeader(ConfigObus(avif.Span.Slice(offset, length))) is { } seq
                ? ColorOf(file, null, seq)
                : null;
        }
        else
        {
            if (IccProperty(file, primary) is { } colr)
            {
                // The slice skips the 4-byte colour type and points into the caller's memory
                // rather than copying it.
                iccProfile = avif.Slice(colr.Offset + 4, colr.Length - 4);
            }

            // A grid has no colour of its own in its tiles' headers, so the first tile is read instead.
            var grid = primary;
            if (primary.Type == BraretorAvifContainer.Grid)
            {
                var tile = primary.References.FirstOrDefault(r => r.Type == BraretorAvifContainer.Dimg).ToItemId;
                if (file.GetItem(tile) is { } tileItem)
                {
                    grid = tileItem;
                }
            }

            // The primary's own 'colr' wins, then the first tile's, then the first tile's sequence
            // header. An nclx of 2/2/2 counts as absent in ItemColor and falls through to the
            // header.
            color = ItemColor(file, file.FindProperty(primary, BraretorAvifContainer.Colr) is not null ? primary : grid)
                ?? (SequenceHeaderOf(file, grid) is { } seq ? (BraretorAvifNclx?)ColorOf(file, null, seq) : null);
        }

        // With no colour declaration at all, the image is treated as sRGB.
        if (color is not { } nclx)
        {
            return false;
        }

        // The BT.709 and BT.601 primaries (and unspecified ones) are taken as sRGB's; the linear, PQ and HLG
        // transfer characteristics are not.
        return nclx.ColorPrimaries is not (1 or 2 or 5 or 6) || nclx.TransferCharacteristics is 8 or 16 or 18;
    }

    /// <summary>
    /// Only AV1 items have a sequence header. The 'av1C' configuration OBUs are searched first,
    /// then the start of the item's own data; other item types give null.
    /// </summary>
    private static BraretorAv1SequenceHeader? SequenceHeaderOf(BraretorAvifContainer file, BraretorHeifItem item)
        => item.Type == BraretorAvifContainer.Av01
            ? file.FindProperty(item, BraretorAvifContainer.Av1C) is { } av1C
                && BraretorAv1Decoder.FindSequenceHeader(ConfigObus(file.PropertyData(av1C))) is { } fromConfig
                ? fromConfig
                : BraretorAv1Decoder.FindSequenceHeader(file.GetItemDataStart(item))
            : null;

    /// <summary>
    /// Returns the first 'colr' property whose 4-byte type is 'prof' or 'rICC'; nclx colour boxes
    /// are skipped.
    /// </summary>
    private static BraretorHeifProperty? IccProperty(BraretorAvifContainer file, BraretorHeifItem item)
    {
        foreach (var property in item.Properties)
        {
            if (property.Type == BraretorAvifContainer.Colr
                && property.Length >= 4
                && BinaryPrimitives.ReadUInt32BigEndian(file.PropertyData(property)) is var kind
                && (kind == BraretorAvifContainer.Prof || kind == BraretorAvifContainer.Ricc))
            {
                return property;
            }
        }

        return null;
    }

    private static ReadOnlySpan<byte> IccProfile(BraretorAvifContainer file, BraretorHeifItem item)
        => IccProperty(file, item) is { } colr ? file.PropertyData(colr)[4..] : default;

    /// <summary>
    /// A missing 'meta' box or a primary id of 0 means no primary item (the sequence path), but an
    /// id that names no item is an error.
    /// </summary>
    private static BraretorHeifItem? PrimaryItem(BraretorAvifContainer file)
    {
        if (!file.HasMeta || file.PrimaryItemId == 0)
        {
            return null;
        }

        return file.GetItem(file.PrimaryItemId)
            ?? throw new BraretorImageDecodeException("Invalid AVIF file: the primary item does not exist.");
    }

    /// <summary>
    /// The alpha item is the first, in Items order, that has an 'auxl' reference to the primary and
    /// an 'auxC' URN in AlphaUrns. The URN follows a 4-byte header and ends at the first zero byte,
    /// or at the end of the data if there is none.
    /// </summary>
    private static BraretorHeifItem? FindAlpha(BraretorAvifContainer file, BraretorHeifItem primary)
    {
        foreach (var item in file.Items.Values)
        {
            if (!item.References.Any(r => r.Type == BraretorAvifContainer.Auxl && r.ToItemId == primary.Id))
            {
                continue;
            }

            if (file.FindProperty(item, BraretorAvifContainer.AuxC) is { Length: >= 4 } auxC)
            {
                var span = file.PropertyData(auxC)[4..];
                var end = span.IndexOf((byte)0);
                var urn = System.Text.Encoding.ASCII.GetString(end < 0 ? span : span[..end]);
                if (Array.IndexOf(AlphaUrns, urn) >= 0)
                {
                    return item;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Both URNs are compared exactly, after ASCII decoding.
    /// </summary>
    private static readonly string[] AlphaUrns = ["urn:mpeg:mpegB:cicp:systems:auxiliary:alpha", "urn:mpeg:hevc:2015:auxid:1"];

    /// <summary>
    /// A 'prem' reference counts in either direction between the two items.
    /// </summary>
    private static bool IsPremultiplied(BraretorHeifItem primary, BraretorHeifItem alpha)
        => primary.References.Any(r => r.Type == BraretorAvifContainer.Prem && r.ToItemId == alpha.Id)
            || alpha.References.Any(r => r.Type == BraretorAvifContainer.Prem && r.ToItemId == primary.Id);

    /// <summary>
    /// Has two modes: with alphaOnly it writes alpha into target, which must then be non-null, and
    /// returns that same buffer; otherwise it returns a new RGB buffer owned by the caller.
    /// </summary>
    private static BraretorImageBuffer DecodeItem(BraretorAvifContainer file, BraretorHeifItem item, bool alphaOnly, bool nearestChroma, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken, BraretorImageBuffer? target = null)
    {
        if (item.Type == BraretorAvifContainer.Av01)
        {
            using var frame = DecodeAv1Item(file, item, options, cancellationToken);
            if (alphaOnly)
            {
                // The alpha image must match the colour image pixel for pixel; no scaling is done.
                if (frame.Width != target!.Width || frame.Height != target.Height)
                {
                    throw new BraretorImageDecodeException("The AVIF alpha image does not match the colour image's size.");
                }

                BraretorAvifColor.WriteAlpha(frame, target, 0, 0);
                return target;
            }

            var image = BraretorImageBuffer.Create(frame.Width, frame.Height, allocator, false, options.Limits);
            try
            {
                // A lone AV1 image with no container colour declaration takes the colours the sequence
                // header declares.
                BraretorAvifColor.WriteRgb(frame, ColorOf(file, item, frame.Seq), image, 0, 0, nearestChroma);
                return image;
            }
            catch
            {
                image.Dispose();
                throw;
            }
        }

        // Only single AV1 items and grids of AV1 tiles are decoded.
        if (item.Type != BraretorAvifContainer.Grid)
        {
            throw new BraretorImageDecodeException($"AVIF items of type '{FourCcName(item.Type)}' are not supported.");
        }

        // At most 64 bytes of the grid descriptor are read. It holds a version byte that must be
        // 0, a flags byte, rows minus one, columns minus one, then 16-bit or 32-bit dimensions.
        var descriptor = file.GetItemData(item, 64);
        if (descriptor.Length < 8 || descriptor[0] != 0)
        {
            throw new BraretorImageDecodeException("Invalid AVIF image grid.");
        }

        // For example, bytes 1 and 2 give 2 rows and 3 columns, so six tiles; each count can reach
        // at most 256.
        var rows = descriptor[2] + 1;
        var cols = descriptor[3] + 1;
        int width, height;
        // Flag bit 0 selects 32-bit dimensions, which need 12 bytes instead of 8.
        if ((descriptor[1] & 1) != 0)
        {
            if (descriptor.Length < 12)
            {
                throw new BraretorImageDecodeException("Invalid AVIF image grid.");
            }

            var w = BinaryPrimitives.ReadUInt32BigEndian(descriptor.AsSpan(4));
            var h = BinaryPrimitives.ReadUInt32BigEndian(descriptor.AsSpan(8));
            if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue)
            {
                throw new BraretorImageDecodeException("Invalid AVIF image grid size.");
            }

            width = (int)w;
            height = (int)h;
        }
        else
        {
            width = BinaryPrimitives.ReadUInt16BigEndian(descriptor.AsSpan(4));
            height = BinaryPrimitives.ReadUInt16BigEndian(descriptor.AsSpan(6));
        }

        // The output size is checked against the limits before any tile is decoded.
        options.Limits.Validate(width, height);

        // Tiles are the 'dimg' references in row-major order, and their count must equal rows
        // times columns.
        var tiles = item.References.Where(r => r.Type == BraretorAvifContainer.Dimg).Select(r => r.ToItemId).ToArray();
        if (tiles.Length != rows * cols)
        {
            throw new BraretorImageDecodeException("The AVIF image grid lists the wrong number of tiles.");
        }

        var tileItems = new BraretorHeifItem[tiles.Length];
        for (var i = 0; i < tiles.Length; i++)
        {
            // Every tile must exist and be an AV1 item, so nested grids are refused.
            tileItems[i] = file.GetItem(tiles[i]) ?? throw new BraretorImageDecodeException("An AVIF grid tile does not exist.");
            if (tileItems[i].Type != BraretorAvifContainer.Av01)
            {
                throw new BraretorImageDecodeException("AVIF grid tiles must be AV1 images.");
            }
        }

        // Tiles the grid lists more than once are decoded once and written in each place they appear.
        // The other tiles may be decoded in parallel: every cell's output rectangle is disjoint, so
        // concurrent row writes never race.
        var groups = new Dictionary<uint, List<int>>();
        var groupList = new List<List<int>>();
        // Maps each distinct tile id to its cells in first-appearance order. For example, tiles
        // [7,8,7,9] give groups [0,2], [1] and [3], so group 0 always contains cell 0.
        for (var i = 0; i < tiles.Length; i++)
        {
            if (!groups.TryGetValue(tiles[i], out var cells))
            {
                groupList.Add(groups[tiles[i]] = cells = []);
            }

            cells.Add(i);
        }

        // An alpha grid must produce exactly the colour buffer's size.
        if (alphaOnly && (target!.Width != width || target.Height != height))
        {
            throw new BraretorImageDecodeException("The AVIF alpha image does not match the colour image's size.");
        }

        var result = alphaOnly ? target! : BraretorImageBuffer.Create(width, height, allocator, true, options.Limits);
        try
        {
            // The tile size and the colour come from the first tile, which is decoded and written before
            // the rest.
            int tileW = 0, tileH = 0;
            var color = default(BraretorAvifNclx);
            // A null MaxDegreeOfParallelism means sequential decoding.
            var parallelism = Math.Max(1, options.MaxDegreeOfParallelism ?? 1);
            using (var first = DecodeAv1Item(file, tileItems[0], options, cancellationToken))
            {
                tileW = first.Width;
                tileH = first.Height;
                // Columns of full tiles must cover the width, but one column fewer must not. For
                // width 1000 in 3 columns, a tileW of 334 passes (1002 and 668), while 500 fails
                // because 2 tiles already reach 1000. The long arithmetic avoids overflow.
                if ((long)tileW * cols < width || (long)tileH * rows < height
                    || ((long)tileW * (cols - 1) >= width) || ((long)tileH * (rows - 1) >= height))
                {
                    throw new BraretorImageDecodeException("The AVIF image grid tiles do not match the image size.");
                }

                // The grid's own 'colr' wins over the first tile's, and the resulting colour is
                // used for every tile.
                color = ColorOf(file, file.FindProperty(item, BraretorAvifContainer.Colr) is not null ? item : tileItems[0], first.Seq);
                // Group 0 holds cell 0, so compositing the first decoded tile here fills every
                // cell that repeats it.
                Composite(first, groupList[0]);
            }

            // Cell positions are row-major: with 3 columns, cell 4 lands at x = tileW and y =
            // tileH.
            void Composite(BraretorAv1Image frame, List<int> cells)
            {
                foreach (var cell in cells)
                {
                    var x = (cell % cols) * tileW;
                    var y = (cell / cols) * tileH;
                    if (alphaOnly)
                    {
                        BraretorAvifColor.WriteAlpha(frame, result, x, y);
                    }
                    else
                    {
                        BraretorAvifColor.WriteRgb(frame, color, result, x, y, nearestChroma);
                    }
                }
            }

            // Each distinct tile is decoded once and must match the first tile's size.
            void DecodeGroup(int g)
            {
                var cells = groupList[g];
                using var frame = DecodeAv1Item(file, tileItems[cells[0]], options, cancellationToken);
                if (frame.Width != tileW || frame.Height != tileH)
                {
                    throw new BraretorImageDecodeException("AVIF grid tiles differ in size.");
                }

                Composite(frame, cells);
            }

            // Group 0 is already written, so the work starts at group 1; parallel decoding is used
            // only when at least two groups remain.
            if (parallelism > 1 && groupList.Count > 2)
            {
                BraretorParallelRows.For(1, groupList.Count, new ParallelOptions
                {
                    MaxDegreeOfParallelism = parallelism,
                    CancellationToken = cancellationToken
                }, DecodeGroup);
            }
            else
            {
                for (var g = 1; g < groupList.Count; g++)
                {
                    DecodeGroup(g);
                }
            }

            return result;
        }
        catch
        {
            // In alpha mode the buffer belongs to the caller and is left alone.
            if (!alphaOnly)
            {
                result.Dispose();
            }

            throw;
        }
    }

    private static void DecodeAlpha(BraretorAvifContainer file, BraretorHeifItem alpha, BraretorImageBuffer image, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken)
        => DecodeItem(file, alpha, alphaOnly: true, false, options, allocator, cancellationToken, image);

    private static BraretorAv1Image DecodeAv1Item(BraretorAvifContainer file, BraretorHeifItem item, BraretorDecodeOptions options, CancellationToken cancellationToken)
    {
        // The 'av1C' configuration OBUs are passed with the item data, and the data read is
        // bounded by MaxEncodedBytes; an item without 'av1C' passes an empty span.
        var config = file.FindProperty(item, BraretorAvifContainer.Av1C) is { } av1C
            ? ConfigObus(file.PropertyData(av1C))
            : default;

        var frame = DecodeAv1(file.GetItemData(item, options.Limits.MaxEncodedBytes, config), options, cancellationToken);
        if (frame.SkippedFrames && file.FindProperty(item, BraretorAvifContainer.Ispe) is { Length: >= 12 } declared)
        {
            // When frames were skipped, the decoded picture is only usable if it already has the declared
            // size; a layered image whose full size comes from inter predicted layers is refused.
            var span = file.PropertyData(declared);
            if (BinaryPrimitives.ReadUInt32BigEndian(span[4..]) != (uint)frame.Width
                || BinaryPrimitives.ReadUInt32BigEndian(span[8..]) != (uint)frame.Height)
            {
                // The frame is released here because the caller never receives it.
                frame.Dispose();
                throw new BraretorImageDecodeException(
                    "This layered (progressive) AVIF image builds its full size from inter predicted layers, which the managed decoder does not support.");
            }
        }

        return frame;
    }

    /// <summary>
    /// The whole array, from offset 0, is one OBU stream.
    /// </summary>
    private static BraretorAv1Image DecodeAv1(byte[] obus, BraretorDecodeOptions options, CancellationToken cancellationToken)
        => BraretorAv1Decoder.Decode(obus, 0, obus.Length, options.Limits, cancellationToken);

    /// <summary>The OBUs an 'av1C' configuration record carries in front of the sample's own.</summary>
    private static ReadOnlySpan<byte> ConfigObus(ReadOnlySpan<byte> av1C) => av1C.Length > 4 ? av1C[4..] : default;

    /// <summary>
    /// Builds the stream for a sequence's first frame: the configuration OBUs followed by the
    /// sample. An 'av1C' of 4 bytes or fewer contributes nothing.
    /// </summary>
    private static byte[] Concat(ReadOnlySpan<byte> av1C, ReadOnlySpan<byte> sample)
    {
        var config = ConfigObus(av1C);
        var data = new byte[config.Length + sample.Length];
        config.CopyTo(data);
        sample.CopyTo(data.AsSpan(config.Length));
        return data;
    }

    /// <summary>The container's declared colours, else the sequence header's (CICP 2/2/2 means unspecified).</summary>
    private static BraretorAvifNclx ColorOf(BraretorAvifContainer file, BraretorHeifItem? item, BraretorAv1SequenceHeader seq)
        => (item is null ? null : ItemColor(file, item))
            ?? new BraretorAvifNclx(seq.ColorPrimaries, seq.TransferCharacteristics, seq.MatrixCoefficients, seq.FullRange);

    /// <summary>
    /// Reads the first nclx 'colr' of at least 11 bytes: 4-byte type, 16-bit primaries, transfer
    /// and matrix, then a byte whose top bit marks full range. A 2/2/2 nclx returns null at once,
    /// so later colour boxes are not examined.
    /// </summary>
    private static BraretorAvifNclx? ItemColor(BraretorAvifContainer file, BraretorHeifItem item)
    {
        foreach (var property in item.Properties)
        {
            if (property.Type == BraretorAvifContainer.Colr && property.Length >= 11)
            {
                var span = file.PropertyData(property);
                if (BinaryPrimitives.ReadUInt32BigEndian(span) == BraretorAvifContainer.Nclx)
                {
                    var color = new BraretorAvifNclx(
                        BinaryPrimitives.ReadUInt16BigEndian(span[4..]),
                        BinaryPrimitives.ReadUInt16BigEndian(span[6..]),
                        BinaryPrimitives.ReadUInt16BigEndian(span[8..]),
                        (span[10] & 0x80) != 0);
                    return color.ColorPrimaries == 2 && color.TransferCharacteristics == 2 && color.MatrixCoefficients == 2
                        ? null
                        : color;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Properties are taken in association order. A 'clap' counts only while no rotation or mirror
    /// has been seen; a second 'clap' crops within the first, with its offsets added.
    /// </summary>
    private static (Rectangle crop, BraretorOrientation orientation) Transforms(BraretorAvifContainer file, BraretorHeifItem item, int width, int height)
    {
        var crop = new Rectangle(0, 0, width, height);
        var orientation = BraretorOrientation.Normal;

        foreach (var property in item.Properties)
        {
            if (property.Type == BraretorAvifContainer.Clap)
            {
                if (orientation != BraretorOrientation.Normal)
                {
                    continue;
                }

                if (CleanAperture(file.PropertyData(property), crop.Width, crop.Height) is { } rect)
                {
                    crop = new Rectangle(crop.X + rect.X, crop.Y + rect.Y, rect.Width, rect.Height);
                }
            }
            else if (property.Type == BraretorAvifContainer.Irot && property.Length >= 1)
            {
                // The two low bits give anticlockwise quarter turns: 1 maps to Rotate270, 2 to
                // Rotate180 and 3 to Rotate90.
                var ccw = (file.PropertyData(property)[0] & 3) switch
                {
                    1 => BraretorOrientation.Rotate270,
                    2 => BraretorOrientation.Rotate180,
                    3 => BraretorOrientation.Rotate90,
                    _ => BraretorOrientation.Normal
                };
                orientation = BraretorOrientationMath.Then(orientation, ccw);
            }
            else if (property.Type == BraretorAvifContainer.Imir && property.Length >= 1)
            {
                // Mirror bit 0 chooses the axis: 0 gives FlipVertical and 1 gives FlipHorizontal,
                // composed after any earlier rotation.
                orientation = BraretorOrientationMath.Then(orientation, (file.PropertyData(property)[0] & 1) == 0 ? BraretorOrientation.FlipVertical : BraretorOrientation.FlipHorizontal);
            }
        }

        return (crop, orientation);
    }

    /// <summary>
    /// Reads eight 32-bit fractions: width, height, and signed horizontal and vertical offsets of
    /// the crop's centre from the image centre. A zero denominator or a rectangle outside the image
    /// gives null, so no crop is applied.
    /// </summary>
    private static Rectangle? CleanAperture(ReadOnlySpan<byte> p, int width, int height)
    {
        if (p.Length < 32)
        {
            return null;
        }

        double widthN = BinaryPrimitives.ReadUInt32BigEndian(p);
        double widthD = BinaryPrimitives.ReadUInt32BigEndian(p[4..]);
        double heightN = BinaryPrimitives.ReadUInt32BigEndian(p[8..]);
        double heightD = BinaryPrimitives.ReadUInt32BigEndian(p[12..]);
        double horizN = BinaryPrimitives.ReadInt32BigEndian(p[16..]);
        double horizD = BinaryPrimitives.ReadUInt32BigEndian(p[20..]);
        double vertN = BinaryPrimitives.ReadInt32BigEndian(p[24..]);
        double vertD = BinaryPrimitives.ReadUInt32BigEndian(p[28..]);
        if (widthD == 0 || heightD == 0 || horizD == 0 || vertD == 0)
        {
            return null;
        }

        var visibleWidth = Math.Round(widthN / widthD);
        var visibleHeight = Math.Round(heightN / heightD);
        // For example, width 100 with clean width 80/1 and offset 0/1 gives x = 10. Width 101
        // gives 10.5, which Math.Round's default to-even rounding turns into 10.
        var x = Math.Round(horizN / horizD + (width - widthN / widthD) / 2d);
        var y = Math.Round(vertN / vertD + (height - heightN / heightD) / 2d);
        if (visibleWidth <= 0 || visibleHeight <= 0 || x < 0 || y < 0 || x + visibleWidth > width || y + visibleHeight > height)
        {
            return null;
        }

        return new Rectangle((int)x, (int)y, (int)visibleWidth, (int)visibleHeight);
    }

    /// <summary>
    /// Spells the four bytes of a box type, high byte first, as characters for the error message.
    /// </summary>
    private static string FourCcName(uint type)
    {
        Span<char> chars = stackalloc char[4];
        chars[0] = (char)(type >> 24);
        chars[1] = (char)((type >> 16) & 0xff);
        chars[2] = (char)((type >> 8) & 0xff);
        chars[3] = (char)(type & 0xff);
        return new string(chars);
    }
}
