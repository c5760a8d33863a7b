/*
 * Walks a byte range of AV1 OBUs and keeps the latest sequence header. For each intra frame header
 * it builds a frame and feeds that frame's tile groups to a tile decoder. Once the last tile
 * arrives, it runs the post filters to produce an image. Decoded images are shared between the
 * reference slots and the shown output: Release disposes one only when neither holds it, and Take
 * hands the result to the caller by clearing every reference so the cleanup in the finally block
 * skips it. A show-existing-frame header swaps the output for a slot's image, and the first inter
 * frame ends decoding with what has been shown. FindSequenceHeader repeats the same header walk
 * without decoding anything.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Bit.Braretor;

/// <summary>
/// Decodes the AV1 bitstream of an AVIF image into a picture plane.
/// </summary>
internal static class BraretorAv1Decoder
{
    /// <summary>
    /// Decodes the AV1 OBU stream of <paramref name="data"/> (a single AVIF image item) into a decoded image.
    /// </summary>
    public static BraretorAv1Image Decode(
        byte[] data,
        int offset,
        int length,
        BraretorImageLimits limits,
        CancellationToken cancellationToken)
    {
        // State carried from one OBU to the next: the active sequence header, the header and frame
        // under construction, its tile decoder and the first tile the next tile group must start
        // with, plus the last shown image and the reference slots; every image here is owned by
        // this method until Take removes it.
        BraretorAv1SequenceHeader? seq = null;
        BraretorAv1FrameHeader? hdr = null;
        BraretorAv1Frame? frame = null;
        BraretorAv1TileDecoder? tiles = null;
        BraretorAv1Image? output = null;
        int nextTile = 0;
        var slots = new BraretorAv1Image[BraretorAv1Constants.NumRefFrames];

        try
        {
            // end is exclusive; each pass consumes one OBU and moves pos past its payload.
            int pos = offset;
            int end = offset + length;
            while (pos < end)
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte header = data[pos];
                // The top bit of an OBU header must be zero.
                if ((header & 0x80) != 0)
                {
                    throw new BraretorImageDecodeException("Invalid AV1 OBU header.");
                }

                // Bits 6 to 3 give the OBU type, bit 2 flags an extension byte and bit 1 flags a
                // size field; for example 0x32 gives type 6 with a size field and no extension.
                int type = (header >> 3) & 0x0F;
                bool hasExt = (header & 0x04) != 0;
                bool hasSize = (header & 0x02) != 0;
                int temporalId = 0;
                int spatialId = 0;
                int p = pos + 1;
                if (hasExt)
                {
                    if (p >= end)
                    {
                        throw new BraretorImageDecodeException("Truncated AV1 OBU.");
                    }

                    // The extension byte holds the temporal id in its top three bits and the
                    // spatial id in the next two.
                    temporalId = data[p] >> 5;
                    spatialId = (data[p] >> 3) & 3;
                    p++;
                }

                long payloadLength;
                if (hasSize)
                {
                    // The span is cut at end so the size field is read only within this range; a
                    // returned length of zero is treated as a malformed LEB128 value.
                    int lebLen = BraretorAv1BitReader.ReadLeb128(data.AsSpan(0, end), p, out ulong size);
                    if (lebLen == 0)
                    {
                        throw new BraretorImageDecodeException("Invalid AV1 OBU size.");
                    }

                    p += lebLen;
                    // Clamping keeps a huge declared size from wrapping when cast, so the range
                    // check below rejects it as truncated.
                    payloadLength = (long)Math.Min(size, int.MaxValue);
                }
                else
                {
                    // Without a size field the payload runs to the end of the data.
                    payloadLength = end - p;
                }

                if (payloadLength > (long)end - p)
                {
                    throw new BraretorImageDecodeException("Truncated AV1 OBU.");
                }

                int op = p;
                int payloadSize = (int)payloadLength;
                // pos moves past the payload before the layer filter, so a dropped OBU needs only
                // continue.
                pos = p + payloadSize;

                // Filter out any OBU that does not belong to the selected operating point.
                if (type != BraretorAv1Constants.ObuSequenceHeader
                    && type != BraretorAv1Constants.ObuTemporalDelimiter
                    && hasExt
                    && seq is not null
                    && seq.OperatingPointIdc != 0)
                {
                    var s = seq;
                    // Bits 0 to 7 of the operating point mask select temporal layers and bits from
                    // 8 up select spatial layers; a mask of 0x103 keeps temporal ids 0 and 1 in
                    // spatial layer 0 and drops the rest.
                    int inTemporalLayer = (s.OperatingPointIdc >> temporalId) & 1;
                    int inSpatialLayer = (s.OperatingPointIdc >> (spatialId + 8)) & 1;
                    if (inTemporalLayer == 0 || inSpatialLayer == 0)
                    {
                        continue;
                    }
                }

                switch (type)
                {
                    case BraretorAv1Constants.ObuSequenceHeader:
                        seq = BraretorAv1SequenceHeader.Parse(data.AsSpan(op, payloadSize));
                        break;
                    // A temporal delimiter starts a new temporal unit, so any pending frame header
                    // is forgotten.
                    case BraretorAv1Constants.ObuTemporalDelimiter:
                        hdr = null;
                        break;
                    case BraretorAv1Constants.ObuFrame:
                    case BraretorAv1Constants.ObuFrameHeader:
                    case BraretorAv1Constants.ObuRedundantFrameHeader:
                        // While a frame is being built, standalone and redundant copies of its
                        // header are ignored; only a full frame OBU starts over.
                        if (type != BraretorAv1Constants.ObuFrame && hdr is not null && frame is not null)
                        {
                            break;
                        }

                        if (seq is null)
                        {
                            throw new BraretorImageDecodeException("AV1 frame header before any sequence header.");
                        }

                        {
                            var reader = new BraretorAv1BitReader(data.AsSpan(op, payloadSize));
                            hdr = BraretorAv1FrameHeader.Parse(ref reader, seq, temporalId, spatialId);

                            // A show-existing-frame OBU carries no tile data: it only re-displays a reference.
                            if (hdr.ShowExistingFrame)
                            {
                                var referenced = slots[hdr.FrameToShowMapIdx]
                                    ?? throw new BraretorImageDecodeException("The AV1 stream shows a frame it never decoded.");
                                // When frame ids are present, the slot's stored id must equal the
                                // id the header names.
                                if (seq.FrameIdNumbersPresent && referenced.FrameId != hdr.DisplayFrameId)
                                {
                                    throw new BraretorImageDecodeException("The AV1 stream shows a frame other than the one it names.");
                                }

                                // Only the output changes: the referenced image stays in its slot,
                                // and the previous output is disposed only if no slot still holds
                                // it.
                                var oldShown = output;
                                output = referenced;
                                Release(oldShown, output, slots);
                                hdr = null;
                                break;
                            }

                            // The still image decode only reconstructs intra frames. An inter frame ends the
                            // decode with the frame shown so far, or is reported when there is none.
                            if (!hdr.FrameIsIntra)
                            {
                                if (output == null)
                                {
                                    throw new BraretorImageDecodeException(
                                        "The AV1 image uses inter prediction, which still image decoding does not support.");
                                }

                                // Take removes the image from the slots, so the finally block
                                // leaves it alive for the caller.
                                output.SkippedFrames = true;
                                return Take(ref output, slots);
                            }

                            // Dimensions are checked against the limits before any plane is
                            // allocated.
                            limits.Validate(hdr.UpscaledWidth, hdr.FrameHeight);

                            // A frame whose tiles never completed is discarded when a new header
                            // arrives.
                            frame?.Dispose();

                            frame = new BraretorAv1Frame(seq, hdr);
                            tiles = new BraretorAv1TileDecoder(frame);
                            nextTile = 0;

                            if (type == BraretorAv1Constants.ObuFrame)
                            {
                                // In a frame OBU the tile group starts at the next byte boundary
                                // after the header; a 37-bit header is padded to 40 bits, so tiles
                                // begin 5 bytes into the payload. If the header overruns the
                                // payload, tilesLength goes negative and DecodeTileGroup rejects
                                // it.
                                reader.ByteAlign();
                                int tilesOffset = op + (int)(reader.BitPosition >> 3);
                                int tilesLength = payloadSize - (int)(reader.BitPosition >> 3);
                                if (DecodeTileGroup(data, tilesOffset, tilesLength, hdr, tiles, ref nextTile, cancellationToken))
                                {
                                    // Finish runs only once the frame's last tile is decoded;
                                    // otherwise later tile group OBUs continue from nextTile.
                                    Finish(ref frame, ref hdr, ref output, slots, cancellationToken);
                                }
                            }
                        }
                        break;
                    case BraretorAv1Constants.ObuTileGroup:
                        // A tile group must follow a frame header that started a frame.
                        if (hdr is null || frame is null || tiles is null)
                        {
                            throw new BraretorImageDecodeException("AV1 tile group without a frame header.");
                        }

                        if (DecodeTileGroup(data, op, payloadSize, hdr, tiles, ref nextTile, cancellationToken))
                        {
                            Finish(ref frame, ref hdr, ref output, slots, cancellationToken);
                        }
                        break;
                }
            }

            if (output is null)
            {
                throw new BraretorImageDecodeException("The AV1 data holds no complete frame.");
            }

            // Take clears output, so the finally block below disposes only the images the caller
            // does not receive.
            return Take(ref output, slots);
        }
        finally
        {
            // After Finish the frame is null, so only an unfinished frame is disposed here.
            frame?.Dispose();
            // The set compares by reference, so an image held by the output and by several slots
            // is disposed once.
            var disposed = new HashSet<BraretorAv1Image>(ReferenceEqualityComparer.Instance);
            if (output is not null && disposed.Add(output))
            {
                output.Dispose();
            }

            foreach (var slot in slots)
            {
                if (slot is not null && disposed.Add(slot))
                {
                    slot.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Hands ownership of image to the caller: the variable is nulled and every slot holding the
    /// same image is cleared, so neither Release nor the cleanup in Decode will dispose it.
    /// </summary>
    private static BraretorAv1Image Take(ref BraretorAv1Image image, BraretorAv1Image?[] slots)
    {
        var result = image;
        image = null!;
        for (int k = 0; k < slots.Length; k++)
        {
            if (slots[k] == result)
            {
                slots[k] = null;
            }
        }

        return result!;
    }

    /// <summary>
    /// Disposes image only when it is neither the shown image nor held by any reference slot, so an
    /// image shared across slots lives until its last holder lets go.
    /// </summary>
    private static void Release(BraretorAv1Image? image, BraretorAv1Image shown, BraretorAv1Image?[] slots)
    {
        if (image is null || ReferenceEquals(image, shown))
        {
            return;
        }

        foreach (var slot in slots)
        {
            if (ReferenceEquals(image, slot))
            {
                return;
            }
        }

        image.Dispose();
    }

    /// <summary>
    /// Turns a fully tiled frame into an image and updates ownership. The new image becomes the
    /// shown one only if the header shows it, then it is stored in the refreshed slots. The
    /// previous shown image is released last, so a copy still held in a slot survives.
    /// </summary>
    private static void Finish(
        ref BraretorAv1Frame? frame,
        ref BraretorAv1FrameHeader? hdr,
        ref BraretorAv1Image? shown,
        BraretorAv1Image?[] slots,
        CancellationToken cancellationToken)
    {
        var decoded = FinishFrame(frame!, cancellationToken);
        // FinishFrame disposes the frame, so the caller's variable is cleared to avoid a second
        // dispose.
        frame = null;

        var oldShown = shown;
        if (hdr!.ShowFrame)
        {
            shown = decoded;
        }

        StoreInSlots(slots, decoded, hdr!.RefreshFrameFlags, shown);
        Release(oldShown, shown!, slots);
        hdr = null;
    }

    /// <summary>
    /// Each set bit k of refreshFrameFlags stores the image in slot k and releases the image it
    /// replaced; flags 0x05 refresh slots 0 and 2. The final Release disposes the image if it was
    /// neither stored nor shown.
    /// </summary>
    private static void StoreInSlots(BraretorAv1Image?[] slots, BraretorAv1Image image, int refreshFrameFlags, BraretorAv1Image shown)
    {
        for (int k = 0; k < BraretorAv1Constants.NumRefFrames; k++)
        {
            if ((refreshFrameFlags & (1 << k)) != 0)
            {
                var old = slots[k];
                slots[k] = image;
                Release(old, shown, slots);
            }
        }

        Release(image, shown, slots);
    }

    /// <summary>
    /// Finds and parses the first sequence header among the OBUs; returns null when the data is malformed or
    /// holds none.
    /// </summary>
    public static BraretorAv1SequenceHeader? FindSequenceHeader(ReadOnlySpan<byte> obus)
    {
        int pos = 0;
        while (pos < obus.Length)
        {
            byte header = obus[pos];
            if ((header & 0x80) != 0)
            {
                return null;
            }

            int type = (header >> 3) & 0x0F;
            // The extension byte is only skipped, since layer ids are not needed to locate the
            // header.
            int p = pos + 1 + ((header & 0x04) != 0 ? 1 : 0);
            long payloadLength;
            if ((header & 0x02) != 0)
            {
                int lebLen = BraretorAv1BitReader.ReadLeb128(obus, p, out ulong size);
                if (lebLen == 0)
                {
                    return null;
                }

                p += lebLen;
                payloadLength = (long)Math.Min(size, int.MaxValue);
            }
            else
            {
                payloadLength = obus.Length - p;
            }

            // Rejects an extension byte or size field that runs past the data, and a declared size
            // larger than what remains.
            if (p > obus.Length || payloadLength > obus.Length - p)
            {
                return null;
            }

            if (type == BraretorAv1Constants.ObuSequenceHeader)
            {
                return BraretorAv1SequenceHeader.Parse(obus.Slice(p, (int)payloadLength));
            }

            pos = p + (int)payloadLength;
        }

        return null;
    }

    /// <summary>
    /// Decodes the tiles of one tile group and reports whether the group ended with the frame's
    /// last tile. Tiles must arrive in raster order across groups; nextTile holds the index the
    /// next group must start at.
    /// </summary>
    private static bool DecodeTileGroup(
        byte[] data,
        int start,
        int size,
        BraretorAv1FrameHeader hdr,
        BraretorAv1TileDecoder tiles,
        ref int nextTile,
        CancellationToken cancellationToken)
    {
        // Negative when a frame OBU's header took more bytes than its payload holds.
        if (size < 0)
        {
            throw new BraretorImageDecodeException("Truncated AV1 tile group.");
        }

        int tileCount = hdr.TileCols * hdr.TileRows;
        var reader = new BraretorAv1BitReader(data.AsSpan(start, size));
        int tgStart;
        int tgEnd;
        // The start and end fields exist only when the frame has more than one tile and their flag
        // is set; otherwise the group spans every tile.
        bool tgPresent = tileCount > 1 && reader.ReadFlag();
        if (tileCount == 1 || !tgPresent)
        {
            tgStart = 0;
            tgEnd = tileCount - 1;
        }
        else
        {
            // Each tile index takes TileColsLog2 + TileRowsLog2 bits; values of 2 and 1 give 3-bit
            // indices for up to 8 tiles.
            int bits = hdr.TileColsLog2 + hdr.TileRowsLog2;
            tgStart = reader.Read(bits);
            tgEnd = reader.Read(bits);
        }

        reader.ByteAlign();

        // A group must start where the previous one ended, so gaps, repeats and ends past the last
        // tile are rejected.
        if (tgStart != nextTile || tgEnd < tgStart || tgEnd >= tileCount)
        {
            throw new BraretorImageDecodeException("Invalid AV1 tile group.");
        }

        int bytePos = start + (int)(reader.BitPosition >> 3);
        int remaining = size - (int)(reader.BitPosition >> 3);

        for (int n = tgStart; n <= tgEnd; n++)
        {
            int tileSize;
            if (n == tgEnd)
            {
                // The last tile of the group has no size field and takes every remaining byte.
                tileSize = remaining;
            }
            else
            {
                if (remaining < hdr.TileSizeBytes)
                {
                    throw new BraretorImageDecodeException("Truncated AV1 tile.");
                }

                // Every other tile is preceded by its size minus one, little-endian in
                // TileSizeBytes bytes; the bytes 0x10 0x02 give 0x0210 + 1 = 529.
                long sz = 0;
                for (int b2 = 0; b2 < hdr.TileSizeBytes; b2++)
                {
                    sz |= (long)data[bytePos + b2] << (8 * b2);
                }

                tileSize = (int)Math.Min(sz + 1, int.MaxValue);
                bytePos += hdr.TileSizeBytes;
                remaining -= hdr.TileSizeBytes;
            }

            if (tileSize <= 0 || tileSize > remaining)
            {
                throw new BraretorImageDecodeException("Truncated AV1 tile.");
            }

            // Tiles are numbered in raster order; with 4 columns, tile 6 is row 1, column 2.
            tiles.DecodeTile(data, bytePos, tileSize, n / hdr.TileCols, n % hdr.TileCols, cancellationToken);
            bytePos += tileSize;
            remaining -= tileSize;
        }

        nextTile = tgEnd + 1;
        return tgEnd == tileCount - 1;
    }

    /// <summary>
    /// Reconstructs the frame: loop filter, CDEF, super-resolution upscaling, loop restoration, and film grain.
    /// </summary>
    private static BraretorAv1Image FinishFrame(BraretorAv1Frame frame, CancellationToken cancellationToken)
    {
        // Intermediate plane sets; any that does not end up in the image is disposed in the
        // finally block.
        BraretorAv1Plane[]? cdef = null;
        BraretorAv1Plane[]? upscaled = null;
        BraretorAv1Plane[]? upscaledCdef = null;
        BraretorAv1Plane[]? restored = null;

        try
        {
            var hdr = frame.Hdr;

            // The loop filter modifies the reconstructed planes in place, so it runs before CDEF copies them
            // out. CDEF, super-resolution and restoration all write into new planes.
            if (hdr.LoopFilterLevel[0] != 0 || hdr.LoopFilterLevel[1] != 0)
            {
                BraretorAv1LoopFilter.Apply(frame, cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // A null result means there are no CDEF planes, and the deblocked planes stand in for
            // them below.
            cdef = BraretorAv1Cdef.Apply(frame, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            BraretorAv1Plane[] pre;
            BraretorAv1Plane[] post;
            if (hdr.UseSuperres)
            {
                // With super-resolution, both the deblocked and the CDEF planes are upscaled to
                // the full width, and the narrow CDEF planes are freed at once.
                upscaled = BraretorAv1Restoration.Upscale(frame, frame.Planes);
                if (cdef is not null)
                {
                    upscaledCdef = BraretorAv1Restoration.Upscale(frame, cdef);
                    foreach (var plane in cdef)
                    {
                        plane.Dispose();
                    }

                    cdef = null;
                }

                restored = BraretorAv1Restoration.Apply(frame, upscaled, upscaledCdef ?? upscaled, cancellationToken);
            }
            else
            {
                // Loop restoration may return the frame's own planes unchanged. Those planes are moved into
                // the output below instead of cloned.
                restored = BraretorAv1Restoration.Apply(frame, frame.Planes, cdef ?? frame.Planes, cancellationToken);
            }

            // A reference comparison: true only when restoration handed back the frame's own plane
            // array.
            bool takenPlanes = restored == frame.Planes;
            var image = new BraretorAv1Image
            {
                Width = hdr.UpscaledWidth,
                Height = hdr.FrameHeight,
                BitDepth = frame.BitDepth,
                SubX = frame.SubX,
                SubY = frame.SubY,
                MonoChrome = frame.Seq.MonoChrome,
                Seq = frame.Seq,
                Planes = takenPlanes ? (BraretorAv1Plane[])restored.Clone() : restored,
                FrameId = hdr.CurrentFrameId
            };

            if (takenPlanes)
            {
                // The frame is disposed below, so its planes, now owned by the image, are replaced by
                // small placeholders.
                for (int k = 0; k < frame.Planes.Length; k++)
                {
                    frame.Planes[k] = new BraretorAv1Plane(1, 1);
                }
            }

            try
            {
                // Grain is added to the finished image in place; if that throws, the image is
                // disposed first because the caller never receives it.
                if (hdr.FilmGrain.ApplyGrain)
                {
                    BraretorAv1FilmGrainSynthesis.Apply(image, hdr.FilmGrain, cancellationToken);
                }
            }
            catch
            {
                image.Dispose();
                throw;
            }

            return image;
        }
        finally
        {
            // Each intermediate set is freed unless it is the set the image now owns; the frame is
            // disposed in every case.
            DisposeUnlessKept(cdef, restored);
            DisposeUnlessKept(upscaled, restored);
            DisposeUnlessKept(upscaledCdef, restored);
            frame.Dispose();
        }
    }

    /// <summary>
    /// Disposes each plane of the set unless the set is the one being kept.
    /// </summary>
    private static void DisposeUnlessKept(BraretorAv1Plane[]? planes, BraretorAv1Plane[]? kept)
    {
        if (planes is null || ReferenceEquals(planes, kept))
        {
            return;
        }

        foreach (var plane in planes)
        {
            plane.Dispose();
        }
    }
}
