using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
using Microsoft.JSInterop;

namespace Bit.Fabric.Client.Core.Components.Layout;

public partial class AppJsBridge
{
    private DotNetObjectReference<AppJsBridge>? dotnetObj;
    private IAndroidAppWebOtpService? androidAppWebOtpService;
    private CancellationTokenSource? androidAppWebOtpCts;

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();
        // Kept in a field so DisposeAsync can release the reference.
        dotnetObj = DotNetObjectReference.Create(this);
        // Null when no such service is registered, which makes the support flag sent to JS false.
        androidAppWebOtpService = ScopedServices.GetService<IAndroidAppWebOtpService>();

        await JSRuntime.InvokeVoidAsync(
            "App.registerJsBridge",
            dotnetObj,
            // Generic native availability signal - JS never knows which service/platform backs it.
            androidAppWebOtpService?.IsSupported == true);
    }

    [JSInvokable]
    public async Task ShowDiagnostic()
    {
        PubSubService.Publish("SHOW_DIAGNOSTIC_MODAL");
    }

    [JSInvokable]
    public async Task PublishMessage(string message, string payload)
    {
        PubSubService.Publish(message, payload);
    }

    /// <summary>
    /// JS-invocable wrapper around <see cref="IAndroidAppWebOtpService.ReceiveOtp"/>.
    /// Returns null when the request is cancelled or fails.
    /// </summary>
    [JSInvokable]
    public async Task<string?> ReceiveAndroidAppWebOtp()
    {
        // A stale in-flight request is cancelled before a new one starts.
        CancelAndroidAppWebOtp();

        // The field and the local share this source. The finally block clears the field before the
        // using disposes the source, so a later cancel never reaches a disposed source.
        using var cts = androidAppWebOtpCts = new CancellationTokenSource();

        try
        {
            return await androidAppWebOtpService!.ReceiveOtp(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from a newer request, from JS or from disposal all end as null.
            return null;
        }
        catch (Exception exp)
        {
            ExceptionHandler.Handle(exp, ExceptionDisplayKind.None);
            return null;
        }
        finally
        {
            // Clear only if still ours. A newer call may already have replaced the field, and
            // clearing it would leave that request uncancellable.
            if (androidAppWebOtpCts == cts)
                androidAppWebOtpCts = null;
        }
    }

    /// <summary>
    /// Cancels an in-flight <see cref="ReceiveAndroidAppWebOtp"/> request early - e.g. its JS caller's
    /// own user-visible timeout fired before any OTP arrived.
    /// </summary>
    [JSInvokable]
    public void CancelAndroidAppWebOtp()
    {
        androidAppWebOtpCts?.Cancel();
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        dotnetObj?.Dispose();
        // A pending receive returns null instead of outliving the component.
        CancelAndroidAppWebOtp();
        await base.DisposeAsync(disposing);
    }
}
