/*
 * The first test sends two logged failures and a component event through the diagnostics, then
 * captures, confirms, exports, reads back and corrupts the bundle; the second builds fingerprints
 * from raw stack text to show which differences change the key.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry.Tests;

/// <summary>The diagnostics timeline, exception groups and the support bundle round trip.</summary>
public class DiagnosticsTests
{
    /// <summary>
    /// Throwing and catching gives the exception a real stack trace before it is logged, as an
    /// app's failure would have.
    /// </summary>
    private static void Fail(ILogger logger, int order)
    {
        try { throw new InvalidOperationException($"Order {order} could not be saved"); }
        catch (Exception exception) { logger.LogError(exception, "Saving failed"); }
    }

    [Fact]
    public async Task Timeline_groups_exceptions_and_a_capture_round_trips_as_a_bundle()
    {
        await using var app = await Harness.StartAsync((o, _) =>
        {
            o.Consent.Default = BelemetryFeatures.ModificationHistoryAndDiagnosticInformationPack;
            o.Diagnostics.Enabled = true;
        });
        await using var scope = app.Services.CreateAsyncScope();
        var diagnostics = scope.ServiceProvider.GetRequiredService<IBelemetryDiagnostics>();
        Fail(app.Logger, 1);
        Fail(app.Logger, 2);
        // StartActivity gives null when nothing listens to this source, so the component event
        // reaching the timeline shows that the diagnostics listen to it.
        using (var source = new ActivitySource("Microsoft.AspNetCore.Components"))
        using (var click = source.StartActivity("Microsoft.AspNetCore.Components.HandleEvent"))
            click?.SetTag("aspnetcore.components.type", "App.Pages.Orders");

        Assert.Contains(diagnostics.GetEvents(), e => e.ComponentType == "App.Pages.Orders");
        var group = Assert.Single(diagnostics.GetExceptionGroups());
        Assert.Equal(2, group.Count);
        // The order numbers 1 and 2 become {n} in the template, which is why both failures land in
        // one group counted twice.
        Assert.Equal("Order {n} could not be saved", group.MessageTemplate);

        var capture = await diagnostics.CaptureAsync(new() { Reason = "user report", Description = "Saving orders fails" });
        Assert.True(capture.Succeeded, capture.Error);
        // Export is refused until the capture is confirmed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => capture.ExportAsync());
        capture.Confirm();
        var bytes = await capture.ExportAsync();

        var read = await BelemetrySupportBundle.ReadAsync(new MemoryStream(bytes));
        Assert.True(read.IsValid, string.Join("; ", read.Errors));
        Assert.Equal(capture.Id, read.CaptureId);
        Assert.Equal(capture.Events.Count, read.Events.Count);
        Assert.Equal(group.Fingerprint, Assert.Single(read.ExceptionGroups).Fingerprint);
        Assert.Contains("Saving orders fails", read.ReportMarkdown);

        // Inverting every bit of the middle byte must make the reader reject the bundle.
        bytes[bytes.Length / 2] ^= 0xFF;
        Assert.False((await BelemetrySupportBundle.ReadAsync(new MemoryStream(bytes))).IsValid);
    }

    [Fact]
    public void Fingerprints_ignore_paths_lines_and_values_but_not_the_type_or_frames()
    {
        string Stack(string path, int line) =>
            $"System.InvalidOperationException: x\n   at App.Orders.Save(Int32 id) in {path}/Orders.cs:line {line}\n   at System.Threading.Tasks.Task.Run()";
        string Key(string type, string message, string stack)
        {
            var frames = BelemetryExceptionFingerprint.MeaningfulFrames(BelemetryExceptionFingerprint.StripPaths(stack, 8192));
            return BelemetryExceptionFingerprint.FromParts(type, BelemetryExceptionFingerprint.TemplateFor(message, frames), frames, null, null);
        }
        var first = Key("System.InvalidOperationException", "Order 1 failed for 'bob'", Stack("/build/a", 10));
        // Another order number, quoted name, source path and line number give the same key, while
        // another exception type or a renamed frame (Save to Load) gives a different one.
        Assert.Equal(first, Key("System.InvalidOperationException", "Order 2 failed for 'eve'", Stack("C:\\src", 12)));
        Assert.NotEqual(first, Key("System.ArgumentException", "Order 1 failed for 'bob'", Stack("/build/a", 10)));
        Assert.NotEqual(first, Key("System.InvalidOperationException", "Order 1 failed for 'bob'", Stack("/build/a", 10).Replace("Save", "Load")));
        // The async state machine frame reduces to its method, the script frame to function@file
        // without query or position, and the framework script frame is dropped.
        Assert.Equal(["App.Orders.Save", "load@app.js"], BelemetryExceptionFingerprint.MeaningfulFrames(
            "   at App.Orders.<Save>d__4.MoveNext() in /x/Orders.cs:line 3\n   at load (https://h/js/app.js?v=2:1:9)\n   at https://h/_framework/blazor.web.js:1:1"));
    }
}
