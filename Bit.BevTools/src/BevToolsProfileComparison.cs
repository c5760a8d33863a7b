using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bit.BevTools;

/// <summary>
/// Compares two render profiles and reports what got slower, busier, or heavier.
/// </summary>
/// <remarks>
/// Component types are matched by name. Renders and render times are compared against the thresholds in
/// <see cref="BevToolsProfileComparisonOptions"/>; allocations are compared as bytes per render, and only when both
/// recordings stand on the same render mode. Conditions that make the two profiles less comparable are reported as
/// warnings.
/// </remarks>
public static class BevToolsProfileComparison
{
    /// <summary>
    /// Compares a <paramref name="baselineJson"/> profile export against a <paramref name="currentJson"/> one.
    /// </summary>
    public static BevToolsProfileComparisonResult Compare(string baselineJson, string currentJson, BevToolsProfileComparisonOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(baselineJson);
        ArgumentNullException.ThrowIfNull(currentJson);

        return Compare(BevToolsRenderProfile.Parse(baselineJson), BevToolsRenderProfile.Parse(currentJson), options);
    }

    /// <summary>Compares a <paramref name="baselineJson"/> profile export against a live <paramref name="current"/> session, without serializing it first.</summary>
    public static BevToolsProfileComparisonResult Compare(string baselineJson, BevToolsSession current, BevToolsProfileComparisonOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(baselineJson);
        ArgumentNullException.ThrowIfNull(current);

        return Compare(BevToolsRenderProfile.Parse(baselineJson), BevToolsRenderProfile.Of(current), options);
    }

    internal static BevToolsProfileComparisonResult Compare(BevToolsRenderProfile baseline, BevToolsRenderProfile current, BevToolsProfileComparisonOptions? options = null)
    {
        options ??= new BevToolsProfileComparisonOptions();

        // A profile may list the same type twice; only the first entry per type is kept, so the
        // dictionary cannot throw on duplicate keys.
        var baselineTypes = baseline.Types.GroupBy(t => t.Type).ToDictionary(g => g.Key, g => g.First());
        var currentTypes = current.Types.GroupBy(t => t.Type).ToDictionary(g => g.Key, g => g.First());

        var changes = new List<BevToolsProfileTypeChange>();
        // The union covers types seen on either side, so at least one of baseSide and currSide is
        // always non-null below.
        foreach (var typeName in baselineTypes.Keys.Union(currentTypes.Keys))
        {
            // TryGetValue leaves the side null when the type is absent, which Classify reads as
            // New or Gone.
            baselineTypes.TryGetValue(typeName, out var baseSide);
            currentTypes.TryGetValue(typeName, out var currSide);

            // SameRenderMode depends only on the two profiles, so it gives the same answer for
            // every type.
            var (kind, reason) = Classify(baseSide, currSide, options, sameRenderMode: SameRenderMode(baseline, current));
            changes.Add(new(
                Type: typeName,
                DisplayName: (currSide ?? baseSide)!.DisplayName,
                Kind: kind,
                BaselineInstances: baseSide?.Instances ?? 0,
                CurrentInstances: currSide?.Instances ?? 0,
                BaselineRenders: baseSide?.Renders ?? 0,
                CurrentRenders: currSide?.Renders ?? 0,
                BaselineRenderMs: baseSide?.RenderMs ?? 0,
                CurrentRenderMs: currSide?.RenderMs ?? 0,
                BaselineMaxRenderMs: baseSide?.MaxRenderMs ?? 0,
                CurrentMaxRenderMs: currSide?.MaxRenderMs ?? 0,
                BaselineP95RenderMs: baseSide?.P95RenderMs,
                CurrentP95RenderMs: currSide?.P95RenderMs,
                Reason: reason) { BaselineAllocatedBytes = baseSide?.AllocatedBytes, CurrentAllocatedBytes = currSide?.AllocatedBytes });
        }

        // Worst first: regressions, then improvements, then new, then gone, then unchanged; within each, the biggest absolute change.
        var ordered = changes
            .OrderBy(c => c.Kind == BevToolsProfileChangeKind.Regressed ? 0 : c.Kind == BevToolsProfileChangeKind.Improved ? 1 : c.Kind == BevToolsProfileChangeKind.New ? 2 : c.Kind == BevToolsProfileChangeKind.Gone ? 3 : 4)
            .ThenByDescending(c => Math.Abs(c.CurrentRenders - c.BaselineRenders))
            .ThenByDescending(c => Math.Abs(c.CurrentRenderMs - c.BaselineRenderMs));

        // Warnings are computed once for the whole comparison, not per type.
        return new(ordered.ToList(), Warnings(baseline, current), baseline.RecordedAt, current.RecordedAt);
    }

