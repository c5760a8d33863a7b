/*
 * Defines small value types shared across the library, plus a wrapper that gives any object
 * identity-based equality and hashing. Apart from the wrapper and the element holder, they are
 * records, so their equality compares every positional value.
 */
using System.Text.Json.Serialization;

namespace Bit.Blow;

internal readonly struct BlowSameReference(object value) : IEquatable<BlowSameReference>
{
    public object Value { get; } = value;

    /// <summary>
    /// Two wrappers are equal only when they hold the same instance, whatever Equals the wrapped
    /// type overrides.
    /// </summary>
    public bool Equals(BlowSameReference other) => ReferenceEquals(Value, other.Value);

    public override bool Equals(object? obj) => obj is BlowSameReference other && Equals(other);

    /// <summary>
    /// Uses the identity hash rather than an overridden GetHashCode, which keeps the hash
    /// consistent with the reference comparison in Equals.
    /// </summary>
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Value);
}

public sealed record BlowDomRect(double Left, double Top, double Width, double Height);

internal readonly record struct BlowElementReferenceLike
{
    public BlowElementReferenceLike(object? Reference)
    {
        this.Reference = Reference;
    }

    public object? Reference { get; }
}

public sealed record BlowHandleHit(
    string? NodeId,
    string HandleId,
    string HandleType,
    string Position,
    bool? ConnectableEnd = null);

internal sealed record BlowInputPolicy(
    bool PreventScrolling,
    bool PanOnScroll,
    bool ZoomOnScroll,
    string? ZoomKey,
    string? PanKey,
    bool KeyboardA11y,
    bool SelectAllKey,
    bool ClipboardKeys,
    bool HistoryKeys,
    string DeleteKeys);
