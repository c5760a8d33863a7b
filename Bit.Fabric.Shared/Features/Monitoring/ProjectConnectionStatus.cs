/*
 * A project's link states; Unknown is zero and so the default.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectConnectionStatus
{
    Unknown,
    Connected,
    Partial,
    StaleReport,
    Failing,
    Blocked,
    Disconnected,
}
