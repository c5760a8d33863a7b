using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// Constructs <see cref="BitAiChatSession"/>s with shared defaults.
/// </summary>
public sealed class BitAiChatSessionFactory
{
    private readonly IBitAiTransport _transport;
    private readonly IServiceProvider? _services;
    private readonly BitAiChatSessionOptions _defaults;

    public BitAiChatSessionFactory(IBitAiTransport transport, IServiceProvider? services = null, BitAiChatSessionOptions? defaults = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
        _services = services;
        _defaults = defaults ?? new BitAiChatSessionOptions();
    }

    /// <summary>Default options applied to sessions created without explicit options.</summary>
    public BitAiChatSessionOptions Defaults
    {
        // Property getter on the Defaults member of the factory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _defaults;
    }

    /// <summary>Creates a session for the supplied conversation, falling back to <see cref="Defaults"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BitAiChatSession Create(BitAiConversation? conversation = null, BitAiChatSessionOptions? options = null)
        => new(_transport, conversation, options ?? Defaults, _services?.GetService(typeof(IBitAiToolRegistry)) as IBitAiToolRegistry,
            _services?.GetService(typeof(IBitAiToolApprovalPolicy)) as IBitAiToolApprovalPolicy, _services, null, null);
}
