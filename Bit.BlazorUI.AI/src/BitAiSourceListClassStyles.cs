namespace Bit.BlazorUI;

/// <summary>
/// The class-style model of <see cref="BitAiSourceList"/> component.
/// </summary>
public class BitAiSourceListClassStyles
{
    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the root element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the header.
    /// </summary>
    public string? Header { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of the cards container.
    /// </summary>
    public string? List { get; set; }

    /// <summary>
    /// The CSS styles, CSS class names and ClassStyleProvider of each source card.
    /// </summary>
    public BitAiSourceCardClassStyles? SourceCard { get; set; }
}
