/*
 * Loads one public status snapshot by slug and the viewer's UI culture, then builds each
 * component's 90-day strip and uptime, plus one combined strip for the whole site. All of this is
 * done once, in OnInitAsync, so rendering only reads prepared arrays. An unknown slug sets
 * notFound and stops early, which leaves status null and both arrays empty. The other members turn
 * health states, day tones and incident phases into localized text, CSS tone classes and icon
 * names, and build absolute URLs from AbsoluteServerAddress. Members that use status! are only
 * valid after a load that succeeded.
 */
using System.Globalization;
using Bit.BlazorUI;
using Bit.Fabric.Shared.Features.Attachments;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Bit.Fabric.Shared.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.Status;

/// <summary>
/// The public status page. Anonymous: reachable by anyone, with or without a culture in the URL.
/// It is rendered on the server, outside interactive routing.
/// </summary>
[Route("/status/{Slug}")]
[Route("{culture?}/status/{Slug}")]
[AllowAnonymous]
[ExcludeFromInteractiveRouting]
public partial class StatusPublicPage : AppPageBase
{
    [AutoInject] private IPublicStatusController publicStatusController = default!;

    /// <summary>The status page's address.</summary>
    [Parameter] public string? Slug { get; set; }

    /// <summary>
    /// Stays null when the slug is unknown. The markup has to check notFound before it touches any
    /// member that uses status!.
    /// </summary>
    private PublicStatusDto? status;
    private bool notFound;

    // Each part is worked out once, when the page loads.
    private (Guid Id, string Name, StatusDays.Day[] Days, double? Uptime)[] rows = [];
    /// <summary>
    /// One strip for the whole site. It is built from the stretches of every component together,
    /// not from the rows.
    /// </summary>
    private StatusDays.Day[] appDays = [];

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        try
        {
            // The culture name is sent with the request, so the snapshot comes back in the
            // viewer's language. Only the not-found exception is caught; any other failure leaves
            // this method.
            status = await publicStatusController.Get(Slug!, CultureInfo.CurrentUICulture.Name, CurrentCancellationToken);
        }
        catch (ResourceNotFoundException) // the page address is not in use
        {
            notFound = true;

            // Returning here skips the strip building below, so rows and appDays keep their empty
            // defaults.
            return;
        }

        // Day boundaries for the strips are taken in the viewer's time zone, so the same stretch
        // can fall on different dates for different viewers.
        var zone = TimeZoneService.CurrentTimeZone;

        rows = status.Components
            .Select(component =>
            {
                // Each strip covers 90 days and is cut by the page's maintenance windows and its
                // watched-since start.
                var days = StatusDays.Of(component.Stretches, status.Maintenance, status.WatchedSince, zone, 90);

                // A null component name becomes an empty string. Uptime is worked out from the
                // same days the strip shows, so the two always agree.
                return (component.Id, component.Name ?? "", days, StatusDays.UptimeOf(days));
            })
            .ToArray();

