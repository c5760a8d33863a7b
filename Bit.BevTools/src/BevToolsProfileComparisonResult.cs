using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Bit.BevTools;

/// <summary>
/// The outcome of comparing two profiles with <see cref="BevToolsProfileComparison.Compare(string,string,BevToolsProfileComparisonOptions?)"/>.
/// </summary>
public sealed class BevToolsProfileComparisonResult
{
    /// <summary>
    /// Changes are expected already ordered worst first; the result does not sort them again.
    /// </summary>
    internal BevToolsProfileComparisonResult(IReadOnlyList<BevToolsProfileTypeChange> changes, IReadOnlyList<string> warnings, DateTimeOffset? baselineRecordedAt, DateTimeOffset? currentRecordedAt)
    {
        Changes = changes;
        Warnings = warnings;
        BaselineRecordedAt = baselineRecordedAt;
        CurrentRecordedAt = currentRecordedAt;
    }

    /// <summary>Every component type seen in either profile, worst first.</summary>
    public IReadOnlyList<BevToolsProfileTypeChange> Changes { get; }

    /// <summary>Conditions that make the two profiles less comparable than their counts suggest; empty when comparable.</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>When the baseline was exported.</summary>
    public DateTimeOffset? BaselineRecordedAt { get; }

    /// <summary>When the current profile was exported.</summary>
    public DateTimeOffset? CurrentRecordedAt { get; }

    /// <summary>The changes worse than the baseline.</summary>
    public IEnumerable<BevToolsProfileTypeChange> Regressions => Changes.Where(c => c.Kind == BevToolsProfileChangeKind.Regressed);

    /// <summary><c>True</c> when any type got worse.</summary>
    public bool HasRegressions => Changes.Any(c => c.Kind == BevToolsProfileChangeKind.Regressed);

    /// <summary>Total renders of the baseline (sum of <see cref="BevToolsProfileTypeChange.BaselineRenders"/>).</summary>
    public int BaselineRenders => Changes.Sum(c => c.BaselineRenders);

    /// <summary>Total renders of the current profile (sum of <see cref="BevToolsProfileTypeChange.CurrentRenders"/>).</summary>
    public int CurrentRenders => Changes.Sum(c => c.CurrentRenders);

    /// <summary>Total render time of the baseline, milliseconds.</summary>
    public double BaselineRenderMs => Changes.Sum(c => c.BaselineRenderMs);

    /// <summary>Total render time of the current profile, milliseconds.</summary>
    public double CurrentRenderMs => Changes.Sum(c => c.CurrentRenderMs);

    /// <summary>
    /// Renders as a markdown table. Sections are emitted in a stable order (regressed, improved, new, gone) and capped
    /// per section by <paramref name="maxRowsPerSection"/>.
    /// </summary>
    public string ToMarkdown(int maxRowsPerSection = 25)
    {
        var sb = new StringBuilder();
        sb.AppendLine("### BevTools render profile comparison").AppendLine();
        // Totals sum every type, New and Gone included, so they reflect the whole of each
        // recording.
        sb.Append(CultureInfo.InvariantCulture, $"Renders {BaselineRenders} → {CurrentRenders} ({Signed(CurrentRenders - BaselineRenders)}) · render time {Ms(BaselineRenderMs)} → {Ms(CurrentRenderMs)}");
        sb.AppendLine().AppendLine();
        sb.AppendLine(!HasRegressions ? "No regressions." : $"**{Regressions.Count()} regression{(Regressions.Count() == 1 ? "" : "s")}**").AppendLine();

        Section(sb, "Regressed", BevToolsProfileChangeKind.Regressed, maxRowsPerSection);
        Section(sb, "Improved", BevToolsProfileChangeKind.Improved, maxRowsPerSection);
        Section(sb, "New", BevToolsProfileChangeKind.New, maxRowsPerSection);
        Section(sb, "No longer rendered", BevToolsProfileChangeKind.Gone, maxRowsPerSection);

        // Warnings go last as quoted lines; line breaks are flattened so each stays one markdown
        // quote line.
        foreach (var warning in Warnings)
            sb.Append("> ").AppendLine(warning.ReplaceLineEndings(" "));

        return sb.ToString();
    }

    private void Section(StringBuilder sb, string title, BevToolsProfileChangeKind kind, int maxRows)
    {
        // Rows keep the Changes order, so each section lists its biggest absolute changes first.
        var rows = Changes.Where(c => c.Kind == kind).ToList();
        if (rows.Count == 0)
            return;

        sb.AppendLine(CultureInfo.InvariantCulture, $"#### {title} ({rows.Count})").AppendLine();
        sb.AppendLine("| Component | Instances | Renders | Render time | p95 | Max | Allocated per render | Why |");
        sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|---|");

        foreach (var c in rows.Take(maxRows))
            sb.AppendLine(CultureInfo.InvariantCulture, $"| `{Cell(c.DisplayName)}` | {c.BaselineInstances} → {c.CurrentInstances} | {c.BaselineRenders} → {c.CurrentRenders} | {Ms(c.BaselineRenderMs)} → {Ms(c.CurrentRenderMs)} | {Ms(c.BaselineP95RenderMs)} → {Ms(c.CurrentP95RenderMs)} | {Ms(c.BaselineMaxRenderMs)} → {Ms(c.CurrentMaxRenderMs)} | {Bytes(c.BaselineBytesPerRender)} → {Bytes(c.CurrentBytesPerRender)} | {Cell(c.Reason ?? "")} |");

        // Rows past the cap are summarized in one line with empty cells so the table keeps its
        // column count.
        if (rows.Count > maxRows)
            sb.AppendLine(CultureInfo.InvariantCulture, $"| … {rows.Count - maxRows} more | | | | | | | |");

        sb.AppendLine();
    }

    /// <summary>
    /// Pipes are escaped and backticks swapped out so a name or reason cannot break the table row
    /// or the code span around the name.
    /// </summary>
    private static string Cell(string text) => text.ReplaceLineEndings(" ").Replace("|", "\\|", StringComparison.Ordinal).Replace("`", "'", StringComparison.Ordinal);

    /// <summary>
    /// Example: 123.4 becomes "123 ms", 12.34 becomes "12.3 ms"; invariant culture keeps the dot as
    /// separator.
    /// </summary>
    internal static string Ms(double ms) => ms.ToString(ms >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) + " ms";

    private static string Ms(double? ms) => ms is { } value ? Ms(value) : "–";

    internal static string Bytes(double? bytes)
        => bytes is { } value ? BevToolsHttpMessageHandler.FormatBytes((long)Math.Round(value)) : "–";

    /// <summary>
    /// Zero and negatives carry no added sign; only positives get "+".
    /// </summary>
    internal static string Signed(int value) => value > 0 ? $"+{value.ToString(CultureInfo.InvariantCulture)}" : value.ToString(CultureInfo.InvariantCulture);
}
