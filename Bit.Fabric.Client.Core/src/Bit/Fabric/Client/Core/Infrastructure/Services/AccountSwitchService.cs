using Microsoft.AspNetCore.Components;
using Bit.Fabric.Shared.Features.Identity.Dtos;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Switches to another account kept on this device, asking its PIN when it has one, and locks the
/// active one.
/// </summary>
public class AccountSwitchService(AuthManager authManager, NavigationManager navigationManager)
{
    /// <summary>
    /// The account waiting for its PIN, shown by the layout's PIN prompt.
    /// </summary>
    public DeviceUserSessionDto? PendingAccount { get; private set; }

    public event Action? Changed;

    public async Task<bool> Switch(DeviceUserSessionDto userSession, string? pin = null)
    {
        if (await authManager.SwitchAccount(userSession.UserId, pin))
        {
            PendingAccount = null;
            Changed?.Invoke();
            return true;
        }

        // A locked account waits for its PIN.
        PendingAccount = userSession.HasPin ? userSession : null;
        Changed?.Invoke();
        return false;
    }

    public void Cancel()
    {
        PendingAccount = null;
        Changed?.Invoke();
    }

    public async Task Lock(CancellationToken cancellationToken)
    {
        await authManager.Lock();
        navigationManager.NavigateTo("/", forceLoad: false);
    }
}
