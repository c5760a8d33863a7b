namespace Bit.BevTools;

/// <summary>One outgoing HTTP request and, once it finished, its response.</summary>
public sealed class BevToolsHttpRecord
{
    public long Id { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    internal long StartTicks { get; init; }

    public required string Method { get; init; }

    public required string Url { get; init; }

    /// <summary>The URL with ids and numbers replaced, so requests to one endpoint group together.</summary>
    public string EndpointTemplate { get; set; } = "";

    /// <summary>Method, URL and request body together: equal signatures are the same request.</summary>
    public string Signature { get; set; } = "";

    public string? GraphQlOperation { get; set; }

    public string? Protocol { get; set; }

    public IReadOnlyList<KeyValuePair<string, string>>? RequestHeaders { get; set; }

    public IReadOnlyList<KeyValuePair<string, string>>? ResponseHeaders { get; set; }

    public string? RequestBody { get; set; }

    public string? RequestBodyNote { get; set; }

    public string? ResponseBody { get; set; }

    public string? ResponseBodyNote { get; set; }

    public long? RequestBytes { get; set; }

    public long? ResponseBytes { get; set; }

    public string? ContentType { get; set; }

    public int? StatusCode { get; set; }

    public string? ReasonPhrase { get; set; }

    public double? DurationMs { get; set; }

    public string? Error { get; set; }

    public bool IsPending => DurationMs is null;

    public bool IsCancelled { get; set; }

    /// <summary>A thrown send, or a response with a status of 400 or more.</summary>
    public bool IsFailed => Error is not null || StatusCode >= 400;

    public string? TraceId { get; set; }

    public string? SpanId { get; set; }

    /// <summary>The .NET method that sent the request, when captured.</summary>
    public string? Caller { get; set; }

    public string? CallerComponent { get; set; }

    /// <summary>The wrapper the call came through (a typed client), when it is not the caller itself.</summary>
    public string? CallerVia { get; set; }

    /// <summary>Why no caller was captured.</summary>
    public string? CallerMissing { get; set; }

    public long? TriggerEventId { get; set; }

    public string? TriggerDescription { get; set; }

    public long TimelineEventId { get; set; }
}
