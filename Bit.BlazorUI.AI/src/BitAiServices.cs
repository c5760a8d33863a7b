using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Bit.BlazorUI;

/// <summary>
/// Resolved transport and renderer services.
/// </summary>
public sealed class BitAiServices
{
    public IBitAiTransport? Transport { get; set; }
    public BitAiRendererRegistry Renderers { get; set; } = new();
    public IBitAiToolRegistry? Tools { get; set; }
    public IBitAiToolApprovalPolicy? ApprovalPolicy { get; set; }
    public IBitAiTextToSpeech? TextToSpeech { get; set; }
    public IBitAiSpeechToText? SpeechToText { get; set; }
    public IBitAiModelCatalog? ModelCatalog { get; set; }
    public IBitAiGenerativeUiRegistry? GenerativeUi { get; set; }

    internal T? Find<T>() where T : class
        => Transport as T ?? Tools as T ?? ApprovalPolicy as T ?? TextToSpeech as T ?? SpeechToText as T ?? ModelCatalog as T ?? GenerativeUi as T;
}

/// <summary>
/// Chooses the services <c>AddBitBlazorUIAIServices</c> registers.
/// </summary>
public sealed class BitAiServicesBuilder(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;

    /// <summary>Registers the transport every chat without its own session uses.</summary>
    public BitAiServicesBuilder UseTransport<T>() where T : class, IBitAiTransport
    {
        Services.TryAddScoped<T>();
        Services.Replace(ServiceDescriptor.Scoped<IBitAiTransport>(sp => sp.GetRequiredService<T>()));
        return this;
    }
}

public static class BitAiServiceCollectionExtensions
{
    /// <summary>Registers the AI chat services: the transport chosen by <paramref name="configure"/>
    /// and the session factory over it.</summary>
    public static IServiceCollection AddBitBlazorUIAIServices(this IServiceCollection services, Action<BitAiServicesBuilder>? configure = null)
    {
        configure?.Invoke(new BitAiServicesBuilder(services));
        services.TryAddScoped(sp => new BitAiChatSessionFactory(sp.GetRequiredService<IBitAiTransport>(), sp));
        return services;
    }
}
