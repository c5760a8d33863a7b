/*
 * Turns one day tile's tone and minute counts into a style class and a localized sentence.
 * ToneClass and Label switch on the same tone, and any tone not listed falls back to the "ok"
 * class and the worked-all-day text. Only Down and Degraded add a duration to their message.
 */
using System.Globalization;
using Bit.Fabric.Shared.Features.Monitoring;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

/// <summary>
/// Display words for one tile in the project's day strip: the tone class
/// and the plain-words label.
/// </summary>
public static class ProjectDayWords
{
    public static string ToneClass(ProjectDayTone tone) => tone switch
    {
        ProjectDayTone.Down => "tone-down",
        ProjectDayTone.Degraded => "tone-degraded",
        ProjectDayTone.Maintenance => "tone-maintenance",
        ProjectDayTone.NoData => "tone-nodata",
        _ => "tone-ok"
    };

    public static string Label(IStringLocalizer localizer, string title, ProjectDayTone tone,
        DateOnly date, int downMinutes, int degradedMinutes)
    {
        // "d" is the short date pattern of the current UI culture, so the date follows the UI
        // language.
        var day = date.ToString("d", CultureInfo.CurrentUICulture);

        return tone switch
        {
            ProjectDayTone.NoData => localizer["MonitoringDayNotWatchedYet", title, day],
            ProjectDayTone.Down => localizer["MonitoringDayDown", title, day, Minutes(localizer, downMinutes)],
            ProjectDayTone.Degraded => localizer["MonitoringDayDegraded", title, day, Minutes(localizer, degradedMinutes)],
            ProjectDayTone.Maintenance => localizer["MonitoringDayMaintenance", title, day],
            _ => localizer["MonitoringDayWorkedAllDay", title, day]
        };
    }

    /// <summary>
    /// Raising the count to at least one means a Down day with 0 minutes reads as one minute rather
    /// than zero.
    /// </summary>
    private static string Minutes(IStringLocalizer localizer, int minutes)
        => MonitoringWords.Duration(localizer, TimeSpan.FromMinutes(Math.Max(1, minutes)));
}
