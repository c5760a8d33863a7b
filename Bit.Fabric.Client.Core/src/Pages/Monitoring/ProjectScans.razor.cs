/*
 * Backs a Blazor page that shows a project's monitoring scans: the latest and pending scan of each
 * kind, run history, settings and findings. Loading fetches scans and history, and if any scan is
 * pending it starts a poll loop that refreshes them in the background. Running, saving settings
 * and reporting a finding go through the injected scans controller and update the held DTOs in
 * place. Copy actions put a prompt built by ScanPrompts on the clipboard. The rest turns scores
 * and vital values into tone classes, verdicts and localized text for the markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using Bit.BlazorUI;
using Bit.Butil;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectScans : AppComponentBase
{
    /// <summary>
    /// The poll loop waits this long between reads and gives up after pollFor, even if scans are
    /// still pending.
    /// </summary>
    private static readonly TimeSpan pollEvery = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan pollFor = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A value at or below GoodUpTo is good, up to PoorOver needs improvement, and above that is
    /// poor; for example an LCP of 3000 ms falls between 2500 and 4000 and gets "tone-degraded".
    /// Format takes the component because the array is static and needs its Localizer.
    /// </summary>
    private static readonly Vital[] vitals =
    [
        new("LCP", "Largest Contentful Paint", NameKey: "MonitoringScanLcpName",
            Of: page => page.LargestContentfulPaintMs is { } ms ? ms : null,
            GoodUpTo: 2500, PoorOver: 4000, Format: (tab, ms) => tab.Seconds(ms)),
        new("CLS", "Cumulative Layout Shift", NameKey: "MonitoringScanClsName",
            Of: page => page.CumulativeLayoutShift, GoodUpTo: 0.1, PoorOver: 0.25,
            Format: (_, shift) => shift.ToString("0.00", CultureInfo.CurrentCulture)),
        new("TBT", "Total Blocking Time", NameKey: "MonitoringScanTbtName",
            Of: page => page.TotalBlockingTimeMs is { } ms ? ms : null,
            GoodUpTo: 200, PoorOver: 600, Format: (tab, ms) => tab.Localizer["AppHomeMs", Math.Round(ms).ToString("0", CultureInfo.CurrentCulture)].Value),
        new("FCP", "First Contentful Paint", NameKey: "MonitoringScanFcpName",
            Of: page => page.FirstContentfulPaintMs is { } ms ? ms : null,
            GoodUpTo: 1800, PoorOver: 3000, Format: (tab, ms) => tab.Seconds(ms)),
    ];

    /// <summary>
    /// Stored in copied by CopyFixEverything, while CopyPrompt stores a finding's id there instead.
    /// </summary>
    private const string FixEverythingKey = "$all";

    [AutoInject]
    private IProjectScansController scansController = default!;

    [AutoInject]
    private Clipboard clipboard = default!;

    [Parameter]
    [EditorRequired]
    public Guid ProjectId { get; set; }

    private ProjectScansDto? scans;
    private ProjectScanDto[]? history;
    private ProjectScanDto? openedRun;
    private ProjectScanKind? kindFilter;
    private string? copied;
    /// <summary>
    /// isPolling keeps a second poll loop from starting while one is running.
    /// </summary>
    private bool isStarting, isSavingSettings, isPolling;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        await Load();
    }

    private async Task Load()
    {
        scans = await scansController.GetScans(ProjectId, CurrentCancellationToken);
        history = await scansController.GetHistory(new() { ProjectId = ProjectId }, CurrentCancellationToken);

        // Not awaited, so initialization finishes without waiting for the loop, which re-renders
        // the page itself.
        if (scans.Pending.Any()) PollWhilePending();
    }

    private async Task RunNow()
    {
        isStarting = true;

        try
        {
            scans = await scansController.RunNow(new() { ProjectId = ProjectId }, CurrentCancellationToken);

            SnackBarService.Success(Localizer["MonitoringScansStarted"]);
        }
        finally
        {
            isStarting = false;
        }

        // Reached only if RunNow succeeded, because an exception skips this line.
        PollWhilePending();
    }

    // Re-read until the pending scans have come back. History is re-read whenever one of them finishes,
    // or it would keep showing it as running.
    private async Task PollWhilePending()
    {
        // A running loop reads the scans field on each pass, so it also follows scans started
        // after it began.
        if (isPolling) return;

        isPolling = true;

        try
        {
            var until = DateTimeOffset.UtcNow + pollFor;

            // A null scans makes the comparison false and ends the loop.
            while (scans?.Pending.Length > 0 && DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(pollEvery, CurrentCancellationToken);

                // If the pending count drops, say from 2 to 1, a scan has finished and history is
                // re-read.
                var before = scans.Pending.Length;

                scans = await scansController.GetScans(ProjectId, CurrentCancellationToken);

                if (scans.Pending.Length < before)
                {
                    history = await scansController.GetHistory(new() { ProjectId = ProjectId }, CurrentCancellationToken);
                }

                // The loop is not an event handler that Blazor re-renders after, so it asks for
                // the render itself.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // The page has gone away.
        }
        catch (Exception exp)
        {
            ExceptionHandler.Handle(exp);
        }
        finally
        {
            isPolling = false;
        }
    }

    private async Task SaveSettings(Action<ProjectScanSettingsDto> change)
    {
        if (scans is null) return;

        isSavingSettings = true;

        try
        {
            // The change is applied to the held settings before saving. If saving fails, the catch
            // re-reads the settings from the server to discard the change, then rethrows.
            change(scans.Settings);

            scans.Settings = await scansController.SaveSettings(scans.Settings, CurrentCancellationToken);

            SnackBarService.Success(Localizer["MonitoringSaved"]);
        }
        catch
        {
            scans.Settings = await scansController.GetSettings(ProjectId, CurrentCancellationToken);

            throw;
        }
        finally
        {
            isSavingSettings = false;
        }
    }

    private async Task ReportWrong(ProjectScanFindingDto finding)
    {
        await scansController.ReportWrong(new() { FindingId = finding.Id }, CurrentCancellationToken);

        // Set only after the server call returns, so the page shows the report without reloading.
        finding.IsReportedWrong = true;

        SnackBarService.Success(Localizer["MonitoringScanReportedWrong"]);
    }

    private async Task CopyPrompt(ProjectScanKind kind, ProjectScanFindingDto finding)
    {
        await clipboard.WriteText(ScanPrompts.For(scans?.Address, kind, finding));

        copied = finding.Id.ToString();

        SnackBarService.Success(Localizer["MonitoringScanPromptCopied"]);
    }

    private async Task CopyFixEverything()
    {
        await clipboard.WriteText(ScanPrompts.ForAll(scans?.Address, AllFindings()));

        copied = FixEverythingKey;

        SnackBarService.Success(Localizer["MonitoringScanPromptCopied"]);
    }

    private async Task ToggleRun(ProjectScanDto run)
    {
        // Clicking the run that is already open closes it. Clicking any other run fetches its full
        // scan.
        openedRun = openedRun?.Id == run.Id ? null : await scansController.GetScan(run.Id, CurrentCancellationToken);
    }

    private ProjectScanDto? LatestOf(ProjectScanKind kind) => scans?.Latest.FirstOrDefault(scan => scan.Kind == kind);

    private ProjectScanDto? PendingOf(ProjectScanKind kind) => scans?.Pending.FirstOrDefault(scan => scan.Kind == kind);

    /// <summary>
    /// Only findings of successful latest scans are used. They are ordered by severity, then by the
    /// kind's position in ScanFindings.AvailableKinds. A kind missing from that array gets -1 and
    /// sorts first.
    /// </summary>
    private IEnumerable<(ProjectScanKind Kind, ProjectScanFindingDto Finding)> AllFindings() => (scans?.Latest ?? [])
        .Where(scan => scan.Outcome == ProjectScanOutcome.Success)
        .SelectMany(scan => scan.Findings.Select(finding => (scan.Kind, finding)))
        .OrderBy(item => item.finding.Severity)
        .ThenBy(item => Array.IndexOf(ScanFindings.AvailableKinds, item.Kind));

    /// <summary>
    /// Severities with a zero count are dropped, so the markup shows only non-empty counts.
    /// </summary>
    private static IEnumerable<(ScanFindingSeverity Severity, int Count)> Counts(ProjectScanDto scan) => new[]
    {
        (ScanFindingSeverity.Urgent, scan.UrgentCount),
        (ScanFindingSeverity.Important, scan.ImportantCount),
        (ScanFindingSeverity.Improvement, scan.ImprovementCount),
    }.Where(item => item.Item2 > 0);

    private string ValueHelp(ProjectScanKind kind) => kind switch
    {
        ProjectScanKind.Speed => Localizer["MonitoringScanGradeHelp"],
        ProjectScanKind.Maintenance => Localizer["MonitoringScanDaysLeftHelp"],
        ProjectScanKind.Accessibility or ProjectScanKind.BestPractices => Localizer["MonitoringScanLowestScoreHelp"],
        _ => Localizer["MonitoringScanScoreHelp"],
    };

    /// <summary>
    /// For example, 2345 ms formats as "2.3" in the current culture.
    /// </summary>
    private string Seconds(double milliseconds) => Localizer["MonitoringDurationSeconds", (milliseconds / 1000).ToString("0.0", CultureInfo.CurrentCulture)].Value;

    /// <summary>
    /// Uses the same thresholds as VitalVerdict: null gives "tone-nodata", at or below GoodUpTo
    /// gives "tone-ok", up to PoorOver gives "tone-degraded", and anything higher gives
    /// "tone-down".
    /// </summary>
    private static string VitalTone(double? value, Vital vital) => value is null
        ? "tone-nodata"
        : value <= vital.GoodUpTo ? "tone-ok" : value <= vital.PoorOver ? "tone-degraded" : "tone-down";

    private string? VitalVerdict(double? value, Vital vital) => value is null
        ? null
        : value <= vital.GoodUpTo
            ? Localizer["MonitoringScanVitalGood"].Value
            : value <= vital.PoorOver ? Localizer["MonitoringScanVitalNeedsImprovement"].Value : Localizer["MonitoringScanVitalPoor"].Value;

    /// <summary>
    /// Bands: 90 or more is ok, 50 to 89 degraded, below 50 down, and no score means no data; for
    /// example, 72 gives "tone-degraded".
    /// </summary>
    private static string ScoreTone(int? score) => score switch
    {
        >= 90 => "tone-ok",
        >= 50 => "tone-degraded",
        not null => "tone-down",
        _ => "tone-nodata",
    };

    private string DeviceName(ProjectScanDevice device) => device == ProjectScanDevice.Phone
        ? Localizer["MonitoringScanPhone"] : Localizer["MonitoringScanComputer"];

    /// <summary>
    /// Rounds up, so 90 seconds left gives 2. It is null when no time is set or the time has
    /// passed.
    /// </summary>
    private int? RunAgainInMinutes => scans?.CanRunAgainAt is { } at && at > DateTimeOffset.UtcNow
        ? (int)Math.Ceiling((at - DateTimeOffset.UtcNow).TotalMinutes) : null;

    private string LocalTime(DateTimeOffset at, string format) =>
        TimeZoneService.ToLocalTime(at).ToString(format, CultureInfo.CurrentUICulture);

    /// <summary>
    /// Of returns null when a page has no value for the metric, and that null flows into the tone
    /// and verdict helpers.
    /// </summary>
    private sealed record Vital(string Abbreviation, string FullName, string NameKey, Func<ProjectScanPageDto, double?> Of, double GoodUpTo, double PoorOver, Func<ProjectScans, double, string> Format);
}
