namespace Bit.Fabric.Shared.Features.Identity.Dtos;

/// <summary>
/// Locks the accounts kept on this device with a PIN: a key pair whose private key is sealed with a key made from the PIN.
/// </summary>
public class DevicePinLockDto
{
    public string Salt { get; set; } = "";

    public int Iterations { get; set; }

    public string PublicKey { get; set; } = "";

    public string SealedPrivateKey { get; set; } = "";
}
