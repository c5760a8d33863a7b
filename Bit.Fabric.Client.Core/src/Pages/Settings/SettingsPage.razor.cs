using Bit.Belemetry;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared.Features.Attachments;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.Settings;

/// <summary>
/// The settings the app links to (/settings/{section}, <see cref="PageUrls.SettingsSections"/>): the
/// signed-in user's profile and its picture, and the privacy choices of this device.
/// </summary>
[Route("/settings/{Section}"), Route("{culture?}/settings/{Section}")]
public partial class SettingsPage
{
    public const string PROFILE_UPDATED = nameof(PROFILE_UPDATED);

    [AutoInject] private ImageEditorService imageEditorService = default!;
    [AutoInject] private ConsentService consentService = default!;

    [Parameter] public string? Section { get; set; }

    /// <summary>The user of the menu; when none was stored on this device, the one the access token names.</summary>
    [CascadingParameter] public UserDto? CurrentUser { get; set; }

    private UserDto? user;
    private BelemetryFeatures? accepted;
    private bool isUploading;

    private string? ProfileImageUrl => user?.GetProfileImageUrl(AbsoluteServerAddress);

    protected override async Task OnParamsSetAsync()
    {
        await base.OnParamsSetAsync();

        var authUser = (await AuthenticationStateTask).User;
        user = authUser.IsAuthenticated() is false ? null
            : CurrentUser ?? (await AuthManager.GetStoredActiveAccount(authUser)).user ?? TokenUser(authUser);
    }

    /// <summary>The user the access token names, for when no profile was stored on this device.</summary>
    internal static UserDto? TokenUser(System.Security.Claims.ClaimsPrincipal authUser)
        => Guid.TryParse(authUser.FindFirst("nameid")?.Value, out var id)
            ? new UserDto { Id = id, UserName = authUser.Identity?.Name, DisplayName = authUser.Identity?.Name, Email = authUser.GetEmail() }
            : null;

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        // The choice is kept in the browser's storage, reachable only now.
        accepted = await consentService.GetAccepted();
        StateHasChanged();
    }

    private async Task EditProfileImage()
    {
        var result = await imageEditorService.Edit(ProfileImageUrl ?? string.Empty, "profile.png", cropAspectRatio: 1);
        if (result.Outcome is not ImageEditorOutcome.Edited) return;

        isUploading = true;
        try
        {
            await imageEditorService.Upload(result, $"api/v1/Attachment/UploadAttachment/{user!.Id}/{AttachmentKind.UserProfileImage}", CurrentCancellationToken);
            // The new version makes the picture's address new, so browsers fetch it again.
            user.HasProfileImage = true;
            user.Version = (user.Version ?? 0) + 1;
            await AuthManager.StoreActiveAccount(user, (await AuthManager.GetStoredActiveAccount((await AuthenticationStateTask).User)).tenant);
            PubSubService.Publish(PROFILE_UPDATED, user);
        }
        finally
        {
            isUploading = false;
        }
    }

    private async Task SetConsent(bool accept)
    {
        await consentService.SetAll(accept);
        accepted = await consentService.GetAccepted();
    }
}
