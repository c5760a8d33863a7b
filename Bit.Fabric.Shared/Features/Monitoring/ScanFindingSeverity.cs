namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ScanFindingSeverity
{
    Improvement,
    Important,
    Major,
    Urgent,
    Critical,
}
