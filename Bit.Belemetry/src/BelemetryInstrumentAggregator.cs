/*
 * Aggregates the measurements of one metrics instrument, keeping separate state for each tag set.
 * The constructor reads the instrument's generic type name and classifies it as gauge, sum or
 * histogram, and for histograms it picks the bucket bounds. Record updates the matching PointState
 * under _lock. Once the cardinality limit is reached, any new tag set is folded into a single
 * overflow point. Collect takes the same lock, snapshots every point into a BelemetryMetric and
 * resets the deltas, so each snapshot's delta covers the time since the previous Collect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;

namespace Bit.Belemetry;

/// <summary>
/// Aggregates the measurements of a single instrument per tag combination.
/// </summary>
internal sealed partial class BelemetryInstrumentAggregator
{
    /// <summary>
    /// Holds the state for one tag set. The cumulative fields are never reset, while the Delta
    /// fields and Updated are cleared by ResetDelta after every Collect.
    /// </summary>
    private sealed class PointState
    {
        // point-since-start
        public bool Updated;
        public double Value;
        public long LongValue;

        // point-since-last-export
        public double DeltaValue;
        public long DeltaLongValue;

        // observable (cumulative) instruments report totals; these track the last reported total
        // so each export covers only the change since the previous export.
        public double LastReportedValue;
        public long LastReportedLongValue;

        // histogram
        public long Count;
        public double Sum;
        public double Min;
        public double Max;
        public long[] Buckets;

        public long DeltaCount;
        public double DeltaSum;
        public double DeltaMin;
        public double DeltaMax;
        public long[] DeltaBuckets;

        public PointState(BelemetryAttributes attributes, int boundsLength)
        {
            Attributes = attributes;
            // Uses one more bucket than bounds so the last bucket holds values above the highest
            // bound, which matches FindBucket returning Bounds.Length. Bounds [1,5] give 3
            // buckets.
            Buckets = new long[boundsLength + 1];
            DeltaBuckets = new long[boundsLength + 1];
        }

        public BelemetryAttributes Attributes { get; }

        public void ResetDelta()
        {
            Updated = false;
            DeltaValue = 0;
            DeltaLongValue = 0;
            DeltaCount = 0;
            DeltaSum = 0;
            // The zeroed DeltaMin and DeltaMax are never mixed into results, because Record
            // overwrites both when DeltaCount becomes 1.
            DeltaMin = 0;
            DeltaMax = 0;
            // Clears the existing array rather than replacing it. Collect has already exported a
            // clone of it.
            System.Array.Clear(DeltaBuckets);
        }
    }

    // The key of the point that tag sets past the cardinality limit fold into.
    private const string OverflowKey = "\0otel.metric.overflow";
    private readonly int _cardinalityLimit;
    private readonly long _startTimeUnixNano;
    private long _lastCollectUnixNano;
    private readonly object _lock = new();
    private readonly Dictionary<string, PointState> _points = new(System.StringComparer.Ordinal);

    public BelemetryInstrumentAggregator(Instrument instrument, BelemetryMetricsOptions options, long startTimeUnixNano)
    {
        Instrument = instrument;
        // "Self" = produced by the Bit.Belemetry library itself.
        IsSelf = instrument.Meter.Name == "Bit.Belemetry";
        // A configured limit of zero or less still allows one tag set. The overflow point is added
        // on top of the limit, so _points can reach limit + 1 entries.
        _cardinalityLimit = System.Math.Max(1, options.CardinalityLimit);
        _startTimeUnixNano = startTimeUnixNano;
        _lastCollectUnixNano = startTimeUnixNano;

        // Resolved once so the hot path avoids a runtime type switch on the concrete instrument type.
        var typeName = instrument.GetType().Name;
        // Generic instrument types report names such as Counter`1, so the arity suffix is cut off
        // before the switch.
        var tickIndex = typeName.IndexOf('`');
        if (tickIndex > 0)
        {
            typeName = typeName.Substring(0, tickIndex);
        }

        switch (typeName)
        {
            case "Counter":
                Type = BelemetryMetricType.Sum;
                IsMonotonic = true;
                break;
            case "UpDownCounter":
                Type = BelemetryMetricType.Sum;
                break;
            case "ObservableCounter":
                Type = BelemetryMetricType.Sum;
                IsMonotonic = true;
                ObservesCumulative = true;
                break;
            case "ObservableUpDownCounter":
                Type = BelemetryMetricType.Sum;
                ObservesCumulative = true;
                break;
            case "Histogram":
                Type = BelemetryMetricType.Histogram;
                break;
            // Any type name not listed above is treated as a gauge, so the latest value replaces
            // the stored one.
            default:
                Type = BelemetryMetricType.Gauge;
                break;
        }

        // Explicit bucket boundaries come from the instrument's own advice (e.g. the .NET builtin
        // http.server.request.duration histogram advises seconds); otherwise the configured/default ones apply.
        Bounds = Type == BelemetryMetricType.Histogram
            ? (AdvisedBounds(instrument) ?? (options.HistogramBoundaries is { Length: > 0 } b ? b : BelemetryMetricsOptions.DefaultHistogramBoundaries))
            : [];
    }

    public Instrument Instrument { get; }
    public bool IsSelf { get; }
    public BelemetryMetricType Type { get; }
    public bool IsMonotonic { get; }
    public bool ObservesCumulative { get; }
    public double[] Bounds { get; }
    /// <summary>
    /// The caller sets this before each Record, and Collect stamps the current value onto every
    /// exported point.
    /// </summary>
    public bool IsInteger { get; set; }

    public void Record(double value, long longValue, ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return; // would break JSON serialization
        }

        // Drops negative values only for synchronous monotonic counters. Observable counters
        // report totals, so their values pass through here.
        if (Type == BelemetryMetricType.Sum && IsMonotonic && !ObservesCumulative && value < 0)
        {
            return; // the instrument declared itself monotonic but sent a negative value
        }

        var key = BuildKey(tags);

        lock (_lock)
        {
            if (!_points.TryGetValue(key, out var point))
            {
                // The limit is checked only for unseen keys, so tag sets already stored keep
                // updating after the limit is hit.
                if (_points.Count >= _cardinalityLimit)
                {
                    key = OverflowKey; // sorts first, deterministic regardless of arrival order
                    if (!_points.TryGetValue(key, out point))
                    {
                        point = new PointState(new BelemetryAttributes().Set("otel.metric.overflow", true), Bounds.Length);
                        _points[key] = point;
                    }
                }
                else
                {
                    var attributes = new BelemetryAttributes();
                    foreach (var (name, attrValue) in tags)
                    {
                        attributes.Set(name, attrValue);
                    }

                    point = new PointState(attributes, Bounds.Length);
                    _points[key] = point;
                }
            }

            // The flag is read before it is set so that the overflow branch below can tell the
            // first total of this window (which replaces) from later ones (which add).
            var wasUpdated = point.Updated;
            point.Updated = true;
            switch (Type)
            {
                case BelemetryMetricType.Gauge:
                    point.Value = value;
                    point.LongValue = longValue;
                    break;

                case BelemetryMetricType.Sum:
                    // Observable instruments report a total, so only the latest total is stored;
                    // the overflow point sums the totals of the tag sets folded into it.
                    // Its delta is worked out in Collect.
                    if (ObservesCumulative && wasUpdated && key == OverflowKey)
                    {
                        // Several folded tag sets report totals in the same window. With totals 10
                        // and 7, the first call replaces Value with 10 because wasUpdated was
                        // false after ResetDelta, and the second call makes it 17.
                        point.Value += value;
                        point.LongValue += longValue;
                    }
                    else if (ObservesCumulative)
                    {
                        point.Value = value;
                        point.LongValue = longValue;
                    }
                    else
                    {
                        // Synchronous sums add each value to both the running total and the delta.
                        point.Value += value;
                        point.LongValue += longValue;
                        point.DeltaValue += value;
                        point.DeltaLongValue += longValue;
                    }
                    break;

                case BelemetryMetricType.Histogram:
                {
                    var bucket = FindBucket(value);

                    point.Count++;
                    point.Sum += value;
                    // When Count is 1, the first value seeds Min and Max instead of comparing
                    // against the zero default.
                    point.Min = point.Count == 1 ? value : System.Math.Min(point.Min, value);
                    point.Max = point.Count == 1 ? value : System.Math.Max(point.Max, value);
                    point.Buckets[bucket]++;

                    point.DeltaCount++;
                    point.DeltaSum += value;
                    point.DeltaMin = point.DeltaCount == 1 ? value : System.Math.Min(point.DeltaMin, value);
                    point.DeltaMax = point.DeltaCount == 1 ? value : System.Math.Max(point.DeltaMax, value);
                    point.DeltaBuckets[bucket]++;
                    break;
                }
            }
        }
    }

    /// <summary>Snapshots the point-since-start and point-since-last-export states and resets the deltas.</summary>
    public BelemetryMetric? Collect(long nowUnixNano)
    {
        lock (_lock)
        {
            // Returns null until some tag set has been recorded, and the collector skips null
            // results.
            if (_points.Count == 0)
            {
                return null;
            }

            var metric = new BelemetryMetric
            {
                Name = Instrument.Name,
                Description = Instrument.Description,
                Unit = Instrument.Unit,
                Type = Type,
                IsMonotonic = IsMonotonic,
                Scope = new BelemetryScope(Instrument.Meter.Name, Instrument.Meter.Version),
            };

            foreach (var point in _points.Values)
            {
                // StartTimeUnixNano stays fixed at aggregator creation. DeltaStartTimeUnixNano is
                // the previous Collect time, or the start time on the first call.
                var metricPoint = new BelemetryMetricPoint
                {
                    Attributes = point.Attributes.Clone(),
                    StartTimeUnixNano = _startTimeUnixNano,
                    DeltaStartTimeUnixNano = _lastCollectUnixNano,
                    TimeUnixNano = nowUnixNano,
                    IsInteger = IsInteger,
                    HasDeltaUpdate = point.Updated,
                    Value = point.Value,
                    LongValue = point.LongValue,
                    ExplicitBounds = Bounds,
                };

                if (Type == BelemetryMetricType.Sum)
                {
                    if (ObservesCumulative)
                    {
                        // Observable instruments report cumulative totals: the delta is the change since the
                        // previous export. The point-since-start total stays cumulative.
                        metricPoint.DeltaValue = point.Value - point.LastReportedValue;
                        metricPoint.DeltaLongValue = point.LongValue - point.LastReportedLongValue;

                        // Stores the exported total so the next delta is measured against it.
                        // Totals of 50 and then 80 give deltas of 50 and then 30, because
                        // LastReported starts at 0. A total that drops gives a negative delta.
                        point.LastReportedValue = point.Value;
                        point.LastReportedLongValue = point.LongValue;
                    }
                    else
                    {
                        metricPoint.DeltaValue = point.DeltaValue;
                        metricPoint.DeltaLongValue = point.DeltaLongValue;
                    }
                }
                else if (Type == BelemetryMetricType.Histogram)
                {
                    metricPoint.Count = point.Count;
                    metricPoint.Sum = point.Sum;
                    metricPoint.Min = point.Min;
                    metricPoint.Max = point.Max;
                    // The arrays are cloned so that later Record calls do not alter the exported
                    // snapshot.
                    metricPoint.BucketCounts = (long[])point.Buckets.Clone();

                    metricPoint.DeltaCount = point.DeltaCount;
                    metricPoint.DeltaSum = point.DeltaSum;
                    metricPoint.DeltaMin = point.DeltaMin;
                    metricPoint.DeltaMax = point.DeltaMax;
                    metricPoint.DeltaBucketCounts = (long[])point.DeltaBuckets.Clone();
                }

                metric.Points.Add(metricPoint);
                // Points are never removed, so an idle tag set is still exported on every Collect,
                // with HasDeltaUpdate false and zero deltas.
                point.ResetDelta();
            }

            // Becomes the delta start for the next snapshot.
            _lastCollectUnixNano = nowUnixNano;
            return metric;
        }
    }

    /// <summary>
    /// Scans linearly for the first bound that is greater than or equal to the value, so each
    /// bucket's upper bound is inclusive. With bounds [0,5,10], the value 5 gives bucket 1, 7 gives
    /// 2 and 12 gives 3. The scan assumes the bounds are in ascending order.
    /// </summary>
    private int FindBucket(double value)
    {
        for (var i = 0; i < Bounds.Length; i++)
        {
            if (value <= Bounds[i])
            {
                return i;
            }
        }

        return Bounds.Length;
    }

    /// <summary>
    /// Converts the advised boundaries of double, float, long and int histograms to doubles. It
    /// returns null for other types or when there is no advice, which makes the constructor fall
    /// back to the configured bounds. An empty advised list yields an empty array rather than null,
    /// leaving a single bucket.
    /// </summary>
    private static double[]? AdvisedBounds(Instrument instrument)
    {
        return instrument switch
        {
            Histogram<double> h => h.Advice?.HistogramBucketBoundaries?.ToArray(),
            Histogram<float> h => h.Advice?.HistogramBucketBoundaries?.Select(x => (double)x).ToArray(),
            Histogram<long> h => h.Advice?.HistogramBucketBoundaries?.Select(x => (double)x).ToArray(),
            Histogram<int> h => h.Advice?.HistogramBucketBoundaries?.Select(x => (double)x).ToArray(),
            _ => null,
        };
    }
}
