/*
 * Parses the bytes of a TrueType or WOFF font and answers glyph lookups from them. ReadDirectory
 * first copies every table into _tables. The constructor then reads the fixed metrics from head,
 * hhea and maxp, chooses one Unicode cmap subtable and finds one kern subtable, and stores only
 * offsets into those tables for later lookups. GetGlyphIndex, GetAdvanceWidth and GetKerning each
 * read big-endian fields on demand. GetGlyphOutline follows loca into glyf and recurses through
 * composite glyphs, collecting points into lists shared across the recursion.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

/// <summary>
/// A TrueType font (sfnt with glyf outlines, or the same wrapped in WOFF): character mapping,
/// horizontal metrics, legacy kerning, outlines and the OpenType layout tables.
/// </summary>
public sealed class BraretorFontFile
{
    /// <summary>
    /// Keyed by the 32-bit tag that BraretorOpenTypeLayout.Tag makes; each value is its own array
    /// copied out of the input.
    /// </summary>
    private readonly Dictionary<uint, byte[]> _tables = [];
    private readonly byte[] _cmap = [];
    /// <summary>
    /// Stays -1 when no Unicode subtable of format 4 or 12 exists, so that GetGlyphIndex returns 0
    /// for every code point.
    /// </summary>
    private readonly int _cmapOffset = -1;
    private readonly byte[] _hmtx;
    private readonly byte[] _loca;
    private readonly byte[] _glyf;
    private readonly byte[] _kern = [];
    /// <summary>
    /// Points at the first 6-byte pair record: the subtable's 6-byte header plus the four 16-bit
    /// nPairs/search fields make the 14 added below.
    /// </summary>
    private readonly int _kernOffset = -1;
    private readonly int _kernPairs;
    private readonly int _numberOfHMetrics;
    private readonly bool _longLoca;
    private BraretorOpenTypeLayout? _layout;

    /// <summary>Reads a font from the bytes of a .ttf/.otf (glyf outlines) or .woff file.</summary>
    /// <exception cref="InvalidDataException">The data is not a TrueType font this reader understands.</exception>
    public BraretorFontFile(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            ReadDirectory(data);
            var head = Table("head") ?? throw new InvalidDataException("The font has no head table.");
            var hhea = Table("hhea") ?? throw new InvalidDataException("The font has no hhea table.");
            UnitsPerEm = U16(head, 18);
            // indexToLocFormat at offset 50: 1 selects 32-bit loca offsets, any other value the
            // 16-bit halved form.
            _longLoca = I16(head, 50) == 1;
            Ascender = I16(hhea, 4);
            Descender = I16(hhea, 6);
            _numberOfHMetrics = U16(hhea, 34);
            // Without maxp NumGlyphs is 0, and AppendGlyph then yields no outline for any glyph.
            NumGlyphs = Table("maxp") is { } maxp ? U16(maxp, 4) : 0;
            _hmtx = Table("hmtx") ?? [];
            _loca = Table("loca") ?? [];
            _glyf = Table("glyf") ?? [];
            // Guarantees GetAdvanceWidth at least one long metric record to clamp glyph indices
            // to.
            if (UnitsPerEm == 0 || _numberOfHMetrics == 0 || _hmtx.Length < 4) throw new InvalidDataException("The font's metrics are missing.");

            if (Table("cmap") is { } cmap)
            {
                _cmap = cmap;
                _cmapOffset = ChooseCmap(cmap);
            }

            // Only the version-0 kern table's first horizontal format-0 subtable is read.
            if (Table("kern") is { Length: >= 4 } kern && U16(kern, 0) == 0)
            {
                // Subtables are walked by each one's own length field at offset+2, stopping after
                // nTables or once a 6-byte header no longer fits.
                for (int i = 0, offset = 4; i < U16(kern, 2) && offset + 6 <= kern.Length; i++, offset += U16(kern, offset + 2))
                {
                    // Under mask 0xFF03, 0x0001 means format byte 0, the horizontal bit set and
                    // the minimum-values bit clear.
                    if ((U16(kern, offset + 4) & 0xFF03) == 0x0001)
                    {
                        _kern = kern;
                        _kernOffset = offset + 14;
                        _kernPairs = U16(kern, offset + 6);
                        break;
                    }
                }
            }
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or IndexOutOfRangeException or EndOfStreamException)
        {
            // Slicing and BinaryPrimitives throw these when a field lies past the end of a table,
            // so truncated data surfaces as one exception type.
            throw new InvalidDataException("The font data is truncated or malformed.", exception);
        }
    }

    /// <summary>Design units per em, which scales glyph outlines to pixels.</summary>
    public int UnitsPerEm { get; }

    /// <summary>The hhea ascender and descender in design units; the descender is negative below the baseline.</summary>
    public int Ascender { get; }
    public int Descender { get; }

    public int NumGlyphs { get; }

    public bool HasKerning => _kernOffset >= 0 && _kernPairs > 0;

    /// <summary>
    /// The glyph a code point maps to through the cmap, or 0 (the missing glyph) when none does.
    /// </summary>
    public ushort GetGlyphIndex(int codePoint)
    {
        if (_cmapOffset < 0 || codePoint < 0) return 0;
        var d = _cmap;
        var o = _cmapOffset;
        // Format 12 groups are 12 bytes (start code, end code, start glyph) from o+16, with the
        // count at o+12. Example: group 0x41–0x5A starting at glyph 36 maps 0x43 to 36 + 2 = 38.
        if (U16(d, o) == 12)
        {
            int low = 0, high = (int)U32(d, o + 12) - 1;
            while (low <= high)
            {
                // The unsigned shift keeps the midpoint correct even if low + high overflowed int.
                var middle = (low + high) >>> 1;
                var g = o + 16 + middle * 12;
                if (codePoint < U32(d, g)) high = middle - 1;
                else if (codePoint > U32(d, g + 4)) low = middle + 1;
                else return (ushort)(U32(d, g + 8) + (uint)codePoint - U32(d, g));
            }

            return 0;
        }

        // Format 4: segments of the BMP, searched by their end codes.
        if (codePoint > 0xFFFF) return 0;
        // segCountX2 is stored doubled; after the end codes sits a 2-byte pad, then the start,
        // delta and rangeOffset arrays, each segments * 2 bytes.
        var segments = U16(d, o + 6) / 2;
        var ends = o + 14;
        var starts = ends + segments * 2 + 2;
        var deltas = starts + segments * 2;
        var rangeOffsets = deltas + segments * 2;
        int lo = 0, hi = segments - 1;
        // Finds the first segment whose end code is at least codePoint; if none is, lo stops at
        // the last segment and the range check below rejects it.
        while (lo < hi)
        {
            var middle = (lo + hi) >>> 1;
            if (U16(d, ends + middle * 2) < codePoint) lo = middle + 1;
            else hi = middle;
        }

        if (U16(d, ends + lo * 2) < codePoint || U16(d, starts + lo * 2) > codePoint) return 0;
        var delta = U16(d, deltas + lo * 2);
        var rangeOffset = U16(d, rangeOffsets + lo * 2);
        // The ushort cast makes the delta wrap modulo 65536: code 0x41 with delta 0xFFE3 gives 65
        // + 65507 = 65572, which becomes 36.
        if (rangeOffset == 0) return (ushort)(codePoint + delta);
        // idRangeOffset counts from the address of its own entry, so the glyph array slot is that
        // address plus the offset plus two bytes per code past the segment start.
        var at = rangeOffsets + lo * 2 + rangeOffset + (codePoint - U16(d, starts + lo * 2)) * 2;
        var glyph = at + 2 <= d.Length ? U16(d, at) : 0;
        // A 0 in the glyph array stays the missing glyph; any other value gets the segment's delta
        // added.
        return glyph == 0 ? (ushort)0 : (ushort)(glyph + delta);
    }

    public bool HasGlyph(int codePoint) => GetGlyphIndex(codePoint) != 0;

    /// <summary>The advance width of a glyph in design units (hmtx).</summary>
    public int GetAdvanceWidth(ushort glyphIndex) =>
        U16(_hmtx, Math.Min(glyphIndex, _numberOfHMetrics - 1) * 4);

    /// <summary>The legacy kern table's adjustment for a pair, in design units; 0 for pairs it does not list.</summary>
    public int GetKerning(ushort left, ushort right)
    {
        if (!HasKerning) return 0;
        // Packs left into the high half, matching the big-endian pair records so they sort as
        // uints; left 5, right 9 gives 0x00050009.
        var key = (uint)(left << 16 | right);
        int low = 0, high = _kernPairs - 1;
        while (low <= high)
        {
            var middle = (low + high) >>> 1;
            var at = _kernOffset + middle * 6;
            var pair = U32(_kern, at);
            // The signed value follows the 4-byte pair at offset 4.
            if (pair == key) return I16(_kern, at + 4);
            if (pair < key) low = middle + 1;
            else high = middle - 1;
        }

        return 0;
    }

    /// <summary>
    /// Built on first use; any of the three tables passed may be null when the font lacks it.
    /// </summary>
    internal BraretorOpenTypeLayout Layout => _layout ??= new BraretorOpenTypeLayout(Table("GDEF"), Table("GSUB"), Table("GPOS"));

    /// <summary>The glyph's outline in design units (y up); empty for glyphs without contours.</summary>
    public BraretorGlyphOutline GetGlyphOutline(ushort glyphIndex)
    {
        var points = new List<Vector2>();
        var onCurve = new List<bool>();
        var ends = new List<int>();
        AppendGlyph(glyphIndex, Matrix3x2.Identity, points, onCurve, ends, 0);
        return ends.Count == 0 ? BraretorGlyphOutline.Empty : new BraretorGlyphOutline(points.ToArray(), onCurve.ToArray(), ends.ToArray());
    }

    private void AppendGlyph(ushort glyphIndex, Matrix3x2 transform, List<Vector2> points, List<bool> onCurve, List<int> ends, int depth)
    {
        // Depth past 8 stops runaway composite nesting; out-of-range indices contribute nothing.
        if (glyphIndex >= NumGlyphs || depth > 8) return;
        int start, end;
        if (_longLoca)
        {
            // Both this glyph's offset and the next one's must be present, since the next one ends
            // this glyph.
            if ((glyphIndex + 2) * 4 > _loca.Length) return;
            start = (int)U32(_loca, glyphIndex * 4);
            end = (int)U32(_loca, glyphIndex * 4 + 4);
        }
        else
        {
            if ((glyphIndex + 2) * 2 > _loca.Length) return;
            // The short loca form stores offsets divided by two.
            start = U16(_loca, glyphIndex * 2) * 2;
            end = U16(_loca, glyphIndex * 2 + 2) * 2;
        }

        // Equal offsets mark a glyph with no outline, such as a space, which adds nothing.
        if (end <= start || end > _glyf.Length) return;
        var g = _glyf.AsSpan(start, end - start);
        var contours = I16(g, 0);
        if (contours >= 0)
        {
            ReadSimpleGlyph(g, contours, transform, points, onCurve, ends);
            return;
        }

        // A composite: each component is another glyph placed by an offset and an optional 2×2 matrix.
        var o = 10;
        int flags;
        do
        {
            flags = U16(g, o);
            var component = U16(g, o + 2);
            o += 4;
            float dx, dy;
            // Flag bit 0 selects 16-bit arguments; otherwise they are signed bytes.
            if ((flags & 1) != 0)
            {
                dx = I16(g, o);
                dy = I16(g, o + 2);
                o += 4;
            }
            else
            {
                dx = (sbyte)g[o];
                dy = (sbyte)g[o + 1];
                o += 2;
            }

            // Bit 1 clear means the arguments are point numbers to match; those components are placed unshifted.
            if ((flags & 2) == 0) dx = dy = 0;
            float a = 1, b = 0, c = 0, d = 1;
            // Bits 0x08, 0x40 and 0x80 select a uniform scale, separate x/y scales, or a full 2×2
            // matrix, read as F2Dot14 values.
            if ((flags & 8) != 0)
            {
                a = d = F2Dot14(g, o);
                o += 2;
            }
            else if ((flags & 0x40) != 0)
            {
                a = F2Dot14(g, o);
                d = F2Dot14(g, o + 2);
                o += 4;
            }
            else if ((flags & 0x80) != 0)
            {
                a = F2Dot14(g, o);
                b = F2Dot14(g, o + 2);
                c = F2Dot14(g, o + 4);
                d = F2Dot14(g, o + 6);
                o += 8;
            }

            // Multiplying the component matrix before the parent's applies the component's own
            // placement first under System.Numerics' row-vector convention; bit 0x20 asks for
            // another component.
            AppendGlyph(component, new Matrix3x2(a, b, c, d, dx, dy) * transform, points, onCurve, ends, depth + 1);
        }
        while ((flags & 0x20) != 0);
    }

    private static void ReadSimpleGlyph(ReadOnlySpan<byte> g, int contours, Matrix3x2 transform, List<Vector2> points, List<bool> onCurve, List<int> ends)
    {
        if (contours == 0) return;
        // The last contour's end index plus one gives the point count.
        var count = U16(g, 10 + (contours - 1) * 2) + 1;
        var o = 10 + contours * 2;
        // Skips the hinting instructions, whose byte length precedes them.
        o += 2 + U16(g, o);
        var flags = new byte[count];
        for (var i = 0; i < count;)
        {
            var flag = g[o++];
            // With bit 3 set the next byte counts extra copies, so repeat 3 fills four flags.
            var repeat = (flag & 8) != 0 ? g[o++] : 0;
            for (var r = 0; r <= repeat && i < count; r++) flags[i++] = flag;
        }

        var xs = new int[count];
        var ys = new int[count];
        // X uses flag bits 0x02 and 0x10; for Y both shift left once to 0x04 and 0x20.
        for (int axis = 0, shortBit = 2, sameBit = 0x10; axis < 2; axis++, shortBit <<= 1, sameBit <<= 1)
        {
            var values = axis == 0 ? xs : ys;
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                var flag = flags[i];
                if ((flag & shortBit) != 0)
                {
                    // A short delta is one unsigned byte whose sign comes from the same bit: set
                    // is positive. With a long form and the same bit set, the value repeats
                    // unchanged.
                    value += (flag & sameBit) != 0 ? g[o] : -g[o];
                    o++;
                }
                else if ((flag & sameBit) == 0)
                {
                    value += I16(g, o);
                    o += 2;
                }

                values[i] = value;
            }
        }

        // Contour ends are offset by the points already collected, so components share one point
        // list.
        var first = points.Count;
        for (var i = 0; i < count; i++)
        {
            points.Add(Vector2.Transform(new Vector2(xs[i], ys[i]), transform));
            onCurve.Add((flags[i] & 1) != 0);
        }

        for (var c = 0; c < contours; c++) ends.Add(first + U16(g, 10 + c * 2));
    }

    /// <summary>Reads the table directory of an sfnt, or unpacks the tables of a WOFF file.</summary>
    private void ReadDirectory(byte[] data)
    {
        var signature = U32(data, 0);
        if (signature == 0x774F4646) // 'wOFF'
        {
            // WOFF's table count is at offset 12; the 20-byte directory entries start at 44 and
            // hold tag, offset, compressed and original lengths.
            var count = U16(data, 12);
            for (var i = 0; i < count; i++)
            {
                var entry = 44 + i * 20;
                var offset = (int)U32(data, entry + 4);
                var compressed = (int)U32(data, entry + 8);
                var length = (int)U32(data, entry + 12);
                var bytes = data.AsSpan(offset, compressed).ToArray();
                // A compressed length smaller than the original means zlib data; equal lengths
                // mean the table is stored as is.
                if (compressed < length)
                {
                    using var zlib = new ZLibStream(new MemoryStream(bytes), CompressionMode.Decompress);
                    bytes = new byte[length];
                    zlib.ReadExactly(bytes);
                }

                // A repeated tag replaces the earlier table.
                _tables[U32(data, entry)] = bytes;
            }

            return;
        }

        if (signature is not (0x00010000 or 0x74727565)) // 1.0 or 'true'
            throw new InvalidDataException("The data is not a TrueType font.");

        // The table count is at offset 4; 16-byte records from offset 12 hold tag, checksum,
        // offset and length.
        var tables = U16(data, 4);
        for (var i = 0; i < tables; i++)
        {
            var record = 12 + i * 16;
            var offset = (int)U32(data, record + 8);
            // A length claiming more than the data holds is cut to the bytes actually left.
            var length = (int)Math.Min(U32(data, record + 12), (uint)(data.Length - offset));
            _tables[U32(data, record)] = data.AsSpan(offset, length).ToArray();
        }
    }

    private byte[]? Table(string tag) => _tables.GetValueOrDefault(BraretorOpenTypeLayout.Tag(tag));

    /// <summary>The offset of the best Unicode subtable: format 12 (full range) before format 4 (BMP).</summary>
    private static int ChooseCmap(byte[] cmap)
    {
        // Ranks are 2 for format 12 and 1 for format 4; the strict comparison keeps the first
        // subtable of the best rank.
        int best = -1, bestRank = 0;
        for (var i = 0; i < U16(cmap, 2); i++)
        {
            var record = 4 + i * 8;
            var platform = U16(cmap, record);
            var encoding = U16(cmap, record + 2);
            var offset = (int)U32(cmap, record + 4);
            if (offset + 2 > cmap.Length) continue;
            // Platform 0 counts whatever its encoding; on platform 3 only encodings 1 and 10
            // count.
            var unicode = platform == 0 || (platform == 3 && encoding is 1 or 10);
            var rank = !unicode ? 0 : U16(cmap, offset) switch { 12 => 2, 4 => 1, _ => 0 };
            if (rank > bestRank)
            {
                best = offset;
                bestRank = rank;
            }
        }

        return best;
    }

    /// <summary>
    /// All font integers are big-endian; a read past the span's end throws rather than returning
    /// garbage.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ushort U16(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadUInt16BigEndian(d[o..]);

    internal static short I16(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadInt16BigEndian(d[o..]);

    internal static uint U32(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadUInt32BigEndian(d[o..]);

    /// <summary>
    /// 2.14 fixed point: 0x4000 (16384) reads as 1.0 and 0xC000 (-16384) as -1.0.
    /// </summary>
    private static float F2Dot14(ReadOnlySpan<byte> d, int o) => I16(d, o) / 16384F;
}
