using Microsoft.JSInterop;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Keeps items in the browser: localStorage when they should outlive the tab, sessionStorage when
/// not. While the page is prerendered the browser can't be reached: nothing is stored then.
/// </summary>
public class BrowserStorageService(IJSRuntime jsRuntime) : IStorageService
{
    public async ValueTask<string?> GetItem(string key)
    {
        return await Call<string?>("sessionStorage.getItem", key)
            ?? await Call<string?>("localStorage.getItem", key);
    }

    public async ValueTask<bool> IsPersistent(string key)
    {
        return await Call<string?>("localStorage.getItem", key) is not null;
    }

    public async ValueTask RemoveItem(string key)
    {
        await Call<object?>("localStorage.removeItem", key);
        await Call<object?>("sessionStorage.removeItem", key);
    }

    public async ValueTask SetItem(string key, string? value, bool persist = true)
    {
        // The item lives in one store only, so IsPersistent tells where it is.
        await Call<object?>(persist ? "sessionStorage.removeItem" : "localStorage.removeItem", key);
        await Call<object?>(persist ? "localStorage.setItem" : "sessionStorage.setItem", key, value);
    }

    private async ValueTask<T?> Call<T>(string identifier, params object?[] args)
    {
        try
        {
            return await jsRuntime.InvokeAsync<T?>(identifier, args);
        }
        catch (InvalidOperationException) // JavaScript interop calls cannot be issued during prerendering.
        {
            return default;
        }
        catch (JSDisconnectedException)
        {
            return default;
        }
    }
}
