/*
 * Starts a local receiver and an app through Harness, sets up exporters for each test, then emits
 * a log, a span, a counter or an exception. It asserts on what the receiver recorded for each kind
 * of request. Each recorded entry is read as JSON with properties such as contentType, text, bytes
 * and path. ReceivedAsync polls until an entry of the requested kind arrives or its timeout
 * passes.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry.Tests;

/// <summary>Each exporter's wire format, as the stand-in receiver records it.</summary>
public class ExportTests
{
    [Fact]
    public async Task Otlp_json_carries_logs_traces_and_metrics()
    {
        await using var app = await Harness.StartAsync((o, url) =>
        {
            o.ServiceName = "tests-app";
            o.Traces.Sources.Add("Tests.Source");
            o.Metrics.Meters.Add("Tests.Meter");
            // A 200 ms export interval lets the counter reach the receiver well inside
            // ReceivedAsync's default 8 second wait.
            o.Metrics.ExportInterval = TimeSpan.FromMilliseconds(200);
            // The JSON protocol makes each request body readable text, so the test can parse and
            // search it; the protobuf test below keeps the default protocol.
            o.AddOtlpExporter(url, e => e.Protocol = BelemetryOtlpProtocol.HttpJson);
        });
        app.Logger.LogWarning("Disk is at {Percent} percent", 93);
        // The activity is started and disposed at once, so it has ended by the time the exporter
        // runs; its source name matches the one added to Traces.Sources.
        using (var source = new ActivitySource("Tests.Source"))
        using (source.StartActivity("load-orders")) { }
        using var meter = new Meter("Tests.Meter");
        meter.CreateCounter<long>("orders.loaded").Add(3);

        var log = Assert.Single(await app.ReceivedAsync("otlp-logs"));
        Assert.Equal("application/json", log.GetProperty("contentType").GetString());
        using var logs = JsonDocument.Parse(log.GetProperty("text").GetString()!);
        var resource = logs.RootElement.GetProperty("resourceLogs")[0];
        Assert.Contains("tests-app", resource.GetProperty("resource").GetRawText());
        // The placeholder must be filled in with 93, so the exported record carries the formatted
        // message and not only the template.
        Assert.Contains("Disk is at 93 percent", resource.GetProperty("scopeLogs")[0].GetProperty("logRecords")[0].GetRawText());

        Assert.Contains("load-orders", (await app.ReceivedAsync("otlp-traces"))[0].GetProperty("text").GetString());
        // Metrics may arrive over several requests, so the texts of all of them are joined before
        // searching.
        Assert.Contains("orders.loaded", string.Join("", (await app.ReceivedAsync("otlp-metrics")).Select(r => r.GetProperty("text").GetString())));
    }

    [Fact]
    public async Task Otlp_protobuf_is_an_export_request_message()
    {
        await using var app = await Harness.StartAsync((o, url) => o.AddOtlpExporter(url));
        app.Logger.LogError("Payment failed");
        var log = (await app.ReceivedAsync("otlp-logs"))[0];
        Assert.Equal("application/x-protobuf", log.GetProperty("contentType").GetString());
        // Only the size is checked because a protobuf body is binary: more than 20 recorded bytes
        // shows that a message with content was sent.
        Assert.True(log.GetProperty("bytes").GetInt32() > 20);
    }

    [Fact]
    public async Task Azure_monitor_and_sentry_receive_an_exception()
    {
        await using var app = await Harness.StartAsync((o, url) =>
        {
            // The ingestion endpoint is the receiver URL with a trailing slash, and the test then
            // expects the request on /v2.1/track.
            o.AzureMonitorExporters.Add(new() { ConnectionString = $"InstrumentationKey=00000000-0000-0000-0000-000000000001;IngestionEndpoint={url}/" });
            o.AddSentryExporter(url.Replace("http://", "http://publickey@") + "/7");
        });
        // The exception is really thrown and caught so that it carries a stack trace when it is
        // logged with the exception object.
        try { throw new InvalidOperationException("Order 42 could not be saved"); }
        catch (Exception exception) { app.Logger.LogError(exception, "Saving failed"); }

        var azure = (await app.ReceivedAsync("azure-monitor"))[0];
        Assert.Equal("/v2.1/track", azure.GetProperty("path").GetString());
        var envelope = azure.GetProperty("text").GetString()!;
        Assert.Contains("00000000-0000-0000-0000-000000000001", envelope);
        Assert.Contains("InvalidOperationException", envelope);

        var sentry = (await app.ReceivedAsync("sentry"))[0];
        Assert.Equal("/api/7/envelope/", sentry.GetProperty("path").GetString());
        // A Sentry envelope is newline-delimited: an envelope header, an item header, then the
        // item payload; empty entries are dropped so a trailing newline adds no line.
        var lines = sentry.GetProperty("text").GetString()!.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains("event_id", lines[0]);
        Assert.Contains("\"type\":\"event\"", lines[1]);
        Assert.Contains("InvalidOperationException", lines[2]);
    }
}
