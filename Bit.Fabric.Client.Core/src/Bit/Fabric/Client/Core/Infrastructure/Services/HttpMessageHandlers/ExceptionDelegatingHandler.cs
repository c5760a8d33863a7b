/*
 * Lets a success pass through unchanged and turns everything else into an exception. A transport
 * failure becomes TransientException. Any other status is mapped by its code, with the message
 * taken from a JSON body when it has one. 401 and 404 get their own types, 400, 403, 409 and 422
 * become KnownException, and every other code, 5xx included, is transient.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;

/// <summary>
/// Turns a failed answer into the exception the app expects: the server's message for the errors
/// it explains (problem details "title"/"detail"), transient for a network failure or an
/// unavailable server.
/// </summary>
public class ExceptionDelegatingHandler(HttpMessageHandler handler)
    : DelegatingHandler(handler)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException exp)
        {
            // The HttpRequestException is kept as the inner exception, so its details stay with
            // the TransientException.
            throw new TransientException(exp.Message, exp);
        }

        if (response.IsSuccessStatusCode)
            return response;

        // The body is read only for failed answers. For example, {"title":"Invalid","detail":"Name
        // taken"} gives "Name taken".
        var message = await ReadMessage(response, cancellationToken);

        // When no message is found, the fallback depends on the code. A 503 with an HTML body and
        // reason "Service Unavailable" becomes TransientException("503 Service Unavailable"). A
        // 409 with no reason phrase becomes KnownException("Conflict").
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => message is null ? new UnauthorizedException() : new UnauthorizedException(message),
            HttpStatusCode.NotFound => message is null ? new ResourceNotFoundException() : new ResourceNotFoundException(message),
            HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.Forbidden or HttpStatusCode.UnprocessableEntity
                => new KnownException(message ?? response.ReasonPhrase ?? response.StatusCode.ToString()),
            _ => new TransientException(message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}")
        };
    }

    private static async Task<string?> ReadMessage(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // An empty body or HTML makes Parse throw JsonException, which the catch below turns
            // into null.
            using var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // "detail" wins over "title". A value that is not a string counts as missing, and a
            // root that is an array or a scalar gives null.
            return problem.RootElement.ValueKind is JsonValueKind.Object
                ? (problem.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind is JsonValueKind.String ? detail.GetString() : null)
                  ?? (problem.RootElement.TryGetProperty("title", out var title) && title.ValueKind is JsonValueKind.String ? title.GetString() : null)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
