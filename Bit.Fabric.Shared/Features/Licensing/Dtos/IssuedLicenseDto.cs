namespace Bit.Fabric.Shared.Features.Licensing.Dtos;

public class IssuedLicenseDto
{
}
