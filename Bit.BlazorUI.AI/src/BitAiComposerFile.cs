using Microsoft.JSInterop;

namespace Bit.BlazorUI;

/// <summary>Describes a file that the composer rejected and the reason for it.</summary>
public sealed record BitAiAttachmentRejection(string FileName, string? ContentType, long Size, BitAiAttachmentRejectionReason Reason);

/// <summary>A file picked in the composer that can be converted into a <see cref="BitAiAttachment"/>.</summary>
public sealed partial record BitAiComposerFile
{
    public string Name { get; } = default!;
    public string? ContentType { get; } = default!;
    public long Size { get; } = default!;
    public IJSStreamReference Content { get; } = default!;
    public string? PreviewUrl { get; } = default!;

    /// <summary>
    /// Files larger than maxInlineSize become lazy attachments that open the stream on demand;
    /// smaller ones are read fully into memory now. maxAllowedSize caps every read.
    /// </summary>
    public async Task<BitAiAttachment> ToAttachmentAsync(long maxAllowedSize, long maxInlineSize = long.MaxValue, CancellationToken cancellationToken = default)
    {
        var content = Content;
        if (content is null) return ToAttachment();
        // The lazy path leaves the stream reference undisposed, because the factory must still
        // open it later, possibly more than once.
        if (Size > maxInlineSize)
            return CreateLazyAttachment(Name, ContentType, Size, ct => content.OpenReadStreamAsync(maxAllowedSize, ct), PreviewUrl);
        // Only the inline path disposes the JS stream reference, once its bytes are copied.
        await using (content.ConfigureAwait(false))
        {
            await using var stream = await content.OpenReadStreamAsync(maxAllowedSize, cancellationToken).ConfigureAwait(false);
            // Capacity is only a starting size. It is clamped because MemoryStream takes an int:
            // Size 3,000,000 with maxAllowedSize 1,000,000 gives 1,000,000, and a negative Size
            // gives 0.
            using var buffer = new MemoryStream((int)Math.Clamp(Size, 0, Math.Min(maxAllowedSize, int.MaxValue)));
            await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            return Create(buffer.ToArray());
        }
    }

    /// <summary>A file the browser handed over (pasted or dropped), its bytes behind <paramref name="content"/>.</summary>
    [JsonConstructor]
    public BitAiComposerFile(string name, string? contentType, long size, IJSStreamReference content, string? previewUrl)
        => (Name, ContentType, Size, Content, PreviewUrl) = (name, contentType, size, content, previewUrl);

    /// <summary>The file without content (no stream): an attachment of its name, type and size.</summary>
    public BitAiAttachment ToAttachment() => new(BitAiId.New("att"), Name)
    {
        ContentType = ContentType,
        Size = Size,
        Kind = BitAiAttachment.InferKind(ContentType, Name),
        ThumbnailUrl = PreviewUrl,
        Status = BitAiAttachmentStatus.Ready,
    };

    /// <summary>The file with its bytes read.</summary>
    internal BitAiAttachment Create(byte[] bytes) => CreateAttachment(Name, ContentType ?? "application/octet-stream", bytes, PreviewUrl);

    /// <summary>
    /// The data URL embeds the bytes as base64, about 4/3 of their size.
    /// </summary>
    internal static BitAiAttachment CreateAttachment(string name, string contentType, byte[] bytes, string? previewUrl = null) => new(BitAiId.New("att"), name)
    {
        ContentType = contentType,
        Size = bytes.LongLength,
        Kind = BitAiAttachment.InferKind(contentType, name),
        Data = bytes,
        Url = "data:" + contentType + ";base64," + Convert.ToBase64String(bytes),
        ThumbnailUrl = previewUrl,
        Status = BitAiAttachmentStatus.Ready,
    };
    internal static BitAiAttachment CreateLazyAttachment(string name, string contentType, long size, Func<CancellationToken, ValueTask<Stream>> open, string? previewUrl) => new(BitAiId.New("att"), name)
    {
        ContentType = contentType,
        Size = size,
        Kind = BitAiAttachment.InferKind(contentType, name),
        ContentFactory = open,
        ThumbnailUrl = previewUrl,
        Status = BitAiAttachmentStatus.Ready,
    };
}

/// <summary>Autocomplete mention suggestion shown while typing <c>@query</c>.</summary>
public sealed record BitAiMentionItem(string Label, string? Description = null, string? Icon = null);
