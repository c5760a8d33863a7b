/*
 * Fingerprints an exception from a log record's exception.* attributes, keeping type, message,
 * severity, whether the record is an event, and the stacktrace's length and hash instead of the
 * text. Matches compares that fingerprint with a span event's attributes, and Drop marks the
 * logged exception as dropped.
 */
namespace Bit.Belemetry;

/// <summary>
/// Identifies an exception already recorded by a log, so that the same exception
/// propagated onto an enclosing span does not produce a second Azure Monitor exception.
/// </summary>
internal sealed class BelemetryLoggedException
{
    private readonly string? _type;
    private readonly string? _message;
    private readonly BelemetrySeverity _severity;
    private readonly bool _isEvent;
    private readonly int _stackLength;
    private readonly int _stackHash;
    /// <summary>
    /// Volatile so a Drop on one thread is seen by IsDropped readers on other threads.
    /// </summary>
    private volatile bool _dropped;

    public BelemetryLoggedException(string? type, string? message, string? stacktrace, BelemetrySeverity severity, bool isEvent)
    {
        _type = type;
        _message = message;
        _severity = severity;
        _isEvent = isEvent;

        // A length of -1 marks a missing stacktrace, so Matches then always returns false.
        _stackLength = stacktrace?.Length ?? -1;
        _stackHash = stacktrace is null ? 0 : stacktrace.GetHashCode();
    }

    public static BelemetryLoggedException Of(BelemetryLogRecord log)
    => new(log.Attributes.GetString("exception.type"), log.Attributes.GetString("exception.message"), log.Attributes.GetString("exception.stacktrace"), log.Severity, !(log.EventName is null));

    public BelemetrySeverity Severity => _severity;

    public bool IsDropped => _dropped;

    public void Drop() => _dropped = true;

    public bool Matches(BelemetryAttributes attributes)
    {
        if (_stackLength < 0 || attributes.GetString("exception.stacktrace") is not { } stacktrace)
            return false;

        // The cheap length and hash checks run first; type and message then decide the match.
        return stacktrace.Length == _stackLength && stacktrace.GetHashCode() == _stackHash
            && _type == attributes.GetString("exception.type") && _message == attributes.GetString("exception.message");
    }

    public bool Passes(BelemetrySeverity? minimum)
    => BelemetryExporterSet.PassesMinimumSeverity(_isEvent, _severity, minimum);
}
