using System.Globalization;
using Bit.BlazorUI;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

/// <summary>
/// The summary-first view of one project's live health report.
/// </summary>
/// <remarks>
/// It opens on a single verdict, its stale/disconnected state, and a strip of
/// how many parts are healthy, degraded, failing and not configured. Below that,
/// a note on what needs attention, search and status chips sit, followed by the
/// parts grouped by the resource they probe.
/// </remarks>
public partial class ProjectOverview : AppComponentBase
{
    /// <summary>
    /// The health report to present, already joined with the project's
    /// connection status and the age of the report.
    /// </summary>
    [Parameter, EditorRequired]
    public ProjectDetailsDto Details { get; set; } = null!;

    private string? searchText;
    private Filter statusFilter;
    private BitChartConfig ringChart = null!;

    /// <inheritdoc/>
    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        ringChart = new()
        {
            Type = BitChartType.Doughnut,
            Options = new()
            {
                MaintainAspectRatio = false,
                CutoutPercentage = 76,
                CircumferenceDegrees = 360,
                RotationDegrees = -90,
                Plugins = new()
                {
                    Legend = new() { Display = false },
                    Tooltip = new()
                    {
                        // Tooltip segment labels localize which requires formatter.
                        LabelFormatter = (_, value) => Localizer["MonitoringPartsCount", $"{value:N0}"]
                    }
                },
            },
        };
    }

    /// <inheritdoc/>
    protected override async Task OnParamsSetAsync()
    {
        await base.OnParamsSetAsync();

        // Only states with at least one check become ring segments, so a zero count adds no empty
        // label to the tooltip or legend; the chart data is rebuilt on every parameter set so a
        // new report redraws the ring.
        var stats = Stats().Where(stat => Count(stat.Filter) > 0).ToArray();
        ringChart.Data = new()
        {
            Labels = stats.Select(stat => stat.Label).ToList(),
            Datasets =
            [
                new()
                {
                    Data = stats.Select(stat => (double?)Count(stat.Filter)).ToList(),
                    BackgroundColors = stats.Select(stat => $"var({ToneCssVar(stat.Tone)})").ToList(),
                    BorderWidth = 0,
                    // A little spacing when there is more than one segment to see.
                    SpacingArc = stats.Length > 1 ? 3 : 0
                },
            ],
        };
    }

    private (Filter Filter, Tone Tone, string Label)[] Stats() =>
    [
        (Filter.Failing, Tone.Failing, Localizer["MonitoringFailing"]),
        (Filter.Degraded, Tone.Degraded, Localizer["MonitoringDegraded"]),
        (Filter.NotConfigured, Tone.NotConfigured, Localizer["MonitoringNotConfigured"]),
        (Filter.Healthy, Tone.Healthy, Localizer["MonitoringWorks"]),
    ];

    /// <summary>
    /// The "All" and "Needs attention" chips first, followed by every
    /// individual state.
    /// </summary>
    private (Filter Filter, Tone Tone, string Label)[] Chips() =>
    [
        (Filter.All, Tone.Neutral, Localizer["All"]),
        (Filter.Attention, Tone.Neutral, Localizer["MonitoringNeedsAttention"]),
        .. Stats(),
    ];

    /// <summary>
    /// Not configured wins over the reported status, so such a check never counts as failing even
    /// when its status is unhealthy.
    /// </summary>
    private static Tone ToneOf(ProjectCheckDto check) =>
        check.IsNotConfigured ? Tone.NotConfigured : ToneOf(check.Status);

    /// <summary>
    /// Any status other than degraded or healthy, including values added later, is treated as
    /// failing.
    /// </summary>
    private static Tone ToneOf(Shared.Features.Diagnostic.HealthCheckStatus status) => status switch
    {
        Shared.Features.Diagnostic.HealthCheckStatus.Degraded => Tone.Degraded,
        Shared.Features.Diagnostic.HealthCheckStatus.Healthy => Tone.Healthy,
        _ => Tone.Failing
    };

    /// <summary>
    /// Where a verdict sits in the triage order: the worst first, and the
    /// healthy after the ones that are not configured.
    /// </summary>
    private static int Rank(Tone tone) => tone switch
    {
        Tone.Failing => 0,
        Tone.Degraded => 1,
        Tone.NotConfigured => 2,
        _ => 3
    };

    /// <summary>
    /// All and any unknown filter match every check.
    /// </summary>
    private bool Matches(ProjectCheckDto check, Filter filter) => filter switch
    {
        Filter.Attention => ToneOf(check) != Tone.Healthy,
        Filter.Failing => ToneOf(check) == Tone.Failing,
        Filter.Degraded => ToneOf(check) == Tone.Degraded,
        Filter.NotConfigured => ToneOf(check) == Tone.NotConfigured,
        Filter.Healthy => ToneOf(check) == Tone.Healthy,
        _ => true
    };

    private int Count(Filter filter) => Details.Checks.Count(check => Matches(check, filter));

    private IEnumerable<ProjectCheckDto> Visible()
    {
        // Only the key is matched ordinally, since it is an identifier; the human-facing texts
        // follow the current culture. An empty or whitespace search matches everything.
        return Details.Checks.Where(check =>
            Matches(check, statusFilter) &&
            (string.IsNullOrWhiteSpace(searchText) ||
             ProjectChecks.TitleOf(check).Contains(searchText, StringComparison.CurrentCultureIgnoreCase) ||
             check.Key?.Contains(searchText, StringComparison.OrdinalIgnoreCase) == true ||
             check.About?.Contains(searchText, StringComparison.CurrentCultureIgnoreCase) == true ||
             check.Description?.Contains(searchText, StringComparison.CurrentCultureIgnoreCase) == true));
    }

    private void ClearFilters()
    {
        statusFilter = Filter.All;
        searchText = null;
    }

    /// <summary>
    /// Clicking a stat shows only that state, and the search is cleared so a leftover term cannot
    /// hide the checks just asked for.
    /// </summary>
    private void ShowOnly(Filter filter)
    {
        statusFilter = filter;
        searchText = null;
    }

    /// <summary>
    /// The worst state any part of the report is in.
    /// </summary>
    private Tone OverallTone => Count(Filter.Failing) > 0 ? Tone.Failing :
                                Count(Filter.Degraded) > 0 ? Tone.Degraded :
                                Count(Filter.NotConfigured) > 0 ? Tone.NotConfigured :
                                Tone.Healthy;

    /// <summary>
    /// A missing project counts as not stale, so the verdict then falls back to the checks alone.
    /// </summary>
    private bool IsStale => Details.Project?.ConnectionStatus is
        ProjectConnectionStatus.Disconnected or ProjectConnectionStatus.StaleReport;

    /// <summary>
    /// How the overall verdict card is colored. A stale or disconnected
    /// snapshot stays neutral no matter how it read, because the verdict is
    /// no longer true.
    /// </summary>
    private Tone HeroTone => IsStale ? Tone.Neutral : OverallTone;

    /// <summary>
    /// A stale report's headline names the connection problem instead of the old verdict; any stale
    /// status other than disconnected reads as "cannot read health".
    /// </summary>
    private string OverallHeadline => IsStale ? Details.Project?.ConnectionStatus switch
        {
            ProjectConnectionStatus.Disconnected => Localizer["MonitoringDisconnected"],
            _ => Localizer["MonitoringCannotReadHealth"]
        }
        : OverallTone switch
        {
            Tone.Healthy or Tone.NotConfigured => Localizer["MonitoringAllSystemsOperational"],
            Tone.Degraded => Localizer["MonitoringRunningWithDegradedParts"],
            _ => Localizer["MonitoringSomePartsAreFailing"]
        };

    /// <summary>
    /// When stale but with no check time, the explanation falls back to the verdict text, since
    /// there is no time to quote.
    /// </summary>
    private string OverallExplanation => IsStale && Details.CheckedAt is { } asOf
        ? Localizer["MonitoringLastReportSaid", LocalTime(asOf, "g")]
        : OverallTone switch
    {
        Tone.Healthy => Localizer["MonitoringEveryPartPassed"],
        Tone.NotConfigured => Localizer["MonitoringEveryConfiguredPartPassed"],
        Tone.Degraded => Localizer["MonitoringDegradedExplanation"],
        _ => Localizer["MonitoringFailingExplanation"]
    };

    private string StatusText(Tone tone) => tone switch
    {
        Tone.Failing => Localizer["MonitoringFailing"],
        Tone.Degraded => Localizer["MonitoringDegraded"],
        Tone.NotConfigured => Localizer["MonitoringNotConfigured"],
        _ => Localizer["MonitoringWorks"]
    };

    /// <summary>
    /// How much of its own working time budget a check used, as a percentage,
    /// or <see langword="null"/> when it has no budget at all.
    /// </summary>
    private static double? TimeoutUsage(ProjectCheckDto check)
    {
        // A missing, zero or negative timeout means no budget, which also keeps the division below
        // from dividing by zero.
        if (check.TimeoutMs is not { } ms || ms <= 0)
        {
            return null;
        }

        // Capped at 100 so an overrun still draws a full bar; for example 1500 ms of a 1000 ms
        // timeout gives 150, shown as 100.
        return Math.Min(100, 100d * check.DurationMs / ms);
    }

    private string LocalTime(DateTimeOffset at, string format) =>
        TimeZoneService.ToLocalTime(at).ToString(format, CultureInfo.CurrentUICulture);

    private string Ago(DateTimeOffset at)
    {
        // A verification time ahead of the local clock gives a negative age, which falls into
        // "just now".
        var age = DateTimeOffset.UtcNow - at;
        // Each unit is truncated, so 119 seconds reads as one minute; from one day on the exact
        // local time is shown.
        return age.TotalSeconds switch
        {
            < 5 => Localizer["MonitoringJustNow"],
            < 60 => Localizer["MonitoringSecondsAgo", (int)age.TotalSeconds],
            < 3600 => Localizer["MonitoringMinutesAgo", (int)age.TotalMinutes],
            < 86400 => Localizer["MonitoringHoursAgo", (int)age.TotalHours],
            // Long silent is exactly when an exact stamp earns its lines.
            _ => LocalTime(at, "g")
        };
    }

    /// <summary>
    /// Values below one, including negative ones, read as "less than one ms"; from 1000 on they
    /// show in seconds with one decimal, for example 2345 as 2.3.
    /// </summary>
    private string FormatMs(int ms) => ms switch
    {
        < 1 => Localizer["MonitoringLessThanOneMs"],
        < 1000 => Localizer["AppHomeMs", ms],
        _ => Localizer["AppHomeS", (ms / 1000d).ToString("N1", CultureInfo.CurrentUICulture)]
    };

    /// <summary>
    /// Thresholds for the whole report's read time: 2 seconds and up warns, 8 seconds and up is an
    /// error.
    /// </summary>
    private static BitColor DurationColor(int ms) => ms switch
    {
        >= 8000 => BitColor.Error,
        >= 2000 => BitColor.Warning,
        _ => BitColor.Success
    };

    /// <summary>
    /// Null means no budget, shown in a neutral color instead of green.
    /// </summary>
    private static BitColor UsageColor(double? usage) => usage switch
    {
        null => BitColor.SecondaryForeground,
        >= 80 => BitColor.Error,
        >= 50 => BitColor.Warning,
        _ => BitColor.Success
    };

    private static string ToneIcon(Tone tone) => tone switch
    {
        Tone.Healthy => "CompletedSolid",
        Tone.Degraded => "WarningSolid",
        Tone.Failing => "StatusErrorFull",
        Tone.NotConfigured => "Settings",
        _ => "Info"
    };

    private static BitColor ToneColor(Tone tone) => tone switch
    {
        Tone.Healthy => BitColor.Success,
        Tone.Degraded => BitColor.Warning,
        Tone.Failing => BitColor.Error,
        Tone.NotConfigured => BitColor.Info,
        _ => BitColor.SecondaryForeground
    };

    private static string ToneCssVar(Tone tone) => tone switch
    {
        Tone.Healthy => "--bit-clr-suc",
        Tone.Degraded => "--bit-clr-wrn",
        Tone.Failing => "--bit-clr-err",
        Tone.NotConfigured => "--bit-clr-inf",
        _ => "--bit-clr-fg-sec"
    };

    /// <summary>
    /// The class comes from the enum name, so renaming a Tone member changes its CSS class, for
    /// example NotConfigured becomes "tone-notconfigured".
    /// </summary>
    private static string ToneClass(Tone tone) => $"tone-{tone.ToString().ToLowerInvariant()}";

    private static string StatusClass(Shared.Features.Diagnostic.HealthCheckStatus status) => ToneClass(ToneOf(status));

    private enum Filter
    {
        All,
        Attention,
        Failing,
        Degraded,
        NotConfigured,
        Healthy
    }

    /// <summary>
    /// Neutral is used only for the stale hero and the All and Needs attention chips, never for a
    /// check.
    /// </summary>
    private enum Tone
    {
        Healthy,
        Degraded,
        Failing,
        NotConfigured,
        Neutral
    }
}
