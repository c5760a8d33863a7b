/*
 * Exposes the message list's JavaScript functions as IJSRuntime extension methods. Each method
 * forwards its arguments to one BitBlazorUI.AiMessageList function and returns no result.
 */
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;

namespace Bit.BlazorUI;

internal static class BitAiMessageListJsRuntimeExtensions
{
    /// <summary>
    /// The id passed here is the key that the later setAutoScroll, scrollToBottom and dispose calls
    /// pass for the same list.
    /// </summary>
    internal static ValueTask BitAiMessageListObserve(this IJSRuntime jsRuntime, string id, ElementReference element, DotNetObjectReference<BitAiMessageList> dotnetObj, bool autoScroll) => jsRuntime.InvokeVoid("BitBlazorUI.AiMessageList.observe", id, element, dotnetObj, autoScroll);

    internal static ValueTask BitAiMessageListSetAutoScroll(this IJSRuntime jsRuntime, string id, bool autoScroll) => jsRuntime.InvokeVoid("BitBlazorUI.AiMessageList.setAutoScroll", id, autoScroll);
    internal static ValueTask BitAiMessageListScrollToBottom(this IJSRuntime jsRuntime, string id, ElementReference element, bool smooth) => jsRuntime.InvokeVoid("BitBlazorUI.AiMessageList.scrollToBottom", id, element, smooth);

    internal static ValueTask BitAiMessageListDispose(this IJSRuntime jsRuntime, string id) => jsRuntime.InvokeVoid("BitBlazorUI.AiMessageList.dispose", id);
}
