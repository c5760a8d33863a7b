/*
 * Holds one queued export request and derives copies that differ only in headers and feature set.
 * WithHeaders and ForBrowser layer headers onto a copy, WithoutHeaders strips them, and all three
 * go through the private Copy.
 */
namespace Bit.Belemetry;

/// <summary>
/// An HTTP request queued for export. The request store persists it
/// without its headers.
/// </summary>
internal sealed class BelemetryHttpRequest
{
    /// <summary>
    /// Format N gives 32 hex digits with no hyphens, so the id cannot be confused with the hyphen
    /// that separates time from id in stored file names.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public required string Exporter { get; set; }
    public required string Url { get; set; }
    public required string ContentType { get; set; }
    public string? ContentEncoding { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public required byte[] Body { get; set; }

    /// <summary>Unix timestamp in milliseconds</summary>
    public long Time { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public int Count { get; set; }

    public BelemetryFeatures? Features { get; set; }

    internal BelemetryHttpRequest WithHeaders(IReadOnlyDictionary<string, string> headers)
    {
        // The request's own headers override the passed ones, case-insensitively: passed "Auth: a"
        // plus own "auth: b" leaves one entry with value b.
        var merged = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        if (Headers is not null)
            foreach (var (name, value) in Headers)
                merged[name] = value;
        // An empty merge becomes null, so the copy has no headers dictionary at all.
        return Copy(merged.Count > 0 ? merged : null);
    }

    /// <summary>Copy with the given headers merged in and the feature set attached.</summary>
    internal BelemetryHttpRequest ForBrowser(
        IReadOnlyDictionary<string, string> headers, BelemetryFeatures features)
    {
        var request = WithHeaders(headers);
        request.Features = features;
        return request;
    }

    internal BelemetryHttpRequest WithoutHeaders() => Copy(null);

    /// <summary>
    /// A shallow copy: the Body array and Features are shared with the original; only Headers is
    /// replaced.
    /// </summary>
    private BelemetryHttpRequest Copy(Dictionary<string, string>? headers) => new()
    {
        Id = Id,
        Exporter = Exporter,
        Url = Url,
        ContentType = ContentType,
        ContentEncoding = ContentEncoding,
        Headers = headers,
        Body = Body,
        Time = Time,
        Count = Count,
        Features = Features,
    };
}
