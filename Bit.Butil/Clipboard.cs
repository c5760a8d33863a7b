using Microsoft.JSInterop;

namespace Bit.Butil;

/// <summary>
/// The browser's clipboard (navigator.clipboard).
/// </summary>
public class Clipboard(IJSRuntime js)
{
    public ValueTask WriteText(string text) => ButilModule.InvokeVoid(js, "clipboardWriteText", text);
}
