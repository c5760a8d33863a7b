/*
 * The internal HTTP exporter contract: it turns a batch into requests, counts items, prepares each
 * HttpRequestMessage, and interprets status codes and partial-success responses for retry.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Bit.Belemetry;

internal interface IBelemetryHttpExporter
{
    string Name { get; }

    IEnumerable<BelemetryHttpRequest> CreateRequests(BelemetryBatch batch);

    int CountItems(BelemetryBatch batch);

    bool PostsTo(string url);

    IReadOnlyDictionary<string, string> Headers { get; }

    ValueTask PrepareAsync(HttpRequestMessage message, CancellationToken cancellationToken);

    /// <summary>
    /// Reports the rejected count through an out int, while DescribePartialSuccess below reports it
    /// as a long.
    /// </summary>
    BelemetryHttpRequest GetRetryForPartialSuccess(BelemetryHttpRequest request, int statusCode, string responseBody, out int rejected);

    bool IsRetryable(int statusCode);

    string DescribePartialSuccess(string mediaType, ReadOnlySpan<byte> body, out long rejected);

    TimeSpan Timeout { get; }

    BelemetrySeverity? MinimumSeverity { get; }
}
