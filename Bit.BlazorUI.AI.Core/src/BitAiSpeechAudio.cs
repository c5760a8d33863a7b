namespace Bit.BlazorUI;

/// <summary>
/// Synthesized speech: the audio content and its content type. Disposing it disposes the content.
/// </summary>
public sealed class BitAiSpeechAudio : IAsyncDisposable
{
    /// <summary>
    /// Private, so instances are created only through FromStream. That path has already rejected a
    /// null stream and a blank content type.
    /// </summary>
    BitAiSpeechAudio(Stream content, string contentType, string? url)
    {
        this.Content = content;
        this.ContentType = contentType;
        this.Url = url;
    }

    /// <summary>
    /// The audio data.
    /// </summary>
    public Stream Content { get; }

    /// <summary>
    /// The media type of <see cref="Content" />.
    /// </summary>
    public string ContentType { get; }

    /// <summary>
    /// Where the audio can be fetched from, when it has an address.
    /// </summary>
    public string? Url { get; }

    /// <summary>
    /// Wraps a stream of audio of the given content type.
    /// </summary>
    public static BitAiSpeechAudio FromStream(Stream content, string contentType)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentType);
        return new BitAiSpeechAudio(content, contentType, null);
    }

    /// <summary>
    /// Wraps a read-only copy-free view over the given audio bytes.
    /// </summary>
    public static BitAiSpeechAudio FromBytes(byte[] content, string contentType)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The array is wrapped, not copied. Later changes to it show through the stream. The
        // stream is not writable.
        return FromStream(new MemoryStream(content, false), contentType);
    }

    /// <summary>
    /// Content is never null from the factories. Disposal is passed straight to the stream, so a
    /// repeated dispose behaves as that stream does.
    /// </summary>
    public ValueTask DisposeAsync() => this.Content?.DisposeAsync() ?? ValueTask.CompletedTask;
}
