namespace Bit.Belemetry;

/// <summary>`?` A timestamped occurrence inside a span.</summary>
public sealed class BelemetrySpanEvent
{
    /// <summary>`!` Event name. Required.</summary>
    public required string Name { get; set; }

    /// <summary>`?` Event timestamp.</summary>
    public long TimeUnixNano { get; set; }

    /// <summary>
    /// Only an event named "exception" that also carries exception data counts; a bare "exception"
    /// event without it does not.
    /// </summary>
    internal bool IsException
    => Name == "exception" && (Attributes.HasException || Attributes.Contains("exception.stacktrace"));

    /// <summary>
    /// Set by the processing pipeline; nothing in this class reads it.
    /// </summary>
    internal bool Limited { get; set; }

    /// <summary>`?` Set by the processing pipeline when a log export already reported this exception occurrence.</summary>
    internal BelemetryLoggedException? LoggedAs { get; set; }

    public BelemetryAttributes Attributes { get; } = new();
}
