/*
 * Draws a project's monitoring history as a zoomable resource timeline: one row per region for the
 * home page, a health-report row, a deploys-and-restarts row, and each configured check under its
 * group. Build lays out the rows, date range and options once at initialisation. The timeline then
 * calls Load for each window it needs, which fetches bucketed results from the projects controller
 * and turns them into coloured bars of a given height. Zoom changes reach OnViewChanged, which
 * picks a bucket size, waits for the zoom to settle and swaps in an empty config so the bars are
 * fetched again. wantedStep is what is asked for and shownStep is what the server last returned;
 * the two are compared to decide whether a reload is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Bit.BlazorUI;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectPerformance : AppComponentBase
{
    /// <summary>
    /// Used only by Load to fetch the bucketed results for the visible window.
    /// </summary>
    [AutoInject]
    private IProjectsController projectsController = default!;

    /// <summary>
    /// Supplies the id sent with every load and the creation time that bounds how far back the
    /// timeline reaches.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public ProjectDto Project { get; set; } = null!;

    /// <summary>
    /// Only checks that are configured get rows; Load also looks up bar titles here by key.
    /// </summary>
    [Parameter]
    public ProjectCheckDto[] Checks { get; set; } = [];

    /// <summary>
    /// Each region gets its own home-page row, with the id "$home|" followed by the region.
    /// </summary>
    [Parameter]
    public string[] Regions { get; set; } = [];

    /// <summary>
    /// Row id shared by Build, which creates the row, and Load, which puts the deploy and restart
    /// markers on it.
    /// </summary>
    private const string StartsRow = "starts";

    /// <summary>
    /// Filled by the component reference capture during rendering, so it is null before the first
    /// render; every zoom and scroll method checks for that.
    /// </summary>
    private BitResourceTimeline? timeline;

    /// <summary>
    /// Null until Build runs; OnViewChanged replaces it with a new instance instead of changing it.
    /// </summary>
    private BitResourceTimelineConfig? config;

    private BitResourceTimelineOptions options = new();

    /// <summary>
    /// Ids of all rows built; Load drops any returned series whose row id is not in this set.
    /// </summary>
    private HashSet<string> rows = [];

    /// <summary>
    /// Bucket size in minutes requested from the server, chosen by OnViewChanged from the current
    /// zoom.
    /// </summary>
    private int wantedStep = 15;

    /// <summary>Step in minutes currently on screen, set once a load has returned it.</summary>
    private int shownStep = 15;

    /// <summary>
    /// Holds the pending settle delay; each zoom change that alters the step cancels the previous
    /// delay so only the last one can trigger a reload.
    /// </summary>
    private CancellationTokenSource? reloadDelay;

    /// <summary>
    /// Marks which range button is drawn filled; it starts at 1 to match the one-day button and
    /// becomes null after zooming in or out.
    /// </summary>
    private double? shownDays = 1;

    /// <summary>Taller when the project has more rows to show, within fixed bounds.</summary>
    private int TimelineHeight => Math.Clamp(56 + rows.Count * 30, 260, 640);

    /// <summary>
    /// Build reads Project, Regions and Checks, so it runs after the base initialisation.
    /// </summary>
    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        Build();
    }

    /// <summary>
    /// Rows: one per region for the home page, then the health report, then deploys and
    /// restarts, then each configured check under its group, groups in their set order and
    /// checks by title.
    /// </summary>
    private void Build()
    {
        // Taken once so the row dates and the end date all come from the same instant.
        var now = DateTimeOffset.UtcNow;
        var resources = new List<BitResourceTimelineResource>(Regions.Select(region => new BitResourceTimelineResource
        {
            Id = $"$home|{region}",
            Name = Localizer["MonitoringHomePageRegion", MonitoringWords.Region(Localizer, region)],
        }));

        resources.Add(new() { Id = "$report", Name = Localizer["MonitoringHealthReport"] });
        resources.Add(new() { Id = StartsRow, Name = Localizer["MonitoringDeploysAndRestarts"] });

        // Unconfigured checks are left out; groups are sorted by their set order, with the group
        // key breaking ties.
        foreach (var group in Checks
            .Where(check => !check.IsNotConfigured)
            .GroupBy(ProjectChecks.GroupOf)
            .OrderBy(group => ProjectChecks.OrderOf(group.Key))
            .ThenBy(group => group.Key))
        {
            // The header row's id is what each check row uses as ParentId, which nests the checks
            // under it.
            resources.Add(new() { Id = $"group:{group.Key}", Name = Localizer[ProjectChecks.TitleOf(group.Key)] });

            // Checks in a group are sorted by title, ignoring case, in the current culture.
            foreach (var (check, name) in group
                .Select(check => (check, name: ProjectChecks.TitleOf(check)))
                .OrderBy(row => row.name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The check key is the row id, so it matches series.Key in Load directly.
                resources.Add(new() { Id = check.Key, Name = name, ParentId = $"group:{group.Key}" });
            }
        }

        // Duplicate ids collapse in the set, so the count behind TimelineHeight counts each id
        // once.
        rows = new HashSet<string>(resources.Select(resource => resource.Id));

        // The earlier of project creation and one day ago, cut down to midnight UTC; a project
        // created at 14:30 UTC ten days ago starts at 00:00 that day, while a project created
        // today starts at midnight of yesterday.
        var oldest = new DateTimeOffset(Min(Project.CreatedOn, now.AddDays(-1)).UtcDateTime.Date, TimeSpan.Zero);

        // The start is held to at most 395 days back and the end runs an hour past now;
        // allocations start empty so all bars come from Load.
        config = new()
        {
            Resources = resources,
            StartDate = Max(oldest, now.AddDays(-395)),
            EndDate = now.AddHours(1),
            Allocations = [],
        };


        // Tooltips show times in the user's zone, turned into an IANA id by IanaId, with UTC as
        // the fallback when no IANA id is found.
        options = new()
        {
            Renderer = BitResourceTimelineRendererType.Canvas,
            TimeZone = IanaId(TimeZoneService.CurrentTimeZone),
            Locale = CultureInfo.CurrentUICulture.Name,
            ResourceAxisWidth = 190,
            ResourceAxisMinWidth = 120,
            ResourceHeight = 30,
            BarHeight = 14,
            MinBarWidth = 2,
            MaxStackLanes = 1,
            StackOnLabelCollision = false,
            StackLabelClearance = false,
            NonWorkingDays = [],
            MaxPixelsPerHour = 2400,
            AutoScrollToNow = true,
            PreserveScrollOnReload = true,
            WindowBufferFactor = 0.5,
            ShowTooltips = true,
            TooltipDelayMs = 150,
        };
    }

    /// <summary>
    /// Loads the bars of the requested window at the wanted step, plus the deploys and
    /// restarts in it.
    /// </summary>
    private async Task<IReadOnlyList<BitResourceTimelineAllocation>> Load(BitResourceTimelineWindow window)
    {
        // The server may answer with a different step than the one asked for, so later steps use
        // performance.StepMinutes rather than wantedStep.
        var performance = await projectsController.GetPerformance(new()
        {
            ProjectId = Project.Id,
            From = window.Start,
            To = window.End,
            StepMinutes = wantedStep,
        }, CurrentCancellationToken);

        // Re-rendering here updates the StepText hint; for example, a returned step of 360 makes
        // it show 6 hours (360 / 60).
        if (shownStep != performance.StepMinutes)
        {
            shownStep = performance.StepMinutes;

            StateHasChanged();
        }

        var allocations = new List<BitResourceTimelineAllocation>();

        foreach (var series in performance.Series)
        {
            // Home-page series come once per region, so the region is added to build the same id
            // Build gave the row.
            var row = series.Key == "$home" ? $"{series.Key}|{series.Region}" : series.Key;

            if (rows.Contains(row))
            {
                // The titles repeat the row names; a check key that is not in Checks falls back to
                // the raw key.
                var title = series.Key switch
                {
                    "$home" => Localizer["MonitoringHomePageRegion", MonitoringWords.Region(Localizer, series.Region)].Value,
                    "$report" => Localizer["MonitoringHealthReport"].Value,
                    _ => Checks.FirstOrDefault(check => check.Key == series.Key) is { } found ? ProjectChecks.TitleOf(found) : series.Key,
                };

                allocations.AddRange(series.Points.Select(point => Bar(row, title, point, performance.StepMinutes)));
            }
        }

        // Each start is a one-minute bar; the id holds both the time and IsDeploy, so a deploy and
        // a restart at the same instant get distinct ids, and restarts are drawn at 45% strength.
        allocations.AddRange(performance.Starts.Select(start => new BitResourceTimelineAllocation
        {
            Id = $"start:{start.At.UtcTicks}:{start.IsDeploy}",
            ResourceId = StartsRow,
            StartTime = start.At,
            EndTime = start.At.AddMinutes(1),
            Color = start.IsDeploy ? "var(--bit-clr-sec)" : "color-mix(in srgb, var(--bit-clr-sec) 45%, transparent)",
            Height = 18,
            Tooltip = $"{(start.IsDeploy ? Localizer["MonitoringDeploy"] : Localizer["MonitoringRestart"])} · {Format(start.At, "g")}\n{start.ApplicationVersion}",
            Locked = true,
        }));

        return allocations;
    }

    /// <summary>
    /// A bar is coloured by the worst result in its bucket and is as tall as its average
    /// response time; a bucket without an answer is drawn at full height.
    /// </summary>
    private BitResourceTimelineAllocation Bar(string row, string title, ProjectPerformancePointDto point, int step)
    {
        string color;
        string state;

        // A failure outranks any slowness: a bucket with one failed and three degraded results is
        // drawn red.
        if (point.Failed > 0)
        {
            state = Localizer["MonitoringFailingOrNotAnsweringLower"];
            color = "--bit-clr-err";
        }
        else if (point.Degraded > 0)
        {
            state = Localizer["MonitoringSlowOrPartlyWorkingLower"];
            color = "--bit-clr-wrn";
        }
        else
        {
            state = Localizer["MonitoringWorksLower"];
            color = "--bit-clr-suc";
        }

        // With a 15-minute step, a bucket starting at 10:00 ends at 10:15 and the tooltip reads
        // the full start date and time, then "– 10:15".
        var end = point.Start.AddMinutes(step);
        var when = step == 1 ? Format(point.Start, "t") : $"{Format(point.Start, "g")} – {Format(end, "t")}";
        var tooltip = new List<string>
        {
            $"{title} · {when}",
        };

        // A wider bucket shows its average and slowest time, with the slowest falling back to the
        // average when missing, and its counts; a one-minute bucket holds one result, so it shows
        // that time and the state instead.
        if (step != 1)
        {
            tooltip.Add(point.AverageMs is { } averageMs
                ? Localizer["MonitoringBarAverageAndSlowest", averageMs, point.MaxMs ?? averageMs].Value
                : Localizer["MonitoringBarNoAnswer"].Value);

            tooltip.Add(point.Failed + point.Degraded > 0
                ? Localizer["MonitoringBarChecksFailedSlow", point.Count, point.Failed, point.Degraded]
                : Localizer["MonitoringBarChecksAllFine", point.Count]);
        }
        else
        {
            tooltip.Add(point.AverageMs is { } average
                ? Localizer["MonitoringBarMsState", average, state].Value
                : Localizer["MonitoringBarNoAnswerState", state].Value);
        }

        // The id joins row and bucket start, so it is unique per bucket within a row. Heights grow
        // with log10 of the time: 0 ms gives 4, 99 ms gives 14, 999 ms gives 19, and a missing
        // answer counted as 10000 ms gives the maximum of 24.
        return new()
        {
            Id = $"{row}|{point.Start.UtcTicks}",
            ResourceId = row,
            StartTime = point.Start,
            EndTime = end,
            Color = $"var({color})",
            Height = HeightOf(point.AverageMs ?? 10000),
            Tooltip = string.Join("\n", tooltip),
            Locked = true,
        };
    }

    /// <summary>
    /// Log-scaled, so slow answers stand out without fast ones vanishing.
    /// </summary>
    private static int HeightOf(int ms) => (int)Math.Round(4 + 20 * Math.Min(1, Math.Log10(1 + ms) / 4));

    /// <summary>
    /// The bucket size in minutes that suits a zoom level.
    /// </summary>
    private static int StepFor(double pixelsPerHour) => pixelsPerHour >= 180 ? 1 : pixelsPerHour >= 12 ? 15 : pixelsPerHour >= 3 ? 60 : 360;

    /// <summary>
    /// Once the view settles on a zoom that wants another step than the one shown, the bars
    /// are cleared so the timeline loads them again at that step.
    /// </summary>
    private async Task OnViewChanged(BitResourceTimelineView view)
    {
        // Thresholds in pixels per hour: at 200 the step is 1 minute, at 50 it is 15, at 5 it is
        // 60, and at 2 it is 360.
        var step = StepFor(view.PixelsPerHour);

        // Returning here leaves any pending delay running for the step already wanted.
        if (step == wantedStep)
        {
            return;
        }

        wantedStep = step;

        // A cancelled earlier call ends in the catch below without reloading.
        reloadDelay?.Cancel();
        reloadDelay = new();

        var cancellation = reloadDelay.Token;

        try
        {
            // Waits 300 ms so a burst of zoom steps triggers at most one reload.
            await Task.Delay(300, cancellation);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Checked after the wait because a load may already have returned the wanted step; zooming
        // from 15 to 60 and back to 15 before the wait ends leaves wantedStep equal to shownStep,
        // so nothing is cleared.
        if (wantedStep != shownStep && config is not null)
        {
            // Keeps the rows and dates while the allocations start empty.
            config = new()
            {
                Resources = config.Resources,
                StartDate = config.StartDate,
                EndDate = config.EndDate,
                Allocations = [],
            };

            StateHasChanged();
        }
    }

    /// <summary>
    /// Zooms to the chosen span and scrolls to now; the span stays marked until the zoom
    /// buttons change the view.
    /// </summary>
    private async Task Show(double days)
    {
        // Set before the null check, so the button is still marked when the timeline has not been
        // captured yet.
        shownDays = days;

        if (timeline is null)
        {
            return;
        }

        // Zooms first, then scrolls, so the scroll to now happens at the new scale.
        await timeline.ZoomToDaysAsync(days);
        await timeline.GoToTodayAsync();
    }

    private async Task ZoomIn()
    {
        // The view no longer matches a preset span, so no range button stays filled.
        shownDays = null;

        if (timeline is not null)
        {
            await timeline.ZoomInAsync();
        }
    }

    private async Task ZoomOut()
    {
        shownDays = null;

        if (timeline is not null)
        {
            await timeline.ZoomOutAsync();
        }
    }

    /// <summary>
    /// Leaves shownDays alone, since scrolling does not change the span shown.
    /// </summary>
    private async Task GoToNow()
    {
        if (timeline is not null)
        {
            await timeline.GoToTodayAsync();
        }
    }

    /// <summary>
    /// Days are matched against shownDays with exact equality; 0.25 days is the six-hour span.
    /// </summary>
    private IEnumerable<(double days, string label)> Ranges()
    {
        yield return (0.25, Localizer["Monitoring6Hours"]);
        yield return (1, Localizer["Monitoring1Day"]);
        yield return (3, Localizer["Monitoring3Days"]);
        yield return (14, Localizer["Monitoring2Weeks"]);
    }

    /// <summary>How much time one bar currently covers.</summary>
    private string StepText => shownStep switch
    {
        1 => Localizer["MonitoringBarIsOneMinute"],
        15 => Localizer["MonitoringBarIs15Minutes"],
        60 => Localizer["MonitoringBarIsAnHour"],
        _ => Localizer["MonitoringBarIsHours", shownStep / 60],
    };

    /// <summary>Formats a time in the app's time zone for the tooltips.</summary>
    private string Format(DateTimeOffset at, string format) => TimeZoneService.ToLocalTime(at).ToString(format, CultureInfo.CurrentUICulture);

    /// <summary>
    /// A Windows zone id is converted to its IANA id; one that cannot be converted falls
    /// back to UTC.
    /// </summary>
    private static string IanaId(TimeZoneInfo zone) => zone.HasIanaId
        ? zone.Id
        : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : "UTC";

    /// <summary>
    /// When the two times are equal, the second argument is returned.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    /// <summary>
    /// Cancelling the delay makes a pending OnViewChanged return instead of re-rendering after
    /// disposal.
    /// </summary>
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        reloadDelay?.Cancel();
        reloadDelay?.Dispose();

        await base.DisposeAsync(disposing);
    }

    /// <summary>
    /// The sequence numbers are fixed literals; the range-button loop reuses 27 to 32 for every
    /// button.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel");
        builder.AddAttribute(2, "aria-labelledby", "performance-title");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "panel-head");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "panel-text");

        builder.OpenComponent<BitText>(7);
        builder.AddComponentParameter(8, "Typography", (BitTypography?)BitTypography.Subtitle1);
        builder.AddComponentParameter(9, "Element", "h3");
        builder.AddComponentParameter(10, "Id", "performance-title");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, Localizer["MonitoringEveryPartEveryMinute"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<BitText>(13);
        builder.AddComponentParameter(14, "Typography", (BitTypography?)BitTypography.Caption1);
        builder.AddComponentParameter(15, "Foreground", (BitColorKind?)BitColorKind.Secondary);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, Localizer["MonitoringTimelineHelp"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<BitText>(18);
        builder.AddComponentParameter(19, "Typography", (BitTypography?)BitTypography.Caption1);
        builder.AddComponentParameter(20, "Foreground", (BitColorKind?)BitColorKind.Secondary);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, Localizer["MonitoringHomePagePastCache"].Value)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "zoom");
        builder.AddAttribute(25, "role", "group");
        builder.AddAttribute(26, "aria-label", Localizer["MonitoringHowMuchToShow"].Value);

        // Every preset span gets a button that calls Show with its days.
        foreach (var (days, label) in Ranges())
        {
            builder.OpenComponent<BitButton>(27);
            builder.AddComponentParameter(28, "Size", (BitSize?)BitSize.Small);
            // Only the button whose days equal shownDays is filled.
            builder.AddComponentParameter(29, "Variant", (BitVariant?)(shownDays == days ? BitVariant.Fill : BitVariant.Outline));
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(() => Show(days))));
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(content => content.AddContent(32, label)));
            builder.CloseComponent();
        }

        builder.OpenComponent<BitButton>(33);
        builder.AddComponentParameter(34, "Size", (BitSize?)BitSize.Small);
        builder.AddComponentParameter(35, "Variant", (BitVariant?)BitVariant.Text);
        builder.AddComponentParameter(36, "IconName", "ZoomOut");
        builder.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(ZoomOut)));
        builder.AddComponentParameter(38, "AriaLabel", Localizer["MonitoringZoomOut"].Value);
        builder.CloseComponent();

        builder.OpenComponent<BitButton>(39);
        builder.AddComponentParameter(40, "Size", (BitSize?)BitSize.Small);
        builder.AddComponentParameter(41, "Variant", (BitVariant?)BitVariant.Text);
        builder.AddComponentParameter(42, "IconName", "ZoomIn");
        builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(ZoomIn)));
        builder.AddComponentParameter(44, "AriaLabel", Localizer["MonitoringZoomIn"].Value);
        builder.CloseComponent();

        builder.OpenComponent<BitButton>(45);
        builder.AddComponentParameter(46, "Size", (BitSize?)BitSize.Small);
        builder.AddComponentParameter(47, "Variant", (BitVariant?)BitVariant.Text);
        builder.AddComponentParameter(48, "IconName", "EventDate");
        builder.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(GoToNow)));
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(content => content.AddContent(51, Localizer["AppHomeNow"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // The row count sets the height: 3 regions, the 2 fixed rows, 1 group and 4 checks make 10
        // rows, giving 56 + 300 = 356 px, while 2 rows give 116, which is raised to the 260 px
        // minimum.
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "timeline-box");
        builder.AddAttribute(54, "dir", "ltr");
        builder.AddAttribute(55, "style", $"height:{TimelineHeight}px");

        builder.OpenComponent<BitResourceTimeline>(56);
        builder.AddComponentParameter(57, "Config", config);
        builder.AddComponentParameter(58, "Options", options);
        // The timeline calls Load for each window it needs, so bars are fetched on demand rather
        // than all at once.
        builder.AddComponentParameter(59, "LoadAllocationsAsync", (Func<BitResourceTimelineWindow, Task<IReadOnlyList<BitResourceTimelineAllocation>>>)Load);
        builder.AddComponentParameter(60, "OnViewChanged", EventCallback.Factory.Create<BitResourceTimelineView>(this, WrapHandled<BitResourceTimelineView>(OnViewChanged)));
        builder.AddComponentParameter(61, "AriaLabel", Localizer["MonitoringTimelineAriaLabel"].Value);
        builder.AddComponentParameter(62, "Style", "height:100%");
        // Captures the instance that Show, ZoomIn, ZoomOut and GoToNow act on.
        builder.AddComponentReferenceCapture(63, value => timeline = (BitResourceTimeline)value);
        builder.CloseComponent();

        builder.CloseElement();

        // The swatches mirror the three bar colours from Bar and the two marker kinds from Load.
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "timeline-legend");

        builder.OpenElement(66, "span");
        builder.AddMarkupContent(67, "<span class=\"swatch tone-ok\" aria-hidden=\"true\"></span>");
        builder.AddContent(68, Localizer["MonitoringWorks"].Value);
        builder.CloseElement();

        builder.OpenElement(69, "span");
        builder.AddMarkupContent(70, "<span class=\"swatch tone-degraded\" aria-hidden=\"true\"></span>");
        builder.AddContent(71, Localizer["MonitoringSlowOrPartlyWorking"].Value);
        builder.CloseElement();

        builder.OpenElement(72, "span");
        builder.AddMarkupContent(73, "<span class=\"swatch tone-down\" aria-hidden=\"true\"></span>");
        builder.AddContent(74, Localizer["MonitoringFailingOrNotAnswering"].Value);
        builder.CloseElement();

        builder.OpenElement(75, "span");
        builder.AddMarkupContent(76, "<span class=\"swatch is-deploy\" aria-hidden=\"true\"></span>");
        builder.AddContent(77, Localizer["MonitoringDeploy"].Value);
        builder.CloseElement();

        builder.OpenElement(78, "span");
        builder.AddMarkupContent(79, "<span class=\"swatch is-restart\" aria-hidden=\"true\"></span>");
        builder.AddContent(80, Localizer["MonitoringRestart"].Value);
        builder.CloseElement();

        // Shows how much time one bar covers, based on the step the server last returned.
        builder.OpenElement(81, "span");
        builder.AddAttribute(82, "class", "hint");
        builder.AddContent(83, StepText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
