/*
 * Wraps the JavaScript clipboard copy call used by BitAiCopyButton, returning whether it
 * succeeded.
 */
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

internal static class BitAiCopyButtonJsRuntimeExtensions
{
    internal static ValueTask<bool> BitAiCopyButtonCopy(this IJSRuntime jsRuntime, string text)
        => jsRuntime.Invoke<bool>("BitBlazorUI.AiCopyButton.copy", text);
}
