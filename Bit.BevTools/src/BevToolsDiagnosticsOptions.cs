namespace Bit.BevTools;

/// <summary>
/// Thresholds and switches for native diagnostic rules.
/// </summary>
/// <remarks>
/// Hot paths keep plain numeric properties (no collection allocation) — the collector reads
/// them on every render/request/call. Rule suppression uses the
/// <see cref="DisabledRules"/> collection instead.
/// </remarks>
public sealed class BevToolsDiagnosticsOptions
{
    public bool EvaluateWhileClosed { get; set; }

    /// <summary>Re-renders within the window before repeated-rendering findings appear.</summary>
    public int RenderStormCount { get; set; } = 30;

    /// <summary>
    /// Window for RenderStormCount. With the defaults, 30 re-renders within 2,000 ms produce the
    /// finding.
    /// </summary>
    public int RenderStormWindowMs { get; set; } = 2_000;

    public int ParentDrivenRenderCount { get; set; } = 10;

    /// <summary>Renders with this many components pending suggest an incompatible cascade.</summary>
    public int RenderCascadeSize { get; set; } = 25;

    /// <summary>Render work (measured around the render itself) exceeding this is slow.</summary>
    public double SlowRenderMs { get; set; } = 16d;

    /// <summary>
    /// Paired with DuplicateHttpWindowMs. With the defaults, 4 duplicate requests within 1,000 ms
    /// produce a finding.
    /// </summary>
    public int DuplicateHttpCount { get; set; } = 4;

    public int DuplicateHttpWindowMs { get; set; } = 1_000;

    /// <summary>
    /// Paired with HttpBurstWindowMs. With the defaults, 4 requests within 2,000 ms count as a
    /// burst.
    /// </summary>
    public int HttpBurstCount { get; set; } = 4;

    public int HttpBurstWindowMs { get; set; } = 2_000;

    public int HttpPerItemCount { get; set; } = 5;

    /// <summary>
    /// Milliseconds. The default of 2,000 marks any request taking longer than two seconds as slow.
    /// </summary>
    public double SlowHttpMs { get; set; } = 2_000d;

    /// <summary>One JavaScript interop call — or one bridge message — slower than this is slow.</summary>
    public double SlowJsInteropMs { get; set; } = 250d;

    public int ExcessiveJsInteropCount { get; set; } = 50;

    /// <summary>An event handler slower than this stalls the next render and is reported.</summary>
    public double SlowEventHandlerMs { get; set; } = 100d;

    /// <summary>Unhandled exceptions with one signature before the storm finding appears.</summary>
    public int RepeatedErrorCount { get; set; } = 3;

    /// <summary>Log records inside ten seconds before the flood finding appears.</summary>
    public int LogFloodCount { get; set; } = 100;

    /// <summary>
    /// Managed heap growth (bytes) across one re-render above which the render is reported as a
    /// heavy allocator.
    /// </summary>
    public long HeavyRenderAllocationBytes { get; set; } = 256 * 1024;

    /// <summary>A user interaction from trusted input to its first re-render, slower than this.</summary>
    public double SlowInteractionMs { get; set; } = 200d;

    /// <summary>One renderer event blocking the main thread longer than this — a "long frame".</summary>
    public double LongFrameBlockingMs { get; set; } = 150d;

    // --- Database ---

    /// <summary>
    /// Identical database reads inside one render before the starter finding appears — the
    /// database's equivalent of <see cref="HttpPerItemCount"/>.
    /// </summary>
    public int DbPerItemCount { get; set; } = 10;

    /// <summary>A database command slower than this is reported as a slow query.</summary>
    public double SlowDbCommandMs { get; set; } = 500d;

    /// <summary>
    /// Diagnostic IDs that should never produce findings.
    /// </summary>
    public HashSet<string> DisabledRules { get; } = new(StringComparer.OrdinalIgnoreCase);
}
