/*
 * Tests the steps between a recorded log, span or metric and its export: consent, batching and
 * retry, keeping failed sends on disk, partial-success resends, overflow of observable counters,
 * scrubbing, sampling, error limits and the page script's relay cap. The end-to-end tests go
 * through Harness and the receiver. The others build one component directly, feed it fixed input
 * and check what comes out. The last one runs the page script in node.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry.Tests;

/// <summary>The rules between a record and its export.</summary>
public class PipelineTests
{
    [Fact]
    public async Task Nothing_is_sent_without_consent_and_records_flow_once_granted()
    {
        await using var app = await Harness.StartAsync((o, url) =>
        {
            o.Consent.Default = BelemetryFeatures.None;
            o.AddOtlpExporter(url, e => e.Protocol = BelemetryOtlpProtocol.HttpJson);
        });
        await using var scope = app.Services.CreateAsyncScope();
        var consent = scope.ServiceProvider.GetRequiredService<IBelemetryConsent>();
        // Consent is also set to None through the scoped service, on top of the None default,
        // before the first log is written.
        await consent.SetAsync(BelemetryFeatures.None);
        app.Logger.LogError("refused error");
        // A short 600 ms wait is enough because an empty result is expected, and ReceivedAsync
        // returns the empty list at timeout.
        Assert.Empty(await app.ReceivedAsync("otlp-logs", timeoutMs: 600));

        // Consent is granted after the refused log was written; the DoesNotContain below checks
        // that the refused record is not delivered late.
        await consent.SetAsync(BelemetryFeatures.ModificationHistoryAndDiagnosticInformationPack);
        app.Logger.LogError("granted error");
        var text = string.Join("", (await app.ReceivedAsync("otlp-logs")).Select(r => r.GetProperty("text").GetString()));
        Assert.Contains("granted error", text);
        Assert.DoesNotContain("refused error", text);
    }

    [Fact]
    public async Task Records_are_batched_and_a_failed_send_is_retried()
    {
        await using var app = await Harness.StartAsync((o, url) =>
        {
            // At most 2 records per batch means 5 records need at least 3 requests, for example 2,
            // 2 and 1.
            o.Batch.MaxBatchSize = 2;
            o.AddOtlpExporter(url, e => e.Protocol = BelemetryOtlpProtocol.HttpJson);
        });
        // The first request fails, so its records must be sent again; the items summing to exactly
        // 5 shows that none were lost and none were sent twice.
        await app.FailNextAsync(1);
        for (var i = 0; i < 5; i++) app.Logger.LogError("failure {Index}", i);
        // atLeast counts items, not requests, so the wait lasts until all five records are
        // accounted for.
        var requests = await app.ReceivedAsync("otlp-logs", atLeast: 5);
        Assert.Equal(5, requests.Sum(r => r.GetProperty("items").GetInt32()));
        Assert.All(requests, r => Assert.InRange(r.GetProperty("items").GetInt32(), 1, 2));
    }

    [Fact]
    public async Task A_send_that_keeps_failing_is_kept_and_sent_by_a_later_retry()
    {
        // A fresh temporary directory means no file from another test can be mistaken for this
        // one's.
        var folder = Directory.CreateTempSubdirectory("belemetry-store").FullName;
        await using var app = await Harness.StartAsync((o, url) =>
        {
            o.Persistence.Enabled = true;
            o.Persistence.Directory = folder;
            o.Persistence.RetryInterval = TimeSpan.FromMilliseconds(200);
            o.AddOtlpExporter(url, e => { e.Protocol = BelemetryOtlpProtocol.HttpJson; e.Signals = BelemetrySignals.Logs; });
        });
        // The test expects three failures in a row to use up the immediate attempts, so the batch
        // is written to the folder.
        await app.FailNextAsync(3);
        app.Logger.LogError("kept error");
        // Waits up to 160 × 50 ms = 8 s for a stored file to appear.
        for (var i = 0; i < 160 && Directory.GetFiles(folder).Length == 0; i++) await Task.Delay(50);
        Assert.NotEmpty(Directory.GetFiles(folder));

        // The 20 s wait leaves room for the 200 ms persistence retry to run once the receiver
        // stops failing.
        var requests = await app.ReceivedAsync("otlp-logs", timeoutMs: 20000);
        Assert.Contains("kept error", string.Join("", requests.Select(r => r.GetProperty("text").GetString())));
        // Waits up to 40 × 50 ms = 2 s for the stored file to be removed after its send succeeded.
        for (var i = 0; i < 40 && Directory.GetFiles(folder).Length > 0; i++) await Task.Delay(50);
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>
    /// Answers the first request with 206 and a body naming index 1 as failed with 500, and every
    /// later request with 200; it records each body with the time it was sent.
    /// </summary>
    private sealed class PartialThenOk : HttpMessageHandler
    {
        public List<(DateTime Time, string Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add((DateTime.UtcNow, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return Sent.Count == 1
                ? new(HttpStatusCode.PartialContent) { Content = new StringContent("""{"errors":[{"index":1,"statusCode":500}]}""") }
                : new(HttpStatusCode.OK);
        }
    }

    [Fact]
    public async Task A_partial_success_resends_only_the_remainder_after_the_backoff()
    {
        var handler = new PartialThenOk();
        // The sender gets the handler directly, so no network is used; the test ignores the second
        // argument's callback.
        using var sender = new BelemetryHttpSender(handler, (_, _) => { });
        // Port 9 is never reached, because the handler answers every request.
        var exporter = new BelemetryAzureMonitorExporter(new() { ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000001;IngestionEndpoint=http://127.0.0.1:9/" }, "azure");
        var request = new BelemetryHttpRequest { Exporter = "azure", Url = exporter.ConnectionString.TrackUrl, ContentType = "application/json", Body = """[{"a":1},{"b":2}]"""u8.ToArray(), Count = 2 };

        var result = await sender.SendWithResultAsync(exporter, request, retry: true, default);

        // Two delivered means one item went in the first send and the remaining item in the
        // second.
        Assert.Equal((BelemetrySendOutcome.Delivered, 2), (result.Outcome, result.Delivered));
        Assert.Equal(2, handler.Sent.Count);
        // Only the item at index 1 is sent again, so the body shrinks from two items to [{"b":2}].
        Assert.Equal("""[{"b":2}]""", handler.Sent[1].Body);
        // A gap of at least 900 ms shows the resend waited for a backoff and did not go at once.
        Assert.True(handler.Sent[1].Time - handler.Sent[0].Time >= TimeSpan.FromMilliseconds(900));
    }

    [Fact]
    public void An_observable_counter_overflow_point_sums_the_tag_sets_folded_into_it()
    {
        using var meter = new Meter("Tests.Overflow");
        // A cardinality limit of 1 leaves one tag set its own point; the test reads the point
        // where the other tag sets fold as Points[1].
        var aggregator = new BelemetryInstrumentAggregator(meter.CreateObservableCounter("jobs.done", () => 0L), new BelemetryMetricsOptions { CardinalityLimit = 1 }, 0);
        // Records each total, passed twice, under its own queue tag i, then collects and returns
        // Points[1].
        BelemetryMetricPoint Observe(params long[] totals)
        {
            for (var i = 0; i < totals.Length; i++) aggregator.Record(totals[i], totals[i], [new("queue", i)]);
            return aggregator.Collect(1)!.Points[1];
        }
        // First round: queue 0 takes the single slot while queues 1 and 2 overflow, so the
        // overflow point holds 20 + 30 = 50.
        Assert.Equal(50, Observe(10, 20, 30).LongValue);
        var overflow = Observe(10, 25, 35);
        // Second round: the overflow total is 25 + 35 = 60, and the delta from the previous 50 is
        // 10.
        Assert.Equal((60, 10), (overflow.LongValue, overflow.DeltaLongValue));
    }

    [Fact]
    public void Scrubbing_a_relative_url_does_not_stop_at_a_nested_url()
    {
        var privacy = new BelemetryPrivacy(new BelemetryPrivacyOptions { ScrubPatterns = true });
        var log = new BelemetryLogRecord { Body = "sign-in" };
        // The query holds an email and then a nested absolute URL as the next parameter; the email
        // must still be removed even though a URL follows it in the same value.
        log.Attributes.Set("http.target", "/sign-in?email=bob@example.com&next=https://shop.example.com/cart");
        privacy.Apply(log);
        Assert.DoesNotContain("bob@example.com", log.Attributes.GetString("http.target"));
    }

    [Fact]
    public void Sampling_is_deterministic_per_trace_and_session()
    {
        var trace = ActivityTraceId.CreateRandom();
        // Rates 0 and 1 are the bounds: for any trace id, never sampled and always sampled.
        Assert.False(BelemetrySampler.ShouldSample(trace, 0));
        Assert.True(BelemetrySampler.ShouldSample(trace, 1));
        // The same trace id at the same rate must give the same decision on every call.
        Assert.Equal(BelemetrySampler.ShouldSample(trace, 0.5), BelemetrySampler.ShouldSample(trace, 0.5));
        // 2000 random session ids at rate 0.25 should keep about 500; the range 400 to 600 allows
        // for random spread.
        var kept = Enumerable.Range(0, 2000).Count(i => BelemetrySampler.IsSessionSampled(Guid.NewGuid().ToString("N"), 0.25));
        Assert.InRange(kept, 400, 600);
    }

    [Fact]
    public void Scrubbing_removes_addresses_secrets_and_redacted_attributes()
    {
        var options = new BelemetryPrivacyOptions { ScrubPatterns = true };
        options.RedactedAttributes.Add("order.note");
        // token is listed for redaction, so its value in the URL inside the body must disappear.
        options.RedactQueryParameters.Add("token");
        var privacy = new BelemetryPrivacy(options);
        var log = new BelemetryLogRecord { Body = "Mail bob@example.com via https://api.example.com/pay?token=s3cr3t failed" };
        log.Attributes.Set("order.note", "call me on 555-0100");
        privacy.Apply(log);
        Assert.DoesNotContain("bob@example.com", log.Body);
        Assert.DoesNotContain("s3cr3t", log.Body);
        // The check only requires the redacted attribute's value to differ from the original.
        Assert.NotEqual("call me on 555-0100", log.Attributes.GetString("order.note"));
    }

    [Fact]
    public void Errors_are_deduplicated_within_the_window_and_capped_per_minute()
    {
        // A fake clock in milliseconds that the test moves forward by hand.
        long now = 0;
        var limiter = new BelemetryErrorLimiter(new BelemetryErrorOptions { DuplicateWindow = TimeSpan.FromSeconds(5), MaxPerMinute = 2 }, () => now);
        BelemetryLogRecord Error(string body) => new() { Body = body, Feature = BelemetryFeatures.Errors };
        // First a is recorded and a repeat within 5 s is dropped; at 6000 ms the window has
        // passed, so a is recorded again, which makes two this minute, and b is refused by the
        // MaxPerMinute cap of 2.
        Assert.True(limiter.ShouldRecord(Error("a")));
        Assert.False(limiter.ShouldRecord(Error("a")));
        now = 6000;
        Assert.True(limiter.ShouldRecord(Error("a")));
        Assert.False(limiter.ShouldRecord(Error("b")));
    }

    /// <summary>
    /// Builds a file URI to the package's page script from this source file's compile-time path, so
    /// the script is found whatever the working directory.
    /// </summary>
    private static string Script([CallerFilePath] string source = "") =>
        new Uri(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "../../Bit.Belemetry/wwwroot/bit-belemetry.js"))).AbsoluteUri;

    [Fact]
    public void The_page_script_relays_a_burst_of_errors_in_pieces_within_the_bridge_cap()
    {
        // The page script runs in node with the page's globals stood in; error 0 alone is over the bridge's cap.
        var code = $$"""
            const on = {}; let flush;
            Object.assign(globalThis, { navigator: {}, location: { pathname: '/' }, sessionStorage: { getItem: () => null, setItem() { } },
                addEventListener: (name, f) => on[name] = f, setInterval: f => flush = f });
            const m = await import('{{Script()}}'), calls = [];
            m.start({ consent: { default: 1 } });
            m.attachDotNet({ invokeMethodAsync: (_, p) => (calls.push([p.logs.length, JSON.stringify(p).length]), Promise.resolve()) }, { relay: true, maxRelayBytes: 16384 });
            for (let i = 0; i < 40; i++) on.error({ error: { name: 'Error', message: 'e' + i, stack: 'x'.repeat(i ? 6000 : 20000) } });
            await flush();
            console.log(JSON.stringify({ calls, dropped: m.getDiagnostics().dropped }));
            """;
        // Node runs the code as an ES module through -e, which allows the import and the top-level
        // await; node has to be on PATH.
        using var node = Process.Start(new ProcessStartInfo("node", ["--input-type=module", "-e", code]) { RedirectStandardOutput = true })!;
        // ReadToEnd returns once node closes its output, and the script prints a single JSON line.
        using var result = JsonDocument.Parse(node.StandardOutput.ReadToEnd());
        var calls = result.RootElement.GetProperty("calls").EnumerateArray().Select(c => (Logs: c[0].GetInt32(), Bytes: c[1].GetInt32())).ToList();
        // Each bridge call, measured as the JSON length of its payload, must fit within the 16384
        // cap.
        Assert.All(calls, c => Assert.True(c.Bytes <= 16384, $"{c.Bytes} bytes"));
        // 39 of the 40 errors arrive: error 0, with its 20000-character stack, cannot fit, and the
        // rest are split over several calls.
        Assert.Equal(39, calls.Sum(c => c.Logs));
        // The oversized error is counted once under relay_too_large instead of being sent.
        Assert.Equal(1, result.RootElement.GetProperty("dropped").GetProperty("relay_too_large").GetInt32());
    }
}
