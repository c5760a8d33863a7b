using Bit.Fabric.Client.Core.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Layout;

/// <summary>
/// Consent banner: a bottom dock shown while a consent choice is pending.
/// Decline turns the optional categories off just as easily as accept
/// turns them on, and the choice stays reachable later from the privacy
/// settings.
/// </summary>
public partial class AppConsentBanner : AppComponentBase
{
    private bool isOpen;

    [AutoInject] private ConsentService consentService = default!;

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();
        // Consent state is read only after the first render, so the banner starts closed; the
        // explicit StateHasChanged is what opens it when a choice is pending.
        isOpen = await consentService.IsPending();
        StateHasChanged();
    }

    private async Task AcceptAll()
    {
        await consentService.SetAll(true);
        isOpen = false;
    }

    private async Task RejectAll()
    {
        await consentService.SetAll(false);
        isOpen = false;
    }
}
