using Bit.Fabric.Client.Core.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Layout;

/// <summary>
/// Hosts the current home onboarding step, if any, as a dynamic component and
/// re-renders whenever <see cref="HomeOnboardingService" /> changes it.
/// </summary>
public partial class AppOnboardingHost : AppComponentBase
{
    [AutoInject] private HomeOnboardingService homeOnboarding = default!;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();
        // Paired with the unsubscribe in DisposeAsync, so the service never re-renders a disposed
        // host.
        homeOnboarding.HostChanged += OnHostChanged;
    }

    private void OnHostChanged()
    {
        // Marshals onto the renderer's context, since the event may be raised elsewhere. The task
        // is discarded so the event raiser never waits on the render.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        homeOnboarding.HostChanged -= OnHostChanged;
        await base.DisposeAsync(disposing);
    }
}
