using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>
/// A log entry copied out of the app's ILogger before BevTools was attached
/// (see BevToolsLoaderOptions.AutoStart's BevToolsAutoStart.Logs and
/// <see cref="BevToolsAutoStartLogProvider"/>), kept until BevTools reads it.
/// </summary>
internal sealed class BevToolsAutoStartLogEntry
{
    public required DateTimeOffset At { get; init; }
    public required LogLevel Level { get; init; }
    public required string Category { get; init; }
    public int EventId { get; init; }
    public string? EventName { get; init; }
    public string? Formatted { get; init; }
    public string? Template { get; init; }

    /// <summary>
    /// Defaults to true, with Values empty by default.
    /// </summary>
    public bool ValuesRead { get; init; } = true;
    public IReadOnlyList<BevToolsAutoStartLogValue> Values { get; init; } = [];

    /// <summary>
    /// Set when the copied values were cut short.
    /// </summary>
    public bool ValuesTruncated { get; init; }

    public IReadOnlyList<BevToolsAutoStartLogScope> Scopes { get; init; } = [];

    public string? ExceptionType { get; init; }
    /// <summary>
    /// Type and message of each exception; null when the entry carries none.
    /// </summary>
    public IReadOnlyList<(string Type, string Message)>? ExceptionMessages { get; init; }

    /// <summary>
    /// The trace and span current when the entry was copied, when there were any.
    /// </summary>
    public string? TraceId { get; init; }
    public string? SpanId { get; init; }
}
