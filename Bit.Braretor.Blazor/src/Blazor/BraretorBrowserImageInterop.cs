using Microsoft.JSInterop;

namespace Bit.Braretor.Blazor;

/// <summary>
/// Calls the editor's browser module (<c>_content/Bit.Braretor.Blazor/bit-braretor.js</c>): canvas
/// painting, pointer plumbing, the capability probe, browser codecs, download and clipboard.
/// </summary>
public sealed class BraretorBrowserImageInterop(IJSRuntime js)
{
    public const string ModulePath = "./_content/Bit.Braretor.Blazor/bit-braretor.js";

    private Task<IJSObjectReference>? _module;

    /// <summary>
    /// Imports the module once per scope. Where it cannot be imported (prerendering, no browser) a
    /// <see cref="BraretorImageCapabilityException"/> is thrown and the next call tries again.
    /// </summary>
    public async ValueTask<IJSObjectReference> GetModuleAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Inside the try: a runtime without a browser (static rendering) throws on the call itself.
            var module = _module ??= js.InvokeAsync<IJSObjectReference>("import", ModulePath).AsTask();
            return await module.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or NotSupportedException)
        {
            _module = null;
            throw new BraretorImageCapabilityException("The browser image module is not available.", exception);
        }
    }

    public async ValueTask InvokeVoidAsync(string identifier, CancellationToken cancellationToken, params object?[]? args)
    {
        var module = await GetModuleAsync(cancellationToken).ConfigureAwait(false);
        await module.InvokeVoidAsync(identifier, cancellationToken, args).ConfigureAwait(false);
    }

    public async ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken cancellationToken, params object?[]? args)
    {
        var module = await GetModuleAsync(cancellationToken).ConfigureAwait(false);
        return await module.InvokeAsync<T>(identifier, cancellationToken, args).ConfigureAwait(false);
    }

    /// <summary>Makes sure the browser side is loaded; false while it cannot be (prerendering).</summary>
    public async ValueTask<bool> InvokeWorkerEngineAsync()
    {
        try
        {
            await GetModuleAsync().ConfigureAwait(false);
            return true;
        }
        catch (BraretorImageCapabilityException)
        {
            return false;
        }
    }
}
