namespace Bit.Fabric.Shared.Features.Licensing.Dtos;

/// <summary>
/// A license issued for a project.
/// </summary>
public class IssuedLicenseDto
{
    public string License { get; set; } = "";

    public string? ProjectName { get; set; }

    public string? Holder { get; set; }

    public DateTimeOffset ExpiresOn { get; set; }
}
