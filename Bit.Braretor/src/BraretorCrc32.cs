using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>
/// CRC-32 (the zlib/PNG polynomial). Chunk writers compute the checksum over the
/// chunk type and data as they emit it, so no second pass over the file is needed.
/// </summary>
internal static class BraretorCrc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i;
            for (var bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }

    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // Inverting on entry and exit lets calls chain. Start from 0 and pass each result back in
        // to checksum data that arrives in pieces.
        var value = crc ^ 0xFFFFFFFFu;
        foreach (var b in data)
            value = Table[(value ^ b) & 0xFF] ^ (value >> 8);
        return value ^ 0xFFFFFFFFu;
    }
}
