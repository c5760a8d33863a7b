using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

/// <summary>
/// A dictation microphone control. Speak instead of typing: the toggle records your voice and
/// inserts the words — recognized by the browser (<see cref="BitAiDictationMode.Browser"/>),
/// as an audio recording transcribed by <see cref="IBitAiSpeechToText"/> or <see cref="Transcriber"/>
/// (<see cref="BitAiDictationMode.Recording"/>), or whichever of the two the browser supports
/// (<see cref="BitAiDictationMode.Auto"/>).
/// </summary>
public partial class BitAiVoiceInput : BitAiComponentBase
{
    /// <summary>
    /// The default limit on a recording's length.
    /// </summary>
    public static readonly TimeSpan DefaultMaxRecordingDuration = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The default ceiling on a recording's <i>size</i>. A recording past this size fails as
    /// <c>too-large</c>. <see cref="MaxRecordingSize"/>.
    /// </summary>
    public const long DefaultMaxRecordingSize = 10L * 1024 * 1024;

    /// <summary>
    /// The time left at which the status announces it once.
    /// </summary>
    private static readonly TimeSpan TimeLeftWarning = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan ErrorDisplayDuration = TimeSpan.FromSeconds(5);

    /// <summary>The largest capacity the recording buffer reserves up front.</summary>
    private const int InitialRecordingBuffer = 512 * 1024;

    private enum Engine
    {
        /// <summary>Neither engine is available — <see cref="BitAiVoiceInput"/> draws nothing at all.</summary>
        None,

        Speech,
        Recording,
    }

#pragma warning disable IDE0032
    private BitAiIconClassesCache<BitToggleButtonClassStyles> _buttonClasses;
#pragma warning restore IDE0032

    /// <summary>
    /// The wrapper's handle for the dictation in progress. Zero means nothing started.
    /// </summary>
    private int _handle;

    /// <summary>
    /// Which engine produced the dictation <see cref="_handle"/> names — read where it is stopped,
    /// because the stop has to reach the wrapper that started it.
    /// </summary>
    private Engine _engineInUse = Engine.None;

    private bool _listening;

    /// <summary>
    /// The window between the button being pressed and the wrapper's answer arriving. Without it a
    /// second press inside that window would start the engine again before the component knew the
    /// first one had begun.
    /// </summary>
    private bool _starting;

    /// <summary>
    /// The window between a recording ending and its transcript arriving. Shows the button as
    /// loading and ignores presses meanwhile.
    /// </summary>
    private bool _transcribing;

    /// <summary>Whether an interim hypothesis has been raised that has not been cleared yet.</summary>
    private bool _hasInterim;

    private bool _probed;
    private bool _speechProbed;
    private bool _speechSupported;
    private bool _recordingProbed;
    private bool _recordingSupported;

    private string _status;

    /// <summary>The count-down the form shows while a recording runs; <see langword="null"/> otherwise.</summary>
    private string _countdown;

    /// <summary>The last dictation failure, shown briefly.</summary>
    private string _error;

    /// <summary>Bumped each <see cref="ShowError"/> so repeated failures re-render.</summary>
    private int _errorVersion;

    /// <summary>Bumped on every status change, so the live region re-announces it.</summary>
    private int _statusVersion;

    /// <summary>When the recording in progress is due to meet its cap; meaningful only while listening.</summary>
    private DateTimeOffset _recordingDeadline;

    private bool _timeLeftAnnounced;

    /// <summary>The countdown next to the button.</summary>
    private BitAiTimer _countdownTimer;

    private BitAiTimer _errorTimer;

    private CancellationTokenSource _transcribeCts;

    private DotNetObjectReference<BitAiVoiceInput> _dotnetObj;

    [Inject] private IJSRuntime _js { get; set; }

    /// <summary>
    /// BitParams cascading parameters to be applied to all child components within the current component's scope.
    /// When set, these parameters will propagate to all child components, allowing for consistent behavior and appearance across the component's usage.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiVoiceInput")]
    public BitAiVoiceInputParams? CascadingParameters { get; set; }

