/*
 * Describes one prompt attachment as an immutable record holding identity, upload state and
 * display data, with its content coming from either a stream factory or inline bytes.
 * OpenReadAsync picks the content source and prefers the factory. ReadAllBytesAsync drains that
 * stream once per instance and caches the bytes. InferKind separately maps a MIME type or a file
 * extension to a coarse kind.
 */
using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// A user-provided attachment to a prompt.
/// </summary>
public sealed record BitAiAttachment
{
    /// <summary>
    /// Keyed by object identity, not record equality, so a copy made with a with-expression starts
    /// with no cached bytes, and an entry is dropped once its attachment is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<BitAiAttachment, byte[]> ReadContent = new();

    public BitAiAttachment(string attachmentId, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(attachmentId);
        ArgumentNullException.ThrowIfNull(name);
        AttachmentId = attachmentId;
        Name = name;
    }

#pragma warning disable CS8618 // Non-nullable property must contain a non-null value when exiting constructor.
    private BitAiAttachment() { }
#pragma warning restore CS8618

    public string AttachmentId { get; private init; }

    public string Name { get; init; }

    public string? ContentType { get; init; }

    public long? Size { get; init; }

    public BitAiAttachmentKind Kind { get; init; }

    public BitAiAttachmentStatus Status { get; init; } = BitAiAttachmentStatus.Ready;

    public double? Progress { get; init; }

    public string? Error { get; init; }

    public string? Url { get; init; }

    public string? ThumbnailUrl { get; init; }

    /// <summary>
    /// Inline content bytes.
    /// </summary>
    public ReadOnlyMemory<byte>? Data { get; init; }

    /// <summary>
    /// On-demand streaming access to the content, re-openable for retries. Not serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Func<CancellationToken, ValueTask<Stream>>? ContentFactory { get; init; }

    public IReadOnlyDictionary<string, object?>? Metadata { get; init; }

    /// <summary>
    /// Opens a read stream over <see cref="ContentFactory"/> or, failing that, <see cref="Data"/>.
    /// </summary>
    public async ValueTask<Stream> OpenReadAsync(CancellationToken cancellationToken = default)
    {
        if (ContentFactory is not null)
        {
            // The factory is invoked on every call, so each read gets a new stream that the caller
            // must dispose.
            return await ContentFactory(cancellationToken).ConfigureAwait(false);
        }

        if (Data is { } data)
        {
            // Copies the bytes into a fresh array so the returned stream is read-only and detached
            // from the caller's memory.
            return new MemoryStream(data.ToArray(), writable: false);
        }

        throw new InvalidOperationException($"Attachment '{Name}' has no inline data and no content factory. Set {nameof(Data)} or {nameof(ContentFactory)}.");
    }

    public async ValueTask<byte[]> ReadAllBytesAsync(CancellationToken cancellationToken = default)
    {
        // A hit returns the same array instance each time without reopening the source.
        if (ReadContent.TryGetValue(this, out var cached))
        {
            return cached;
        }

        await using var stream = await OpenReadAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        var bytes = buffer.ToArray();
        // Two concurrent first reads both copy the stream, and AddOrUpdate lets the later one
        // overwrite the earlier entry.
        ReadContent.AddOrUpdate(this, bytes);

        return bytes;
    }

    /// <summary>
    /// Infers a coarse kind from a MIME type, falling back to the file extension.
    /// </summary>
    public static BitAiAttachmentKind InferKind(string? contentType, string? fileName = null)
    {
        // The MIME type wins when it matches one of these checks; any other type, such as
        // text/plain, falls through to the extension, so ("text/plain", "a.PNG") yields Image.
        if (!string.IsNullOrEmpty(contentType))
        {
            if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return BitAiAttachmentKind.Image;
            }

            if (contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            {
                return BitAiAttachmentKind.Audio;
            }

            if (contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                return BitAiAttachmentKind.Video;
            }

            if (contentType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase))
            {
                return BitAiAttachmentKind.Document;
            }
        }

        // Lowercasing makes ".JPG" match; a null file name, or one without an extension, yields an
        // empty string and therefore File.
        var extension = System.IO.Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        return extension switch
        {
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp" or ".svg" or ".avif" => BitAiAttachmentKind.Image,
            ".mp3" or ".wav" or ".ogg" or ".m4a" or ".flac" => BitAiAttachmentKind.Audio,
            ".mp4" or ".webm" or ".mov" or ".mkv" => BitAiAttachmentKind.Video,
            ".pdf" or ".doc" or ".docx" or ".pptx" or ".odt" => BitAiAttachmentKind.Document,
            _ => BitAiAttachmentKind.File,
        };
    }
}
