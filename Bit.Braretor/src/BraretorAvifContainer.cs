/*
 * Walks the ISO-BMFF box tree of an in-memory AVIF file and gathers the item table, the item
 * properties and a few track values. Boxes splits any byte range into typed payload ranges, and
 * the iloc, iinf and iprp readers each register items through Item, so the three tables can appear
 * in any order. Properties are stored once in ipco order, and items keep references to them.
 * Cursor reads big-endian fields within one box and refuses to go past its end.
 */
namespace Bit.Braretor;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;

/// <summary>
/// Just enough of the HEIF box structure to reach the primary item of an AVIF file and skip everything else.
/// </summary>
internal sealed partial class BraretorAvifContainer
{
    /// <summary>
    /// Each code packs four ASCII characters big-endian into one integer, so box and item types
    /// compare as integers.
    /// </summary>
    public static readonly uint Av01 = FourCc("av01"), Grid = FourCc("grid"), Exif = FourCc("Exif"),
        Mime = FourCc("mime"), Ispe = FourCc("ispe"), Pixi = FourCc("pixi"), Av1C = FourCc("av1C"),
        Colr = FourCc("colr"), AuxC = FourCc("auxC"), Clap = FourCc("clap"), Irot = FourCc("irot"),
        Imir = FourCc("imir"), Dimg = FourCc("dimg"), Auxl = FourCc("auxl"), Cdsc = FourCc("cdsc"),
        Prem = FourCc("prem"), Nclx = FourCc("nclx"), Prof = FourCc("prof"), Ricc = FourCc("rICC");

    private readonly ReadOnlyMemory<byte> _data;
    private readonly long _fileLength;
    private int _idatLength;

    /// <summary>
    /// For example, "av01" becomes 0x61763031.
    /// </summary>
    public static uint FourCc(string s) => ((uint)s[0] << 24) | ((uint)s[1] << 16) | ((uint)s[2] << 8) | s[3];

    public uint PrimaryItemId { get; private set; }
    public bool HasMeta { get; private set; }

    public (int Start, int Length)? FirstTrackSample { get; private set; }

    public (int Start, int Length)? TrackAv1C { get; private set; }
    public (int W, int H) TrackSize { get; private set; }

    private int _idatOffset = -1;

    /// <summary>
    /// Keyed by item id. An entry is created the first time any table mentions that id.
    /// </summary>
    public readonly Dictionary<uint, BraretorHeifItem> Items = new();
    /// <summary>
    /// Kept in ipco order, because ipma refers to properties by 1-based position in this list.
    /// </summary>
    private readonly List<BraretorHeifProperty> _properties = new();

    private BraretorAvifContainer(ReadOnlyMemory<byte> data, long fileLength)
    {
        _data = data;
        _fileLength = fileLength;
    }

    public static BraretorAvifContainer Parse(ReadOnlyMemory<byte> data)
        => Parse(data, data.Length);

    // fileLength is the length of the original file, which may be longer than data.
    private static BraretorAvifContainer Parse(ReadOnlyMemory<byte> data, long fileLength)
    {
        var container = new BraretorAvifContainer(data, fileLength);
        // Parsing runs entirely inside the constructor's instance, and the result is returned only
        // after ParseTop finishes.
        container.ParseTop();
        return container;
    }

    // Copies the ftyp, meta and moov boxes (each together with the bytes since the end of the
    // previous top-level box) into a new buffer and parses that.
    public static BraretorAvifContainer ParseHeaders(ReadOnlySpan<byte> data)
    {
        var kept = new List<(int Start, int End)>();
        int total = 0, cursor = 0;
        // Boxes returns payload starts, so cursor (the end of the previous box) is where the next
        // box's header begins.
        foreach (var (type, start, length) in Boxes(data, 0, data.Length))
        {
            int end = start + length;
            if (type == FourCc("ftyp") || type == FourCc("meta") || type == FourCc("moov"))
            {
                kept.Add((cursor, end));
                total += end - cursor;
            }
            cursor = end;
        }
        var blob = new byte[total];
        int dst = 0;
        foreach (var (start, end) in kept)
        {
            data.Slice(start, end - start).CopyTo(blob.AsSpan(dst));
            dst += end - start;
        }
        // The original length is passed through even though the blob is shorter, so the container
        // still knows the full file size.
        return Parse(blob, data.Length);
    }

