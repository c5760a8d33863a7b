/*
 * Times each send through the inner handler and logs the method, address and elapsed milliseconds.
 * A send that returns is logged at information level with its status. A send that throws is logged
 * as a warning with the exception. The response or exception goes on unchanged.
 */
using System.Diagnostics;

namespace Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;

public class LoggingDelegatingHandler(HttpMessageHandler handler, ILogger<HttpClient> logger)
    : DelegatingHandler(handler)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Error statuses are logged here at information level too, because only a thrown
            // exception reaches the warning.
            logger.LogInformation("{Method} {Uri} answered {StatusCode} in {Elapsed} ms", request.Method, request.RequestUri, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
            return response;
        }
        catch (Exception exp) when (exp is not OperationCanceledException)
        {
            // Cancellations are filtered out and rethrown without a log entry.
            logger.LogWarning(exp, "{Method} {Uri} failed after {Elapsed} ms", request.Method, request.RequestUri, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }
}
