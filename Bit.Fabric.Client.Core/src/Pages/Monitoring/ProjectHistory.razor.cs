using System.Globalization;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectHistory
{
    /// <summary>
    /// Matches the "last 90 days" heading in the markup.
    /// </summary>
    private const int DayCount = 90;

    /// <summary>
    /// The row that speaks for the application as a whole.
    /// </summary>
    private const string AppRow = "$app";

    [AutoInject]
    private IProjectIncidentsController incidentsController = default!;

    [Parameter, EditorRequired]
    public ProjectDto Project { get; set; } = default!;

    private ProjectHistoryDay[] days = [];
    private ProjectHistoryDto? history;

    /// <summary>
    /// Each row (the application, then its parts by title), with `null` as its uptime while there is no day to base it on.
    /// </summary>
    private (string Key, string Title, ProjectHistoryDay[] Days, double? Uptime)[] rows = [];

    private DateOnly? selectedDay;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        days = ProjectHistoryDays.Last(DayCount, TimeZoneService.CurrentTimeZone, DateTimeOffset.UtcNow);

        // Asks from the first shown day's local start, so the oldest bar has the whole of its
        // data.
        history = await incidentsController.GetHistory(new ProjectHistoryRequestDto
        {
            ProjectId = Project.Id,
            From = days[0].Start,
            To = DateTimeOffset.UtcNow,
        }, CurrentCancellationToken);

        // Taken after the fetch, so days still open are measured up to the moment the data
        // arrived.
        var now = DateTimeOffset.UtcNow;

        var app = ProjectHistoryDays.OfApp(history, days, now);

        // The application row must stay first, because the day panel reads the selected day's
        // uptime from rows[0].
        rows =
        [
            new(AppRow, Project.Name ?? "", app, ProjectHistoryDays.UptimeOf(app)),
            .. history.Parts
            .OrderBy(part => part.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(part =>
            {
                var partDays = ProjectHistoryDays.OfPart(history, part, days, now);

                // A part without a title is shown by its key.
                return ((string)part.Key, part.Title ?? part.Key, partDays, ProjectHistoryDays.UptimeOf(partDays));
            }),
        ];
    }

    /// <summary>
    /// Choosing the selected day again clears the selection.
    /// </summary>
    private void Select(ProjectHistoryDay day) => selectedDay = selectedDay == day.Date ? null : day.Date;

    private ProjectHistoryDay? Selected => selectedDay is { } date ? days.FirstOrDefault(day => day.Date == date) : null;

    private static string ToneClass(ProjectDayTone tone) => ProjectDayWords.ToneClass(tone);

    /// <summary>
    /// A part's day without data that ends after the application started being watched is told as missing from the report rather than as not watched yet.
    /// </summary>
    private string DayLabel(string key, string title, ProjectHistoryDay day)
        => key != AppRow && day.Tone == ProjectDayTone.Unknown && history != null && day.End > history.WatchedSince
            ? Localizer["MonitoringDayNotInTheReport", title, day.Date.ToString("d", CultureInfo.CurrentUICulture)]
            : ProjectDayWords.Label(Localizer, title, day.Tone, day.Date, day.DownMinutes, day.DegradedMinutes);

    private string LocalTime(DateTimeOffset at, string format)
        => TimeZoneService.ToLocalTime(at).ToString(format, CultureInfo.CurrentUICulture);

    /// <summary>
    /// At 99.995 or above, two decimals would round to "100.00", so the whole number is shown
    /// instead; for example, 99.996 shows as "100%". A null uptime shows as a dash.
    /// </summary>
    private static string Percent(double? value)
        => value is not { } number ? "—" : number.ToString(number >= 99.995 ? "0" : "0.00", CultureInfo.CurrentUICulture) + "%";
}
