using Microsoft.JSInterop;

namespace Bit.Butil;

/// <summary>
/// The browser's window.localStorage.
/// </summary>
public class LocalStorage(IJSRuntime js)
{
    public ValueTask<string?> GetItem(string key) => ButilModule.Invoke<string?>(js, "localStorageGetItem", key);
}
