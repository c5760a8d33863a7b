namespace Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;

/// <summary>
/// Opens an address outside the app, e.g. an identity provider's page.
/// </summary>
public interface IExternalNavigationService
{
    Task NavigateTo(string url);
}
