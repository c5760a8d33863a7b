namespace Bit.Fabric.Shared.Features.Licensing.Dtos;

/// <summary>
/// Asks for the free license of a project, named by its first git commit.
/// </summary>
public class IssueLicenseRequestDto
{
    public Guid Project { get; set; }

    public string? Name { get; set; }

    public string Commit { get; set; } = "";

    public string? Code { get; set; }
}
