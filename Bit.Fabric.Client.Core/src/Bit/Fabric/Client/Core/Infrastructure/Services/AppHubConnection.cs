/*
 * Keeps one SignalR hub connection per instance, built on the first read of Connection and
 * disposed with the instance. The token provider supplies the access token for the connection's
 * requests, and the retry policy decides when it reconnects. Building does not start the
 * connection; callers start it.
 */
using Microsoft.AspNetCore.Http.Connections;
using Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// The session's connection to the server's SignalR hub (api/v1/app-hub), carrying the access
/// token and reconnecting after <see cref="IRetryPolicy"/>. Built on first use.
/// </summary>
public class AppHubConnection(AbsoluteServerAddressProvider serverAddress, IAuthTokenProvider tokenProvider, IRetryPolicy retryPolicy, HttpMessageHandlersChainFactory handlersChainFactory) : IAsyncDisposable
{
    private HubConnection? connection;

    /// <summary>
    /// Built once per instance; later reads return the same connection.
    /// </summary>
    public HubConnection Connection => connection ??= new HubConnectionBuilder()
        .WithUrl(new Uri(serverAddress.GetAddress(), "api/v1/app-hub"), options =>
        {
            // WebSockets first, long polling where sockets fail; server-sent events are not
            // allowed.
            options.Transports = HttpTransportType.WebSockets | HttpTransportType.LongPolling;
            options.AccessTokenProvider = tokenProvider.GetAccessToken;
            // The hub's HTTP traffic goes through the app's handler chain, built over the
            // transport's own handler.
            options.HttpMessageHandlerFactory = transport => handlersChainFactory(transport);
        })
        .WithAutomaticReconnect(retryPolicy)
        .Build();

    public async ValueTask DisposeAsync()
    {
        // A connection that was never built has nothing to dispose.
        if (connection is not null)
        {
            await connection.DisposeAsync();
        }
        GC.SuppressFinalize(this);
    }
}
