/*
 * One finding of a scan: its key, severity, the places it was seen, and whether it was reported as
 * wrong.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// One thing a scan found.
/// </summary>
public class ProjectScanFindingDto
{
    public Guid Id { get; set; }

    public string? Key { get; set; }

    public ScanFindingSeverity Severity { get; set; }

    public string[] Where { get; set; } = [];

    public bool IsReportedWrong { get; set; }
}
