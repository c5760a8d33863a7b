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
