/*
 * Renders the header's account drop menu and carries out its actions: sign-in and sign-up,
 * switching between accounts signed in on this device, locking, sign-out confirmation, and the
 * language, tenant, time zone, notification and theme settings. The menu body shows either the
 * main panel or a sub-panel, selected by the showCultures and showTenants flags; CloseMenu and a
 * dismiss clear both flags. Each time the menu opens it loads the device's other sessions, PIN
 * support and notification state, and those fields decide which buttons render. Navigation and
 * authentication events are subscribed in OnInitAsync and unsubscribed in DisposeAsync. A
 * successful tenant switch or added account publishes a soft-restart message.
 */
#pragma warning disable // Disable all warnings
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Fabric.Client.Core.Components.Layout.Header;
public partial class AppMenu : AppComponentBase
{
    /// <summary>
    /// Injected services. The push-notification service handles device-side work such as
    /// permission, subscription and availability checks. The push-notification controller is used
    /// only to send a test push to the server for a subscription.
    /// </summary>
    [AutoInject] private ThemeService themeService = default!;
    [AutoInject] private CultureService cultureService = default!;
    [AutoInject] private IUserController userController = default!;
    [AutoInject] private SignInModalService signInModalService = default!;
    [AutoInject] private AccountSwitchService accountSwitchService = default!;
    [AutoInject] private IPushNotificationService pushNotificationService = default!;
    [AutoInject] private IPushNotificationController pushNotificationController = default!;
    [AutoInject] private NotificationPreferenceService notificationPreferenceService = default!;

    /// <summary>
    /// Values cascaded from ancestor components. CurrentDir flips the chevron and back icons for
    /// right-to-left layouts. IsOnline is three-state: null maps to no presence dot, true to Online
    /// and false to Offline wherever a persona is drawn.
    /// </summary>
    [CascadingParameter] public BitDir? CurrentDir { get; set; }
    [CascadingParameter] public UserDto? CurrentUser { get; set; }
    [CascadingParameter] public AppThemeType? CurrentTheme { get; set; }
    [CascadingParameter(Name = "IsOnline")] public bool? IsOnline { get; set; }

    /// <summary>
    /// Two-way bound to the drop menu's IsOpen parameter. The menu writes it back through
    /// IsOpenChanged, and CloseMenu sets it to false to close the menu from code.
    /// </summary>
    private bool isOpen;
    /// <summary>
    /// Sub-panel switches for the menu body. When neither is set, the main panel shows. Dismissing
    /// or closing the menu clears both, so the next open starts on the main panel.
    /// </summary>
    private bool showCultures;
    private bool isPinSupported;
    /// <summary>
    /// Refilled on every menu open by OnDropMenuOpen. It stays empty until the first open, so no
    /// account-switch buttons appear and the sign-out dialog is told there are no other accounts to
    /// sign out of.
    /// </summary>
    private DeviceUserSessionDto[] otherUserSessions = [];
    /// <summary>
    /// The sign-out confirm dialog is added to the render tree the first time sign-out is clicked
    /// (Rendered), and it stays there afterwards. Only Open goes back to false when the dialog
    /// closes.
    /// </summary>
    private bool isSignOutConfirmOpen;
    private bool isSignOutConfirmRendered;
    /// <summary>
    /// Stays empty when the app runs with invariant globalization; the language button is hidden in
    /// that case too.
    /// </summary>
    private BitChoiceGroupItem<string>[] cultures = [];
    private bool notificationsEnabled;
    /// <summary>
    /// True only when notifications are enabled in preferences, the platform is not Windows, and
    /// the push service reports itself unavailable. It controls the inline warning under the
    /// notifications row and suppresses the test push.
    /// </summary>
    private bool pushNotificationsBlocked;
    private bool showTenants;
    /// <summary>
    /// The tenant id claim of the current user in string form, or null if the claim is missing.
    /// OnTenantChanged compares the picked value against it as a string.
    /// </summary>
    private string? currentTenantId;
    private BitChoiceGroupItem<string>[] tenants = [];
    /// <summary>
    /// Ids of tenants the user has been invited to but not yet joined. The tenant list marks these
    /// with a mail icon and a caption. For global admins the set is always empty.
    /// </summary>
    private HashSet<string> pendingInvitationTenantIds = [];
    /// <summary>
    /// The main panel shows only when neither sub-panel flag is set.
    /// </summary>
    private bool ShowMainMenu => !showCultures && !showTenants;
    /// <summary>
    /// Null when no user is cascaded, in which case the persona falls back to its own default
    /// image.
    /// </summary>
    private string? ProfileImageUrl => CurrentUser?.GetProfileImageUrl(AbsoluteServerAddress);
    /// <summary>
    /// Used as the drop menu's aria label. It falls back to the localized account-menu title when
    /// there is no user or no display name.
    /// </summary>
    private string AccountMenuLabel => CurrentUser?.DisplayName ?? Localizer[nameof(AppStrings.AccountMenuTitle)].Value;
    /// <summary>
    /// Describes the action, not the current state: in the light theme it reads "switch to dark",
    /// and in any other theme (including null) it reads "switch to light".
    /// </summary>
    private string ThemeToggleLabel =>
        CurrentTheme is AppThemeType.Light
            ? Localizer[nameof(AppStrings.SwitchToDarkThemeTitle)]
            : Localizer[nameof(AppStrings.SwitchToLightThemeTitle)];

    /// <summary>
    /// Returns a tuple of every cascaded value this component renders from. Tuples compare element
    /// by element, so a change in any member (for example an edited phone number or a bumped user
    /// Version) gives a different key than before. The user fields are nested in a second tuple,
    /// which still compares element by element.
    /// </summary>
    protected override object? GetParametersRenderKey()
    {
        return (CurrentDir, CurrentTheme, IsOnline, AuthenticationStateTask, CurrentUser?.Id,
            CurrentUser?.DisplayName, CurrentUser?.Email, (CurrentUser?.PhoneNumber, CurrentUser?.HasProfileImage, CurrentUser?.Version));
    }

