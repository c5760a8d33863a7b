using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// A collapsible group in the component inspector.
/// </summary>
public partial class BevToolsInspectorSection : ComponentBase
{
    private bool _open;
    private bool _initialized;
    private bool _lastCollapsed;

    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>
    /// Start collapsed. This is read only when the section is first rendered, and whenever it changes: collapsing a
    /// section does not collapse the ones inside it.
    /// </summary>
    [Parameter]
    public bool Collapsed { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void OnParametersSet()
    {
        // The first pass always sets the open state; later passes only when Collapsed changed, so
        // a user's toggle survives re-renders with the same value.
        if (!_initialized || Collapsed != _lastCollapsed)
        {
            _initialized = true;
            _open = !Collapsed;
        }
        // Recorded on every pass, including the first, so the next pass compares against what the
        // parent last passed.
        _lastCollapsed = Collapsed;
    }
}
