namespace Bit.Belemetry;

internal sealed class BelemetryDiagnosticsService
{
    public bool IsDisposed { get; private set; }
    public ValueTask<BelemetryDiagnosticCapture> CaptureForTriggerAsync(BelemetryDiagnosticCaptureOptions options, BelemetryCaptureTrigger trigger) => throw null!;
    public static void LogFailure(IServiceProvider services, Exception exception, string message) { }
}
internal sealed class BelemetryDiagnosticCaptureBuilder(BelemetryDiagnosticHub hub, BelemetryDiagnosticRecorder recorder, BelemetryJsBridge? bridge)
{
    public ValueTask<BelemetryDiagnosticCapture> BuildAsync(BelemetryDiagnosticCaptureOptions options, BelemetryCaptureTrigger trigger, CancellationToken cancellationToken) => throw null!;
}
internal static class BelemetryExceptionFingerprint
{
    public static string? NormalizeFrame(string line) => null;
    public static string NormalizeType(string t) => t;
    public static string StripPaths(string s, int max) => s;
    public static IReadOnlyList<string> MeaningfulFrames(string? s) => [];
    public static string? TemplateFor(string? m, IReadOnlyList<string> a) => m;
    public static string FromParts(string type, string? template, IReadOnlyList<string> anchors, string? category, string? release) => "";
    public static string FromKey(string key) => key;
    public static bool IsFrameworkFrame(string? frame) => false;
}
