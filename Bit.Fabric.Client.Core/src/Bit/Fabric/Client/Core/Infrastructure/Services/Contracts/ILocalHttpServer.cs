namespace Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;

/// <summary>
/// An HTTP server inside the app that a browser-based identity provider calls back (native hosts only).
/// </summary>
public interface ILocalHttpServer
{
    /// <summary>
    /// Starts the server if needed and returns its port, or -1 where the host has none.
    /// </summary>
    int EnsureStarted();

    /// <summary>
    /// The origin the server answers on, or null where the host has none.
    /// </summary>
    string? Origin { get; }

    /// <summary>
    /// A one-time value the callback must bring back; null where the host has no server.
    /// </summary>
    string? CreateExternalSignInNonce();
}
