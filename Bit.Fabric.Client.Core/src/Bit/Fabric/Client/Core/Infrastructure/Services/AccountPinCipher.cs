using System.Security.Cryptography;
using Bit.Fabric.Shared.Features.Identity.Dtos;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Protects the tokens of a PIN-locked account. A lock holds a key pair: its public half seals
/// records without the PIN (so an account can be locked as it is left), its private half is kept
/// enciphered with a key derived from the PIN, so only the PIN opens them.
/// </summary>
public class AccountPinCipher
{
    private const int Iterations = 210_000;

    public ValueTask<bool> IsSupported() => ValueTask.FromResult(AesGcm.IsSupported && OperatingSystem.IsBrowser() is false);

    public ValueTask<DevicePinLockDto> CreateLock(string pin)
    {
        using var keyPair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var salt = RandomNumberGenerator.GetBytes(16);

        return ValueTask.FromResult(new DevicePinLockDto
        {
            Salt = Convert.ToBase64String(salt),
            Iterations = Iterations,
            PublicKey = Convert.ToBase64String(keyPair.ExportSubjectPublicKeyInfo()),
            SealedPrivateKey = Convert.ToBase64String(Encrypt(PinKey(pin, salt, Iterations), keyPair.ExportPkcs8PrivateKey()))
        });
    }

    /// <summary>
    /// Enciphers the data for the lock's owner; needs no PIN.
    /// </summary>
    public ValueTask<string> Seal(DevicePinLockDto pinLock, byte[] data)
    {
        using var lockKey = ECDiffieHellman.Create();
        lockKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pinLock.PublicKey), out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        var ephemeralPublic = ephemeral.ExportSubjectPublicKeyInfo();
        var sealedData = Encrypt(ephemeral.DeriveKeyFromHash(lockKey.PublicKey, HashAlgorithmName.SHA256), data);

        return ValueTask.FromResult(Convert.ToBase64String([(byte)ephemeralPublic.Length, .. ephemeralPublic, .. sealedData]));
    }

    /// <summary>
    /// The data sealed for the lock, or null when the PIN is not the lock's (or the data was altered).
    /// </summary>
    public ValueTask<byte[]?> Open(DevicePinLockDto pinLock, string pin, string sealedData)
    {
        try
        {
            var privateKey = Decrypt(PinKey(pin, Convert.FromBase64String(pinLock.Salt), pinLock.Iterations), Convert.FromBase64String(pinLock.SealedPrivateKey));
            using var lockKey = ECDiffieHellman.Create();
            lockKey.ImportPkcs8PrivateKey(privateKey, out _);

            var bytes = Convert.FromBase64String(sealedData);
            var ephemeralPublic = bytes.AsSpan(1, bytes[0]);
            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(ephemeralPublic, out _);

            var key = lockKey.DeriveKeyFromHash(ephemeral.PublicKey, HashAlgorithmName.SHA256);
            return ValueTask.FromResult<byte[]?>(Decrypt(key, bytes[(1 + bytes[0])..]));
        }
        catch (CryptographicException)
        {
            return ValueTask.FromResult<byte[]?>(null);
        }
    }

    private static byte[] PinKey(string pin, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// nonce (12) | tag (16) | ciphertext.
    /// </summary>
    private static byte[] Encrypt(byte[] key, byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, plain, cipher, tag);
        return [.. nonce, .. tag, .. cipher];
    }

    private static byte[] Decrypt(byte[] key, byte[] sealedBytes)
    {
        var plain = new byte[sealedBytes.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), plain);
        return plain;
    }
}
