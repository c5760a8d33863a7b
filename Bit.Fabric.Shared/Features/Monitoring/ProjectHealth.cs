/*
 * Health levels of a project; Unknown is zero, the default.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectHealth
{
    Unknown,
    NoData,
    Healthy,
    Degraded,
    Failing,
    Down,
    Outage,
}
