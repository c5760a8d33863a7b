using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;

/// <summary>
/// Sends the access token; when the server answers 401 (an UnauthorizedException from the handlers below), refreshes the token once and sends again.
/// The token services are resolved on use, since they call the server through this chain too.
/// </summary>
public class AuthDelegatingHandler(HttpMessageHandler handler, IServiceProvider serviceProvider)
    : DelegatingHandler(handler)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The identity calls carry their own tokens (or none).
        var isIdentityCall = request.RequestUri?.AbsolutePath.Contains("/Identity/", StringComparison.OrdinalIgnoreCase) is true;

        if (isIdentityCall is false && request.Headers.Authorization is null)
        {
            var accessToken = await serviceProvider.GetRequiredService<IAuthTokenProvider>().GetAccessToken();
            if (string.IsNullOrEmpty(accessToken) is false)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
        }

        try
        {
            return await base.SendAsync(request, cancellationToken);
        }
        catch (UnauthorizedException) when (isIdentityCall is false && request.Headers.Authorization is not null
            && request.Content is null or ByteArrayContent)
        {
            // The token may have expired since it was read: one fresh token, one more try.
            var freshToken = await serviceProvider.GetRequiredService<AuthManager>().RefreshToken(requestedBy: nameof(AuthDelegatingHandler));
            if (string.IsNullOrEmpty(freshToken))
                throw;

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", freshToken);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
