/*
 * Status of a health check, carried by checks, runs and periods.
 */
namespace Bit.Fabric.Shared.Features.Diagnostic;

public enum HealthCheckStatus
{
    Healthy,
    Degraded,
    Unhealthy,
    Failed,
}