    /// <summary>
    /// Custom CSS classes for different parts of the component.
    /// Allows for more specific styling beyond what's provided by the standard styling properties.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiVoiceInputClassStyles? Classes { get; set; }

    /// <summary>
    /// The recognition language, as a BCP 47 tag. Also passed to <see cref="IBitAiSpeechToText"/>.
    /// </summary>
    [Parameter] public string? Language { get; set; }

    /// <summary>The maximum length of one recording. Recording engine only.</summary>
    [Parameter] public TimeSpan MaxRecordingDuration { get; set; } = DefaultMaxRecordingDuration;

    /// <summary>
    /// The most recording, in bytes, the component accepts; a recording past it fails as
    /// <c>too-large</c>. Recording engine only.
    /// </summary>
    [Parameter] public long MaxRecordingSize { get; set; } = DefaultMaxRecordingSize;

    /// <summary>
    /// Which engine listens: the browser's recognizer, the microphone plus an
    /// <see cref="IBitAiSpeechToText">server transcriber</see>, or — the default — whichever the
    /// browser supports. A mode the browser cannot serve shows no button at all.
    /// </summary>
    [Parameter] public BitAiDictationMode Mode { get; set; } = BitAiDictationMode.Auto;

    /// <summary>
    /// Raised with the settled, trimmed transcript text.
    /// </summary>
    [Parameter] public EventCallback<string> OnTranscript { get; set; }

    /// <summary>
    /// Raised with the recognizer's in-flight hypothesis; an empty string clears it.
    /// </summary>
    [Parameter] public EventCallback<string> OnInterim { get; set; }

    /// <summary>Raised with the dictation failure's code, e.g. <c>not-allowed</c>, <c>audio-capture</c>, <c>too-large</c>, <c>transcription-failed</c>.</summary>
    [Parameter] public EventCallback<string> OnError { get; set; }

    /// <summary>Raised when the component starts or stops listening — including when the recognizer stops on its own.</summary>
    [Parameter] public EventCallback<bool> OnListeningChanged { get; set; }

    /// <summary>How long the microphone may stay silent before the recording ends itself. Recording engine only.</summary>
    [Parameter] public TimeSpan? SilenceTimeout { get; set; }

    /// <summary>
    /// Inline styles for the component's element. These take precedence over any corresponding style specified in <see cref="Classes"/>.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiVoiceInputClassStyles? Styles { get; set; }

    /// <summary>
    /// Turns a recording into text: audio stream → media type → transcript — instead of a
    /// registered <see cref="IBitAiSpeechToText"/>. When both are given this one wins.
    /// </summary>
    [Parameter] public Func<Stream, string, CancellationToken, Task<string>>? Transcriber { get; set; }

    /// <summary><see langword="true"/> while the engine is listening.</summary>
    public bool IsListening => _listening;

    /// <summary>
    /// <see langword="true"/> while a finished recording is being transcribed.
    /// </summary>
    public bool IsTranscribing => _transcribing;

    /// <inheritdoc/>
    protected override string RootElementClass => "bit-aivci";

