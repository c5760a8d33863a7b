namespace Bit.BlazorUI;

/// <summary>
/// An image generated as part of the response stream.
/// </summary>
public sealed record BitAiImageEvent : BitAiPartScopedEvent
{
    /// <summary>Creates an image event.</summary>
    /// <param name="url">Where the image is — a URL or an inlined <c>data:image/...;base64,</c> URI.</param>
    /// <exception cref="ArgumentException"><paramref name="url"/> is <see langword="null" />, empty, or whitespace.</exception>
    public BitAiImageEvent(string url)
    {
        // Whitespace is rejected as well as empty, because a blank address cannot point at an
        // image. Alt, Width and Height are unchecked, so zero or negative sizes pass through.
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        Url = url;
    }

    /// <summary>Where the image is — a URL or an inlined <c>data:image/...;base64,</c> URI.</summary>
    public string Url { get; }

    /// <summary>Its accessible description, when known.</summary>
    public string? Alt { get; init; }

    /// <summary>Its width in pixels, when known.</summary>
    public int? Width { get; init; }

    /// <summary>Its height in pixels, when known.</summary>
    public int? Height { get; init; }

    /// <inheritdoc />
    public override string Type => "image";
}
