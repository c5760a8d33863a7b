/*
 * Each call imports the JavaScript module through the runtime's "import" function and invokes one
 * exported function by name. The module reference is disposed through await using once that call
 * finishes, so no module reference outlives a call.
 */
using Microsoft.JSInterop;

namespace Bit.Butil;

/// <summary>
/// Calls the functions of wwwroot/bit-butil.js, importing the module on the first call.
/// </summary>
internal static class ButilModule
{
    private const string Path = "./_content/Bit.Butil/bit-butil.js";

    public static async ValueTask<IJSObjectReference> Get(IJSRuntime js)
        => await js.InvokeAsync<IJSObjectReference>("import", Path);

    public static async ValueTask InvokeVoid(IJSRuntime js, string identifier, params object?[] args)
    {
        await using var module = await Get(js);
        await module.InvokeVoidAsync(identifier, args);
    }

    public static async ValueTask<T> Invoke<T>(IJSRuntime js, string identifier, params object?[] args)
    {
        await using var module = await Get(js);
        return await module.InvokeAsync<T>(identifier, args);
    }
}
