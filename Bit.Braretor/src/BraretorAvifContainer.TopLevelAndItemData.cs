namespace Bit.Braretor;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;

/// <summary>
/// The top-level walk of an AVIF file (ftyp, meta, moov) and access to item and property data.
/// </summary>
internal sealed partial class BraretorAvifContainer
{
    /// <summary>The child boxes between two positions of this file's data.</summary>
    private List<(uint Type, int Start, int Length)> Boxes(int start, int end) => Boxes(_data.Span, start, end);

    private void ParseTop()
    {
        foreach (var (type, start, length) in Boxes(0, _data.Length))
        {
            if (type == FourCc("meta"))
                ParseMeta(start, length);
            else if (type == FourCc("moov"))
                ParseMoov(start, start + length);
        }
    }

    private void ParseMeta(int start, int length)
    {
        // meta is a full box: version and flags come before its children.
        if (length < 4) throw Corrupt("truncated meta box");
        HasMeta = true;
        int end = start + length;
        foreach (var (type, s, l) in Boxes(start + 4, end))
        {
            if (type == FourCc("pitm"))
            {
                var c = new Cursor(_data, s, s + l);
                uint version = c.U8();
                c.Read(3);
                PrimaryItemId = version == 0 ? c.U16() : c.U32();
            }
            else if (type == FourCc("iloc"))
                ParseIloc(s, l);
            else if (type == FourCc("iinf"))
                ParseIinf(s, l);
            else if (type == FourCc("iref"))
                ParseIref(s, l);
            else if (type == FourCc("iprp"))
                ParseIprp(s, s + l);
            else if (type == FourCc("idat"))
            {
                _idatOffset = s;
                _idatLength = l;
            }
        }
    }

    private void ParseIref(int offset, int length)
    {
        var c = new Cursor(_data, offset, offset + length);
        uint version = c.U8();
        c.Read(3);
        foreach (var (type, s, l) in Boxes(c.Pos, offset + length))
        {
            var r = new Cursor(_data, s, s + l);
            uint from = version == 0 ? r.U16() : r.U32();
            uint count = r.U16();
            var item = Item(from);
            for (int i = 0; i < count; i++)
                item.References.Add((type, version == 0 ? r.U16() : r.U32()));
        }
    }

    /// <summary>Reads the first track of an image sequence: its size, its av1C and where its first sample lies.</summary>
    private void ParseMoov(int start, int end)
    {
        if (Find(start, end, "trak") is not var (trak, trakLength))
            return;
        if (Find(trak, trak + trakLength, "tkhd") is var (tkhd, tkhdLength) && tkhdLength >= 8)
        {
            // The width and height are 16.16 fixed point values at the end of the box.
            var d = _data.Span.Slice(tkhd, tkhdLength);
            TrackSize = ((int)(BinaryPrimitives.ReadUInt32BigEndian(d[^8..]) >> 16), (int)(BinaryPrimitives.ReadUInt32BigEndian(d[^4..]) >> 16));
        }
        if (Find(trak, trak + trakLength, "mdia", "minf", "stbl") is not var (stbl, stblLength))
            return;
        int stblEnd = stbl + stblLength;
        if (Find(stbl, stblEnd, "stsd") is var (stsd, stsdLength) && stsdLength > 8)
        {
            // stsd: version/flags and an entry count, then the sample entries. An av01 visual
            // sample entry holds 78 bytes of fields before its child boxes.
            foreach (var (type, s, l) in Boxes(stsd + 8, stsd + stsdLength))
            {
                if (type != Av01 || l < 78) continue;
                if (Find(s + 78, s + l, "av1C") is var (av1C, av1CLength))
                    TrackAv1C = (av1C, av1CLength);
                break;
            }
        }
        long? chunk = null;
        if (Find(stbl, stblEnd, "stco") is var (stco, stcoLength) && stcoLength >= 12)
            chunk = BinaryPrimitives.ReadUInt32BigEndian(_data.Span.Slice(stco + 8));
        else if (Find(stbl, stblEnd, "co64") is var (co64, co64Length) && co64Length >= 16)
            chunk = (long)BinaryPrimitives.ReadUInt64BigEndian(_data.Span.Slice(co64 + 8));
        if (chunk is not { } chunkOffset || Find(stbl, stblEnd, "stsz") is not var (stsz, stszLength) || stszLength < 12)
            return;
        var sz = new Cursor(_data, stsz, stsz + stszLength);
        sz.Read(4);
        long size = sz.U32();
        if (size == 0)
        {
            sz.U32(); // sample_count
            size = sz.U32();
        }
        if (chunkOffset + size > _fileLength) throw Corrupt("track sample past the end of the file");
        FirstTrackSample = ((int)chunkOffset, (int)size);
    }

    /// <summary>The bytes of an item property (after its box header).</summary>
    public ReadOnlySpan<byte> PropertyData(BraretorHeifProperty property) => _data.Span.Slice(property.Offset, property.Length);

    /// <summary>Where each extent of an item lies in this data, checked against the file's length.</summary>
    private List<(int Start, int Length)> Extents(BraretorHeifItem item)
    {
        if (!item.HasLocation) throw Corrupt("item without a location");
        var result = new List<(int, int)>();
        foreach (var (offset, length) in item.Extents)
        {
            long start, limit;
            if (item.ConstructionMethod == 1)
            {
                if (_idatOffset < 0) throw Corrupt("item data in a missing idat box");
                start = _idatOffset + (long)(item.BaseOffset + offset);
                limit = _idatOffset + _idatLength;
            }
            else if (item.ConstructionMethod == 0)
            {
                start = (long)(item.BaseOffset + offset);
                limit = _fileLength;
            }
            else
                throw new BraretorImageDecodeException("AVIF items built from other items are not supported.");
            // A length of 0 runs to the end of the file (or the idat box).
            long len = length == 0 ? limit - start : (long)length;
            if (start < 0 || len < 0 || start + len > limit) throw Corrupt("item data past the end of the file");
            result.Add(((int)start, (int)len));
        }
        return result;
    }

    /// <summary>The item's data, the extents joined, at most max bytes of it, after an optional prefix.</summary>
    public byte[] GetItemData(BraretorHeifItem item, long max = long.MaxValue, ReadOnlySpan<byte> prefix = default)
    {
        var extents = Extents(item);
        long total = 0;
        foreach (var (_, length) in extents) total += length;
        total = Math.Min(total, max);
        if (prefix.Length + total > Array.MaxLength) throw Corrupt("item too large");
        var data = new byte[prefix.Length + total];
        prefix.CopyTo(data);
        int dst = prefix.Length;
        var span = _data.Span;
        foreach (var (start, length) in extents)
        {
            int n = (int)Math.Min(length, data.Length - dst);
            if (start + n > span.Length) throw Corrupt("item data past the end of the file");
            span.Slice(start, n).CopyTo(data.AsSpan(dst));
            dst += n;
            if (dst == data.Length) break;
        }
        return data;
    }

    /// <summary>The item's first extent as it lies in this data, or empty when that data is not held.</summary>
    public ReadOnlySpan<byte> GetItemDataStart(BraretorHeifItem item)
    {
        var extents = Extents(item);
        if (extents.Count == 0) return default;
        var (start, length) = extents[0];
        return start + length <= _data.Length ? _data.Span.Slice(start, length) : default;
    }
}
