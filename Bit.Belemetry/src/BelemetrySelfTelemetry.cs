/*
 * Counts the SDK's own records through a Meter named Bit.Belemetry: dropped records tagged by
 * reason and signal, and exported records tagged by exporter and outcome. The instance owns the
 * meter, and disposing it ends both counters.
 */
using System.Diagnostics.Metrics;

namespace Bit.Belemetry;

internal sealed class BelemetrySelfTelemetry : IDisposable
{
    private readonly Meter _meter = new("Bit.Belemetry", BelemetrySettings.SdkVersion);
    private readonly Counter<long> _dropped;
    private readonly Counter<long> _exported;

    public BelemetrySelfTelemetry()
    {
        _dropped = _meter.CreateCounter<long>("belemetry.records.dropped", "{record}",
            "Records Belemetry dropped before export, by reason: queue_full, pending_full (the hold before a consent decision), not_consented, consent_revoked, error_limit, relay_limit, filtered (a processor).");
        _exported = _meter.CreateCounter<long>("belemetry.records.exported", "{record}",
            "Records Belemetry handed to an exporter, by outcome: delivered, rejected (refused for good), stored (kept for a later retry), failed (lost), withdrawn (consent for a feature of its records was revoked after it left the queue). Azure Monitor counts the items it sends: a span event sent as an item of its own counts, a metric point with nothing new does not.");
    }

    public void Dropped(string reason, bool span, long count = 1)
    {
        // Zero or negative counts, and a counter no listener has enabled, are skipped before any
        // tag pair is built.
        if (count <= 0 || !_dropped.Enabled)
        {
            return;
        }
        // The span flag picks the signal tag, traces when true and logs otherwise.
        _dropped.Add(count, new KeyValuePair<string, object?>("belemetry.reason", reason), new KeyValuePair<string, object?>("belemetry.signal", span ? "traces" : "logs"));
    }

    public void Exported(string exporter, string outcome, long count)
    {
        if (count <= 0 || !_exported.Enabled)
        {
            return;
        }
        _exported.Add(count, new KeyValuePair<string, object?>("belemetry.exporter", exporter), new KeyValuePair<string, object?>("belemetry.outcome", outcome));
    }

    public void Dispose() => _meter.Dispose();
}
