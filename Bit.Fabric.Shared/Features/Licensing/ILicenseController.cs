using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Licensing.Dtos;

namespace Bit.Fabric.Shared.Features.Licensing;

/// <summary>
/// Issues the free licenses of projects. Called at api/v1/License/{Action}.
/// </summary>
public interface ILicenseController : IAppController
{
    Task<IssuedLicenseDto> Issue(IssueLicenseRequestDto request, CancellationToken cancellationToken);
}
