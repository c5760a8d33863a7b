/*
 * Code-behind for a monitoring project's settings page. On init it loads the project's settings
 * and maintenance windows. Save, AddWindow and DeleteWindow send a request to the server and then
 * replace the local settings or windows array with the result. The busy flags stop the same action
 * from running twice at once. Parent components learn of renames and disconnects through the event
 * callbacks, while Remove leaves the page by navigating away.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared;
using Bit.Fabric.Shared.Resources;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectSettings : AppComponentBase
{
    private const string LocationsTab = "locations";
    /// <summary>
    /// The first part goes into the export URL and the fallback file name, and the second is the
    /// media type passed to the file saver.
    /// </summary>
    private static readonly (string Format, string MediaType) CsvFormat = ("csv", "text/csv");
    private static readonly (string Format, string MediaType) JsonFormat = ("json", "application/json");
    [AutoInject] private IProjectIncidentsController incidentsController = default!;
    [AutoInject] private IProjectsController projectsController = default!;
    [AutoInject] private HttpClient httpClient = default!;
    [AutoInject] private FileSaveService fileSaveService = default!;
    /// <summary>
    /// Stays null until OnInitAsync loads it, and Save returns without doing anything while it is
    /// null.
    /// </summary>
    private ProjectSettingsDto? settings;
    private bool isSaving;
    /// <summary>
    /// Starts empty, so a render before loading finishes shows no windows. After each add it is
    /// kept sorted by start time.
    /// </summary>
    private ProjectMaintenanceWindowDto[] windows = Array.Empty<ProjectMaintenanceWindowDto>();
    private bool isAddingWindow;
    private bool isConfirmingRemove;
    private bool isRemoving;
    private bool isConfirmingDisconnect;
    private bool isDisconnecting;
    private string? windowTitle;
    private BitDateRangePickerValue? windowRange;
    private bool windowRepeatsWeekly;

    [Parameter, EditorRequired] public ProjectDetailsDto Details { get; set; } = default!;
    [Parameter] public EventCallback<string> OnRenamed { get; set; }
    [Parameter] public EventCallback<ProjectDto> OnDisconnected { get; set; }
    [Parameter] public EventCallback<string> OnOpenTab { get; set; }

    private Guid ProjectId => Details.Project.Id;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();
        // Settings and windows are fetched one after the other, not in parallel.
        settings = await incidentsController.GetSettings(ProjectId, CurrentCancellationToken);
        windows = await incidentsController.GetMaintenanceWindows(ProjectId, CurrentCancellationToken);
    }

    private async Task Save()
    {
        if (isSaving || settings is null) return;
        isSaving = true;
        try
        {
            // The copy the server returns replaces the local one, so OnRenamed receives the saved
            // name.
            settings = await incidentsController.SaveSettings(settings, CurrentCancellationToken);
            await OnRenamed.InvokeAsync(settings.Name);
            SnackBarService.Success(Localizer[nameof(AppStrings.MonitoringSaved)]);
        }
        finally { isSaving = false; }
    }

    /// <summary>
    /// A weekly window must be shorter than 7 days. For example, Monday 22:00 to the next Monday
    /// 22:00 is exactly 7 days and is refused, while ending at 21:00 gives 6 days 23 hours and is
    /// allowed. A one-off window only needs its end to come after its start.
    /// </summary>
    private bool CanAddWindow =>
        !string.IsNullOrWhiteSpace(windowTitle) &&
        windowRange?.StartDate is { } start && windowRange.EndDate is { } end && end > start &&
        !(windowRepeatsWeekly && end - start >= TimeSpan.FromDays(7));

    private async Task AddWindow()
    {
        // Checking CanAddWindow again ensures that the title, start and end read below with
        // null-forgiving operators are present.
        if (isAddingWindow || !CanAddWindow) return;
        isAddingWindow = true;
        try
        {
            var window = await incidentsController.AddMaintenanceWindow(new()
            {
                ProjectId = ProjectId,
                Title = windowTitle!,
                StartsAt = windowRange!.StartDate!.Value,
                EndsAt = windowRange.EndDate!.Value,
                RepeatsWeekly = windowRepeatsWeekly,
            }, CurrentCancellationToken);
            // The new window is merged into the existing list and sorted, rather than reloading
            // the whole list from the server.
            windows = windows.Append(window).OrderBy(w => w.StartsAt).ToArray();
            // These inputs are cleared only when the add succeeds. If the call throws, they keep
            // their values so the user can retry.
            windowTitle = null;
            windowRange = null;
            windowRepeatsWeekly = false;
        }
        finally { isAddingWindow = false; }
    }

    private async Task DeleteWindow(ProjectMaintenanceWindowDto window)
    {
        await incidentsController.DeleteMaintenanceWindow(window.Id, window.Version, CurrentCancellationToken);
        // The row is removed locally only after the delete call returns, so a failed delete leaves
        // it in the list.
        windows = windows.Where(w => w.Id != window.Id).ToArray();
    }

    private async Task Disconnect()
    {
        if (isDisconnecting) return;
        isDisconnecting = true;
        try
        {
            var project = await projectsController.Disconnect(ProjectId, CurrentCancellationToken);
            isConfirmingDisconnect = false;
            // Settings are fetched again after disconnecting, so the page shows the server's state
            // after the change.
            settings = await incidentsController.GetSettings(ProjectId, CurrentCancellationToken);
            await OnDisconnected.InvokeAsync(project);
        }
        finally { isDisconnecting = false; }
    }

    private async Task Export((string Format, string MediaType) format)
    {
        using var response = await httpClient.GetAsync($"api/v1/Projects/ExportHistory/{ProjectId}/{format.Format}", CurrentCancellationToken);
        // The name is chosen in this order: the encoded filename* value, then the plain filename
        // with its quotes removed, then a fallback such as "history.csv".
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? $"history.{format.Format}";
        await fileSaveService.Save(fileName, format.MediaType, await response.Content.ReadAsByteArrayAsync(CurrentCancellationToken));
    }

    private string CheckedFrom(ProjectDto project)
    {
        // Germany is always listed first. The project's other locations follow in the order of
        // NetworkLocations.All, not in the order the project stores them.
        var locations = new List<string> { Localizer[nameof(AppStrings.MonitoringLocationGermany)] };
        locations.AddRange(NetworkLocations.All.Where(location => project.Locations.Contains(location.Code)).Select(location => Localizer[location.NameKey].Value));
        return MonitoringWords.Parts(Localizer, locations);
    }

    private async Task Remove()
    {
        if (isRemoving) return;
        isRemoving = true;
        try
        {
            await projectsController.Delete(ProjectId, CurrentCancellationToken);
            // Navigation happens only after the delete succeeds, because a thrown exception skips
            // it.
            NavigationManager.NavigateTo("/projects");
        }
        finally { isRemoving = false; }
    }

    private string WhenOf(ProjectMaintenanceWindowDto window)
    {
        // A window is shown in the viewer's time zone, like incident times.
        var start = TimeZoneService.ToLocalTime(window.StartsAt);
        // Both ends are converted separately, so each one gets the offset that applies on its own
        // date.
        var end = TimeZoneService.ToLocalTime(window.EndsAt);
        if (!window.RepeatsWeekly)
        {
            // The end's date is shown too when it is on another day: a window that ends
            // in the night runs into tomorrow, which a bare time range would hide.
            return $"{start.ToString("g", CultureInfo.CurrentUICulture)} – {end.ToString(start.Date == end.Date ? "t" : "g", CultureInfo.CurrentUICulture)}";
        }

        // The weekday of the start names the weekday the checks skip.
        return Localizer[nameof(AppStrings.MonitoringEveryWeekday), start.ToString("dddd", CultureInfo.CurrentUICulture), start.ToString("t", CultureInfo.CurrentUICulture), end.ToString("t", CultureInfo.CurrentUICulture)];
    }

    /// <summary>
    /// Uses the same time zone conversion and "g" format as one-off windows in WhenOf.
    /// </summary>
    private string LocalTime(DateTimeOffset at) => TimeZoneService.ToLocalTime(at).ToString("g", CultureInfo.CurrentUICulture);
}
