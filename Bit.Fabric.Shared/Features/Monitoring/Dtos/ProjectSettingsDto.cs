/*
 * Carries a project's name, its approval (by whom and when), its Reads value and a time zone id,
 * as GetSettings returns it and SaveSettings takes it.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The settings of a project.
/// </summary>
public class ProjectSettingsDto
{
    public Guid ProjectId { get; set; }

    public string Name { get; set; } = "";

    public string? ApprovedBy { get; set; }

    public DateTimeOffset? ApprovedOn { get; set; }

    public string? Reads { get; set; }

    public string? TimeZoneId { get; set; }
}
