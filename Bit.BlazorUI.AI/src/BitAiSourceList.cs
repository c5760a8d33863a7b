using Microsoft.AspNetCore.Components;

namespace Bit.BlazorUI;

/// <summary>
/// The "Sources" block under a chat answer — header, then one <see cref="BitAiSourceCard"/> per source.
/// </summary>
public partial class BitAiSourceList : BitAiComponentBase
{
    /// <summary>
    /// The cascading values from the closest <see cref="BitAiSourceListParams"/> component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiSourceList")]
    public BitAiSourceListParams? CascadingParameters { get; set; }

    /// <summary>
    /// The resolved citations of a message, in any order, duplicates allowed.
    /// </summary>
    [Parameter]
    public IReadOnlyList<BitAiCitation>? Citations { get; set; }

    /// <summary>
    /// The custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiSourceListClassStyles? Classes { get; set; }

    /// <summary>
    /// The callback that is called when a source card is activated. When omitted, the cards
    /// render as links to their sources' http(s) URLs.
    /// </summary>
    [Parameter]
    public EventCallback<BitAiCitationSource> OnSourceClick { get; set; }

    /// <summary>
    /// Whether to show the "Sources" header.
    /// </summary>
    [Parameter]
    public bool ShowHeading { get; set; } = true;

    /// <summary>
    /// The custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiSourceListClassStyles? Styles { get; set; }

    private List<(int SortNumber, BitAiCitationSource Source)> _sources = [];

    /// <summary>
    /// The CSS class of the root element.
    /// </summary>
    protected override string RootElementClass => "bit-aisrl";

    /// <summary>
    /// Registers the names of all CSS Classes to their relevant slots/parts.
    /// </summary>
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    /// <summary>
    /// Registers the values of all CSS Styles to their relevant slots/parts.
    /// </summary>
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // One visible card per distinct source; duplicate sources collapse to the first reference.
        _sources = (Citations ?? [])
            .GroupBy(c => c.Source.SourceId, StringComparer.Ordinal)
            .Select(g => (SortNumber: g.Min(c => c.Number ?? int.MaxValue), Source: g.First().Source))
            .OrderBy(x => x.SortNumber)
            .ToList();

        base.OnParametersSet();
    }

    /// <summary>
    /// The list's aria-labelledby points here when the heading is shown; the suffix keeps this id
    /// apart from the root element's id.
    /// </summary>
    private string HeaderId => _Id + "-hdr";
}
