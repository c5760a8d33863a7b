using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// Presents one home-page note in depth: a heading, a lead, its facts, and an optional closing remark.
/// </summary>
public partial class AppHomeNoteView : AppComponentBase
{
    /// <summary>The note's heading.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = default!;

    /// <summary>The detailed note this presentation renders.</summary>
    [Parameter, EditorRequired]
    public AppHomeNote Note { get; set; } = default!;

    /// <summary>Raised when the person closes the section.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }
}
