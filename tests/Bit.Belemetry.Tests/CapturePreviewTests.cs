/*
 * Takes a diagnostics capture, shows it in the preview component under bUnit, types a note and
 * clicks confirm, then reads the exported bundle back to check that it holds the same capture and
 * the typed note.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Belemetry.Tests;

/// <summary>The support bundle as a person sends it: reviewed and confirmed in the preview.</summary>
public class CapturePreviewTests
{
    [Fact]
    public async Task A_capture_confirmed_in_the_preview_exports_a_bundle_that_reads_back()
    {
        // Disposed asynchronously: the session's browser bridge is only IAsyncDisposable.
        await using var context = new BunitContext();
        // Loose mode makes JavaScript calls the test did not set up return default values instead
        // of failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddLogging();
        Belemetry.AddBitBelemetryServices(context.Services, o =>
        {
            o.UseEnvironmentVariables = false;
            o.Persistence.Enabled = false;
            o.Diagnostics.Enabled = true;
        });
        var capture = await context.Services.GetRequiredService<IBelemetryDiagnostics>().CaptureAsync(new() { Reason = "support" });
        BelemetryDiagnosticCapture? confirmed = null;
        var preview = context.Render<BelemetryCapturePreview>(p => p
            .Add(x => x.Capture, capture)
            .Add(x => x.Download, false)
            .Add(x => x.OnConfirmed, c => confirmed = c));

        preview.Find("textarea").Input("The save button does nothing");
        preview.Find(".bit-belemetry-preview-confirm").Click();

        // The confirm callback must hand back the very capture object that was rendered, not a
        // copy.
        Assert.Same(capture, confirmed);
        var read = await BelemetrySupportBundle.ReadAsync(new MemoryStream(await capture.ExportAsync()));
        Assert.True(read.IsValid, string.Join("; ", read.Errors));
        Assert.Equal(capture.Id, read.CaptureId);
        Assert.Contains("The save button does nothing", read.ReportMarkdown);
    }
}
