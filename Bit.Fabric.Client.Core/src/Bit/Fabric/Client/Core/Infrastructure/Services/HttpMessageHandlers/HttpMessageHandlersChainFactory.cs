namespace Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;

/// <summary>
/// Builds the app's chain of delegating handlers over a transport; a null transport gets the
/// platform's default.
/// </summary>
public delegate HttpMessageHandler HttpMessageHandlersChainFactory(HttpMessageHandler? transportHandler);
