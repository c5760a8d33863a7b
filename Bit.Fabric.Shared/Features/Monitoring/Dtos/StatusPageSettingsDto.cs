/*
 * Carries a project's status page settings as GetStatusPage and SaveStatusPage pass them; the
 * three custom hostname calls also return it, so CustomHostname, CustomHostnameState and
 * CnameTarget come back current.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The settings of a project's public status page.
/// </summary>
public class StatusPageSettingsDto
{
    public Guid ProjectId { get; set; }

    public string? Slug { get; set; }

    public string? PublicUrl { get; set; }

    public bool IsPublished { get; set; }

    public bool ShowsResponseTime { get; set; }

    public string? SupportAddress { get; set; }

    public string[] Languages { get; set; } = [];

    /// <summary>
    /// Each component lists the check keys behind it and carries its name per language.
    /// </summary>
    public StatusComponentDto[] Components { get; set; } = [];

    public ProjectCheckDto[] Checks { get; set; } = [];

    public string? CustomHostname { get; set; }

    public string? CustomHostnameState { get; set; }

    public string? CnameTarget { get; set; }

    public int FollowerCount { get; set; }
}
