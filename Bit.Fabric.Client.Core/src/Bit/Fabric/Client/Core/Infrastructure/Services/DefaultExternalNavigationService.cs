using Microsoft.AspNetCore.Components;
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// In a browser an external address opens in the same tab, leaving the app.
/// </summary>
public class DefaultExternalNavigationService(NavigationManager navigationManager) : IExternalNavigationService
{
    public Task NavigateTo(string url)
    {
        navigationManager.NavigateTo(url, forceLoad: true);
        return Task.CompletedTask;
    }
}
