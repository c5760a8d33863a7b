using System.Globalization;
using System.Net.Http.Headers;

namespace Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;

/// <summary>
/// Tells the server the user's language, so its messages come back in it.
/// </summary>
public class RequestHeadersDelegatingHandler(HttpMessageHandler handler)
    : DelegatingHandler(handler)
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Headers.AcceptLanguage.Count == 0 && string.IsNullOrEmpty(CultureInfo.CurrentUICulture.Name) is false)
        {
            request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(CultureInfo.CurrentUICulture.Name));
        }

        return base.SendAsync(request, cancellationToken);
    }
}
