/*
 * Adds up BevTools' own cost as Stopwatch tick totals per kind of work, plus counts of app and
 * BevTools renders. Every update uses Interlocked, so any thread may add. The totals are turned
 * into milliseconds only when read, and TotalMs sums the six categories.
 */
using System.Diagnostics;

namespace Bit.BevTools;

/// <summary>What BevTools itself costs: CPU time per kind of work, in stopwatch ticks added from any thread.</summary>
public sealed class BevToolsOverheadMeter
{
    /// <summary>
    /// The uptime clock starts when the meter is created.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    private long _instrumentation, _bevToolsRender, _inspection, _diagnostics, _treeRefresh, _pageMapping;
    private long _appRenders, _bevToolsRenders;

    public double UptimeSeconds => Stopwatch.GetElapsedTime(_started).TotalSeconds;

    public double InstrumentationMs => Ms(ref _instrumentation);

    public double BevToolsRenderMs => Ms(ref _bevToolsRender);

    public double InspectionMs => Ms(ref _inspection);

    public double DiagnosticsMs => Ms(ref _diagnostics);

    public double TreeRefreshMs => Ms(ref _treeRefresh);

    public double PageMappingMs => Ms(ref _pageMapping);

    public double TotalMs => InstrumentationMs + BevToolsRenderMs + InspectionMs + DiagnosticsMs + TreeRefreshMs + PageMappingMs;

    public long AppRenderCount => Interlocked.Read(ref _appRenders);

    public long BevToolsRenderCount => Interlocked.Read(ref _bevToolsRenders);

    /// <summary>The bookkeeping of one app render, on average.</summary>
    public double InstrumentationPerRenderMicroseconds => AppRenderCount == 0 ? 0 : InstrumentationMs * 1000 / AppRenderCount;

    /// <summary>Bookkeeping around one app render.</summary>
    public void AddInstrumentation(long ticks, bool render = true)
    {
        Interlocked.Add(ref _instrumentation, ticks);
        // With render false, time is added without counting a render, which raises the per-render
        // average. For example, 50 ms over 1000 counted renders gives 50 microseconds per render.
        if (render)
            Interlocked.Increment(ref _appRenders);
    }

    public void AddBevToolsRender(long ticks)
    {
        Interlocked.Add(ref _bevToolsRender, ticks);
        // Counts BevTools' own renders separately, so they never enter the app's per-render
        // average.
        Interlocked.Increment(ref _bevToolsRenders);
    }

    public void AddInspection(long ticks) => Interlocked.Add(ref _inspection, ticks);

    public void AddDiagnostics(long ticks) => Interlocked.Add(ref _diagnostics, ticks);

    public void AddTreeRefresh(long ticks) => Interlocked.Add(ref _treeRefresh, ticks);

    public void AddPageMapping(long ticks) => Interlocked.Add(ref _pageMapping, ticks);

    /// <summary>
    /// Computes ticks × 1000 / Frequency: at a 10 MHz frequency, 25,000 ticks are 2.5 ms.
    /// </summary>
    private static double Ms(ref long ticks) => Interlocked.Read(ref ticks) * 1000d / Stopwatch.Frequency;
}
