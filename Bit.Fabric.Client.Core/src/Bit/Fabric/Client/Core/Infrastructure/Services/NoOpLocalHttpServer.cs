using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Hosts that run in a browser have no local server: the callback comes back to the app's own address.
/// </summary>
public class NoOpLocalHttpServer : ILocalHttpServer
{
    public int EnsureStarted() => -1;

    public string? Origin => null;

    public string? CreateExternalSignInNonce() => null;
}
