/*
 * Holds a project's SLA report for one month: the app's own row, one row per part, other months,
 * maintenance windows, minute totals and an optional credit, as GetReport returns it.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A project's availability in one month against its SLA.
/// </summary>
public class ProjectSlaReportDto
{
    public int Year { get; set; }

    public int Month { get; set; }

    public bool IsCurrent { get; set; }

    public string? TimeZoneId { get; set; }

    public ProjectSlaRowDto App { get; set; } = new();

    public ProjectSlaRowDto[] Parts { get; set; } = [];

    public ProjectSlaMonthDto[] Months { get; set; } = [];

    public ProjectMaintenanceWindowDto[] Maintenance { get; set; } = [];

    public double BudgetMinutes { get; set; }

    public double LeftMinutes { get; set; }

    public double NoDataMinutes { get; set; }

    public double NotWatchedMinutes { get; set; }

    /// <summary>
    /// Nullable; a ProjectSlaCreditDto pairs a BelowPercent level with its CreditPercent.
    /// </summary>
    public ProjectSlaCreditDto? Credit { get; set; }
}