    /// <summary>
    /// <c>True</c> when the two recordings stand on the same render mode, or when either of them does not name one.
    /// </summary>
    private static bool SameRenderMode(BevToolsRenderProfile baseline, BevToolsRenderProfile current)
    {
        var baselineMode = baseline.RenderMode;
        var currentMode = current.RenderMode;

        // A missing mode on either side is treated as a match, so allocations are still compared
        // when one export does not name its mode.
        return baselineMode is null || currentMode is null || baselineMode == currentMode;
    }

    private static (BevToolsProfileChangeKind Kind, string? Reason) Classify(BevToolsProfileTypeTotals? baseline, BevToolsProfileTypeTotals? current, BevToolsProfileComparisonOptions options, bool sameRenderMode)
    {
        // With no baseline the type is New whatever its numbers; current cannot be null here
        // because the type came from one side at least.
        if (baseline is null)
            return (BevToolsProfileChangeKind.New, $"{current!.Renders} render{(current.Renders == 1 ? "" : "s")}, {BevToolsProfileComparisonResult.Ms(current.RenderMs)}");

        if (current is null)
            return (BevToolsProfileChangeKind.Gone, $"rendered {baseline.Renders} time{(baseline.Renders == 1 ? "" : "s")} in the baseline");

        // Both conditions must hold: with the defaults (min 1, ratio 0), a change from 10 to 11
        // renders counts, while 10 to 10 does not.
        var renderDelta = current.Renders - baseline.Renders;
        var moreRenders = Math.Abs(renderDelta) >= options.MinRenderChange && Math.Abs(renderDelta) > baseline.Renders * options.RenderChangeRatio;

        var timeDelta = current.RenderMs - baseline.RenderMs;
        // With the defaults, 8 ms to 14 ms is not called (6 ms is not over 4 ms = 50 % of 8),
        // while 8 ms to 13.5 ms fails the 50 % test too; 8 ms to 20 ms is called.
        var slower = Math.Abs(timeDelta) >= options.MinTimeChangeMs && Math.Abs(timeDelta) > baseline.RenderMs * options.TimeChangeRatio;

        var renders = $"renders {BevToolsProfileComparisonResult.Signed(renderDelta)}{Percent(renderDelta, baseline.Renders)}";
        var time = $"time {(timeDelta >= 0 ? "+" : "-")}{BevToolsProfileComparisonResult.Ms(Math.Abs(timeDelta))}{Percent(timeDelta, baseline.RenderMs)}";

        // Allocation counts only when both recordings stand on the same render mode AND each side has renders with
        // allocated bytes: without renders there are no bytes per render to compare.
        var baselineBytesPerRender = baseline.AllocatedBytes is { } baselineBytes && baseline.Renders > 0 ? (double)baselineBytes / baseline.Renders : (double?)null;
        var currentBytesPerRender = current.AllocatedBytes is { } currentBytes && current.Renders > 0 ? (double)currentBytes / current.Renders : (double?)null;
        // Null on either side gives a delta of 0; moreAllocations then stays false through its own
        // null checks.
        var allocatedDelta = currentBytesPerRender - baselineBytesPerRender ?? 0;
        var moreAllocations = sameRenderMode && baselineBytesPerRender is not null && currentBytesPerRender is not null
            && Math.Abs(allocatedDelta) >= options.MinAllocationChangeBytes && Math.Abs(allocatedDelta) > baselineBytesPerRender.Value * options.AllocationChangeRatio;

        var allocated = $"allocated per render {(allocatedDelta >= 0 ? "+" : "-")}{BevToolsProfileComparisonResult.Bytes(Math.Abs(allocatedDelta))}{Percent(allocatedDelta, baselineBytesPerRender ?? 0)}";

        // A regression flagged for renders or time also names a growth in allocation per render.
        var allocationWithinRegression = moreAllocations && allocatedDelta > 0
            ? $", {allocated}"
            : "";

        // Order matters: more renders wins first, then slower time, then allocation alone, so a
        // type is Regressed if any one grows, even when others improve.
        if (moreRenders && renderDelta > 0)
            return (BevToolsProfileChangeKind.Regressed, $"{renders}{(slower ? $", {time}" : "")}{allocationWithinRegression}");

        if (slower && timeDelta > 0)
            return (BevToolsProfileChangeKind.Regressed, $"{time}{(renderDelta < 0 ? $", {renders}" : "")}{(current.Instances == baseline.Instances ? "" : $", instances {baseline.Instances} → {current.Instances}")}{allocationWithinRegression}");

        if (moreAllocations && allocatedDelta > 0)
            return (BevToolsProfileChangeKind.Regressed, $"{allocated}{(moreRenders ? $", {renders}" : "")}");

        // Improved only when nothing grew past its threshold, since every growth returned
        // Regressed above.
        if (moreRenders && renderDelta < 0 || slower && timeDelta < 0 || moreAllocations && allocatedDelta < 0)
            return (BevToolsProfileChangeKind.Improved, string.Join(", ", new[] { moreRenders ? renders : null, slower ? time : null, moreAllocations ? allocated : null }.Where(r => r is not null)));

        return (BevToolsProfileChangeKind.Unchanged, null);
    }

