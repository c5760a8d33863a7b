/*
 * Bundles a node's event callbacks as init-only EventCallback properties, so a caller sets only
 * the ones it handles in an object initializer and every other stays at its default value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// The node's gesture, focus and pointer callbacks; <see cref="None"/> is the empty set.
/// </summary>
public sealed class BlowNodeCallbacks
{
    public EventCallback<PointerEventArgs> DragStart { get; init; }

    /// <summary>
    /// Unlike the other argument-carrying callbacks here, this one passes a plain bool rather than
    /// browser event args.
    /// </summary>
    public EventCallback<bool> Activate { get; init; }

    public EventCallback Connect { get; init; }

    public EventCallback<FocusEventArgs> Focus { get; init; }

    public EventCallback<MouseEventArgs> Click { get; init; }

    public EventCallback<MouseEventArgs> DoubleClick { get; init; }

    public EventCallback<MouseEventArgs> ContextMenu { get; init; }

    public EventCallback<MouseEventArgs> MouseEnter { get; init; }

    public EventCallback<MouseEventArgs> MouseMove { get; init; }

    public EventCallback<MouseEventArgs> MouseLeave { get; init; }

    public static readonly BlowNodeCallbacks None = new();
}
