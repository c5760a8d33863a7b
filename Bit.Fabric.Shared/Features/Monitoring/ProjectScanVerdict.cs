/*
 * Verdict of a scan; Healthy is zero, the default value.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectScanVerdict
{
    Healthy,
    Warning,
    Degraded,
    Down,
    Failed,
}
