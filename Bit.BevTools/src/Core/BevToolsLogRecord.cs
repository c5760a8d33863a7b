using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>One entry written through the app's <see cref="ILogger"/>.</summary>
public sealed class BevToolsLogRecord
{
    public long Id { get; init; }

    public DateTimeOffset At { get; init; }

    public LogLevel Level { get; init; }

    public string LevelLabel => BevToolsLogLevels.Label(Level);

    public required string Category { get; init; }

    /// <summary>The category's last segment, e.g. "HttpClient" for "System.Net.Http.HttpClient".</summary>
    public string ShortCategory => Category.LastIndexOf('.') is var dot and >= 0 ? Category[(dot + 1)..] : Category;

    public int EventId { get; init; }

    public string? EventName { get; init; }

    public required string Message { get; init; }

    public string? MessageTemplate { get; init; }

    public IReadOnlyList<KeyValuePair<string, string>> Properties { get; init; } = [];

    public IReadOnlyList<string> Scopes { get; init; } = [];

    public string? ExceptionType { get; init; }

    public string? ExceptionMessage { get; init; }

    public BevToolsDbCommand? DbCommand { get; init; }

    public string? TraceId { get; init; }

    public string? SpanId { get; init; }

    public string? Caller { get; init; }

    public string? CallerComponent { get; init; }

    public long? TriggerEventId { get; init; }

    public long? ErrorId { get; set; }

    /// <summary>Written before BevTools was attached and imported from the loader's buffer.</summary>
    public bool BeforeAttach { get; init; }

    public long TimelineEventId { get; set; }

    /// <summary>The message followed by the exception, as one line of text for searching and copying.</summary>
    public string Text => ExceptionType is null ? Message : $"{Message} {ExceptionType}: {ExceptionMessage}";
}
