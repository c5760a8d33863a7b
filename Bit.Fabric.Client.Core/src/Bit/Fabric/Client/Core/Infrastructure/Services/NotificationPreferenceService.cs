/*
 * Keeps the notification opt-in as a stored "true" flag and maps it to a session notification
 * status, which GetSessionStatus reads through IsEnabled.
 */
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
using Bit.Fabric.Shared.Infrastructure.Dtos;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

public partial class NotificationPreferenceService
{
    [AutoInject] private IStorageService storageService = default!;

    private const string NotificationsEnabledStoreKey = "NotificationsEnabled";

    /// <summary>
    /// Only the exact string "true" counts as enabled, so a missing key or any other value reads as
    /// false.
    /// </summary>
    public async Task<bool> IsEnabled() =>
        await storageService.GetItem(NotificationsEnabledStoreKey) == "true";

    public async Task<UserSessionNotificationStatus> GetSessionStatus() =>
        await IsEnabled() ? UserSessionNotificationStatus.Allowed : UserSessionNotificationStatus.NotAllowed;

    public async Task SetEnabled(bool enabled)
    {
        if (enabled)
        {
            await storageService.SetItem(NotificationsEnabledStoreKey, "true", persist: true);
        }
        else
        {
            // Removing the key is enough to disable, since IsEnabled treats an absent key as
            // false.
            await storageService.RemoveItem(NotificationsEnabledStoreKey);
        }
    }
}
