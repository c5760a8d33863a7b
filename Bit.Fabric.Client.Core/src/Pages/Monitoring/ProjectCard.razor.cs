/*
 * Backs a Razor card that summarizes one monitored project: its host, icon or monogram, overall
 * state colour, icon and text, and a row of per-scan tones, values and titles. Each state property
 * checks ConnectionStatus first, so a Partial or Disconnected connection overrides whatever Health
 * says, and only otherwise does Health decide. RunScans asks the server to start scans, then marks
 * each listed scan as running locally so the card shows progress without reloading.
 */
using Bit.BlazorUI;
using Bit.Fabric.Shared.Features.Attachments;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectCard
{
    [AutoInject] private IProjectScansController scansController = default!;

    [Parameter, EditorRequired] public ProjectDto Project { get; set; } = default!;

    private async Task RunScans()
    {
        // The scans are flagged as running only after RunNow returns, so if the call throws,
        // neither the loop nor the snackbar runs.
        await scansController.RunNow(new() { ProjectId = Project.Id }, CurrentCancellationToken);

        foreach (var scan in Project.Scans)
        {
            scan.IsRunning = true;
        }

        SnackBarService.Success(Localizer[nameof(AppStrings.MonitoringScansStarted)]);
    }

    private string ScansHref => $"/projects/{Project.Id}?tab=scans";

    private string HistoryHref => $"/projects/{Project.Id}?tab=history";

    private static string ScanTone(ProjectScanSummaryDto scan)
    {
        // An unfinished scan has no outcome yet, so its tone comes from the local IsRunning flag
        // that RunScans sets; finished scans defer to ProjectScanWords.
        if (scan.FinishedAt is null)
        {
            return scan.IsRunning ? "tone-maintenance" : "tone-nodata";
        }

        return ProjectScanWords.Tone(scan.Outcome, scan.Verdict);
    }

    private string ScanValue(ProjectScanSummaryDto scan)
    {
        if (scan.FinishedAt is null)
        {
            return scan.IsRunning ? Localizer[nameof(AppStrings.MonitoringScanRunning)] : Localizer[nameof(AppStrings.MonitoringScanNotRun)];
        }

        // Falls back to a dash when ProjectScanWords has no value for this finished scan.
        return ProjectScanWords.Value(Localizer, scan, DateTimeOffset.UtcNow) ?? "—";
    }

    private string ScanTitle(ProjectScanSummaryDto scan)
    {
        var finding = scan.TopFinding;
        // With no top finding, the title falls back to the scan kind's name.
        if (finding is null)
        {
            return ProjectScanWords.KindName(Localizer, scan.Kind);
        }

        return ProjectScanWords.Title(Localizer, finding);
    }

    /// <summary>
    /// Authority keeps the host plus any non-default port. A relative or unparsable address is
    /// shown as typed, and a null address becomes empty.
    /// </summary>
    private string Host => Uri.TryCreate(Project.Address, UriKind.Absolute, out var uri) ? uri.Authority : Project.Address ?? "";

    private string? IconUrl => Project.IconId is { } id
        ? new Uri(AbsoluteServerAddress, $"api/v1/Attachment/GetAttachment/{id}/{AttachmentKind.Icon}").ToString()
        : null;

    /// <summary>
    /// Takes the first character of the trimmed name, uppercased, so " alpha" gives "A". A null or
    /// blank name gives "?".
    /// </summary>
    private string Monogram => string.IsNullOrWhiteSpace(Project.Name) ? "?" : Project.Name.Trim()[..1].ToUpperInvariant();

    private string Tone =>
        Project.ConnectionStatus switch
        {
            ProjectConnectionStatus.Partial => "tone-partial",
            ProjectConnectionStatus.Disconnected => "tone-nodata",
            _ => Project.Health switch
            {
                ProjectHealth.Down => "tone-down",
                ProjectHealth.Degraded => "tone-degraded",
                ProjectHealth.Healthy => "tone-ok",
                _ => "tone-nodata"
            }
        };

    private BitColor StateColor =>
        Project.ConnectionStatus switch
        {
            ProjectConnectionStatus.Partial => BitColor.SevereWarning,
            ProjectConnectionStatus.Disconnected => BitColor.SecondaryBackground,
            ProjectConnectionStatus.Unknown when Project.Health is ProjectHealth.Unknown => BitColor.Info,
            _ => Project.Health switch
            {
                ProjectHealth.Down => BitColor.Error,
                ProjectHealth.Degraded => BitColor.Warning,
                ProjectHealth.Healthy => BitColor.Success,
                _ => BitColor.SecondaryBackground
            }
        };

    private string StateIcon =>
        Project.ConnectionStatus is ProjectConnectionStatus.Partial or ProjectConnectionStatus.Disconnected
            ? "PlugDisconnected"
            : Project.Health switch
            {
                ProjectHealth.Healthy => "CompletedSolid",
                ProjectHealth.Degraded => "WarningSolid",
                ProjectHealth.Down => "StatusErrorFull",
                _ => "Clock"
            };

    private string StateText =>
        Project.ConnectionStatus switch
        {
            ProjectConnectionStatus.Partial => Localizer[nameof(AppStrings.MonitoringNeedsReconnecting)],
            ProjectConnectionStatus.Disconnected => Localizer[nameof(AppStrings.MonitoringDisconnected)],
            ProjectConnectionStatus.Unknown when Project.Health is ProjectHealth.Unknown => Localizer[nameof(AppStrings.MonitoringFirstChecksRunning)],
            _ => Project.Health switch
            {
                ProjectHealth.Healthy => Localizer[nameof(AppStrings.MonitoringEverythingWorks)],
                ProjectHealth.Degraded => Localizer[nameof(AppStrings.MonitoringSomeFeaturesDoNotWork)],
                ProjectHealth.Down => Localizer[nameof(AppStrings.MonitoringDown)],
                _ => Localizer[nameof(AppStrings.MonitoringNoData)]
            }
        };

    /// <summary>
    /// Truncates near the top instead of rounding: 99.9996 gives floor(99999.6)/1000 = 99.999,
    /// shown as "99.999%", and 99.996 gives "99.99%". Values below 99 use one rounded decimal, so
    /// 98.96 gives "99.0%".
    /// </summary>
    public static string FormatPercent(double value)
        => value switch
        {
            >= 100 => "100%",

            // Just before 100%, don't round up to the impossible 100.000%.
            >= 99.99 => $"{Math.Floor(value * 1000) / 1000:0.000}%",

            >= 99 => $"{Math.Floor(value * 100) / 100:0.00}%",

            _ => $"{value:0.0}%"
        };
}
