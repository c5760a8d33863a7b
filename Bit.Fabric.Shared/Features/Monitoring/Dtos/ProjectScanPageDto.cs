using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The speed readings of one page a scan loaded.
/// </summary>
public class ProjectScanPageDto
{
    public string Path { get; set; } = "";

    public ProjectScanDevice Device { get; set; }

    public int? Score { get; set; }

    public int? FirstContentfulPaintMs { get; set; }

    public int? LargestContentfulPaintMs { get; set; }

    public int? TotalBlockingTimeMs { get; set; }

    public double? CumulativeLayoutShift { get; set; }
}
