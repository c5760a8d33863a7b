namespace Bit.BlazorUI;

/// <summary>
/// Thin wrappers over the browser functions of the artifact view, the voice input and the Markdown view
/// (window.BitBlazorUI.AiArtifactView / AiVoiceInput / AiMarkdownView in the library's script).
/// </summary>
internal static class BitAiJsRuntimeExtensions
{
    /// <summary>Puts the expanded panel over the page and reports an Escape inside its frame.</summary>
    internal static ValueTask BitAiArtifactViewExpand(this IJSRuntime jsRuntime, string panelId, DotNetObjectReference<BitAiArtifactView> dotnetObj)
        => jsRuntime.InvokeVoid("BitBlazorUI.AiArtifactView.expand", panelId, dotnetObj);

    internal static ValueTask BitAiArtifactViewCollapse(this IJSRuntime jsRuntime, string panelId)
        => jsRuntime.InvokeVoid("BitBlazorUI.AiArtifactView.collapse", panelId);

    /// <summary>Saves the text as a file download.</summary>
    internal static ValueTask BitAiArtifactViewDownloadText(this IJSRuntime jsRuntime, string name, string text, string mime)
        => jsRuntime.InvokeVoid("BitBlazorUI.AiArtifactView.downloadText", name, text, mime);

    internal static ValueTask<bool> BitAiVoiceInputIsDictationSupported(this IJSRuntime jsRuntime)
        => jsRuntime.Invoke<bool>("BitBlazorUI.AiVoiceInput.isDictationSupported");

    internal static ValueTask<bool> BitAiVoiceInputIsRecordingSupported(this IJSRuntime jsRuntime)
        => jsRuntime.Invoke<bool>("BitBlazorUI.AiVoiceInput.isRecordingSupported");

    /// <summary>Starts live recognition; the handle is positive, or 0 when it could not start.</summary>
    internal static ValueTask<int> BitAiVoiceInputStartDictation(this IJSRuntime jsRuntime, DotNetObjectReference<BitAiVoiceInput> dotnetObj, string? language, string id)
        => jsRuntime.Invoke<int>("BitBlazorUI.AiVoiceInput.startDictation", dotnetObj, language, id);

    internal static ValueTask BitAiVoiceInputStopDictation(this IJSRuntime jsRuntime, int handle)
        => jsRuntime.InvokeVoid("BitBlazorUI.AiVoiceInput.stopDictation", handle);

    /// <summary>Starts recording the microphone; the handle is positive, or -1 (refused), -2 (no device), -3 (failed).</summary>
    internal static ValueTask<int> BitAiVoiceInputStartRecording(this IJSRuntime jsRuntime, DotNetObjectReference<BitAiVoiceInput>? dotnetObj, double maxDurationMs, double silenceTimeoutMs)
        => jsRuntime.Invoke<int>("BitBlazorUI.AiVoiceInput.startRecording", dotnetObj, maxDurationMs, silenceTimeoutMs);

    /// <summary>Stops the recording; with <paramref name="transcribe"/> the audio goes to OnRecordingCompleted.</summary>
    internal static ValueTask BitAiVoiceInputStopRecording(this IJSRuntime jsRuntime, int handle, bool transcribe)
        => jsRuntime.InvokeVoid("BitBlazorUI.AiVoiceInput.stopRecording", handle, transcribe);

    /// <summary>Scrolls to and focuses the element a footnote link points at.</summary>
    internal static ValueTask BitAiMarkdownViewFollow(this IJSRuntime jsRuntime, string targetId)
        => jsRuntime.InvokeVoid("BitBlazorUI.AiMarkdownView.follow", targetId);
}