    private static string Percent(double delta, double baseline)
        => baseline <= 0 ? "" : $" ({(delta >= 0 ? "+" : "-")}{Math.Abs(delta / baseline * 100).ToString("0", CultureInfo.InvariantCulture)} %)";

    /// <summary>The runtime label up to and including its first major.minor version, so that patch releases compare equal.</summary>
    private static string MajorMinor(string runtime)
    {
        var match = Regex.Match(runtime, @"\d+\.\d+");

        // Example: "net 8.0.3" becomes "net 8.0"; a label with no digits-dot-digits is compared
        // whole.
        return match.Success ? runtime[..match.Index] + match.Value : runtime;
    }

    private static List<string> Warnings(BevToolsRenderProfile baseline, BevToolsRenderProfile current)
    {
        var warnings = new List<string>();

        // Counting windows differ, so render totals are not on the same footing.
        if (baseline.SinceBaseline != current.SinceBaseline)
            warnings.Add((baseline.SinceBaseline ? "The baseline counts since a profiler reset, the current recording since the session started" : "The current recording counts since a profiler reset, the baseline since the session started") + ": reset the profiler before the interaction in both, or in neither.");

        if (baseline.Truncated || current.Truncated)
            warnings.Add($"The {(baseline.Truncated && current.Truncated ? "two recordings" : (baseline.Truncated ? "baseline" : "current recording"))} reached the component limit (MaxTrackedComponents): components created after it are missing.");

        if (baseline.RenderMode is { } baselineMode && current.RenderMode is { } currentMode && baselineMode != currentMode)
            warnings.Add($"Recorded in different render modes ({baselineMode} → {currentMode}): render counts are comparable, times and allocations are not.");

        // Only differing major.minor versions warn; patch-level differences are ignored through
        // MajorMinor.
        if (baseline.Runtime is { } baselineRuntime && current.Runtime is { } currentRuntime && MajorMinor(baselineRuntime) != MajorMinor(currentRuntime))
            warnings.Add($"Recorded on different runtimes ({baselineRuntime} → {currentRuntime}): render counts are comparable, times and allocations are not.");

        if (baseline.FromComponents || current.FromComponents)
            warnings.Add($"The {(baseline.FromComponents && current.FromComponents ? "two exports have" : (baseline.FromComponents ? "baseline export has" : "current export has"))} no profile section (an older BevTools): it was read from the components section, which misses components let go before the export and whose maxima are not limited to the reset window.");

        return warnings;
    }
}