    private static BraretorImageDecodeException Corrupt(string what) => new("Invalid AVIF file: " + what + ".");

    // A box_size of 0 means the box extends to the end of its parent.
    private static List<(uint Type, int Start, int Length)> Boxes(ReadOnlySpan<byte> data, int start, int end)
    {
        var result = new List<(uint, int, int)>();
        int pos = start;
        // Fewer than 8 bytes remaining cannot hold a header and are ignored.
        while (pos + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(pos));
            uint type = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(pos + 4));
            int header = 8;
            // A size of 1 means a 64-bit size follows, making the header 16 bytes.
            if (size == 1)
            {
                if (pos + 16 > end) throw Corrupt("truncated box");
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.Slice(pos + 8));
                header = 16;
            }
            else if (size == 0)
                size = end - pos;
            // A size smaller than its own header or larger than the space left is rejected. This
            // also keeps the int casts below in range.
            if (size < header || size > end - pos)
                throw Corrupt("box extends past its parent");
            // Entries hold the payload range, without the header.
            result.Add((type, pos + header, (int)size - header));
            pos += (int)size;
            // Box count is capped at 100,000 per range.
            if (result.Count > 100_000)
                throw Corrupt("too many boxes");
        }
        return result;
    }

    private BraretorHeifItem Item(uint id)
    {
        // Unknown ids are added on demand, up to 65536 items.
        if (!Items.TryGetValue(id, out var item))
        {
            if (Items.Count >= 65536) throw Corrupt("too many items");
            Items[id] = item = new BraretorHeifItem { Id = id };
        }
        return item;
    }

    private void ParseIloc(int offset, int length)
    {
        var c = new Cursor(_data, offset, offset + length);
        uint version = c.U8();
        c.Read(3);
        if (version > 2) throw Corrupt("unsupported iloc version");
        uint sizes = (uint)c.U16();
        // Four nibbles give the byte widths of offset, length, base offset and extent index. For
        // example, 0x4400 means 4-byte offsets and lengths, with no base or index; width 0 reads
        // as 0.
        int offsetSize = (int)(sizes >> 12), lengthSize = (int)((sizes >> 8) & 0xF),
            baseSize = (int)((sizes >> 4) & 0xF), indexSize = version is 1 or 2 ? (int)(sizes & 0xF) : 0;
        foreach (int v in new[] { offsetSize, lengthSize, baseSize, indexSize })
            if (v != 0 && v != 4 && v != 8) throw Corrupt("invalid iloc field size");
        // Versions 0 and 1 use 16-bit counts and ids, and version 2 uses 32-bit ones.
        uint count = version < 2 ? (uint)c.U16() : c.U32();
        for (uint i = 0; i < count; i++)
        {
            uint id = version < 2 ? (uint)c.U16() : c.U32();
            var item = Item(id);
            item.HasLocation = true;
            // Only the low 4 bits hold the construction method.
            if (version is 1 or 2) item.ConstructionMethod = (int)c.U16() & 0xF;
            // A nonzero data reference index means the item points outside this file.
            if (c.U16() != 0) throw new BraretorImageDecodeException("AVIF items stored in other files are not supported.");
            item.BaseOffset = c.Read(baseSize);
            uint extents = (uint)c.U16();
            // Clearing here means a repeated id keeps only its latest extent list.
            item.Extents.Clear();
            for (int e = 0; e < extents; e++)
            {
                // Extent indexes are read and discarded.
                if (indexSize > 0) c.Read(indexSize);
                ulong eo = c.Read(offsetSize), el = c.Read(lengthSize);
                item.Extents.Add((eo, el));
            }
        }
    }

    private void ParseIinf(int offset, int length)
    {
        var c = new Cursor(_data, offset, offset + length);
        uint version = c.U8();
        c.Read(3);
        // Version 0 has a 16-bit entry count, and later versions a 32-bit one.
        uint entries = version == 0 ? (uint)c.U16() : c.U32();
        int cursor = c.Pos;
        foreach (var (type, start, len) in Boxes(cursor, offset + length))
        {
            if (entries == 0) return; // trailing extra boxes are ignored
            if (type != FourCc("infe")) continue;
            entries--;
            var i = new Cursor(_data, start, start + len);
            uint infeVersion = i.U8();
            i.Read(3);
            // Older infe versions still use up one entry, but no item is recorded for them.
            if (infeVersion < 2) continue;
            uint id = infeVersion == 2 ? (uint)i.U16() : i.U32();
            i.U16(); // item_protection_index
            var item = Item(id);
            item.Type = i.U32();
            i.CString(); // item_name
            // Only mime items carry a content type, and only if bytes remain after the name.
            if (item.Type == Mime && !i.AtEnd) item.ContentType = i.CString();
        }
    }

    private void ParseIprp(int start, int end)
    {
        foreach (var (type, s, l) in Boxes(start, end))
        {
            // Every ipco child is appended in order, so an ipma that comes earlier in iprp finds
            // no properties and fails the range check.
            if (type == FourCc("ipco"))
            {
                foreach (var (pt, ps, pl) in Boxes(s, s + l))
                    _properties.Add(new BraretorHeifProperty(pt, ps, pl));
            }
            else if (type == FourCc("ipma"))
            {
                var c = new Cursor(_data, s, s + l);
                uint version = c.U8();
                uint flags = (uint)c.Read(3);
                uint entryCount = c.U32();
                for (uint e = 0; e < entryCount; e++)
                {
                    uint id = version < 1 ? (uint)c.U16() : c.U32();
                    var item = Item(id);
                    uint associations = c.U8();
                    for (int a = 0; a < associations; a++)
                    {
                        // Flag bit 1 selects 15-bit indexes, and the top bit (the essential flag)
                        // is masked off in both widths. Index 0 means no property.
                        int index = (int)((flags & 1) != 0 ? c.U16() & 0x7fff : c.U8() & 0x7f);
                        if (index == 0) continue;
                        if (index > _properties.Count) throw Corrupt("property index out of range");
                        item.Properties.Add(_properties[index - 1]);
                    }
                }
            }
        }
    }

    private (int Start, int Length)? Find(int start, int end, params string[] path)
    {
        // Each path step descends into the first child of that type. The method returns that
        // child's payload range, or null if any step is missing.
        var (s, l) = (start, end - start);
        foreach (string p in path)
        {
            bool found = false;
            foreach (var (type, bs, bl) in Boxes(s, s + l))
                if (type == FourCc(p)) { (s, l) = (bs, bl); found = true; break; }
            if (!found) return null;
        }
        return (s, l);
    }

    private sealed class Cursor
    {
        private ReadOnlyMemory<byte> _data;
        private int _end;
        public int Pos;

        public Cursor(ReadOnlyMemory<byte> data, int pos, int end)
        {
            _data = data;
            _end = end;
            Pos = pos;
        }

        /// <summary>
        /// Reads an unsigned big-endian integer of 0..8 bytes and advances Pos past it.
        /// </summary>
        public ulong Read(int bytes)
        {
            if (bytes == 0) return 0;
            if (bytes > 8 || Pos + bytes > _end) throw BraretorAvifContainer.Corrupt("truncated box");
            var d = _data.Span;
            ulong v = 0;
            for (int i = 0; i < bytes; i++) v = (v << 8) | d[Pos++];
            return v;
        }

        public uint U8() => (uint)Read(1);
        public uint U16() => (uint)Read(2);
        public uint U32() => (uint)Read(4);

        public string CString()
        {
            var d = _data.Span;
            // Reads up to a NUL or the box end, and consumes the NUL only when one is present.
            int s = Pos;
            while (Pos < _end && d[Pos] != 0) Pos++;
            string r = System.Text.Encoding.UTF8.GetString(d.Slice(s, Pos - s));
            if (Pos < _end) Pos++;
            return r;
        }

        public bool AtEnd => Pos >= _end;
    }

    /// <summary>
    /// Unlike Item, a lookup here never creates an entry.
    /// </summary>
    public BraretorHeifItem? GetItem(uint id) => Items.TryGetValue(id, out var it) ? it : null;

    /// <summary>
    /// Returns the first associated property of the type, in ipma order.
    /// </summary>
    public BraretorHeifProperty? FindProperty(BraretorHeifItem item, uint type)
    {
        foreach (var prop in item.Properties)
            if (prop.Type == type) return prop;
        return null;
    }
}
