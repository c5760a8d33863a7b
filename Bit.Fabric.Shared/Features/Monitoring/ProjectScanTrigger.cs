/*
 * What started a scan: a schedule, a user, or a deployment.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectScanTrigger
{
    Scheduled,
    Manual,
    Deployment,
}
