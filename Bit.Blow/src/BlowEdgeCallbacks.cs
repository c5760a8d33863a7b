using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// The event callbacks wired onto a rendered edge.
/// </summary>
public sealed class BlowEdgeCallbacks
{
    /// <summary>Callbacks that carry no user interaction.</summary>
    public static readonly BlowEdgeCallbacks None = new();

    /// <summary>Asks for focus; the canvas's was-focused decides whether to select too.</summary>
    public EventCallback<bool> Activate { get; init; }

    /// <summary>Plain click: select exactly this edge.</summary>
    public EventCallback<PointerEventArgs> Select { get; init; }

    /// <summary>Keydown on the focused edge.</summary>
    public EventCallback Connect { get; init; }

    /// <summary>Plain click (no movement), for BlowCanvas.OnEdgeClick.</summary>
    public EventCallback<MouseEventArgs> Click { get; init; }

    /// <summary>
    /// These forward raw mouse events for the rendered edge; each stays unset when built from None.
    /// </summary>
    public EventCallback<MouseEventArgs> DoubleClick { get; init; }
    public EventCallback<MouseEventArgs> ContextMenu { get; init; }
    public EventCallback<MouseEventArgs> MouseEnter { get; init; }
    public EventCallback<MouseEventArgs> MouseMove { get; init; }
    public EventCallback<MouseEventArgs> MouseLeave { get; init; }
}
