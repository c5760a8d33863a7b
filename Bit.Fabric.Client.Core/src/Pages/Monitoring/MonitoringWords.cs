using System.Globalization;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

/// <summary>
/// The words the monitoring pages share: durations, lists of parts and region names.
/// </summary>
public static class MonitoringWords
{
    /// <summary>
    /// The two largest units that matter: "2 days 3 hours", "1 hour 5 minutes", "4 minutes", "30 seconds".
    /// </summary>
    public static string Duration(IStringLocalizer localizer, TimeSpan duration) => duration switch
    {
        { TotalDays: >= 1 } when duration.Hours == 0 => localizer["MonitoringDurationDays", (int)duration.TotalDays],
        { TotalDays: >= 1 } => localizer["MonitoringDurationDaysHours", (int)duration.TotalDays, duration.Hours],
        { TotalHours: >= 1 } => localizer["MonitoringDurationHoursMinutes", (int)duration.TotalHours, duration.Minutes],
        { TotalMinutes: >= 1 } => localizer["MonitoringDurationMinutes", (int)duration.TotalMinutes],
        _ => localizer["MonitoringDurationSeconds", Math.Max(0, (int)duration.TotalSeconds)]
    };

    /// <summary>
    /// The parts joined with the culture's separator.
    /// </summary>
    public static string Parts(IStringLocalizer localizer, IEnumerable<string> parts)
        => string.Join(localizer["MonitoringPartsSeparator"], parts);

    /// <summary>
    /// A region's name: the location with that code, else the code itself.
    /// </summary>
    public static string Region(IStringLocalizer localizer, string? region)
        => NetworkLocations.All.FirstOrDefault(location => string.Equals(location.Code, region, StringComparison.OrdinalIgnoreCase)) is { } location
            ? localizer[location.NameKey]
            : region ?? string.Empty;
}

/// <summary>
/// A place the project is checked from besides the main one (Germany).
/// </summary>
public sealed record NetworkLocation(string Code, string NameKey);

public static class NetworkLocations
{
    public static IReadOnlyList<NetworkLocation> All { get; } =
    [
        new("us-east", "MonitoringLocationUsEast"),
        new("us-west", "MonitoringLocationUsWest"),
        new("brazil", "MonitoringLocationBrazil"),
        new("uk", "MonitoringLocationUk"),
        new("india", "MonitoringLocationIndia"),
        new("singapore", "MonitoringLocationSingapore"),
        new("japan", "MonitoringLocationJapan"),
        new("australia", "MonitoringLocationAustralia"),
    ];
}

/// <summary>
/// The icons of the health check groups (ProjectChecks.Groups).
/// </summary>
public static class HealthCheckCategories
{
    public static string IconOf(string group) => group switch
    {
        "Platform" => "Server",
        "Messaging" => "Mail",
        "Identity" => "Contact",
        "AI" => "Robot",
        "Integrations" => "PlugConnected",
        "Websites" => "Globe",
        _ => "Settings"
    };
}

/// <summary>
/// Month names of the SLA reports, in the reader's culture and calendar's Gregorian months.
/// </summary>
public static class ProjectSlaMonths
{
    public static string NameOf(int year, int month, CultureInfo culture)
        => new DateTime(year, month, 1).ToString("MMMM yyyy", culture);

    public static string ShortNameOf(int year, int month, CultureInfo culture)
        => new DateTime(year, month, 1).ToString("MMM", culture);
}
