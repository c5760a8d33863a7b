/*
 * Sends the same request object again, at most four sends in all, and only while the failure is an
 * HttpRequestException on a GET and the token is not cancelled. Any other failure propagates at
 * once.
 */
namespace Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;

/// <summary>
/// Sends a GET again, after a short wait, when the network failed before an answer came.
/// </summary>
public class RetryDelegatingHandler(HttpMessageHandler handler)
    : DelegatingHandler(handler)
{
    private static readonly TimeSpan[] delays = [TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException) when (request.Method == HttpMethod.Get && attempt < delays.Length && cancellationToken.IsCancellationRequested is false)
            {
                // Failures at attempts 0, 1 and 2 wait 200 ms, 1 s and 3 s. A fourth failure has
                // attempt 3, fails the filter and propagates. Cancelling during the wait throws
                // out of the loop.
                await Task.Delay(delays[attempt], cancellationToken);
            }
        }
    }
}
