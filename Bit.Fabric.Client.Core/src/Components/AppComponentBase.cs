using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components;

/// <summary>
/// The base of the app's components: the services most of them use, a cancellation token that ends
/// with the component, simpler lifecycle methods and <see cref="WrapHandled(Func{Task})"/>, which
/// hands any exception of an event handler to the <see cref="ClientExceptionHandlerBase"/>; the
/// component's own events are handled the same way, wrapped or not.
/// </summary>
public partial class AppComponentBase : ComponentBase, IHandleEvent, IAsyncDisposable
{
    [Inject] protected IStringLocalizer<AppStrings> Localizer { get; set; } = default!;

    [Inject] protected NavigationManager NavigationManager { get; set; } = default!;

    [Inject] protected IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// The services of the current scope (the circuit on the server, the app in the browser).
    /// </summary>
    [Inject] protected IServiceProvider ScopedServices { get; set; } = default!;

    [Inject] protected PubSubService PubSubService { get; set; } = default!;

    [Inject] protected AuthManager AuthManager { get; set; } = default!;

    [Inject] protected IAuthorizationService AuthorizationService { get; set; } = default!;

    [Inject] protected ClientExceptionHandlerBase ExceptionHandler { get; set; } = default!;

    [Inject] protected TimeZoneService TimeZoneService { get; set; } = default!;

    [Inject] protected SnackBarService SnackBarService { get; set; } = default!;

    [Inject] protected AbsoluteServerAddressProvider AbsoluteServerAddressProvider { get; set; } = default!;

    /// <summary>
    /// The optional culture segment of the pages' routes ("{culture?}/..."); the culture itself is
    /// applied by <see cref="CultureService"/>.
    /// </summary>
    [Parameter] public string? Culture { get; set; }

    [CascadingParameter] protected Task<AuthenticationState> AuthenticationStateTask { get; set; } = default!;

    /// <summary>
    /// The same task under the shorter name some pages read.
    /// </summary>
    protected Task<AuthenticationState> AuthStateTask => AuthenticationStateTask;

    /// <summary>
    /// The address of the server the app talks to; relative API paths are resolved against it.
    /// </summary>
    protected Uri AbsoluteServerAddress => AbsoluteServerAddressProvider.GetAddress();

    /// <summary>
    /// True while the component is rendered without interactivity (prerendered or static).
    /// </summary>
    protected bool InPrerenderSession => AppPlatform.IsBlazorHybrid is false && RendererInfo.IsInteractive is false;

    private readonly CancellationTokenSource cts = new();

    /// <summary>
    /// Cancelled when the component is disposed, so the work it started stops with it.
    /// </summary>
    protected CancellationToken CurrentCancellationToken => cts.Token;

    private bool isDisposed;
    private bool hasParametersRenderKey;
    private object? parametersRenderKey;
    private bool skipParametersRender;

    protected sealed override async Task OnInitializedAsync()
    {
        try
        {
            await OnInitAsync();
        }
        catch (Exception exp)
        {
            ExceptionHandler.Handle(exp);
        }
    }

    protected sealed override async Task OnParametersSetAsync()
    {
        try
        {
            await OnParamsSetAsync();
        }
        catch (Exception exp)
        {
            ExceptionHandler.Handle(exp);
        }
    }

    protected override void OnParametersSet()
    {
        // A component that names a key re-renders on new parameters only when the key changed.
        var key = GetParametersRenderKey();
        skipParametersRender = key is not null && hasParametersRenderKey && Equals(key, parametersRenderKey);
        parametersRenderKey = key;
        hasParametersRenderKey = key is not null;
    }

    protected override bool ShouldRender()
    {
        if (skipParametersRender)
        {
            skipParametersRender = false;
            return false;
        }
        return true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender is false)
            return;

        try
        {
            await OnAfterFirstRenderAsync();
        }
        catch (Exception exp)
        {
            ExceptionHandler.Handle(exp);
        }
    }

    /// <summary>
    /// Replaces OnInitializedAsync; exceptions are handled.
    /// </summary>
    protected virtual Task OnInitAsync() => Task.CompletedTask;

    /// <summary>
    /// Replaces OnParametersSetAsync; exceptions are handled.
    /// </summary>
    protected virtual Task OnParamsSetAsync() => Task.CompletedTask;

    /// <summary>
    /// Runs once, after the first render.
    /// </summary>
    protected virtual Task OnAfterFirstRenderAsync() => Task.CompletedTask;

    /// <summary>
    /// A value built from the parameters; when it stays equal, new parameters cause no render.
    /// Null (the default) renders every time.
    /// </summary>
    protected virtual object? GetParametersRenderKey() => null;

    protected Func<Task> WrapHandled(Func<Task> func)
    {
        return async () =>
        {
            try
            {
                await func();
            }
            catch (Exception exp)
            {
                HandleException(exp);
            }
        };
    }

    protected Func<T, Task> WrapHandled<T>(Func<T, Task> func)
    {
        return async (value) =>
        {
            try
            {
                await func(value);
            }
            catch (Exception exp)
            {
                HandleException(exp);
            }
        };
    }

    protected Action WrapHandled(Action action)
    {
        return () =>
        {
            try
            {
                action();
            }
            catch (Exception exp)
            {
                HandleException(exp);
            }
        };
    }

    protected Action<T> WrapHandled<T>(Action<T> action)
    {
        return (value) =>
        {
            try
            {
                action(value);
            }
            catch (Exception exp)
            {
                HandleException(exp);
            }
        };
    }

    /// <summary>
    /// Runs an event of the component's markup as <see cref="ComponentBase"/> does (a render after
    /// its synchronous part, another when it ends), through <see cref="WrapHandled(Func{Task})"/>:
    /// a refused action shows its message and the page, with what was typed, stays.
    /// </summary>
    async Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem callback, object? arg)
    {
        var task = WrapHandled(() => callback.InvokeAsync(arg))();
        StateHasChanged();
        if (task.IsCompleted)
            return;

        await task;
        StateHasChanged();
    }

    private void HandleException(Exception exp)
    {
        // A cancelled call of a disposed component is not an error the user should see.
        if (exp is OperationCanceledException && isDisposed)
            return;

        ExceptionHandler.Handle(exp);
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsync(true);
        GC.SuppressFinalize(this);
    }

    protected virtual async ValueTask DisposeAsync(bool disposing)
    {
        if (isDisposed || disposing is false)
            return;

        isDisposed = true;
        if (cts.IsCancellationRequested is false)
        {
            await cts.CancelAsync();
        }
        cts.Dispose();
    }
}