    /// <summary>
    /// Calls the base initialization first and then subscribes to two events. Both handlers are
    /// removed in DisposeAsync; any new subscription added here needs a matching removal there.
    /// </summary>
    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();
        NavigationManager.LocationChanged += NavigationManager_LocationChanged;
        AuthManager.AuthenticationStateChanged += AuthManager_AuthenticationStateChanged;

        // Builds one choice item per supported culture, using the culture name as the value and
        // the display name as the text. This is skipped under invariant globalization, which
        // leaves the array empty.
        if (CultureInfoManager.InvariantGlobalization is false)
        {
            cultures = [.. CultureInfoManager.SupportedCultures.Select(sc => new BitChoiceGroupItem<string>
            {
                Value = sc.Culture.Name,
                Text = sc.Name
            })];
        }
    }

    /// <summary>
    /// Re-renders on every navigation. The sign-in and sign-up links build their return-url from
    /// the current relative path, so without this they would keep pointing back to the page where
    /// they were first rendered.
    /// </summary>
    private void NavigationManager_LocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        StateHasChanged();
    }

    /// <summary>
    /// The choice group passes the selected culture's name. The null-forgiving operator passes it
    /// to ChangeCulture unchecked.
    /// </summary>
    private async Task OnCultureChanged(string? cultureName)
    {
        await cultureService.ChangeCulture(cultureName!);
    }

    /// <summary>
    /// Always true, so the notifications row and the blocked warning render for every user, signed
    /// in or not.
    /// </summary>
    private bool ShowNotificationsToggle => true;

    /// <summary>
    /// Aria label for the notifications toggle. Like the theme label, it names the action that a
    /// click will perform rather than the current state.
    /// </summary>
    private string NotificationsToggleLabel
    {
        get
        {
            if (!notificationsEnabled)
            {
                return Localizer[nameof(AppStrings.TurnNotificationsOn)].Value;
            }

            return Localizer[nameof(AppStrings.TurnNotificationsOff)].Value;
        }
    }

    /// <summary>
    /// Reads the stored preference first and then derives the blocked flag from it. The &amp;&amp;
    /// chain short-circuits, so IsAvailable is only awaited when notifications are enabled and the
    /// platform is not Windows. Example: enabled = true, not Windows, IsAvailable = false gives
    /// pushNotificationsBlocked = true, and the warning text appears below the toggle. It ends with
    /// StateHasChanged because it is also called from the menu's OnOpen.
    /// </summary>
    private async Task RefreshNotificationsState()
    {
        notificationsEnabled = await notificationPreferenceService.IsEnabled();
        // Outside Windows, notifications can still be blocked by a permission the user
        // once denied. Surface that as an inline warning — see PushNotificationsBlockedMessage.
        pushNotificationsBlocked = notificationsEnabled
            && AppPlatform.IsWindows is false
            && await pushNotificationService.IsAvailable(CurrentCancellationToken) is false;
        StateHasChanged();
    }

    private async Task ToggleNotifications()
    {
        // Flips the current field value. The bool that the toggle's OnChange carries never reaches
        // this method, so the button and the toggle both produce the same flip.
        var enable = notificationsEnabled is false;

        // We can't revert the browser's permission once granted — only ask for it
        // when the user explicitly opts in. Windows skips the permission request.
        if (enable && AppPlatform.IsWindows is false)
        {
            await pushNotificationService.RequestPermission(CurrentCancellationToken);
        }

        // The preference is saved before subscribing or unsubscribing, and it is saved whether or
        // not permission was granted. RefreshNotificationsState then re-reads it from here.
        await notificationPreferenceService.SetEnabled(enable);

        // Enabling subscribes the device to push and disabling unsubscribes it. Both calls use the
        // component's cancellation token.
        if (enable)
        {
            await pushNotificationService.Subscribe(CurrentCancellationToken);
        }
        else
        {
            await pushNotificationService.Unsubscribe(CurrentCancellationToken);
        }

        // This order matters: ConfirmNotifications reads pushNotificationsBlocked. Refreshing
        // first means the test push is skipped whenever the new state already shows as blocked.
        await RefreshNotificationsState();
        await ConfirmNotifications(enable);
    }

    // Mirror the toggle into the server-side flag for authenticated users.
    // Otherwise a test push confirms delivery, unless notifications were turned
    // off, are already shown as blocked, or the device runs Windows.
    private async Task ConfirmNotifications(bool enabled)
    {
        if ((await AuthenticationStateTask).User.IsAuthenticated())
        {
            await userController.SetNotificationEnabled(enabled, CurrentCancellationToken);
            return;
        }

        if (enabled is false || pushNotificationsBlocked || AppPlatform.IsWindows)
            return;

        // Anonymous path only. A missing subscription, or one without a DeviceId, ends the call
        // without sending a test push.
        var subscription = await pushNotificationService.GetSubscription(CurrentCancellationToken);

        if (subscription?.DeviceId is null)
            return;

        await pushNotificationController.TestPushNotificationSetup(subscription, CurrentCancellationToken);
    }

    /// <summary>
    /// Both ids are resolved through BitTimeZones.Find and compared by the result. Re-selecting the
    /// zone that is already current is therefore a no-op, as is an empty or null pick.
    /// </summary>
    private async Task OnTimeZoneChanged(string? timeZoneId)
    {
        if (string.IsNullOrEmpty(timeZoneId) || BitTimeZones.Find(timeZoneId) == BitTimeZones.Find(TimeZoneService.CurrentTimeZone))
            return; // Prevent unnecessary server calls

        await TimeZoneService.ChangeTimeZone(timeZoneId);
    }

    /// <summary>
    /// Opens the tenant sub-panel at once, then loads the list. It reads the tenant id from the
    /// current authentication state, checks the "1.4" authorization policy, and fetches every
    /// tenant the controller returns for this user.
    /// </summary>
    private async Task ShowTenants()
    {
        showTenants = true;

        var currentUser = (await AuthenticationStateTask).User;
        currentTenantId = currentUser.GetTenantId()?.ToString();

        var isGlobalAdmin = await AuthorizationService.IsAuthorized(currentUser, "1.4");
        var allTenants = await userController.GetTenants(CurrentCancellationToken);

        // Global admins get an empty pending set, so no tenant is flagged. Everyone else gets the
        // ids of tenants whose membership status for the current user is PendingInvitation.
        // Example: tenants A (member) and B (pending) give { "B" }.
        pendingInvitationTenantIds = isGlobalAdmin
            ? []
            : [.. allTenants
                .Where(t => t.CurrentUserMembershipStatus is TenantMembershipStatus.PendingInvitation)
                .Select(t => t.Id.ToString())];

        // The value is the tenant id as a string, which matches the format of currentTenantId so
        // the choice group can preselect it. The text falls back from Title to Name when Title is
        // null.
        tenants = [.. allTenants.Select(t => new BitChoiceGroupItem<string>
        {
            Value = t.Id.ToString(),
            Text = t.Title ?? t.Name,
        })];
    }

    /// <summary>
    /// Returns false for a null id rather than querying the set.
    /// </summary>
    private bool IsPendingInvitation(string tenantId) => tenantId is not null && pendingInvitationTenantIds.Contains(tenantId);

    private async Task OnTenantChanged(string? tenantId)
    {
        // Guard against a no-op announcement (also fires on initial render when
        // tenantId == currentTenantId) and against garbage IDs from the DOM.
        if (!Guid.TryParse(tenantId, out var parsed) || tenantId == currentTenantId)
            return;

        // The menu closes before the switch is awaited, so it is not left open while the switch
        // runs.
        CloseMenu();

        // Only a reported success publishes the soft restart. When the switch fails, the menu
        // stays closed and nothing else happens.
        var switched = await AuthManager.SwitchTenant(parsed, CurrentCancellationToken);

        if (switched)
        {
            // Soft restart so state from the prior tenant doesn't carry over.
            PubSubService.Publish("SOFT_RESTART", null!);
        }
    }

    private async Task ToggleTheme()
    {
        await themeService.ToggleTheme();
    }

    /// <summary>
    /// Closes the menu and navigates to the profile section of settings. Wired to the click on the
    /// large persona image in the main panel.
    /// </summary>
    private async Task GoToProfile()
    {
        CloseMenu();
        NavigationManager.NavigateTo($"/settings/{SettingsSections.Profile}");
    }

    /// <summary>
    /// Runs on every open so that session, PIN and notification state are current.
    /// otherUserSessions drives the account-switch buttons and the sign-out dialog's all-accounts
    /// option; isPinSupported decides whether the Lock button shows.
    /// </summary>
    private async Task OnDropMenuOpen()
    {
        otherUserSessions = await AuthManager.GetOtherUserSessions();
        isPinSupported = await AuthManager.IsPinSupported();

        await RefreshNotificationsState();
    }

    /// <summary>
    /// Closing from code also resets the sub-panels through OnDropMenuDismiss, matching what a user
    /// dismissal does.
    /// </summary>
    private void CloseMenu()
    {
        isOpen = false;
        OnDropMenuDismiss();
    }

    /// <summary>
    /// Also the drop menu's OnDismiss callback. It resets only the panel flags; isOpen is updated
    /// by the menu through IsOpenChanged.
    /// </summary>
    private void OnDropMenuDismiss()
    {
        showCultures = false;
        showTenants = false;
    }

    /// <summary>
    /// The event may be raised outside the renderer's synchronization context, so the update is
    /// marshalled through InvokeAsync. The tenant panel is hidden because its list and pending set
    /// belong to the previous identity. The returned task is not awaited.
    /// </summary>
    private void AuthManager_AuthenticationStateChanged(Task<AuthenticationState> task)
    {
        InvokeAsync(() =>
        {
            showTenants = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Removes both handlers added in OnInitAsync before base disposal, so the services no longer
    /// hold this component through its delegates.
    /// </summary>
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        NavigationManager.LocationChanged -= NavigationManager_LocationChanged;
        AuthManager.AuthenticationStateChanged -= AuthManager_AuthenticationStateChanged;
        await base.DisposeAsync(disposing);
    }

    /// <summary>
    /// Opens the sign-in modal in place instead of navigating to the sign-in page. Unlike
    /// AddAccount, no soft restart follows.
    /// </summary>
    private async Task ModalSignIn()
    {
        CloseMenu();
        await signInModalService.SignIn();
    }

    /// <summary>
    /// Closes the menu and hands the chosen device session to the account-switch service.
    /// </summary>
    private async Task SwitchAccount(DeviceUserSessionDto userSession)
    {
        CloseMenu();
        await accountSwitchService.Switch(userSession);
    }

    /// <summary>
    /// Shown only when PIN is supported (isPinSupported). It closes the menu and locks the current
    /// account through the account-switch service.
    /// </summary>
    private async Task Lock()
    {
        CloseMenu();
        await accountSwitchService.Lock(CurrentCancellationToken);
    }

    /// <summary>
    /// Adding another account reuses the sign-in modal. A successful sign-in publishes the soft
    /// restart, so state from the previous account does not carry over; a cancelled one changes
    /// nothing.
    /// </summary>
    private async Task AddAccount()
    {
        CloseMenu();
        var signedIn = await signInModalService.SignIn();
        if (signedIn)
        {
            PubSubService.Publish("SOFT_RESTART", null!);
        }
    }

    /// <summary>
    /// Builds the markup by hand with RenderTreeBuilder. Each sequence number must stay a fixed
    /// literal, unique at its call site, because the diff matches elements across renders by these
    /// numbers. Computing them or reusing one can make the wrong nodes update when branches such as
    /// the sub-panels toggle.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "b-jrm4uo2h5x");
        // LazyRender defers the body until the menu opens. OnOpen loads fresh state, OnDismiss
        // resets the sub-panels, and IsOpen with IsOpenChanged lets CloseMenu close the menu from
        // code.
        builder.OpenComponent<BitDropMenu>(2);
        builder.AddComponentParameter(3, "Transparent", true);
        builder.AddComponentParameter(4, "Responsive", true);
        builder.AddComponentParameter(5, "LazyRender", true);
        builder.AddComponentParameter(6, "Width", "20rem");
        builder.AddComponentParameter(7, "MaxWidth", "calc(100vw - 1rem)");
        builder.AddComponentParameter(8, "OnDismiss", EventCallback.Factory.Create(this, OnDropMenuDismiss));
        builder.AddComponentParameter(9, "OnOpen", EventCallback.Factory.Create(this, WrapHandled(OnDropMenuOpen)));
        builder.AddComponentParameter(10, "AriaLabel", AccountMenuLabel);
        builder.AddComponentParameter(11, "Classes", new BitDropMenuClassStyles { Callout = "app-menu-callout" });
        builder.AddComponentParameter(12, "IsOpen", isOpen);
        builder.AddComponentParameter(13, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { isOpen = value; }));
        // The always-visible trigger: a chevron followed by the user's name and a small persona
        // when authorized, or a generic contact icon persona when not.
        builder.AddAttribute(14, "Template", (RenderFragment)(template =>
        {
            template.OpenComponent<BitIcon>(15);
            template.AddComponentParameter(16, "IconName", "ChevronDown");
            template.AddComponentParameter(17, "Size", BitSize.Small);
            template.AddComponentParameter(18, "Color", BitColor.SecondaryForeground);
            template.AddComponentParameter(19, "Class", "menu-chevron");
            template.CloseComponent();

            template.OpenComponent<AuthorizeView>(21);
            template.AddAttribute(22, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
            {
                authorized.OpenComponent<BitText>(23);
                authorized.AddComponentParameter(24, "Class", "menu-displayname");
                authorized.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, CurrentUser?.DisplayName)));
                authorized.CloseComponent();

                authorized.OpenComponent<BitPersona>(28);
                authorized.AddComponentParameter(29, "Class", "persona");
                authorized.AddComponentParameter(30, "ImageUrl", ProfileImageUrl);
                authorized.AddComponentParameter(31, "Size", BitPersonaSize.Size32);
                authorized.AddComponentParameter(32, "PrimaryText", CurrentUser?.DisplayName);
                authorized.AddComponentParameter(33, "Classes", new BitPersonaClassStyles { DetailsContainer = "persona-details" });
                // Same three-way presence mapping used by every persona here: null IsOnline gives
                // None, true gives Online and false gives Offline.
                authorized.AddComponentParameter(34, "Presence", IsOnline is null ? BitPersonaPresence.None : IsOnline is true ? BitPersonaPresence.Online : BitPersonaPresence.Offline);
                authorized.CloseComponent();
            }));
            template.AddAttribute(35, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
            {
                notAuthorized.OpenComponent<BitPersona>(36);
                notAuthorized.AddComponentParameter(37, "Class", "persona");
                notAuthorized.AddComponentParameter(38, "Size", BitPersonaSize.Size32);
                notAuthorized.AddComponentParameter(39, "CoinVariant", BitVariant.Text);
                notAuthorized.AddComponentParameter(40, "Classes", new BitPersonaClassStyles { DetailsContainer = "persona-details" });
                notAuthorized.AddComponentParameter(41, "Presence", IsOnline is null ? BitPersonaPresence.None : IsOnline is true ? BitPersonaPresence.Online : BitPersonaPresence.Offline);
                notAuthorized.AddAttribute(42, "CoinTemplate", (RenderFragment)(coin =>
                {
                    coin.OpenComponent<BitIcon>(43);
                    coin.AddComponentParameter(44, "IconName", "Contact");
                    coin.AddComponentParameter(45, "Size", BitSize.Small);
                    coin.AddComponentParameter(46, "Variant", BitVariant.Fill);
                    coin.AddComponentParameter(47, "Circular", true);
                    coin.AddComponentParameter(48, "Color", BitColor.TertiaryBackground);
                    coin.AddComponentParameter(49, "Class", "menu-icon");
                    coin.CloseComponent();
                }));
                notAuthorized.CloseComponent();
            }));
            template.CloseComponent();
        }));
        // The card hosts one of the panels. The main panel renders when neither flag is set and
        // the language panel when showCultures is set; the tenant panel is checked separately and
        // renders whenever showTenants is set.
        builder.AddAttribute(50, "Body", (RenderFragment)(body =>
        {
            body.OpenComponent<BitCard>(51);
            body.AddComponentParameter(52, "FullSize", true);
            body.AddComponentParameter(53, "Class", "app-menu-card");
            body.AddAttribute(54, "ChildContent", (RenderFragment)(card =>
            {
                if (ShowMainMenu)
                {
                    card.OpenComponent<BitStack>(55);
                    card.AddComponentParameter(56, "AutoSize", true);
                    card.AddAttribute(57, "ChildContent", (RenderFragment)(menu =>
                    {
                        // Signed-in users see a large persona whose image click goes to the
                        // profile. Anonymous users see sign-in, modal sign-in and sign-up buttons
                        // instead.
                        menu.OpenComponent<AuthorizeView>(58);
                        menu.AddAttribute(59, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
                        {
                            authorized.OpenComponent<BitPersona>(60);
                            authorized.AddComponentParameter(61, "Class", "persona");
                            authorized.AddComponentParameter(62, "ImageUrl", ProfileImageUrl);
                            authorized.AddComponentParameter(63, "OnImageClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(GoToProfile)));
                            authorized.AddComponentParameter(64, "Size", BitPersonaSize.Size48);
                            authorized.AddComponentParameter(65, "PrimaryText", CurrentUser?.DisplayName);
                            authorized.AddComponentParameter(66, "SecondaryText", CurrentUser?.Email ?? CurrentUser?.PhoneNumber);
                            authorized.AddComponentParameter(67, "ImageOverlayText", Localizer[nameof(AppStrings.Edit)].Value);
                            authorized.AddComponentParameter(68, "Presence", IsOnline is null ? BitPersonaPresence.None : IsOnline is true ? BitPersonaPresence.Online : BitPersonaPresence.Offline);
                            authorized.CloseComponent();
                        }));
                        menu.AddAttribute(69, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
                        {
                            notAuthorized.OpenComponent<BitActionButton>(70);
                            notAuthorized.AddComponentParameter(71, "FullWidth", true);
                            notAuthorized.AddComponentParameter(72, "IconName", "Signin");
                            // The return-url carries the current relative path, fully escaped.
                            // Example: "orders?id=5" becomes "orders%3Fid%3D5", so the query
                            // survives as a single parameter value.
                            notAuthorized.AddComponentParameter(73, "Href", CultureInfoManager.GetCurrentCultureUrl("/sign-in") + "?return-url=" + Uri.EscapeDataString(NavigationManager.GetRelativePath()));
                            notAuthorized.AddAttribute(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, Localizer[nameof(AppStrings.SignIn)].Value)));
                            notAuthorized.CloseComponent();

                            notAuthorized.OpenComponent<BitActionButton>(77);
                            notAuthorized.AddComponentParameter(78, "FullWidth", true);
                            notAuthorized.AddComponentParameter(79, "IconName", "UserWindow");
                            notAuthorized.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(ModalSignIn)));
                            notAuthorized.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, Localizer[nameof(AppStrings.SignInByModal)].Value)));
                            notAuthorized.CloseComponent();

                            notAuthorized.OpenComponent<BitActionButton>(84);
                            notAuthorized.AddComponentParameter(85, "FullWidth", true);
                            notAuthorized.AddComponentParameter(86, "IconName", "AddFriend");
                            notAuthorized.AddComponentParameter(87, "Href", CultureInfoManager.GetCurrentCultureUrl("/sign-up") + "?return-url=" + Uri.EscapeDataString(NavigationManager.GetRelativePath()));
                            notAuthorized.AddAttribute(88, "ChildContent", (RenderFragment)(text => text.AddContent(89, Localizer[nameof(AppStrings.SignUp)].Value)));
                            notAuthorized.CloseComponent();
                        }));
                        menu.CloseComponent();

                        // One button per other session on this device. The loop renders nothing
                        // until OnDropMenuOpen has filled the array.
                        foreach (var userSession in otherUserSessions)
                        {
                            menu.OpenComponent<BitActionButton>(90);
                            menu.AddComponentParameter(91, "FullWidth", true);
                            menu.AddComponentParameter(92, "Class", "account-button");
                            // The foreach variable is a fresh variable each iteration, so each
                            // click handler switches to its own session and not to the last one in
                            // the array.
                            menu.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(() => SwitchAccount(userSession))));
                            menu.AddAttribute(94, "ChildContent", (RenderFragment)(account =>
                            {
                                account.OpenComponent<BitPersona>(95);
                                account.AddComponentParameter(96, "Size", BitPersonaSize.Size32);
                                account.AddComponentParameter(97, "ImageUrl", userSession.GetProfileImageUrl(AbsoluteServerAddress));
                                account.AddComponentParameter(98, "PrimaryText", userSession.DisplayName);
                                account.AddComponentParameter(99, "SecondaryText", userSession.Email ?? userSession.PhoneNumber);
                                account.CloseComponent();

                                // A lock icon marks sessions protected by a PIN.
                                if (userSession.HasPin)
                                {
                                    account.OpenComponent<BitIcon>(100);
                                    account.AddComponentParameter(101, "IconName", "Lock");
                                    account.AddComponentParameter(102, "Size", BitSize.Small);
                                    account.AddComponentParameter(103, "Color", BitColor.SecondaryForeground);
                                    account.CloseComponent();
                                }
                            }));
                            menu.CloseComponent();
                        }

                        // Shown only when authorized: add another account, then a separator, then
                        // a profile link that closes the menu as it navigates.
                        menu.OpenComponent<AuthorizeView>(104);
                        menu.AddAttribute(105, "ChildContent", (RenderFragment<AuthenticationState>)(context => authorized =>
                        {
                            authorized.OpenComponent<BitActionButton>(106);
                            authorized.AddComponentParameter(107, "FullWidth", true);
                            authorized.AddComponentParameter(108, "IconName", "AddFriend");
                            authorized.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(AddAccount)));
                            authorized.AddAttribute(110, "ChildContent", (RenderFragment)(text => text.AddContent(111, Localizer[nameof(AppStrings.AddAnotherAccount)].Value)));
                            authorized.CloseComponent();

                            authorized.OpenComponent<BitSeparator>(113);
                            authorized.CloseComponent();

                            authorized.OpenComponent<BitActionButton>(115);
                            authorized.AddComponentParameter(116, "IconName", "Contact");
                            authorized.AddComponentParameter(117, "Href", $"/settings/{SettingsSections.Profile}");
                            authorized.AddComponentParameter(118, "FullWidth", true);
                            authorized.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                            authorized.AddAttribute(120, "ChildContent", (RenderFragment)(text => text.AddContent(121, Localizer[nameof(AppStrings.ProfileTitle)].Value)));
                            authorized.CloseComponent();
                        }));
                        menu.CloseComponent();

                        // The same invariant-globalization check used when building cultures, so
                        // the button never opens an empty list.
                        if (CultureInfoManager.InvariantGlobalization is false)
                        {
                            menu.OpenComponent<BitActionButton>(122);
                            menu.AddComponentParameter(123, "IconName", "Globe");
                            menu.AddComponentParameter(124, "FullWidth", true);
                            // Switches the card to the language panel without closing the menu.
                            menu.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showCultures = true; }));
                            menu.AddAttribute(126, "ChildContent", (RenderFragment)(button =>
                            {
                                button.OpenComponent<BitStack>(127);
                                button.AddComponentParameter(128, "Horizontal", true);
                                button.AddComponentParameter(129, "Gap", "0");
                                button.AddComponentParameter(130, "Grows", true);
                                button.AddComponentParameter(131, "VerticalAlign", BitAlignment.Center);
                                button.AddAttribute(132, "ChildContent", (RenderFragment)(row =>
                                {
                                    row.AddContent(133, Localizer[nameof(AppStrings.Language)].Value);
                                    row.OpenComponent<BitSpacer>(135);
                                    row.CloseComponent();
                                    row.OpenComponent<BitIcon>(137);
                                    row.AddComponentParameter(138, "Size", BitSize.Small);
                                    row.AddComponentParameter(139, "Color", BitColor.SecondaryForeground);
                                    // The chevron points in the reading direction: left in
                                    // right-to-left layouts, right otherwise.
                                    row.AddComponentParameter(140, "IconName", CurrentDir is BitDir.Rtl ? "ChevronLeft" : "ChevronRight");
                                    row.CloseComponent();
                                }));
                                button.CloseComponent();
                            }));
                            menu.CloseComponent();
                        }

                        // The tenant button is shown only to signed-in users. Its click loads the
                        // tenant list and switches to that panel.
                        menu.OpenComponent<AuthorizeView>(141);
                        menu.AddAttribute(142, "ChildContent", (RenderFragment<AuthenticationState>)(context => authorized =>
                        {
                            authorized.OpenComponent<BitActionButton>(143);
                            authorized.AddComponentParameter(144, "IconName", "Org");
                            authorized.AddComponentParameter(145, "FullWidth", true);
                            authorized.AddComponentParameter(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(ShowTenants)));
                            authorized.AddAttribute(147, "ChildContent", (RenderFragment)(button =>
                            {
                                button.OpenComponent<BitStack>(148);
                                button.AddComponentParameter(149, "Horizontal", true);
                                button.AddComponentParameter(150, "Gap", "0");
                                button.AddComponentParameter(151, "Grows", true);
                                button.AddComponentParameter(152, "VerticalAlign", BitAlignment.Center);
                                button.AddAttribute(153, "ChildContent", (RenderFragment)(row =>
                                {
                                    row.AddContent(154, Localizer[nameof(AppStrings.Tenant)].Value);
                                    row.OpenComponent<BitSpacer>(156);
                                    row.CloseComponent();
                                    row.OpenComponent<BitIcon>(158);
                                    row.AddComponentParameter(159, "Size", BitSize.Small);
                                    row.AddComponentParameter(160, "Color", BitColor.SecondaryForeground);
                                    row.AddComponentParameter(161, "IconName", CurrentDir is BitDir.Rtl ? "ChevronLeft" : "ChevronRight");
                                    row.CloseComponent();
                                }));
                                button.CloseComponent();
                            }));
                            authorized.CloseComponent();
                        }));
                        menu.CloseComponent();

                        // The time zone picker is always shown. It starts at the current zone's id
                        // and sends every pick through OnTimeZoneChanged, which skips a pick that
                        // resolves to the current zone.
                        menu.OpenComponent<BitStack>(163);
                        menu.AddComponentParameter(164, "Horizontal", true);
                        menu.AddComponentParameter(165, "VerticalAlign", BitAlignment.Center);
                        menu.AddComponentParameter(166, "Gap", "0");
                        menu.AddComponentParameter(167, "Class", "time-zone-row");
                        menu.AddAttribute(168, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<BitIcon>(169);
                            row.AddComponentParameter(170, "IconName", "WorldClock");
                            row.AddComponentParameter(171, "Color", BitColor.Primary);
                            row.CloseComponent();

                            row.OpenComponent<BitTimeZonePicker<string>>(173);
                            row.AddComponentParameter(174, "Responsive", true);
                            row.AddComponentParameter(175, "NoBorder", true);
                            row.AddComponentParameter(176, "Background", BitColorKind.Transparent);
                            row.AddComponentParameter(177, "Class", "time-zone-picker");
                            row.AddComponentParameter(178, "Value", TimeZoneService.CurrentTimeZone.Id);
                            row.AddComponentParameter(179, "ValueChanged", EventCallback.Factory.Create<string>(this, WrapHandled((string? timeZoneId) => OnTimeZoneChanged(timeZoneId))));
                            row.AddComponentParameter(180, "Title", Localizer[nameof(AppStrings.TimeZone)].Value);
                            row.AddComponentParameter(181, "AriaLabel", Localizer[nameof(AppStrings.TimeZone)].Value);
                            row.AddComponentParameter(182, "Placeholder", Localizer[nameof(AppStrings.SelectTimeZone)].Value);
                            row.AddComponentParameter(183, "SearchBoxPlaceholder", Localizer[nameof(AppStrings.FindTimeZone)].Value);
                            row.AddComponentParameter(184, "SearchBoxAriaLabel", Localizer[nameof(AppStrings.FindTimeZone)].Value);
                            row.AddComponentParameter(185, "NoResultsText", Localizer[nameof(AppStrings.NoTimeZoneMatchesSearchMessage)].Value);
                            row.AddComponentParameter(186, "ResponsiveCloseButtonAriaLabel", Localizer[nameof(AppStrings.Close)].Value);
                            row.CloseComponent();
                        }));
                        menu.CloseComponent();

                        if (ShowNotificationsToggle)
                        {
                            menu.OpenComponent<BitStack>(187);
                            menu.AddComponentParameter(188, "Horizontal", true);
                            menu.AddComponentParameter(189, "VerticalAlign", BitAlignment.Center);
                            menu.AddComponentParameter(190, "Gap", "0");
                            menu.AddAttribute(191, "ChildContent", (RenderFragment)(row =>
                            {
                                row.OpenComponent<BitActionButton>(192);
                                row.AddComponentParameter(193, "Style", "flex-grow:1");
                                // Both the text button and the toggle call ToggleNotifications.
                                // Clicking either flips the state read from notificationsEnabled,
                                // and the toggle's Value then follows that field.
                                row.AddComponentParameter(194, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(ToggleNotifications)));
                                row.AddComponentParameter(195, "IconName", notificationsEnabled ? "Ringer" : "RingerOff");
                                row.AddAttribute(196, "ChildContent", (RenderFragment)(text => text.AddContent(197, Localizer[nameof(AppStrings.Notifications)].Value)));
                                row.CloseComponent();

                                row.OpenComponent<BitToggle>(199);
                                row.AddComponentParameter(200, "AutoLoading", true);
                                row.AddComponentParameter(201, "AriaLabel", NotificationsToggleLabel);
                                row.AddComponentParameter(202, "OnChange", EventCallback.Factory.Create<bool>(this, WrapHandled(ToggleNotifications)));
                                row.AddComponentParameter(203, "Value", notificationsEnabled);
                                row.CloseComponent();
                            }));
                            menu.CloseComponent();

                            // Shown under the notifications row when the preference is on but the
                            // push service reports itself unavailable on a non-Windows device.
                            if (pushNotificationsBlocked)
                            {
                                menu.OpenComponent<BitText>(204);
                                menu.AddComponentParameter(205, "Block", true);
                                menu.AddComponentParameter(206, "Typography", BitTypography.Caption1);
                                menu.AddComponentParameter(207, "Color", BitColor.Warning);
                                menu.AddComponentParameter(208, "Class", "push-blocked-hint");
                                menu.AddAttribute(209, "ChildContent", (RenderFragment)(text => text.AddContent(210, Localizer[nameof(AppStrings.PushNotificationsBlockedMessage)].Value)));
                                menu.CloseComponent();
                            }
                        }

                        // The theme row mirrors the notifications row. The button and the toggle
                        // both call ToggleTheme, and the toggle reads on for the light theme, off
                        // otherwise.
                        menu.OpenComponent<BitStack>(211);
                        menu.AddComponentParameter(212, "Horizontal", true);
                        menu.AddComponentParameter(213, "VerticalAlign", BitAlignment.Center);
                        menu.AddComponentParameter(214, "Gap", "0");
                        menu.AddAttribute(215, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<BitActionButton>(216);
                            row.AddComponentParameter(217, "Style", "flex-grow:1");
                            row.AddComponentParameter(218, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(ToggleTheme)));
                            row.AddComponentParameter(219, "IconName", CurrentTheme is AppThemeType.Light ? "Sunny" : "ClearNight");
                            row.AddAttribute(220, "ChildContent", (RenderFragment)(text => text.AddContent(221,
                                CurrentTheme is AppThemeType.Light
                                    ? Localizer[nameof(AppStrings.Light)].Value
                                    : Localizer[nameof(AppStrings.Dark)].Value)));
                            row.CloseComponent();

                            row.OpenComponent<BitToggle>(223);
                            row.AddComponentParameter(224, "AriaLabel", ThemeToggleLabel);
                            row.AddComponentParameter(225, "OnChange", EventCallback.Factory.Create<bool>(this, WrapHandled(ToggleTheme)));
                            row.AddComponentParameter(226, "Value", CurrentTheme is AppThemeType.Light);
                            row.CloseComponent();
                        }));
                        menu.CloseComponent();

                        // Signed-in actions at the bottom: Lock, only when a PIN is supported, and
                        // sign-out.
                        menu.OpenComponent<AuthorizeView>(228);
                        menu.AddAttribute(229, "ChildContent", (RenderFragment<AuthenticationState>)(context => authorized =>
                        {
                            if (isPinSupported)
                            {
                                authorized.OpenComponent<BitActionButton>(230);
                                authorized.AddComponentParameter(231, "FullWidth", true);
                                authorized.AddComponentParameter(232, "IconName", "Lock");
                                authorized.AddComponentParameter(233, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, WrapHandled(Lock)));
                                authorized.AddAttribute(234, "ChildContent", (RenderFragment)(text => text.AddContent(235, Localizer[nameof(AppStrings.Lock)].Value)));
                                authorized.CloseComponent();
                            }

                            authorized.OpenComponent<BitActionButton>(236);
                            authorized.AddComponentParameter(237, "FullWidth", true);
                            authorized.AddComponentParameter(238, "Color", BitColor.Error);
                            authorized.AddComponentParameter(239, "IconName", "SignOut");
                            // Sign-out does not sign out directly. It renders and opens the
                            // confirm dialog, then closes the menu; the dialog lives outside the
                            // drop menu, so it stays visible after the menu closes.
                            authorized.AddComponentParameter(240, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                            {
                                isSignOutConfirmRendered = isSignOutConfirmOpen = true;
                                CloseMenu();
                            }));
                            authorized.AddAttribute(241, "ChildContent", (RenderFragment)(text => text.AddContent(242, Localizer[nameof(AppStrings.SignOut)].Value)));
                            authorized.CloseComponent();
                        }));
                        menu.CloseComponent();
                    }));
                    card.CloseComponent();
                }
                else if (showCultures)
                {
                    card.OpenComponent<BitStack>(243);
                    card.AddComponentParameter(244, "HorizontalAlign", BitAlignment.Start);
                    card.AddComponentParameter(245, "AutoSize", true);
                    card.AddAttribute(246, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<BitActionButton>(247);
                        list.AddComponentParameter(248, "FullWidth", true);
                        list.AddComponentParameter(249, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showCultures = false; }));
                        list.AddComponentParameter(250, "IconName", CurrentDir is BitDir.Rtl ? "ChromeBackMirrored" : "ChromeBack");
                        list.AddAttribute(251, "ChildContent", (RenderFragment)(text => text.AddContent(252, Localizer[nameof(AppStrings.SelectLanguage)].Value)));
                        list.CloseComponent();

                        list.OpenComponent<BitSeparator>(254);
                        list.CloseComponent();

                        list.OpenComponent<BitChoiceGroup<BitChoiceGroupItem<string>, string>>(256);
                        list.AddComponentParameter(257, "Items", cultures);
                        list.AddComponentParameter(258, "FullWidth", true);
                        list.AddComponentParameter(259, "NoCircle", true);
                        list.AddComponentParameter(260, "Reversed", true);
                        list.AddComponentParameter(261, "AriaLabel", Localizer[nameof(AppStrings.SelectLanguage)].Value);
                        // Preselects by the current UI culture's name, which matches the
                        // culture-name values built in OnInitAsync.
                        list.AddComponentParameter(262, "DefaultValue", CultureInfo.CurrentUICulture.Name);
                        list.AddComponentParameter(263, "OnChange", EventCallback.Factory.Create<string>(this, WrapHandled((string? c) => OnCultureChanged(c))));
                        list.AddComponentParameter(264, "ItemLabelTemplate", (RenderFragment<BitChoiceGroupItem<string>>)(item => label =>
                        {
                            label.OpenComponent<BitStack>(265);
                            label.AddComponentParameter(266, "Horizontal", true);
                            label.AddComponentParameter(267, "VerticalAlign", BitAlignment.Center);
                            label.AddAttribute(268, "ChildContent", (RenderFragment)(row =>
                            {
                                row.OpenComponent<BitFlag>(269);
                                // Each item shows a flag for the region derived from the culture
                                // name. The selected item's text is drawn in medium weight and the
                                // others in the default weight.
                                row.AddComponentParameter(270, "Iso2", CultureInfoManager.FindRegionIso2(item.Value));
                                row.CloseComponent();

                                row.OpenComponent<BitText>(272);
                                row.AddComponentParameter(273, "Typography", BitTypography.Body1);
                                row.AddComponentParameter(274, "Weight", item.IsSelected ? BitFontWeight.Medium : (BitFontWeight?)null);
                                row.AddAttribute(275, "ChildContent", (RenderFragment)(text => text.AddContent(276, item.Text)));
                                row.CloseComponent();
                            }));
                            label.CloseComponent();
                        }));
                        list.CloseComponent();
                    }));
                    card.CloseComponent();
                }

                // Tenant panel: a back button, the tenant list when any tenants were returned, and
                // a link to manage tenants that also closes the menu.
                if (showTenants)
                {
                    card.OpenComponent<BitStack>(277);
                    card.AddComponentParameter(278, "HorizontalAlign", BitAlignment.Start);
                    card.AddComponentParameter(279, "AutoSize", true);
                    card.AddAttribute(280, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<BitActionButton>(281);
                        list.AddComponentParameter(282, "FullWidth", true);
                        list.AddComponentParameter(283, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showTenants = false; }));
                        list.AddComponentParameter(284, "IconName", CurrentDir is BitDir.Rtl ? "ChromeBackMirrored" : "ChromeBack");
                        list.AddAttribute(285, "ChildContent", (RenderFragment)(text => text.AddContent(286, Localizer[nameof(AppStrings.SwitchTenant)].Value)));
                        list.CloseComponent();

                        // With no tenants, the separators and choice group are skipped and only
                        // the back and manage buttons remain.
                        if (tenants.Length > 0)
                        {
                            list.OpenComponent<BitSeparator>(287);
                            list.CloseComponent();

                            list.OpenComponent<BitChoiceGroup<BitChoiceGroupItem<string>, string>>(288);
                            list.AddComponentParameter(289, "Items", tenants);
                            list.AddComponentParameter(290, "FullWidth", true);
                            list.AddComponentParameter(291, "NoCircle", true);
                            list.AddComponentParameter(292, "Reversed", true);
                            list.AddComponentParameter(293, "AriaLabel", Localizer[nameof(AppStrings.SwitchTenant)].Value);
                            // currentTenantId preselects the current tenant. The choice group can
                            // report this value back on its first render, which OnTenantChanged
                            // ignores.
                            list.AddComponentParameter(294, "DefaultValue", currentTenantId);
                            list.AddComponentParameter(295, "OnChange", EventCallback.Factory.Create<string>(this, WrapHandled((string? t) => OnTenantChanged(t))));
                            list.AddComponentParameter(296, "ItemLabelTemplate", (RenderFragment<BitChoiceGroupItem<string>>)(item => label =>
                            {
                                label.OpenComponent<BitStack>(297);
                                label.AddComponentParameter(298, "Horizontal", true);
                                label.AddComponentParameter(299, "VerticalAlign", BitAlignment.Center);
                                label.AddAttribute(300, "ChildContent", (RenderFragment)(row =>
                                {
                                    row.OpenComponent<BitIcon>(301);
                                    row.AddComponentParameter(302, "Size", BitSize.Small);
                                    // Pending invitations get a warning-colored mail icon and a
                                    // caption; all other tenants get an info-colored organization
                                    // icon.
                                    row.AddComponentParameter(303, "IconName", IsPendingInvitation(item.Value) ? "Mail" : "Org");
                                    row.AddComponentParameter(304, "Color", IsPendingInvitation(item.Value) ? BitColor.Warning : BitColor.Info);
                                    row.CloseComponent();

                                    row.OpenComponent<BitText>(306);
                                    row.AddComponentParameter(307, "Typography", BitTypography.Body1);
                                    row.AddComponentParameter(308, "Weight", item.IsSelected ? BitFontWeight.Medium : (BitFontWeight?)null);
                                    row.AddAttribute(309, "ChildContent", (RenderFragment)(text => text.AddContent(310, item.Text)));
                                    row.CloseComponent();

                                    if (IsPendingInvitation(item.Value))
                                    {
                                        row.OpenComponent<BitText>(311);
                                        row.AddComponentParameter(312, "Typography", BitTypography.Caption1);
                                        row.AddComponentParameter(313, "Foreground", BitColorKind.Secondary);
                                        row.AddAttribute(314, "ChildContent", (RenderFragment)(text => text.AddContent(315, Localizer[nameof(AppStrings.PendingInvitation)].Value)));
                                        row.CloseComponent();
                                    }
                                }));
                                label.CloseComponent();
                            }));
                            list.CloseComponent();

                            list.OpenComponent<BitSeparator>(316);
                            list.CloseComponent();
                        }

                        list.OpenComponent<BitActionButton>(317);
                        list.AddComponentParameter(318, "IconName", "Settings");
                        list.AddComponentParameter(319, "FullWidth", true);
                        list.AddComponentParameter(320, "Href", "/manage-my-tenants");
                        list.AddComponentParameter(321, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                        list.AddAttribute(322, "ChildContent", (RenderFragment)(text => text.AddContent(323, Localizer[nameof(AppStrings.ManageMyTenants)].Value)));
                        list.CloseComponent();
                    }));
                    card.CloseComponent();
                }
            }));
            body.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The dialog is rendered outside the section after the first sign-out click and stays in
        // the tree afterwards. Its visibility is driven by isSignOutConfirmOpen, which it writes
        // back through IsOpenChanged.
        if (isSignOutConfirmRendered)
        {
            builder.OpenComponent<SignOutConfirmDialog>(324);
            // The all-accounts option is offered only when the last menu open found at least one
            // other session on this device.
            builder.AddComponentParameter(325, "CanSignOutOfAllAccounts", otherUserSessions.Length != 0);
            builder.AddComponentParameter(326, "IsOpen", isSignOutConfirmOpen);
            builder.AddComponentParameter(327, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { isSignOutConfirmOpen = value; }));
            builder.CloseComponent();
        }
    }
}
