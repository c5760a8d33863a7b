namespace Bit.Fabric.Shared.Features.Monitoring;

/// <summary>
/// How a day went, as one bar of a day strip.
/// </summary>
public enum ProjectDayTone
{
    Unknown,
    NoData,
    Healthy,
    Maintenance,
    Degraded,
    Down,
}
