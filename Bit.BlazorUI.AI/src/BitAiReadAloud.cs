namespace Bit.BlazorUI;

/// <summary>
/// Reads assistant replies aloud: synthesizes one reply at a time and plays it in the browser.
/// Cascaded by <see cref="BitAiChat"/> to the message actions.
/// </summary>
public sealed class BitAiReadAloud : IAsyncDisposable
{
    private readonly IJSRuntime _js;
    private readonly Func<BitAiMessage, CancellationToken, Task<BitAiSpeechAudio?>> _synthesize;
    private CancellationTokenSource? _cts;
    private string? _readingId;
    private string? _failedId;
    private bool _prepared;

    public BitAiReadAloud(IJSRuntime js, Func<BitAiMessage, CancellationToken, Task<BitAiSpeechAudio?>> synthesize)
    {
        _js = js;
        _synthesize = synthesize;
    }

    /// <summary>Raised when reading starts, ends or fails.</summary>
    public event Action? Changed;

    /// <summary>The error of the last failed reading.</summary>
    public string? Error { get; private set; }

    /// <summary>Reads each finished reply without being asked.</summary>
    public bool KeepReading { get; set; }

    /// <summary>The language to synthesize in (null: the synthesizer's default).</summary>
    public string? Language { get; set; }

    public bool IsReading(BitAiMessage message) => message is not null && _readingId == message.MessageId;

    public bool HasFailed(BitAiMessage message) => message is not null && _failedId == message.MessageId;

    /// <summary>Creates the browser's audio player ahead of the first reading.</summary>
    public async Task PrepareAsync()
    {
        if (_prepared) return;
        _prepared = true;
        try { await _js.InvokeVoidAsync("BitBlazorUI.AiReadAloud.prepare"); }
        catch (JSException) { _prepared = false; }
    }

    /// <summary>Reads a finished reply when <see cref="KeepReading"/> is on.</summary>
    public Task ReadNextAsync(BitAiMessage reply) => KeepReading ? ReadAsync(reply) : Task.CompletedTask;

    /// <summary>Stops the reading of the message, or starts it.</summary>
    public Task ToggleAsync(BitAiMessage message) => IsReading(message) ? StopAsync() : ReadAsync(message);

    public async Task StopAsync()
    {
        var cts = _cts;
        _cts = null;
        cts?.Cancel();
        if (_readingId is null) return;

        _readingId = null;
        Changed?.Invoke();
        try { await _js.InvokeVoidAsync("BitBlazorUI.AiReadAloud.stop"); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or ObjectDisposedException) { }
    }

    private async Task ReadAsync(BitAiMessage message)
    {
        await StopAsync();

        var cts = _cts = new CancellationTokenSource();
        _readingId = message.MessageId;
        _failedId = null;
        Error = null;
        Changed?.Invoke();

        try
        {
            await using var audio = await _synthesize(message, cts.Token) ?? throw new InvalidOperationException("Nothing to read.");
            using var stream = new DotNetStreamReference(audio.Content, leaveOpen: true);
            await _js.InvokeVoidAsync("BitBlazorUI.AiReadAloud.play", cts.Token, stream, audio.ContentType);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _failedId = message.MessageId;
            Error = e.Message;
        }

        if (ReferenceEquals(_cts, cts))
        {
            _cts = null;
            _readingId = null;
            Changed?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Changed = null;
        await StopAsync();
    }
}
