/*
 * Keeps successful GET answers in memory for as long as their max-age says. A repeat GET within
 * that time never reaches the inner handlers. Other methods, and answers without a usable max-age,
 * pass straight through.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Caching.Memory;

namespace Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;

/// <summary>
/// Answers a GET from memory while the response the server last gave for it says it is fresh
/// (Cache-Control max-age).
/// </summary>
public class CacheDelegatingHandler(HttpMessageHandler handler, IMemoryCache memoryCache)
    : DelegatingHandler(handler)
{
    private record Entry(System.Net.HttpStatusCode StatusCode, byte[] Content, MediaTypeHeaderValue? ContentType);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Get || request.RequestUri is null)
            return await base.SendAsync(request, cancellationToken);

        // Accept-Language is part of the key, so the same address in fa-IR and en-US is cached
        // twice.
        var key = "http:" + request.RequestUri + "|" + request.Headers.AcceptLanguage;
        if (memoryCache.TryGetValue(key, out Entry? cached) && cached is not null)
            return ToResponse(cached, request);

        var response = await base.SendAsync(request, cancellationToken);

        // Only a 2xx with a positive max-age that is neither no-store nor private is kept.
        if (response.IsSuccessStatusCode && response.Headers.CacheControl?.MaxAge is { } maxAge && maxAge > TimeSpan.Zero
            && response.Headers.CacheControl.NoStore is false && response.Headers.CacheControl.Private is false)
        {
            // The body is read into bytes, then the original response is disposed. The first
            // caller gets a rebuilt response, like later hits; only the status, body and content
            // type are kept.
            var entry = new Entry(response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancellationToken), response.Content.Headers.ContentType);
            memoryCache.Set(key, entry, maxAge);
            response.Dispose();
            return ToResponse(entry, request);
        }

        return response;
    }

    private static HttpResponseMessage ToResponse(Entry entry, HttpRequestMessage request)
    {
        var content = new ByteArrayContent(entry.Content);
        content.Headers.ContentType = entry.ContentType;
        // Each hit wraps the stored bytes in new content, so disposing one response leaves the
        // cache entry intact.
        return new HttpResponseMessage(entry.StatusCode) { Content = content, RequestMessage = request };
    }
}
