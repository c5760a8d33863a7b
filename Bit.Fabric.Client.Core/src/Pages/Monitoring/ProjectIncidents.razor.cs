/*
 * Loads a project's incidents once at initialization and keeps them in a local array.
 * Acknowledging an incident or posting an update sends a request and swaps the returned incident
 * into that array by id. A single isSaving flag is shared by both actions, so only one request
 * runs at a time. The remaining helpers turn an incident's end state, impact, phase and alert
 * channel into CSS tones, colors, icons and localized text.
 */
using System.Diagnostics.CodeAnalysis;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectIncidents : AppComponentBase
{
    /// <summary>
    /// Draft update reused across renders; PostUpdate stamps the target incident onto it and swaps
    /// in a fresh instance only after a successful call, so a failed post keeps the user's text.
    /// </summary>
    private ProjectIncidentUpdateRequestDto update = new();

    [AutoInject] private IProjectIncidentsController incidentsController = default!;
    [AutoInject] private Clipboard clipboard = default!;

    private ProjectIncidentDto[]? incidents;
    private Guid? openId;
    private Guid? copiedId;
    private bool isSaving;

    [Parameter, EditorRequired] public Guid ProjectId { get; set; }

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        incidents = await incidentsController.GetIncidents(ProjectId, CurrentCancellationToken);

        // Opens the first incident by default; an empty list leaves openId null so nothing is
        // expanded.
        openId = incidents.FirstOrDefault()?.Id;
    }

    private async Task Acknowledge(ProjectIncidentDto incident)
    {
        // A second click while either action is awaiting is dropped rather than queued.
        if (isSaving)
            return;

        isSaving = true;

        try
        {
            Replace(await incidentsController.Acknowledge(incident.Id, CurrentCancellationToken));
        }
        finally
        {
            isSaving = false;
        }
    }

    private async Task PostUpdate(ProjectIncidentDto incident)
    {
        if (isSaving)
            return;

        isSaving = true;

        try
        {
            update.IncidentId = incident.Id;
            // Id and version are taken from the incident the user acted on at send time, not when
            // the draft was started.
            update.Version = incident.Version;

            Replace(await incidentsController.PostUpdate(update, CurrentCancellationToken));

            // Skipped when the call throws; the finally block still clears isSaving so the user
            // can retry.
            update = new ProjectIncidentUpdateRequestDto();
        }
        finally
        {
            isSaving = false;
        }
    }

    private void Replace(ProjectIncidentDto changed)
    {
        // Keeps the original order and builds a new array; an id not in the list leaves the
        // contents unchanged.
        incidents = incidents.Select(incident => incident.Id == changed.Id ? changed : incident).ToArray();
    }

    private async Task Copy(Guid id, string text)
    {
        await clipboard.WriteText(text);

        // Set only after the clipboard write completes, and never cleared here, so it marks the
        // most recently copied item.
        copiedId = id;
    }

    /// <summary>
    /// An ended incident is always "tone-ok" whatever its impact; an open one is "tone-down" only
    /// for Down impact and "tone-degraded" otherwise.
    /// </summary>
    private static string ToneOf(ProjectIncidentDto incident)
        => incident.EndedAt is not null ? "tone-ok"
            : incident.Impact == ProjectHealth.Down ? "tone-down"
            : "tone-degraded";

    /// <summary>
    /// Any phase not listed, including unexpected values, falls back to the investigating text; the
    /// color and icon maps below use the same fallback.
    /// </summary>
    private string PhaseText(ProjectIncidentPhase phase) => phase switch
    {
        ProjectIncidentPhase.Identified => Localizer[nameof(AppStrings.MonitoringIdentified)],
        ProjectIncidentPhase.Monitoring => Localizer[nameof(AppStrings.MonitoringMonitoringAFix)],
        ProjectIncidentPhase.Resolved => Localizer[nameof(AppStrings.MonitoringResolved)],
        _ => Localizer[nameof(AppStrings.MonitoringInvestigating)],
    };

    private static BitColor PhaseColor(ProjectIncidentPhase phase) => phase switch
    {
        ProjectIncidentPhase.Resolved => BitColor.Success,
        ProjectIncidentPhase.Monitoring => BitColor.Info,
        ProjectIncidentPhase.Identified => BitColor.Warning,
        _ => BitColor.Error,
    };

    private static string PhaseIcon(ProjectIncidentPhase phase) => phase switch
    {
        ProjectIncidentPhase.Resolved => FabricIcon.CompletedSolid,
        ProjectIncidentPhase.Monitoring => FabricIcon.View,
        ProjectIncidentPhase.Identified => FabricIcon.Search,
        _ => FabricIcon.WarningSolid,
    };

    private static string ChannelIcon(ProjectAlertChannel channel) => channel switch
    {
        ProjectAlertChannel.Push => FabricIcon.Ringer,
        ProjectAlertChannel.Email => FabricIcon.Mail,
        ProjectAlertChannel.Sms => FabricIcon.CellPhone,
        _ => FabricIcon.PlugConnected,
    };

    private string ChannelText(ProjectAlertChannel channel) => channel switch
    {
        ProjectAlertChannel.Push => Localizer[nameof(AppStrings.MonitoringPush)],
        ProjectAlertChannel.Email => Localizer[nameof(AppStrings.Email)],
        ProjectAlertChannel.Sms => Localizer[nameof(AppStrings.MonitoringSms)],
        _ => Localizer[nameof(AppStrings.MonitoringWebhook)],
    };

    /// <summary>
    /// Converts to the user's time zone first, then formats with the UI culture so month and day
    /// names follow the chosen language.
    /// </summary>
    private string LocalTime(DateTimeOffset at, string format)
        => TimeZoneService.ToLocalTime(at).ToString(format, System.Globalization.CultureInfo.CurrentUICulture);

    private string Duration(TimeSpan duration) => MonitoringWords.Duration(Localizer, duration);

    private string ProblemText(ProjectAlertDto alert) => ProjectAlerts.ProblemText(Localizer, alert);
}
