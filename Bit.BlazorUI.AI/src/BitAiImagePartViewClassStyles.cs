namespace Bit.BlazorUI;

/// <summary>
/// Custom CSS classes and styles for <see cref="BitAiImagePartView"/>.
/// </summary>
public class BitAiImagePartViewClassStyles
{
    /// <summary>
    /// Custom CSS classes for the root element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// Custom CSS classes for the image element.
    /// </summary>
    public string? Image { get; set; }

    /// <summary>
    /// Parameters forwarded to the load button that protects the reader's privacy.
    /// </summary>
    public BitActionButtonClassStyles? ImagePlaceholder { get; set; }

    /// <summary>
    /// Custom CSS classes for alternative text shown when an unknown image is blocked.
    /// </summary>
    public string? BlockedImage { get; set; }

    /// <summary>
    /// Custom CSS classes for the caption element.
    /// </summary>
    public string? Caption { get; set; }
}
