using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Bit.BlazorUI;

/// <summary>
/// Generates caller-side identifiers for conversations, messages, parts, artifacts, and protocol runs: a 16-character, URL-safe
/// identifier, optionally prefixed with <c>type_</c>.
/// </summary>
public static class BitAiId {
    /// <summary>A fresh identifier, optionally prefixed with <c>prefix_</c>. Uses 10 characters of millisecond timestamp followed by 6
    /// characters (30 bits) of cryptographically random data, rendered in a lowercase Crockford Base32 alphabet.</summary>
    public static string New(string? prefix = null)
    {
        const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
        const int idLength = 16;
        Span<char> id = stackalloc char[idLength];

        var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Ten 5-bit digits hold 50 bits of milliseconds, most significant first, so same-length
        // ids sort by creation time within a millisecond granularity.
        for (var i = 9; i >= 0; i--) { id[i] = alphabet[(int)(time & 31)]; time >>= 5; }

        Span<byte> random = stackalloc byte[4];
        RandomNumberGenerator.Fill(random);
        var random32 = BinaryPrimitives.ReadUInt32LittleEndian(random);
        // Only the low 30 of the 32 random bits are used; the two highest bits are shifted out
        // unused.
        for (var i = 15; i >= 10; i--) { id[i] = alphabet[(int)random32 & 31]; random32 >>= 5; }

        var canonical = new string(id);
        // A non-null prefix is joined with "_", for example "msg_" plus 16 characters, giving 20
        // characters.
        return prefix is null ? canonical : $"{prefix}_{canonical}";
    }

    /// <summary>A fresh identifier suitable for a conversation id.</summary>
    public static string NewConversationId() => New("conv");
    /// <summary>A fresh identifier suitable for a message id.</summary>
    public static string NewMessageId() => New("msg");
    /// <summary>A fresh identifier suitable for a message part id.</summary>
    public static string NewPartId() => New("part");
    /// <summary>A fresh identifier suitable for an artifact id.</summary>
    public static string NewArtifactId() => New("art");
    /// <summary>A fresh identifier suitable for an agent-run id.</summary>
    public static string NewRunId() => New("run");
}