    /// <inheritdoc/>
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => _listening ? "bit-aivci-lsn" : string.Empty)
                    .Register(() => _listening && _engineInUse == Engine.Recording ? "bit-aivci-rec" : string.Empty)
                    .Register(() => _listening ? Classes?.Listening : string.Empty);
    }

    /// <inheritdoc/>
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root)
                    .Register(() => _listening ? Styles?.Listening : string.Empty);
    }

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);
        base.OnParametersSet();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Disabling a live instance stops it rather than leaving the recognizer running.
        if (Disabled && _listening)
        {
            await StopAsync();
        }

        if (Disabled && _error is not null)
        {
            HideError();
        }

        // A transcriber that arrived since the last probe changes what the element is going to be.
        if (_probed && !IsDisposing)
        {
            // Each probe runs at most once per instance because of its own flag, so re-probing on
            // every parameter set only reaches a capability that has not been checked yet.
            await ProbeAsync();
        }

        await base.OnParametersSetAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // Probing needs JS interop, which is only available after the first render; later renders
        // keep the first probe's answers.
        if (!firstRender || IsDisposing) return;

        await ProbeAsync();

        _probed = true;

        // Visible was false on the first render until the probe ran, so nothing shows without this
        // extra render.
        if (CurrentEngine != Engine.None && !IsDisposing)
        {
            // The probe found an engine: render the button.
            StateHasChanged();
        }
    }

    private IBitAiSpeechToText? _SpeechToText => GetAiService<IBitAiSpeechToText>();

    private bool HasTranscriber => Transcriber is not null || _SpeechToText is not null;

    /// <summary>
    /// Recording is preferred whenever a transcriber exists and the browser can record, except in
    /// Browser mode with speech support. Recording mode never falls back to speech, while Browser
    /// mode without speech falls back to recording.
    /// </summary>
    private Engine CurrentEngine => (HasTranscriber && _recordingSupported, Mode) switch
    {
        (true, BitAiDictationMode.Recording) => Engine.Recording,

        (_, BitAiDictationMode.Recording) => Engine.None,

        (_, BitAiDictationMode.Browser) when _speechSupported => Engine.Speech,

        (true, _) => Engine.Recording,

        _ when _speechSupported => Engine.Speech,

        _ => Engine.None,
    };

    /// <summary>Whether the element draws anything.</summary>
    private bool Visible => CurrentEngine != Engine.None || _listening || _transcribing;

    private async Task ProbeAsync()
    {
        // Recording capability comes first: "transcribe the recording" needs both halves.
        if (HasTranscriber && Mode != BitAiDictationMode.Browser && !_recordingProbed)
        {
            await ProbeRecordingAsync();
        }

        // Probed once per instance, and only when it can still change the engine.
        if (Mode != BitAiDictationMode.Recording && !_speechProbed && (CurrentEngine == Engine.None || Mode == BitAiDictationMode.Browser))
        {
            _speechProbed = true;
            _speechSupported = await _js.BitAiVoiceInputIsDictationSupported();
        }

        // Browser mode without speech support falls back to recording when a transcriber is there.
        if (HasTranscriber && Mode == BitAiDictationMode.Browser && !_speechSupported && !_recordingProbed)
        {
            await ProbeRecordingAsync();
        }
    }

    private async Task ProbeRecordingAsync()
    {
        _recordingProbed = true;
        _recordingSupported = await _js.BitAiVoiceInputIsRecordingSupported();
    }

    private async Task ToggleAsync()
    {
        if (Disabled || _starting || _transcribing) return;

        if (_listening)
        {
            await StopAsync();
            return;
        }

        if (CurrentEngine == Engine.None) return;

        // One callback reference for the component's life, so the wrapper's stored .NET
        // invocation target does not change between dictations.
        _dotnetObj ??= DotNetObjectReference.Create(this);

        _starting = true;

        try
        {
            if (CurrentEngine == Engine.Recording)
            {
                await StartRecordingAsync();
                return;
            }

            var handle = await _js.BitAiVoiceInputStartDictation(_dotnetObj, Language, UniqueId);

            _handle = handle;

            // Disabled is re-read after the await. A handle that arrives after disabling or disposing
            // is stopped and cleared, and the button never shows as listening.
            if (_handle > 0 && (Disabled || IsDisposing))
            {
                // The component was disabled or disposed while the wrapper was waiting for the mic.
                var h = _handle;
                // Zero the field before the stop call, so a callback that arrives meanwhile finds
                // no handle in progress.
                _handle = 0;
                await _js.BitAiVoiceInputStopDictation(h);
            }
            else if (_handle > 0)
            {
                _engineInUse = Engine.Speech;

                await SetListeningAsync(true, Strings.Listening);
            }
        }
        finally
        {
            _starting = false;
        }
    }

    private async Task StartRecordingAsync()
    {
        // A zero or negative duration falls back to the default of one minute.
        var maxDuration = MaxRecordingDuration > TimeSpan.Zero ? MaxRecordingDuration : DefaultMaxRecordingDuration;
        // Zero tells the wrapper that silence detection is off; null, zero and negative timeouts
        // all map to it.
        var silenceTimeout = SilenceTimeout is { } t && t > TimeSpan.Zero ? t.TotalMilliseconds : 0;

        var handle = await _js.BitAiVoiceInputStartRecording(
            _dotnetObj, maxDuration.TotalMilliseconds, silenceTimeout);

        // The component went away or was disabled while the microphone prompt was up: stop the
        // recording rather than leaking it.
        if (IsDisposing || Disabled)
        {
            if (handle > 0)
            {
                await _js.BitAiVoiceInputStopRecording(handle, transcribe: false);
            }

            return;
        }

        if (handle > 0)
        {
            _handle = handle;
            _engineInUse = Engine.Recording;
            _recordingDeadline = DateTimeOffset.UtcNow + maxDuration;
            // A cap of ten seconds or less counts as already announced, since the start status
            // covers it; for example a 5-second cap never gets a separate warning.
            _timeLeftAnnounced = maxDuration <= TimeLeftWarning;
            _countdown = Strings.RecordingCountdown(maxDuration);

            await SetListeningAsync(true, Strings.RecordingStarted(maxDuration));
            StartCountdown();
        }
        else if (handle < 0)
        {
            // A negative handle is the wrapper's answer: a microphone refusal, the device being
            // unavailable, or the recorder that would not start.
            await FailAsync(handle switch
            {
                -1 => "not-allowed",
                -2 => "audio-capture",
                _ => "recording-failed",
            });
        }
    }

    private async Task StopAsync()
    {
        var handle = _handle;
        // The handle is cleared before any await, so a second stop or a late wrapper callback
        // cannot stop the same dictation again.
        _handle = 0;

        if (_engineInUse == Engine.Recording)
        {
            StopCountdown();

            // Recording→Sending: the microphone is off, the file is going to the server; the
            // transcript arrives later through OnRecordingCompleted.
            _transcribing = true;
            // The transcribing flag is set before the stop call, so presses are ignored until
            // OnRecordingCompleted or a failure clears it.
            await SetListeningAsync(false, Strings.Transcribing);

            await _js.BitAiVoiceInputStopRecording(handle, transcribe: true);
            return;
        }

        await _js.BitAiVoiceInputStopDictation(handle);

        await SetListeningAsync(false, Strings.DictationStopped);
    }

    /// <summary>
    /// The component's two transcribers behind one call: the author's delegate when there is one,
    /// otherwise <see cref="IBitAiSpeechToText"/>.
    /// </summary>
    private Task<string?> TranscribeAsync(Stream audio, string contentType, CancellationToken cancellationToken)
    {
        if (Transcriber is not null)
        {
            return Transcriber(audio, contentType, cancellationToken);
        }

        // With neither transcriber present the result is null, which leaves the transcript empty
        // and raises no OnTranscript.
        return _SpeechToText is not null
            ? _SpeechToText.TranscribeAsync(audio, contentType, Language, cancellationToken)
            : Task.FromResult<string?>(null);
    }

    private async Task FailAsync(string error)
    {
        // The button comes back up and the failure is shown.
        _handle = 0;
        // Failure can come while sending as well as while listening, so the busy state is cleared
        // here too.
        _transcribing = false;
        StopCountdown();

        // failed: true routes the status through ShowError, which keeps it visible for five
        // seconds.
        await SetListeningAsync(false, Strings.DictationFailed(error), failed: true);
        await OnError.InvokeAsync(error);
    }

    private void ShowError(string error)
    {
        _error = error;
        // The span is keyed on this counter, so the same message twice in a row still re-renders
        // as a new element.
        _errorVersion++;

        _errorTimer ??= new BitAiTimer(InvokeAsync);
        // Each call restarts the five-second window, and the callback checks disposal because it
        // runs after the timer fires.
        _errorTimer.After(ErrorDisplayDuration, () =>
        {
            if (IsDisposing) return;

            _error = null;
            StateHasChanged();
        });
    }

    private void HideError()
    {
        _error = null;
        _errorTimer?.Cancel();
    }

    private void StartCountdown()
    {
        _countdownTimer ??= new BitAiTimer(InvokeAsync);

        // It ticks every 250 ms, and the UI re-renders only when the text or the status changes,
        // not on every tick.
        _countdownTimer.Every(TimeSpan.FromMilliseconds(250), () =>
        {
            if (!_listening || IsDisposing) return;

            var left = _recordingDeadline - DateTimeOffset.UtcNow;
            // Clamp at zero, because the wrapper's own cap may end the recording slightly after
            // the deadline.
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;

            var changed = false;

            // The status announces the time left once.
            if (!_timeLeftAnnounced && left <= TimeLeftWarning)
            {
                _timeLeftAnnounced = true;
                SetStatus(Strings.RecordingTimeLeft(left));
                changed = true;
            }

            var countdown = Strings.RecordingCountdown(left);
            if (countdown != _countdown)
            {
                _countdown = countdown;
                changed = true;
            }

            if (changed)
            {
                StateHasChanged();
            }
        });
    }

    private void StopCountdown()
    {
        _countdown = null;
        _countdownTimer?.Cancel();
    }

    /// <summary>Replaces the live region's content; bumps <see cref="_statusVersion"/> so a repeated phrase re-announces.</summary>
    private void SetStatus(string? status)
    {
        _status = status;
        _statusVersion++;
    }

    private BitToggleButtonClassStyles? _ButtonClasses => _buttonClasses.Get(
        "bit-icon-ai bit-icon-ai--Microphone", Classes?.Button, BitAiIconClasses.With);

    /// <summary>Sets the listening state and, when it changes it, invalidates the memoized attribute builders.</summary>
    private async Task SetListeningAsync(bool listening, string? status, bool failed = false)
    {
        var changed = _listening != listening;

        _listening = listening;
        SetStatus(status);

        if (changed)
        {
            // The class and style builders memoize their output, so they must be reset when the
            // listening flag flips.
            ClassBuilder.Reset();
            StyleBuilder.Reset();
        }

        if (failed)
        {
            ShowError(status);
        }
        else
        {
            HideError();
        }

        // A half-finished hypothesis never outlives the dictation it was a hypothesis of.
        if (!listening && _hasInterim)
        {
            _hasInterim = false;
            await OnInterim.InvokeAsync(string.Empty);
        }

        if (changed)
        {
            await OnListeningChanged.InvokeAsync(listening);
        }
    }

    /// <summary>
    /// The media type without its parameters; an untyped recording is sent as a generic binary body.
    /// </summary>
    private static string MediaType(string? contentType)
    {
        // Parameters are dropped, so for example "audio/webm;codecs=opus" is sent as "audio/webm".
        var type = contentType?.Split(';')[0].Trim();

        return string.IsNullOrEmpty(type) ? "application/octet-stream" : type;
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        if (IsDisposed || disposing is false) return;

        _countdownTimer?.Dispose();
        _errorTimer?.Dispose();

        // Cancel a transcription still in flight; its handler sees the cancellation and returns
        // without raising a failure.
        if (_transcribeCts is { } cts)
        {
            _transcribeCts = null;
            cts.Cancel();
        }

        try
        {
            // Recordings are stopped with transcribe: false, so no transcription starts while the
            // component is disposing.
            if (_listening)
            {
                _listening = false;

                if (_engineInUse == Engine.Recording)
                {
                    await _js.BitAiVoiceInputStopRecording(_handle, transcribe: false);
                }
                else
                {
                    await _js.BitAiVoiceInputStopDictation(_handle);
                }
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // The reference is released last, after the stop calls, so the wrapper can still call
            // back while it is stopping.
            _dotnetObj?.Dispose();
            _dotnetObj = null;
        }

        await base.DisposeAsync(disposing);
    }

    /// <summary>
    /// Called by the wrapper when a dictation's words become usable: the settled text and the
    /// in-flight hypothesis.
    /// </summary>
    [JSInvokable("OnTranscriptReceived")]
    public async Task _OnTranscriptReceived(string final, string interim)
    {
        if (IsDisposing) return;

        if (!string.IsNullOrWhiteSpace(final))
        {
            await OnTranscript.InvokeAsync(final.Trim());
        }

        // This tracks whether a clear is needed later, when listening ends.
        _hasInterim = !string.IsNullOrEmpty(interim);

        await OnInterim.InvokeAsync(interim ?? string.Empty);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Called by the wrapper on a dictation error.</summary>
    [JSInvokable("OnDictationError")]
    public async Task _OnDictationError(string error)
    {
        if (IsDisposing) return;

        await FailAsync(error);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Called by the wrapper when the recognizer has stopped on its own.
    /// </summary>
    [JSInvokable("OnDictationEnded")]
    public async Task _OnDictationEnded()
    {
        if (IsDisposing) return;

        // The recognizer has already ended, so the stale handle must not be sent to a stop call.
        _handle = 0;

        if (_listening)
        {
            await SetListeningAsync(false, Strings.DictationStopped);
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Called by the wrapper with a finished recording: <paramref name="audio"/> is a stream
    /// reference over the recorded blob, released when this method ends.
    /// </summary>
    [JSInvokable("OnRecordingCompleted")]
    public async Task _OnRecordingCompleted(IJSStreamReference audio, string contentType, long size)
    {
        try
        {
            if (IsDisposing) return;

            _handle = 0;
            StopCountdown();

            // A null stream or an empty recording counts as a stop with nothing to say, not as a
            // failure.
            if (audio is null || size <= 0)
            {
                // Nothing was captured.
                _transcribing = false;
                await SetListeningAsync(false, Strings.DictationStopped);
                await InvokeAsync(StateHasChanged);
                return;
            }

            // The check uses the wrapper's reported size before anything is read, so an oversized
            // recording is never transferred.
            if (size > MaxRecordingSize)
            {
                _transcribing = false;
                await FailAsync("too-large");
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Recording becomes Sending: the button stays busy until the transcript or the failure arrives.
            _transcribing = true;
            await SetListeningAsync(false, Strings.Transcribing);
            await InvokeAsync(StateHasChanged);

            var transcribeCts = new CancellationTokenSource();
            _transcribeCts = transcribeCts;

            string? transcript = null;

            try
            {
                var failed = false;

                try
                {
                    // Buffered, so the transcriber gets a seekable body.
                    using MemoryStream buffer = new(capacity: (int)Math.Min(size, InitialRecordingBuffer));

                    // The read cap matches MaxRecordingSize, so a stream longer than the reported
                    // size still cannot be read past the limit.
                    await using (var wire = await audio.OpenReadStreamAsync(MaxRecordingSize, transcribeCts.Token))
                    {
                        await wire.CopyToAsync(buffer, transcribeCts.Token);
                    }

                    // CopyToAsync leaves the position at the end; rewinding lets the transcriber
                    // read the body from its first byte.
                    buffer.Position = 0;

                    transcript = await TranscribeAsync(buffer, MediaType(contentType), transcribeCts.Token);
                }
                catch (Exception) when (transcribeCts.IsCancellationRequested || IsDisposing)
                {
                    // The component went away while the endpoint was answering — there is
                    // nothing to fail.
                    return;
                }
                catch (Exception)
                {
                    failed = true;
                }

                if (failed)
                {
                    _transcribing = false;
                    await FailAsync("transcription-failed");
                    await InvokeAsync(StateHasChanged);
                    return;
                }
            }
            finally
            {
                // Only clear the field when it still holds this call's source; a newer
                // transcription may have replaced it, and clearing that one would leave it
                // uncancellable on dispose.
                if (ReferenceEquals(_transcribeCts, transcribeCts))
                {
                    _transcribeCts = null;
                }

                transcribeCts.Dispose();
            }

            _transcribing = false;
            // The status is set directly because listening is already false, so there is no
            // listening change to raise.
            SetStatus(Strings.DictationStopped);

            if (!string.IsNullOrWhiteSpace(transcript))
            {
                await OnTranscript.InvokeAsync(transcript.Trim());
            }

            await InvokeAsync(StateHasChanged);
        }
        finally
        {
            // The JS stream reference is released on every path, including early returns, and
            // errors from a disconnected circuit are ignored.
            if (audio is not null)
            {
                try
                {
                    await audio.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