        appDays = StatusDays.Of(status.Components.SelectMany(c => c.Stretches).ToArray(),
            status.Maintenance, status.WatchedSince, zone, 90);
    }

    /// <summary>
    /// Maintenance only shows when the state falls through to the default branch. A site that is
    /// Down, Degraded or NoData shows that state even during maintenance.
    /// </summary>
    private string Banner => status!.State switch
    {
        ProjectHealth.Down => Localizer["MonitoringSomePartsAreDown"],
        ProjectHealth.Degraded => Localizer["MonitoringSomePartsAreNotWorkingProperly"],
        ProjectHealth.NoData => Localizer["MonitoringWeCannotCheckRightNow"],
        _ => status!.InMaintenance ? Localizer["MonitoringUnderMaintenance"] : Localizer["MonitoringAllSystemsOperational"],
    };

    private string BannerTone => status!.State switch
    {
        ProjectHealth.Down => "tone-down",
        ProjectHealth.Degraded => "tone-degraded",
        ProjectHealth.NoData => "tone-nodata",
        _ => status!.InMaintenance ? "tone-maintenance" : "tone-ok",
    };

    private string BannerIcon => status!.State switch
    {
        ProjectHealth.Down => "StatusErrorFull",
        ProjectHealth.Degraded => "WarningSolid",
        ProjectHealth.NoData => "Unknown",
        _ => status!.InMaintenance ? "ConstructionCone" : "CompletedSolid",
    };

    private string StateText(ProjectHealth state) => state switch
    {
        ProjectHealth.Down => Localizer["MonitoringOutage"],
        ProjectHealth.Degraded => Localizer["MonitoringDegraded"],
        ProjectHealth.NoData => Localizer["MonitoringNoData"],
        _ => Localizer["MonitoringOperational"],
    };

    private static string StateTone(ProjectHealth state) => state switch
    {
        ProjectHealth.Down => "tone-down",
        ProjectHealth.Degraded => "tone-degraded",
        ProjectHealth.NoData => "tone-nodata",
        _ => "tone-ok",
    };

    private static string DayTone(StatusDays.Tone tone) => tone switch
    {
        StatusDays.Tone.Down => "tone-down",
        StatusDays.Tone.Degraded => "tone-degraded",
        StatusDays.Tone.Maintenance => "tone-maintenance",
        StatusDays.Tone.NoData => "tone-nodata",
        _ => "tone-ok",
    };

    /// <summary>
    /// Math.Max(1, ...) turns an outage or slowdown shorter than a minute into "1 minute" instead
    /// of "0".
    /// </summary>
    private string DayLabel(string name, StatusDays.Day day) => day.Tone switch
    {
        StatusDays.Tone.NoData => Localizer["MonitoringDayNoData", name, DateText(day.Date)],
        StatusDays.Tone.Down => Localizer["MonitoringDayOutageMinutes", name, DateText(day.Date), Math.Max(1, day.DownMinutes)],
        StatusDays.Tone.Degraded => Localizer["MonitoringDayDegradedMinutes", name, DateText(day.Date), Math.Max(1, day.DegradedMinutes)],
        StatusDays.Tone.Maintenance => Localizer["MonitoringDayMaintenance", name, DateText(day.Date)],
        _ => Localizer["MonitoringDayNoIncidents", name, DateText(day.Date)],
    };

    private string PhaseText(ProjectIncidentPhase phase) => phase switch
    {
        ProjectIncidentPhase.Identified => Localizer["MonitoringIdentified"],
        ProjectIncidentPhase.Monitoring => Localizer["MonitoringMonitoringAFix"],
        ProjectIncidentPhase.Resolved => Localizer["MonitoringResolved"],
        _ => Localizer["MonitoringInvestigating"],
    };

    /// <summary>
    /// Ids with no matching component in the snapshot are dropped, so no blank names appear between
    /// separators.
    /// </summary>
    private string ComponentNames(PublicIncidentDto incident)
        => string.Join(Localizer["MonitoringPartsSeparator"],
            incident.ComponentIds.Select(id => status!.Components.FirstOrDefault(c => c.Id == id)?.Name).Where(name => name != null));

    /// <summary>
    /// Today and the six days before it, newest first, then any older day that has incidents,
    /// each with the incidents that started on it.
    /// </summary>
    private IEnumerable<(DateOnly Date, PublicIncidentDto[] Incidents)> PastDays()
    {
        var zone = TimeZoneService.CurrentTimeZone;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);

        // Incidents are grouped by the day they started, in the viewer's zone. Looking up a day
        // with no incidents in an ILookup gives an empty group, so the seven recent days always
        // appear.
        var byDay = status!.History.ToLookup(incident => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(incident.StartedAt, zone).DateTime));

        // Example: if today is the 10th, the 10th down to the 4th come first, then any day before
        // the 4th that has incidents, newest first.
        return Enumerable.Range(0, 7).Select(index => today.AddDays(-index))
            .Concat(byDay.Where(group => group.Key < today.AddDays(-6)).Select(group => group.Key).OrderByDescending(day => day))
            .Select(day => (day, byDay[day].ToArray()));
    }

    /// <summary>Shows a point in time for whoever is looking at the page.</summary>
    private string LocalTime(DateTimeOffset at, string format) => TimeZoneService.ToLocalTime(at).ToString(format, CultureInfo.CurrentUICulture);

    private string Duration(PublicIncidentDto incident)
    {
        // An incident that is still open is measured up to now.
        var length = (incident.EndedAt ?? DateTimeOffset.UtcNow) - incident.StartedAt;

        // Example: 30 seconds gives 1 minute, 45 minutes gives 45, and 2h05m gives 2 hours and 5
        // minutes.
        return length.TotalHours < 1
            ? Localizer["MonitoringDurationMinutes", Math.Max(1, (int)length.TotalMinutes)]
            : Localizer["MonitoringDurationHoursMinutes", (int)length.TotalHours, length.Minutes];
    }

    private static string DateText(DateOnly date) => date.ToString("d", CultureInfo.CurrentUICulture);

    private static string Percent(double? value)
        => value is not { } number ? "—" : number.ToString(number >= 99.995 ? "0" : "0.00", CultureInfo.CurrentUICulture) + "%";

    /// <summary>The site's own icon, if it has one. The monogram stands in when there is none or it fails to load.</summary>
    private string? IconUrl
        => status?.IconId is not { } id ? null : new Uri(AbsoluteServerAddress, $"api/v1/Attachment/GetAttachment/{id}/{AttachmentKind.MonitoringStatus}").ToString();

    /// <summary>
    /// Takes the first letters of the first two words: "Acme Cloud Status" gives "AC". A null name
    /// gives "?", and a name of only spaces gives an empty string.
    /// </summary>
    private string Monogram => string.Concat((status?.Name ?? "?").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(word => char.ToUpperInvariant(word[0])));

    /// <summary>
    /// Keeps the same slug, so switching language stays on the same status page.
    /// </summary>
    private string LanguageUrl(string culture) => $"/{culture}/status/{Slug}";

    /// <summary>
    /// kind becomes a path segment of the public status API. The current culture is passed so the
    /// feed is in the same language as the page.
    /// </summary>
    private string Feed(string kind) => new Uri(AbsoluteServerAddress, $"api/v1/PublicStatus/{kind}/{Slug}?language={CultureInfo.CurrentUICulture.Name}").ToString();

    private string FollowApi => new Uri(AbsoluteServerAddress, "api/v1/PublicStatus/").ToString();
}
