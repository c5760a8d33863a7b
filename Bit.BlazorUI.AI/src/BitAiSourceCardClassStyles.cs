namespace Bit.BlazorUI;

/// <summary>
/// The class-style model of <see cref="BitAiSourceCard"/> component.
/// </summary>
public class BitAiSourceCardClassStyles
{
    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the root element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the inner card.
    /// </summary>
    public BitCardClassStyles? Card { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the inner content container.
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the number index.
    /// </summary>
    public string? Index { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the body container.
    /// </summary>
    public string? Body { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the title.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the site row.
    /// </summary>
    public string? Site { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the favicon image.
    /// </summary>
    public string? Favicon { get; set; }
}
