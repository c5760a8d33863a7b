using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Reads the access token the app stored after signing in.
/// </summary>
public class ClientSideAuthTokenProvider(IStorageService storageService) : IAuthTokenProvider
{
    public async Task<string?> GetAccessToken() => await storageService.GetItem("access_token");
}
