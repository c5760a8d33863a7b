using System.Security.Cryptography;

namespace Bit.Belemetry;

/// <summary>
/// Hex parsing/validation and random span id generation for W3C trace-context ids
/// (non-zero, fixed width, hex).
/// </summary>
internal static class BelemetryHex
{
    /// <summary>
    /// Decodes lower/upper hex text into the destination. False on null, length/span
    /// mismatch, or a non-hex character.
    /// </summary>
    public static bool TryDecode(string hex, Span<byte> destination)
    {
        // Each byte needs exactly two characters, e.g. an 8-byte span id takes 16 hex characters.
        if (hex is null || hex.Length != destination.Length * 2) return false;
        for (var i = 0; i < destination.Length; i++)
        {
            var high = FromHexChar(hex[i * 2]);
            var low = FromHexChar(hex[i * 2 + 1]);
            if (high < 0 || low < 0) return false;
            destination[i] = (byte)((high << 4) | low);
        }
        return true;
    }

    /// <summary>
    /// W3C id grammar: exact byte width, hex digits only, and not all-zero.
    /// </summary>
    public static bool IsValidId(string? hex, int byteLength)
    {
        if (hex is null || hex.Length != byteLength * 2) return false;
        var nonZero = false;
        foreach (var c in hex)
        {
            var value = FromHexChar(c);
            if (value < 0) return false;
            if (value != 0) nonZero = true;
        }
        // An all-zero id is invalid under W3C trace context even when well-formed.
        return nonZero;
    }

    /// <summary>
    /// Random lower-hex span id.
    /// </summary>
    public static string NewSpanId() => NewId(8);

    private static string NewId(int length)
    {
        // Callers pass small fixed widths, keeping the stack allocation bounded.
        Span<byte> bytes = stackalloc byte[length];
        RandomNumberGenerator.Fill(bytes);
        // Convert.ToHexString emits uppercase; W3C ids are lowercase.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static int FromHexChar(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1
    };
}
