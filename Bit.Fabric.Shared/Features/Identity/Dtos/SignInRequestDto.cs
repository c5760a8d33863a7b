/*
 * Sign-in request: the password with a user name, email or phone number, plus RememberMe.
 */
namespace Bit.Fabric.Shared.Features.Identity.Dtos;

/// <summary>
/// Signs a user in.
/// </summary>
public class SignInRequestDto
{
    public string? UserName { get; set; }

    public string? Email { get; set; }

    public string? PhoneNumber { get; set; }

    public string? Password { get; set; }

    public bool RememberMe { get; set; }
}
