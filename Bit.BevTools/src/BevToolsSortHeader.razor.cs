#nullable enable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

/// <summary>
/// A sortable <c>th</c> that owns nothing: it reports <see cref="OnSort"/> with its own <see cref="Key"/>
/// and lets the panel decide the ordering, so one header is reusable across every panel.
/// </summary>
public partial class BevToolsSortHeader : ComponentBase
{
    /// <summary>The column this header represents.</summary>
    [Parameter, EditorRequired]
    public string Key { get; set; } = "";

    /// <summary>Rendered label.</summary>
    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    /// <summary>
    /// Tooltip for the header cell; null leaves the title attribute off.
    /// </summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>True when the view is ordered by this column; only then is the arrow shown.</summary>
    [Parameter]
    public bool Active { get; set; }

    /// <summary>
    /// Sort direction; only read while Active is true.
    /// </summary>
    [Parameter]
    public bool Ascending { get; set; }

    /// <summary>Right-aligns the header for numeric columns.</summary>
    [Parameter]
    public bool Numeric { get; set; } = true;

    /// <summary>
    /// Receives Key on click; the owning panel decides the new order.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSort { get; set; }
}
