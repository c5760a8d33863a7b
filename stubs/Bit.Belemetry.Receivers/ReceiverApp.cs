/*
 * The three signal routes record into one shared queue and draw on one shared failure counter, so
 * a failure set for one back end may be spent by another. OTLP protobuf bodies are kept but not
 * parsed, so their item count stays 0.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Bit.Belemetry.Receivers;

/// <summary>One request as it arrived, decompressed.</summary>
public sealed record ReceivedRequest(string Kind, string Path, string? ContentType, string? ContentEncoding, int Items, byte[] Body)
{
    /// <summary>The body as text when it is JSON or a Sentry envelope, else null.</summary>
    public string? Text => ContentType is { } type && (type.Contains("json") || type.Contains("envelope")) ? Encoding.UTF8.GetString(Body) : null;
}

public static class ReceiverApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("Receivers:Port", 4318);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var received = new ConcurrentQueue<ReceivedRequest>();
        var failures = new Failures();

        app.MapPost("/v1/{signal:regex(^(traces|logs|metrics)$)}", async (HttpContext http, string signal) =>
        {
            var body = await ReadAsync(http.Request);
            if (failures.Take() is { } status) return Fail(http, status);
            var json = http.Request.ContentType?.Contains("json") == true;
            received.Enqueue(new("otlp-" + signal, http.Request.Path, http.Request.ContentType, http.Request.Headers.ContentEncoding, json ? CountOtlp(body, signal) : 0, body));
            return json ? Results.Text("{}", "application/json") : Results.Bytes([], "application/x-protobuf");
        });

        app.MapPost("/v2.1/track", async (HttpContext http) =>
        {
            var body = await ReadAsync(http.Request);
            if (failures.Take() is { } status) return Fail(http, status);
            // Azure Monitor takes newline-delimited envelopes (or a JSON array of them).
            var text = Encoding.UTF8.GetString(body).Trim();
            var items = text.StartsWith('[') ? JsonDocument.Parse(text).RootElement.GetArrayLength()
                : text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
            received.Enqueue(new("azure-monitor", http.Request.Path, http.Request.ContentType, http.Request.Headers.ContentEncoding, items, body));
            // Every item counts as accepted and errors is always empty, whereas Azure Monitor can
            // report partial acceptance with per-item errors.
            return Results.Json(new { itemsReceived = items, itemsAccepted = items, errors = Array.Empty<object>() });
        });

        app.MapPost("/api/{project}/envelope", async (HttpContext http, string project) =>
        {
            var body = await ReadAsync(http.Request);
            if (failures.Take() is { } status) return Fail(http, status);
            // An envelope is a header line, then item header and payload lines in pairs.
            var lines = Encoding.UTF8.GetString(body).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            received.Enqueue(new("sentry", http.Request.Path, http.Request.ContentType, http.Request.Headers.ContentEncoding, (lines.Length - 1) / 2, body));
            var id = lines.Length > 0 && JsonDocument.Parse(lines[0]).RootElement.TryGetProperty("event_id", out var e) ? e.GetString() : null;
            return Results.Json(new { id });
        });

        app.MapGet("/received", () => Results.Json(received.Select(r => new { r.Kind, r.Path, r.ContentType, r.ContentEncoding, r.Items, Bytes = r.Body.Length, r.Text })));
        app.MapDelete("/received", () => { received.Clear(); return Results.Ok(); });
        app.MapPost("/fail", (int count, int? status) => { failures.Set(count, status ?? 503); return Results.Ok(); });
        return app;
    }

    private static async Task<byte[]> ReadAsync(HttpRequest request)
    {
        Stream source = request.Body;
        if (request.Headers.ContentEncoding.ToString().Contains("gzip")) source = new GZipStream(source, CompressionMode.Decompress);
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static IResult Fail(HttpContext http, int status)
    {
        http.Response.Headers.RetryAfter = "1";
        return Results.StatusCode(status);
    }

    /// <summary>Spans, log records or metrics in an OTLP/JSON export request.</summary>
    private static int CountOtlp(byte[] body, string signal)
    {
        var (resources, scopes, items) = signal switch
        {
            "traces" => ("resourceSpans", "scopeSpans", "spans"),
            "logs" => ("resourceLogs", "scopeLogs", "logRecords"),
            _ => ("resourceMetrics", "scopeMetrics", "metrics"),
        };
        using var document = JsonDocument.Parse(body);
        var count = 0;
        if (document.RootElement.TryGetProperty(resources, out var list))
            foreach (var resource in list.EnumerateArray())
                if (resource.TryGetProperty(scopes, out var scopeList))
                    foreach (var scope in scopeList.EnumerateArray())
                        if (scope.TryGetProperty(items, out var records)) count += records.GetArrayLength();
        return count;
    }

    private sealed class Failures
    {
        private int _count, _status;

        public void Set(int count, int status) { lock (this) { _count = count; _status = status; } }

        public int? Take() { lock (this) return _count > 0 && _count-- > 0 ? _status : null; }
    }
}
