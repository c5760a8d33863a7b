/*
 * Wraps each JavaScript function under the BitBlazorUI.AiPromptInput namespace as an internal
 * extension method on IJSRuntime, so BitAiPromptInput can call it with typed arguments instead of
 * raw name strings. The paste, drop and submit-key handlers are registered under a string id and
 * removed by the matching Unregister method, which takes only that id, so both calls must use the
 * same id. The three draft methods share a string key in the same way. previewFromInput returns a
 * nullable string, and revokePreview accepts one.
 */
namespace Bit.BlazorUI;

internal static class BitAiPromptInputJsRuntimeExtensions
{
    /// <summary>
    /// The textarea and the row limit go to JavaScript together. The limit is sent on every call,
    /// so a changed limit only reaches the JavaScript side on the next call.
    /// </summary>
    internal static ValueTask BitAiPromptInputAutoResize(this IJSRuntime jsRuntime, ElementReference textarea, int maxRows)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.autoResize", textarea, maxRows);
    }

    internal static ValueTask BitAiPromptInputFocus(this IJSRuntime jsRuntime, ElementReference element)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.focus", element);
    }

    internal static ValueTask BitAiPromptInputClick(this IJSRuntime jsRuntime, ElementReference element)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.click", element);
    }

    /// <summary>
    /// The index and optional name pick which entry of the input element to preview. The result is
    /// nullable, so callers must handle a null value.
    /// </summary>
    internal static ValueTask<string?> BitAiPromptInputPreviewFromInput(this IJSRuntime jsRuntime, ElementReference input, int index, string? name)
    {
        return jsRuntime.Invoke<string?>("BitBlazorUI.AiPromptInput.previewFromInput", input, index, name);
    }

    internal static ValueTask BitAiPromptInputRevokePreview(this IJSRuntime jsRuntime, string? url)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.revokePreview", url);
    }

    /// <summary>
    /// The DotNetObjectReference lets the JavaScript side call back into this BitAiPromptInput
    /// instance. maxSize and disabled are sent only in this call, so new values reach JavaScript
    /// only through another registerPaste call. No method here sends them on their own.
    /// </summary>
    internal static ValueTask BitAiPromptInputRegisterPaste(this IJSRuntime jsRuntime, string id, ElementReference element, DotNetObjectReference<BitAiPromptInput> dotnetObj, long maxSize, bool disabled)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.registerPaste", id, element, dotnetObj, maxSize, disabled);
    }

    internal static ValueTask BitAiPromptInputUnregisterPaste(this IJSRuntime jsRuntime, string id)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.unregisterPaste", id);
    }

    /// <summary>
    /// This mirrors registerPaste with the same argument order, so the same ownership and
    /// re-registration rules apply to the drop handler.
    /// </summary>
    internal static ValueTask BitAiPromptInputRegisterDrop(this IJSRuntime jsRuntime, string id, ElementReference element, DotNetObjectReference<BitAiPromptInput> dotnetObj, long maxSize, bool disabled)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.registerDrop", id, element, dotnetObj, maxSize, disabled);
    }

    internal static ValueTask BitAiPromptInputUnregisterDrop(this IJSRuntime jsRuntime, string id)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.unregisterDrop", id);
    }

    /// <summary>
    /// The caret position comes back as int?, so a null result has to be handled before it is used
    /// as an index.
    /// </summary>
    internal static ValueTask<int?> BitAiPromptInputGetCaret(this IJSRuntime jsRuntime, ElementReference textarea)
    {
        return jsRuntime.Invoke<int?>("BitBlazorUI.AiPromptInput.getCaret", textarea);
    }

    internal static ValueTask BitAiPromptInputSetCaret(this IJSRuntime jsRuntime, ElementReference textarea, int position)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.setCaret", textarea, position);
    }

    internal static ValueTask<string?> BitAiPromptInputReadDraft(this IJSRuntime jsRuntime, string key)
    {
        return jsRuntime.Invoke<string?>("BitBlazorUI.AiPromptInput.readDraft", key);
    }

    internal static ValueTask BitAiPromptInputWriteDraft(this IJSRuntime jsRuntime, string key, string text)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.writeDraft", key, text);
    }

    internal static ValueTask BitAiPromptInputClearDraft(this IJSRuntime jsRuntime, string key)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.clearDraft", key);
    }

    /// <summary>
    /// submitOnEnter is fixed when the handler is registered. Changing the behavior needs
    /// unregisterSubmitKey followed by a new registration under the id.
    /// </summary>
    internal static ValueTask BitAiPromptInputRegisterSubmitKey(this IJSRuntime jsRuntime, string id, ElementReference textarea, bool submitOnEnter)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.registerSubmitKey", id, textarea, submitOnEnter);
    }

    internal static ValueTask BitAiPromptInputUnregisterSubmitKey(this IJSRuntime jsRuntime, string id)
    {
        return jsRuntime.InvokeVoid("BitBlazorUI.AiPromptInput.unregisterSubmitKey", id);
    }
}
