/*
 * The device a page speed reading was taken as.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectScanDevice
{
    Desktop,
    Phone,
}
