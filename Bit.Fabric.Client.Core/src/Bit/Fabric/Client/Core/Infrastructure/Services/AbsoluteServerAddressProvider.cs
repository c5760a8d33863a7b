namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Gives the absolute address of the server; how it is found is set at registration.
/// </summary>
public class AbsoluteServerAddressProvider
{
    public Func<Uri> GetAddress { get; init; } = default!;
}
