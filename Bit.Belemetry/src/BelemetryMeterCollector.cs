using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Metrics;

namespace Bit.Belemetry;

/// <summary>
/// Subscribes to System.Diagnostics.Metrics instruments emitted by the app (and its libraries) and aggregates
/// measurements locally. While suppression is active, only the <c>Bit.Belemetry</c> meter's own instruments
/// are recorded.
/// </summary>
internal sealed class BelemetryMeterCollector : IDisposable
{
    private readonly BelemetrySettings _settings;
    private readonly MeterListener _listener;
    private readonly ConcurrentDictionary<Instrument, BelemetryInstrumentAggregator> _aggregators = new();
    /// <summary>
    /// Taken once and shared by every aggregator, so all point-since-start values of this collector
    /// report the same start time.
    /// </summary>
    private readonly long _startTimeUnixNano = BelemetryTime.NowUnixNano();

    public BelemetryMeterCollector(BelemetrySettings settings)
    {
        _settings = settings;

        _listener = new MeterListener
        {
            InstrumentPublished = (instrument, listener) =>
            {
                // A meter that does not match is never enabled, so its measurements never reach
                // Record.
                if (!BelemetrySettings.Matches(instrument.Meter.Name, _settings.Meters))
                {
                    return; // the listener filters out every meter that does not match the configured filters
                }

                // GetOrAdd keeps one aggregator per instrument. The aggregator is passed as the
                // listener state and comes back as the last argument of Record.
                var aggregator = _aggregators.GetOrAdd(instrument, i =>
                    new BelemetryInstrumentAggregator(i, _settings.Options.Metrics, _startTimeUnixNano));

                listener.EnableMeasurementEvents(instrument, aggregator);
            },
        };

        // One callback per numeric type the listener can deliver. Integer types pass the same
        // value twice, while floating types truncate toward zero for the long view, e.g. 2.9 gives
        // 2 and -2.9 gives -2.
        _listener.SetMeasurementEventCallback<byte>((i, v, t, s) => Record(s, v, v, t, isInteger: true));
        _listener.SetMeasurementEventCallback<short>((i, v, t, s) => Record(s, v, v, t, isInteger: true));
        _listener.SetMeasurementEventCallback<int>((i, v, t, s) => Record(s, v, v, t, isInteger: true));
        _listener.SetMeasurementEventCallback<long>((i, v, t, s) => Record(s, v, v, t, isInteger: true));
        _listener.SetMeasurementEventCallback<float>((i, v, t, s) => Record(s, v, (long)v, t, isInteger: false));
        _listener.SetMeasurementEventCallback<double>((i, v, t, s) => Record(s, v, (long)v, t, isInteger: false));
        _listener.SetMeasurementEventCallback<decimal>((i, v, t, s) => Record(s, (double)v, (long)v, t, isInteger: false));

        _listener.Start();
    }

    private static void Record(
        object? state,
        double value,
        long longValue,
        ReadOnlySpan<KeyValuePair<string, object?>> tags,
        bool isInteger)
    {
        if (state is not BelemetryInstrumentAggregator aggregator ||
            (BelemetrySuppression.IsActive && !aggregator.IsSelf))
        {
            // Import/export HTTP calls are not downstream app metrics, so the shared HttpClient meter must not count them.
            return;
        }

        // Written on every measurement and before any filtering in the aggregator. An instrument
        // has a single value type, so the flag stays the same for that instrument.
        aggregator.IsInteger = isInteger;
        try
        {
            aggregator.Record(value, longValue, tags);
        }
        catch
        {
            // Never let a malformed measurement or misdeclared instrument break the app.
        }
    }

    /// <summary>Collects the aggregated state of all known instruments. Observable (callback) instruments are observed first.</summary>
    public List<BelemetryMetric> Collect()
    {
        try
        {
            // Observable instruments only produce values when polled. Doing this before the loop
            // puts their values into this collection.
            _listener.RecordObservableInstruments();
        }
        catch
        {
            // A failing observable callback must not stop the rest of the collection.
        }

        // One timestamp for every metric in this collection, so all points share the same end
        // time.
        var nowUnixNano = BelemetryTime.NowUnixNano();
        var metrics = new List<BelemetryMetric>();

        foreach (var aggregator in _aggregators.Values)
        {
            var metric = aggregator.Collect(nowUnixNano);
            // Aggregators that have not recorded any tag set yet return null and are left out.
            if (metric != null)
            {
                metrics.Add(metric);
            }
        }

        return metrics;
    }

    public void Dispose() => _listener.Dispose();
}
