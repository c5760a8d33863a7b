using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// Constructs <see cref="BitAiChatSession"/>s with shared defaults.
/// </summary>
public sealed class BitAiChatSessionFactory
{
    /// <summary>Default options applied to sessions created without explicit options.</summary>
    public BitAiChatSessionOptions Defaults
    {
        // Property getter on the Defaults member of the factory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => throw new NotSupportedException("Linked away");
    }

    /// <summary>Creates a session for the supplied conversation, falling back to <see cref="Defaults"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BitAiChatSession Create(BitAiConversation? conversation = null, BitAiChatSessionOptions? options = null) { throw new NotSupportedException("Linked away"); }
}
