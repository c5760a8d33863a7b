/*
 * Severity of a scan finding; Urgent is zero, the default.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ScanFindingSeverity
{
    Urgent,
    Important,
    Improvement,
}
