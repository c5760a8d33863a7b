namespace Bit.BlazorUI;

/// <summary>
/// Class and style overrides for every part of a <see cref="BitAiStructuredDataView"/>.
/// </summary>
public class BitAiStructuredDataViewClassStyles
{
    /// <summary>
    /// The generic view region.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// The definition list of an object payload.
    /// </summary>
    public string? List { get; set; }

    /// <summary>
    /// One label/value row.
    /// </summary>
    public string? Entry { get; set; }

    /// <summary>
    /// A row's label.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// A row's value.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// An empty / null value placeholder.
    /// </summary>
    public string? Empty { get; set; }
}
