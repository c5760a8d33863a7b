using Bit.Fabric.Client.Core.Components.Layout.AiChat;

namespace Bit.Fabric.Client.Core.Components.Layout;

/// <summary>
/// See <see href="https://www.bitplatform.dev/components/panel">Panel component</see>
/// </summary>
public partial class AppAiChatPanel : AppComponentBase
{
    [AutoInject] private LazyAssemblyLoader lazyAssemblyLoader = default!;
    [AutoInject] private SignInModalService signInModalService = default!;

    private bool isOpen;
    private bool isPanelRendered;
    private bool isMaximized;
    private bool isLoaded;
    private bool isLoading;
    private bool hasFailed;
    private bool isSmallScreen;
    /// <summary>The prompt to send automatically once the chat is ready. Set before opening,
    /// consumed by <see cref="AiChat.AppAiChat"/> on first later render.</summary>
    private string? initialPrompt;

    private Task<bool>? loading;
    private IAppAiChat? chat;
    private AppAiChatStatus status = new(false, false);

    protected override Task OnInitAsync()
    {
        NavigationManager.LocationChanged += NavigationManager_LocationChanged;

        return base.OnInitAsync();
    }

    private async Task Open()
    {
        // isPanelRendered is never reset, so once opened the panel stays mounted (KeepMounted) and
        // the conversation survives closing.
        isOpen = isPanelRendered = true;
        await EnsureLoaded();
    }

    private async Task OpenAndSend(string prompt)
    {
        bool sendNow = false;

        await InvokeAsync(async () =>
        {
            // The chat component only exists while the panel is loaded. If it isn't available, pass the
            // prompt through initialPrompt and let the chat's first-render auto-send pick it up.
            sendNow = chat is not null;
            initialPrompt = sendNow ? null : prompt;

            await Open();

            StateHasChanged();
        });

        // The prompt is sent outside InvokeAsync, after Open has rendered, so an existing chat
        // receives it directly rather than through InitialPrompt.
        if (sendNow)
        {
            await chat!.SendPrompt(prompt);
        }
    }

    /// <summary>
    /// Kicks off the LLM chat assemblies download when the mouse reaches the panel
    /// (open button / floating panel header), so they're ready by the time the panel
    /// opens. Fire-and-forget - failures are retried when the panel actually opens.
    /// </summary>
    private void Prepare()
    {
        // A load already under way is reused by Load, so repeated pointer, focus or touch events
        // start no second download.
        if (isLoaded == false)
            _ = Load();
    }

    private async Task EnsureLoaded()
    {
        if (isLoaded) return;

        isLoading = true;
        hasFailed = false;
        // Renders the loading indicator before awaiting the download, which may take a while.
        StateHasChanged();

        try
        {
            isLoaded = await Load();
            // isLoaded only becomes true on success, so the retry button calls EnsureLoaded again
            // and the early return above skips reloading once it has worked.
            hasFailed = isLoaded == false; // a failed attempt can be retried next open/render.
        }
        finally
        {
            isLoading = false;
        }
    }

    private Task<bool> Load()
    {
        // Reuses the in-flight or successful load task, so Prepare and Open share one download. A
        // task that faulted, was cancelled or returned false is replaced, so every retry starts a
        // fresh download.
        if (loading is null || (loading.IsCompleted && loading.IsCompletedSuccessfully == false) || (loading.IsCompletedSuccessfully && loading.Result == false))
        {
            // if the task is already completed and failed, we should re-run the code to load the assemblies.
            loading = LoadAssemblies();
        }

        return loading;
    }

    private async Task<bool> LoadAssemblies()
    {
        // 1. If we are not running in the browser, there is nothing to download lazily.
        // 2. If we are running with AOT enabled, the AI assemblies are already loaded, so we
        //    can skip the download step and just mark the chat as loaded.

        if (AppPlatform.IsBrowser is false || AppPlatform.IsAot)
            return true;

        try
        {
            // Any exception type not in the filter below propagates to the caller, so
            // EnsureLoaded's finally still clears isLoading but hasFailed is left unchanged.
            await lazyAssemblyLoader.LoadAssembliesAsync(lazyAssemblies);

            return true;
        }
        catch (Exception exp)
        when (exp is JSException or TaskCanceledException or HttpRequestException or InvalidOperationException)
        {
            ExceptionHandler.Handle(exp);

            return false;
        }
    }

    private void HandleOnStatusChanged(AppAiChatStatus status)
    {
        this.status = status;
        StateHasChanged();
    }

    /// <summary>
    /// Checks if the user is signed in and if not, shows a sign in modal.
    /// The FAB button of this panel is rendered on every page but <see cref="AppAiChat"/> is only
    /// safe to use while the user is signed in, so a first-time
    /// visitor is asked to sign in (or sign up) before the chat opens.
    /// </summary>
    /// <returns>true if the user is signed in (or signs in successfully), false if they declined.</returns>
    private async Task<bool> EnsureSignedIn(string title, string message)
    {
        if ((await AuthenticationStateTask).User.IsAuthenticated() is true)
            return true;

        SnackBarService.Info(title, message);

        // The panel may already be open; close it first so the sign in modal is shown cleanly
        // instead of on top of the panel. It's restored below once the modal closes.
        bool wasOpen = isOpen;
        // isOpen is restored after the modal whether sign-in succeeded or not.
        isOpen = false;
        StateHasChanged();

        bool signedIn = await signInModalService.SignIn(null);

        isOpen = wasOpen;
        StateHasChanged();

        return signedIn;
    }

    private async Task ClearChat()
    {
        if (chat is not null)
        {
            await chat.Clear();
        }
    }

    private async Task HandleOnDismissPanel()
    {
        if (chat is not null)
        {
            await chat.OnPanelClosed();
        }
    }

    private void NavigationManager_LocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Navigation only closes the panel when it covers the page: full mode on small screens or
        // maximized. A side panel that leaves the page visible stays open across pages.
        if (isOpen == false || (isSmallScreen == false && isMaximized == false)) return;

        // LocationChanged can be raised outside the renderer's context, so the state change is
        // marshalled through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            isOpen = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// The AI assemblies are only needed when the user actually opens the chat panel,
    /// so they are lazily downloaded at runtime instead of being included in the
    /// initial download of the app.
    /// </summary>
    private static readonly string[] lazyAssemblies =
    [
        "Bit.BlazorUI.AI.wasm",
        "Bit.BlazorUI.AI.Core.wasm",
        "Bit.BlazorUI.AI.SignalR.wasm",
    ];

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Unsubscribes the handler added in OnInitAsync so a disposed component is not kept alive
        // by NavigationManager.
        NavigationManager.LocationChanged -= NavigationManager_LocationChanged;

        await base.DisposeAsync(disposing);
    }
}
