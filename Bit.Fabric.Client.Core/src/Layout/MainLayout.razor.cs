using System.Globalization;
using Microsoft.AspNetCore.Components.Authorization;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Client.Core.Components.Pages.Settings;

namespace Bit.Fabric.Client.Core.Components.Layout;

public partial class MainLayout
{
    [AutoInject] private ThemeService themeService = default!;

    /// <summary>
    /// What the frame shows in place of the routed pages (tests, hosts with a router of their own).
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private AppThemeType? currentTheme;
    private BitDir? currentDir = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? BitDir.Rtl : null;
    private UserDto? currentUser;
    private bool? isOnline = true;
    private Action? unsubscribeSoftRestart;
    private Action? unsubscribeProfileUpdated;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        themeService.ThemeChanged += OnThemeChanged;
        TimeZoneService.TimeZoneChanged += OnTimeZoneChanged;
        AuthManager.AuthenticationStateChanged += OnAuthenticationStateChanged;
        // SOFT_RESTART (another account or team taken into use) reloads the app under the new session.
        unsubscribeSoftRestart = PubSubService.Subscribe("SOFT_RESTART", _ => InvokeAsync(() => NavigationManager.Refresh(forceReload: true)));
        // A profile saved (e.g. a new picture) shows in the menu at once.
        unsubscribeProfileUpdated = PubSubService.Subscribe(SettingsPage.PROFILE_UPDATED, payload => InvokeAsync(() =>
        {
            currentUser = (UserDto?)payload;
            StateHasChanged();
        }));
    }

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        // The browser is reachable only now: its stored theme and time zone apply from here on.
        currentTheme = await themeService.GetCurrentTheme();
        await TimeZoneService.Load();
        await LoadUser(AuthManager.GetAuthenticationStateAsync());
        StateHasChanged();
    }

    private void OnThemeChanged(AppThemeType theme)
    {
        currentTheme = theme;
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnTimeZoneChanged() => _ = InvokeAsync(StateHasChanged);

    private void OnAuthenticationStateChanged(Task<AuthenticationState> task)
    {
        _ = InvokeAsync(async () =>
        {
            await LoadUser(task);
            StateHasChanged();
        });
    }

    private async Task LoadUser(Task<AuthenticationState> task)
    {
        try
        {
            var user = (await task).User;
            // When no profile was stored on this device, the one the access token names.
            currentUser = user.IsAuthenticated() is false ? null
                : (await AuthManager.GetStoredActiveAccount(user)).user ?? SettingsPage.TokenUser(user);
        }
        catch (Exception exp)
        {
            ExceptionHandler.Handle(exp, ExceptionDisplayKind.None);
        }
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        themeService.ThemeChanged -= OnThemeChanged;
        TimeZoneService.TimeZoneChanged -= OnTimeZoneChanged;
        AuthManager.AuthenticationStateChanged -= OnAuthenticationStateChanged;
        unsubscribeSoftRestart?.Invoke();
        unsubscribeProfileUpdated?.Invoke();
        await base.DisposeAsync(disposing);
    }
}
