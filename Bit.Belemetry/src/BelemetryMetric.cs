namespace Bit.Belemetry;

/// <summary>One collected metric stream: a name with its points.</summary>
public sealed class BelemetryMetric
{
    /// <summary>`?` Instrument name, e.g. "http.server.request.duration".</summary>
    public required string Name { get; set; }

    /// <summary>`?` Human-readable description.</summary>
    public string? Description { get; set; }

    /// <summary>`?` UCUM unit, e.g. "ms", "By", "1".</summary>
    public string? Unit { get; set; }

    /// <summary>`?` Backend category used to choose the Azure Monitor metric schema.</summary>
    public BelemetryMetricType Type { get; set; }

    /// <summary>`?` True for counters that only go up; preserved from the instrument.</summary>
    public bool IsMonotonic { get; set; }

    /// <summary>`?` Meter that produced the metric.</summary>
    public BelemetryScope Scope { get; set; } = BelemetryScope.Default;

    /// <summary>`?` Collected data points for this stream.</summary>
    public List<BelemetryMetricPoint> Points { get; } = [];
}
