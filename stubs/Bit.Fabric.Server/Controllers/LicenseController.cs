using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Licensing;
using Bit.Fabric.Shared.Features.Licensing.Dtos;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The licence endpoint of the stand-in: it never issues a licence.
/// </summary>
[Authorize]
public class LicenseController : AppControllerBase, ILicenseController
{
    [HttpPost]
    public Task<IssuedLicenseDto> Issue(IssueLicenseRequestDto request, CancellationToken cancellationToken)
        => throw new RefusedException("Licenses are issued only by the Fabric server itself; this stand-in issues none.");
}
