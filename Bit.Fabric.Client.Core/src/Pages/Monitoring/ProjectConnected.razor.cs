using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components;
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Identity;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectConnected : AppComponentBase
{
    private static readonly TimeSpan pollEvery = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan pollFor = TimeSpan.FromMinutes(3);

    [AutoInject] private NotificationPreferenceService notificationPreferenceService = default!;
    [AutoInject] private IProjectsController projectsController = default!;
    [AutoInject] private IPushNotificationService pushNotificationService = default!;
    [AutoInject] private IUserController userController = default!;

    [Parameter, EditorRequired] public Guid ProjectId { get; set; }

    private ProjectDetailsDto? details;

    /// <summary>Alerts switched on and push available on this device; or switched on while push is blocked here.</summary>
    private bool areAlertsOn;
    private bool isPushBlocked;

    /// <summary>The right way round for an arrow pointing ahead.</summary>
    private static string ForwardIcon
        => System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? "Back" : "Forward";

    /// <summary>
    /// The home page first, then each of the project's regions in a fixed order.
    /// A null state means still waiting on its answer.
    /// </summary>
    private (string Name, bool? Connected, string Reading)[] Locations
    {
        get
        {
            var project = details?.Project;
            // An empty array before the project loads keeps AllAnswered false and the list empty.
            if (project == null) return Array.Empty<(string, bool?, string)>();

            var checking = Localizer["MonitoringChecking"].Value;

            // The home page has no network reading; a null CheckedAt means it is still waiting.
            // Once checked it always counts as connected, showing milliseconds when known and
            // otherwise a plain "read" note.
            var first = details.CheckedAt == null
                ? (Localizer["MonitoringLocationGermany"].Value, (bool?)null, checking)
                : (Localizer["MonitoringLocationGermany"].Value,
                   (bool?)true,
                   details.HomePageMs is int homeMs ? Localizer["AppHomeMs", homeMs].Value
                                                    : Localizer["MonitoringReportRead"].Value);

            // Order follows NetworkLocations.All, not the project's own list, so rows keep a fixed
            // order between polls; codes the project lacks are skipped.
            var rest = NetworkLocations.All.Where(location => project.Locations.Contains(location.Code))
                                            .Select(location =>
                                            {
                                                var name = Localizer[location.NameKey].Value;
                                                var reading = details.NetworkReadings.FirstOrDefault(reading => reading.Location == location.Code);
                                                // No reading yet stays null (spinner); a reading
                                                // with no ResponseMs counts as answered but down, so
                                                // AllAnswered can become true with failures.
                                                if (reading == null) return (name, (bool?)null, checking);
                                                if (reading.ResponseMs is not int ms) return (name, (bool?)false, Localizer["MonitoringConnectedNoAnswer", reading.Colo ?? ""].Value);
                                                return (name, (bool?)true, Localizer["MonitoringConnectedReading", ms, reading.Colo ?? ""].Value);
                                            });

            return new[] { first }.Concat(rest).ToArray();
        }
    }

    /// <summary>True once every region has given its reading (the home page counts as one) or declined to.</summary>
    private bool AllAnswered => details?.Project != null && Locations.All(location => location.Connected != null);

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        details = await projectsController.GetProject(ProjectId, CurrentCancellationToken);
    }

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        // Started without awaiting so the alerts state below is read while polling runs; the loop
        // catches its own exceptions, so none escape unobserved.
        _ = PollUntilEveryLocationAnswered();
        await RefreshAlertsState();
    }

    /// <summary>
    /// The first checks answer in turn, so ask again every five seconds until every region
    /// has been answered, for at most three minutes.
    /// </summary>
    private async Task PollUntilEveryLocationAnswered()
    {
        try
        {
            var until = DateTimeOffset.UtcNow + pollFor;

            // Stops on whichever comes first: every location answered, or the three-minute limit,
            // about 36 five-second rounds. A location that never answers leaves its spinner
            // showing after polling ends.
            while (!AllAnswered && DateTimeOffset.UtcNow < until)
            {
                // Waiting before the first request is deliberate: the initial load already fetched
                // once, so the first repeat comes five seconds later.
                await Task.Delay(pollEvery, CurrentCancellationToken);

                details = await projectsController.GetProject(ProjectId, CurrentCancellationToken);
                // The loop runs outside a render cycle, so the refresh goes through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exp)
        {
            ExceptionHandler.Handle(exp, ExceptionDisplayKind.Default);
        }
    }

    /// <summary>The stored reading's outcome as a tone: up, down, or no reading yet.</summary>
    private static string PartTone(ProjectCheckDto check) => check.IsNotConfigured ? "tone-nodata"
        : check.Status switch
        {
            HealthCheckStatus.Failed => "tone-down",
            HealthCheckStatus.Degraded => "tone-degraded",
            _ => "tone-ok"
        };

    private string TabHref(string tab) => $"/projects/{ProjectId}?tab={tab}";

    /// <summary>
    /// Turning alerts on asks for this device's permission (not on Windows), registers the push subscription,
    /// and records the preference on the account.
    /// </summary>
    private async Task TurnOnAlerts()
    {
        // Windows skips the permission prompt; RefreshAlertsState likewise treats Windows as
        // always available.
        if (!AppPlatform.IsWindows)
        {
            await pushNotificationService.RequestPermission(CurrentCancellationToken);
        }
        // The local preference is set before subscribing, so if a later step throws it stays
        // enabled and RefreshAlertsState may then report push as blocked.
        await notificationPreferenceService.SetEnabled(true);
        await pushNotificationService.Subscribe(CurrentCancellationToken);
        await userController.SetNotificationEnabled(true, CurrentCancellationToken);
        await RefreshAlertsState();
    }

    /// <summary>Reasons out what alerts look like on this device: switched on and permitted, or blocked.</summary>
    private async Task RefreshAlertsState()
    {
        var isEnabled = await notificationPreferenceService.IsEnabled();
        var isAvailable = AppPlatform.IsWindows || await pushNotificationService.IsAvailable(CurrentCancellationToken);

        // Enabled with push unavailable shows the blocked warning; disabled shows neither, only
        // the turn-on button.
        areAlertsOn = isEnabled && isAvailable;
        isPushBlocked = isEnabled && !isAvailable;

        StateHasChanged();
    }
}
