namespace Bit.BlazorUI;

/// <summary>An image reference, either inline data or a URL, with optional alt text and dimensions.</summary>
public sealed class BitAiImagePart : BitAiMessagePart, IBitAiTextualPart
{
    /// <summary>Creates an image part referencing <paramref name="url"/> (image URL or <c>data:</c> URI).</summary>
    public BitAiImagePart(string url, string? partId = null) : base(partId)
    {
        // Blank URLs are rejected at construction, so Url is always usable.
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        Url = url;
    }

    /// <inheritdoc/>
    public override string Kind => "image";

    /// <summary>Image URL or data URI.</summary>
    public string Url { get; }

    /// <summary>Accessibility description of the image.</summary>
    public string? Alt { get; set; }

    /// <summary>Visible caption displayed under the image.</summary>
    public string? Caption { get; set; }

    /// <summary>Optional intrinsic width in pixels.</summary>
    public int? Width { get; set; }

    /// <summary>Optional intrinsic height in pixels.</summary>
    public int? Height { get; set; }

    /// <summary>
    /// An image contributes text only when it has alt text, so GetText skips images that have none.
    /// </summary>
    string? IBitAiTextualPart.Text => Alt is { } alt ? $"[image: {alt}]" : null;
}
