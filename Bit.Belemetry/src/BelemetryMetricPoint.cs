namespace Bit.Belemetry;

/// <summary>
/// A single collected data point. Aggregation terminology follows the OpenTelemetry metrics data point.
/// Only the fields for the value type are meaningful.
/// </summary>
public sealed class BelemetryMetricPoint
{
    /// <summary>`?` Start of the aggregation window.</summary>
    public long StartTimeUnixNano { get; set; }

    /// <summary>`?` Start of the measured interval retained for delta temporality.</summary>
    public long DeltaStartTimeUnixNano { get; set; }

    /// <summary>`?` Time of collection.</summary>
    public long TimeUnixNano { get; set; }

    /// <summary>
    /// Init-only, so a point's attribute set can be replaced only while the point is being created.
    /// </summary>
    public BelemetryAttributes Attributes { get; init; } = new();

    /// <summary>`?` True for a point reporting integer measurements; selects the Long fields below
    /// for sum and gauge points.</summary>
    public bool IsInteger { get; set; }

    /// <summary>`?` True when the delta fields hold an update since the previous collection.</summary>
    public bool HasDeltaUpdate { get; set; }

    /// <summary>`?` Counter/UpDownCounter/observable sum/observable gauge summary-statistics double value.</summary>
    public double Value { get; set; }

    /// <summary>`?` Counter/UpDownCounter/observable sum/observable gauge summary-statistics long value.</summary>
    public long LongValue { get; set; }

    /// <summary>`?` Counter/UpDownCounter double increment since the previous collection.</summary>
    public double DeltaValue { get; set; }

    /// <summary>`?` Counter/UpDownCounter long increment since the previous collection.</summary>
    public long DeltaLongValue { get; set; }

    /// <summary>`?` Histogram aggregated count.</summary>
    public long Count { get; set; }

    /// <summary>`?` Histogram aggregated sum.</summary>
    public double Sum { get; set; }

    /// <summary>`?` Per-bucket counts, length = <see cref="ExplicitBounds"/> length + 1.
    /// Parallel array avoids allocating a tuple per bucket in the hot path.</summary>
    public long[] BucketCounts { get; set; } = Array.Empty<long>();

    /// <summary>`?` Per-bucket count deltas, length = <see cref="ExplicitBounds"/> length + 1.</summary>
    public long[] DeltaBucketCounts { get; set; } = Array.Empty<long>();

    /// <summary>`?` Upper bounds of the explicit buckets, ascending.</summary>
    public double[] ExplicitBounds { get; set; } = Array.Empty<double>();

    /// <summary>`?` Histogram minimum since the previous collection.</summary>
    public double DeltaMin { get; set; }

    /// <summary>`?` Histogram maximum since the previous collection.</summary>
    public double DeltaMax { get; set; }

    /// <summary>`?` Histogram aggregated minimum.</summary>
    public double Min { get; set; }

    /// <summary>`?` Histogram aggregated maximum.</summary>
    public double Max { get; set; }

    /// <summary>`?` Histogram aggregated count delta since the previous collection.</summary>
    public long DeltaCount { get; set; }

    /// <summary>`?` Histogram sum delta since the previous collection.</summary>
    public double DeltaSum { get; set; }
}
