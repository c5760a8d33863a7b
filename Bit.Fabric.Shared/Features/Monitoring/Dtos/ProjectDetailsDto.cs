/*
 * A project's dashboard data: the listed ProjectDto plus application version, check and deploy
 * times, response times, its health checks, regions and network readings.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A project with the details of its dashboard.
/// </summary>
public class ProjectDetailsDto
{
    public ProjectDto Project { get; set; } = new();

    public string? ApplicationVersion { get; set; }

    public DateTimeOffset? CheckedAt { get; set; }

    public DateTimeOffset? LastDeployedAt { get; set; }

    public int? HomePageMs { get; set; }

    public int? ReportMs { get; set; }

    public ProjectCheckDto[] Checks { get; set; } = [];

    public string[] Regions { get; set; } = [];

    /// <summary>
    /// Response times measured from places, each stamped with its time.
    /// </summary>
    public ProjectNetworkReadingDto[] NetworkReadings { get; set; } = [];
}
