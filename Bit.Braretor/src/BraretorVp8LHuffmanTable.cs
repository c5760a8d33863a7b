namespace Bit.Braretor;

/// <summary>
/// A Huffman table that decodes a symbol in one or two table lookups, by
/// peeking the next bits rather than walking a code bit by bit.
///
/// Codes up to the root table's width are found in the root table
/// directly; longer codes get a second table hanging off the root entry
/// for their prefix.
/// </summary>
internal sealed class BraretorVp8LHuffmanTable
{
    private readonly int[] _entries;
    private readonly int _rootBits;

    private BraretorVp8LHuffmanTable(int[] entries, int rootBits, int singleSymbol)
    {
        _entries = entries;
        _rootBits = rootBits;
        SingleSymbol = singleSymbol;
    }

    public int SingleSymbol { get; }

    /// <summary>
    /// Builds the table of a canonical prefix code from its code lengths (0 = unused), or returns
    /// null when the lengths do not make a complete code.  A code with one symbol reads no bits.
    /// </summary>
    public static BraretorVp8LHuffmanTable? Build(ReadOnlySpan<int> lengths)
    {
        const int rootBits = 8;
        Span<int> counts = stackalloc int[16];
        var used = 0;
        var last = 0;
        for (var i = 0; i < lengths.Length; i++)
        {
            if (lengths[i] == 0)
            {
                continue;
            }

            if ((uint)lengths[i] > 15)
            {
                return null;
            }

            counts[lengths[i]]++;
            used++;
            last = i;
        }

        if (used == 0)
        {
            return null;
        }

        if (used == 1)
        {
            return new BraretorVp8LHuffmanTable([], rootBits, last);
        }

        // A complete code fills the code space exactly: the sum of 2^-length is one.
        var space = 0;
        for (var bits = 1; bits < 16; bits++)
        {
            space += counts[bits] << (15 - bits);
        }

        if (space != 1 << 15)
        {
            return null;
        }

        var codes = CanonicalCodes(lengths);

        // The longest code under each root prefix sizes the second table hanging off it.
        var longest = new int[1 << rootBits];
        for (var i = 0; i < lengths.Length; i++)
        {
            if (lengths[i] > rootBits)
            {
                var prefix = codes[i] & ((1 << rootBits) - 1);
                longest[prefix] = Math.Max(longest[prefix], lengths[i]);
            }
        }

        var size = 1 << rootBits;
        var start = new int[1 << rootBits];
        for (var prefix = 0; prefix < longest.Length; prefix++)
        {
            if (longest[prefix] != 0)
            {
                start[prefix] = size;
                size += 1 << (longest[prefix] - rootBits);
            }
        }

        var entries = new int[size];
        for (var prefix = 0; prefix < longest.Length; prefix++)
        {
            if (longest[prefix] != 0)
            {
                entries[prefix] = (start[prefix] << 8) | (longest[prefix] << 4) | 15;
            }
        }

        for (var i = 0; i < lengths.Length; i++)
        {
            var length = lengths[i];
            if (length == 0)
            {
                continue;
            }

            if (length <= rootBits)
            {
                for (var at = codes[i]; at < 1 << rootBits; at += 1 << length)
                {
                    entries[at] = (i << 4) | length;
                }
            }
            else
            {
                var prefix = codes[i] & ((1 << rootBits) - 1);
                var subBits = longest[prefix] - rootBits;
                for (var at = codes[i] >> rootBits; at < 1 << subBits; at += 1 << (length - rootBits))
                {
                    entries[start[prefix] + at] = (i << 4) | (length - rootBits);
                }
            }
        }

        return new BraretorVp8LHuffmanTable(entries, rootBits, -1);
    }

    /// <summary>
    /// The canonical code of each symbol from the code lengths (shorter codes first, equal lengths
    /// in symbol order), bit-reversed because the stream is read least significant bit first while
    /// a prefix code starts at its first bit. The encoder writes the same codes.
    /// </summary>
    internal static int[] CanonicalCodes(ReadOnlySpan<int> lengths)
    {
        Span<int> counts = stackalloc int[16];
        foreach (var length in lengths)
        {
            counts[length]++;
        }

        counts[0] = 0;
        Span<int> next = stackalloc int[16];
        var code = 0;
        for (var bits = 1; bits < 16; bits++)
        {
            code = (code + counts[bits - 1]) << 1;
            next[bits] = code;
        }

        var codes = new int[lengths.Length];
        for (var i = 0; i < lengths.Length; i++)
        {
            if (lengths[i] != 0)
            {
                codes[i] = Reverse(next[lengths[i]]++, lengths[i]);
            }
        }

        return codes;
    }

    private static int Reverse(int code, int length)
    {
        var result = 0;
        for (var i = 0; i < length; i++)
        {
            result = (result << 1) | (code & 1);
            code >>= 1;
        }
        return result;
    }

    /// <summary>
    /// Reads one symbol.  Consumes only the bits the symbol actually used.
    /// </summary>
    public int ReadSymbol(BraretorVp8LBitReader br)
    {
        if (SingleSymbol >= 0)
        {
            return SingleSymbol;                    // reads nothing at all
        }

        var bits = br.Peek();
        // An entry holds the symbol above the low four bits and the code length in them; 15 there
        // marks a link to a second table.
        var entry = _entries[(int)(bits & ((1u << _rootBits) - 1))];
        if ((entry & 0xF) != 15)
        {
            br.Skip(entry & 0xF);
            return entry >> 4;
        }

        // For a link, bits 4..7 hold the full length of the longest code under it and bits 8 up
        // hold where its second table starts.
        var subBits = ((entry >> 4) & 0xF) - _rootBits;
        br.Skip(_rootBits);
        // The second table is indexed by the bits after the root bits, so it takes one peek for
        // both lookups.
        var sub = _entries[(entry >> 8) + ((int)(bits >>> _rootBits) & ((1 << subBits) - 1))];
        br.Skip(sub & 0xF);
        return sub >> 4;
    }
}
