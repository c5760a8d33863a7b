/*
 * How a scan run ended: success, failure or unreachable site.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectScanOutcome
{
    Success,
    Failed,
    Unreachable,
}
