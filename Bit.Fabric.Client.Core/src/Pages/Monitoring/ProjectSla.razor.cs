/*
 * Backs a project's SLA page: it loads the project's SLA settings and a monthly report, saves
 * setting changes, lets credit tiers be edited as a separate list, exports the shown month, and
 * formats figures for display. The settings, report and credits fields are shared by every
 * handler. OnInitAsync fills settings and report first. Save, SaveSettings and Export then reuse
 * the report's year and month, and the display helpers read settings and report unchecked. Every
 * successful save refetches the same month's report, so figures follow the new settings.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using static Bit.Fabric.Shared.Resources.AppStrings;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectSla : AppComponentBase
{
    private const string AppRow = "$app";

    /// <summary>
    /// Preset targets for Choices; the current value is merged in there.
    /// </summary>
    private static readonly double[] targets = [99.0, 99.5, 99.9, 99.95, 99.99];
    /// <summary>
    /// Fractions from 0 to 1; Choices with weight set shows 0.25 as 25%.
    /// </summary>
    private static readonly double[] partialWeights = [0, 0.1, 0.25, 0.30, 0.50, 1];
    private static readonly double[] degradedWeights = [0, 0.10, 0.25, 0.50];
    /// <summary>
    /// Default credit tiers, offered by EditCredits when the saved settings have none.
    /// </summary>
    private static readonly (double belowPercent, double creditPercent)[] commonCredits = [(99.9, 10), (99.0, 25), (95.0, 50)];

    [AutoInject] private IProjectSlaController slaController = default!;
    [AutoInject] private HttpClient httpClient = default!;
    [AutoInject] private FileSaveService fileSaveService = default!;

    [Parameter, EditorRequired] public Guid ProjectId { get; set; }

    private ProjectSlaSettingsDto? settings;
    private ProjectSlaReportDto? report;
    private List<ProjectSlaCreditDto>? credits;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        settings = await slaController.GetSettings(ProjectId, CurrentCancellationToken);
        report = await slaController.GetReport(new ProjectSlaRequestDto { ProjectId = ProjectId }, CurrentCancellationToken);
    }

    private async Task Open(int year, int month)
    {
        report = await slaController.GetReport(new ProjectSlaRequestDto { ProjectId = ProjectId, Year = year, Month = month },
            CurrentCancellationToken);
    }

    /// <summary>
    /// The change mutates settings in place before saving; nothing runs until both settings and
    /// report are loaded, since SaveSettings refetches the report's month.
    /// </summary>
    private async Task Save(Action<ProjectSlaSettingsDto> change)
    {
        if (settings is null || report is null) return;

        change(settings);
        await SaveSettings();
    }

    private async Task SaveSettings()
    {
        try
        {
            // The server's returned settings replace the local object.
            settings = await slaController.SaveSettings(settings!, CurrentCancellationToken);
        }
        catch
        {
            //? The change was made to settings in place, so reload what the server holds when the save fails
            settings = await slaController.GetSettings(ProjectId, CurrentCancellationToken);
            // The failure still reaches the caller, and the report is not refetched.
            throw;
        }
        report = await slaController.GetReport(new ProjectSlaRequestDto
        {
            ProjectId = ProjectId,
            Year = report!.Year,
            Month = report.Month
        }, CurrentCancellationToken);
    }

    private void EditCredits()
    {
        //? Edit copies, so cancelling leaves the saved tiers untouched
        credits = settings!.Credits.Length != 0
            ? [.. settings.Credits.Select(credit => new ProjectSlaCreditDto { BelowPercent = credit.BelowPercent, CreditPercent = credit.CreditPercent })]
            : [.. commonCredits.Select(credit => new ProjectSlaCreditDto { BelowPercent = credit.belowPercent, CreditPercent = credit.creditPercent })];
    }

    private void AddCredit()
    {
        //? A new tier starts one step deeper into the outage than the deepest one so far
        var deepest = credits!.Count == 0 ? 100 : credits.Min(credit => credit.BelowPercent);
        // Example: tiers 99.9, 99 and 95 give 95, so the new tier is below 90 with 100% credit; an
        // empty list gives 95, and Math.Max keeps the threshold at least 1.
        credits!.Add(new ProjectSlaCreditDto
        {
            BelowPercent = Math.Max(1, Math.Floor(deepest) - 5),
            CreditPercent = 100
        });
    }

    private async Task SaveCredits()
    {
        if (settings is null || credits is null) return;

        // If SaveSettings throws, the edit list stays and no success message shows.
        settings.Credits = [.. credits];
        await SaveSettings();
        credits = null;

        SnackBarService.Success(Localizer[nameof(MonitoringSaved)]);
    }

    private Task ExportPdf() => Export("api/v1/ProjectSla/ExportPdf", "application/pdf", "pdf");
    private Task ExportCsv() => Export("api/v1/ProjectSla/ExportCsv", "text/csv", "csv");

    private async Task Export(string uri, string contentType, string extension)
    {
        using var response = await httpClient.GetAsync(
            $"{uri}/{ProjectId}/{report!.Year}/{report.Month}", CurrentCancellationToken);

        // FileNameStar is preferred, then the quoted FileName trimmed; otherwise a name is built
        // from the zero-padded year and month.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? $"sla-{report.Year:D4}-{report.Month:D2}.{extension}";

        await fileSaveService.Save(fileName, contentType,
            await response.Content.ReadAsByteArrayAsync(CurrentCancellationToken));
    }

    /// <summary>
    /// The current value is appended, duplicates removed and the list sorted ascending, so a
    /// current 99.8 sits between 99.5 and 99.9.
    /// </summary>
    private BitDropdownItem<double>[] Choices(double[] values, double current, bool weight = false)
        => [.. values.Append(current).Distinct().Order().Select(value => new BitDropdownItem<double>
        {
            //? The current value is always offered, so a setting outside the presets still shows
            Text = weight ? $"{Number(value * 100)}%" : Percent(value),
            Value = value
        })];

    /// <summary>
    /// Example: 10.8 minutes left of a 43.2 budget gives 25; an overrun clamps to 0, and a zero
    /// budget gives 0 without dividing.
    /// </summary>
    private double BudgetLeftPercent => report is not null && report.BudgetMinutes > 0
        ? Math.Clamp(100 * report.LeftMinutes / report.BudgetMinutes, 0, 100)
        : 0;

    private string Height(double value)
    {
        var target = settings!.TargetPercent;
        var columns = report!.Months.Where(month => month.Availability is not null).Select(month => month.Availability!.Value).DefaultIfEmpty(target).Min();
        // The chart floor is the lower of target minus twice the error budget and the worst month.
        // Example: target 99.9 gives 99.7, a worst month of 99.5 wins, and the floor is 99.49.
        var floor = Math.Min(target - ((100 - target) * 2), columns) - 0.01;

        // With floor 99.49, a value of 99.9 gives 80.4; bars never drop below 2.
        return Math.Clamp(100 * (value - floor) / (100 - floor), 2, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    //? Floor, not round, so an availability just short of 100% never reads as 100%
    private static string Percent(double? value) => value is null ? "—"
        : $"{(Math.Floor(value.Value * 1000) / 1000).ToString("0.0##", System.Globalization.CultureInfo.CurrentUICulture)}%";

    /// <summary>
    /// At most two decimals, in the UI culture.
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", System.Globalization.CultureInfo.CurrentUICulture);

    private string Minutes(double minutes)
    {
        // Rounded to whole minutes; leftover minutes are dropped above a day. Example: 125 gives 2
        // h 5 min, 1450 gives 1 day, and 1500 gives 1 day 1 hour.
        var whole = (int)Math.Round(minutes);

        return (whole < 60 ? Localizer[nameof(MonitoringDurationMinutes), whole]
             : whole < 1440 ? Localizer[nameof(MonitoringDurationHoursMinutes), whole / 60, whole % 60]
             : whole % 1440 < 60 ? Localizer[nameof(MonitoringDurationDays), whole / 1440]
             : Localizer[nameof(MonitoringDurationDaysHours), whole / 1440, (whole % 1440) / 60]).Value;
    }

    /// <summary>
    /// Shown in the user's time zone with the culture's short date and time pattern.
    /// </summary>
    private string LocalTime(DateTimeOffset at) => TimeZoneService.ToLocalTime(at).ToString("g", System.Globalization.CultureInfo.CurrentUICulture);
}
