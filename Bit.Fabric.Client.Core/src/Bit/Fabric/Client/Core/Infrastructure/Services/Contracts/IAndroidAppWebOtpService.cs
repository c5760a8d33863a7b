namespace Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;

/// <summary>
/// Reads a one-time code from an SMS on hosts that can (registered only there).
/// </summary>
public interface IAndroidAppWebOtpService
{
    bool IsSupported { get; }

    Task<string?> ReceiveOtp(CancellationToken cancellationToken);
}
