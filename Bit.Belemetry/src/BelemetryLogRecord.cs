namespace Bit.Belemetry;

/// <summary>Mutable representation of an OpenTelemetry LogRecord.</summary>
public sealed class BelemetryLogRecord
{
    /// <summary>`?` Event timestamp.</summary>
    public long TimeUnixNano { get; set; }

    /// <summary>`?` Collection timestamp.</summary>
    public long ObservedTimeUnixNano { get; set; }

    /// <summary>`?` Severity of the record.</summary>
    public BelemetrySeverity Severity { get; set; } = BelemetrySeverity.Info;

    /// <summary>`?` Human-readable rendering of the severity, e.g. INFO, WARN, ERROR.</summary>
    public string? SeverityText { get; set; }

    /// <summary>`?` Rendered message body.</summary>
    public string? Body { get; set; }

    /// <summary>`?` Source message template, e.g. "User {UserId} checked out order {OrderId}".</summary>
    internal string? BodyTemplate { get; set; }

    /// <summary>`?` Source message template.</summary>
    internal string? MessageTemplate { get; set; }

    /// <summary>`?` Source exception.</summary>
    internal Exception? Exception { get; set; }

    /// <summary>`?` Source exception stacktrace.</summary>
    internal string? ExceptionStacktrace { get; set; }

    /// <summary>`?` Attach the exception of this log, exposed as <c>exception.*</c> attributes.</summary>
    internal void SetException(Exception exception)
    {
        // The full ToString output, inner exceptions included, serves as the stacktrace, and this
        // same text is what a matching span event must carry.
        var stacktrace = exception.ToString();

        Exception = exception;
        ExceptionStacktrace = stacktrace;
        Attributes.Set("exception.type", exception.GetType().FullName);
        Attributes.Set("exception.message", exception.Message);
        Attributes.Set("exception.stacktrace", stacktrace);
    }

    /// <summary>`?` Named, schema-defined occurrence carried by the record; null for plain log records.</summary>
    public string? EventName { get; set; }

    /// <summary>`?` True when an exception is attached to the record.</summary>
    public bool HasException => Attributes.HasException;

    /// <summary>`?` W3C trace id linking this log to a span; null when not recorded.</summary>
    public string? TraceId { get; set; }

    /// <summary>`?` W3C span id; null when not recorded.</summary>
    public string? SpanId { get; set; }

    /// <summary>`?` W3C trace flags; bit 0 is the sampled flag.</summary>
    public int Flags { get; set; }

    /// <summary>
    /// Exception data is stored here too, so HasException and BelemetryLoggedException.Of read from
    /// these attributes rather than from the Exception property.
    /// </summary>
    public BelemetryAttributes Attributes { get; } = new();

    /// <summary>`?` Meter or activity source that produced the record.</summary>
    public BelemetryScope Scope { get; set; } = BelemetryScope.Default;

    /// <summary>`?` Package feature that produced the record.</summary>
    public BelemetryFeatures Feature { get; set; } = BelemetryFeatures.Logs;

    /// <summary>`?` Pre-sampling probability in range 0..1; serialized as 1/ratio item count.</summary>
    public double SamplingRatio { get; set; } = 1;
}
