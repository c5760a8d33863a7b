using Microsoft.AspNetCore.Components;

namespace Bit.Blow;

/// <summary>
/// The handle's ONE renderer contribution (no style, no id — the indicator/label slots and
/// the pseudo-markup identity stay the content's): the connectable predicate + initiation
/// phase callback and the documented DOM↔instance target-identity mapping.
/// </summary>
public sealed class BlowHandleRegistration
{
    public Func<BlowConnection, bool>? IsValidConnection { get; init; }

    public EventCallback<BlowConnection> OnConnect { get; init; }

    /// <summary>
    /// Non-nullable but has no initializer, so an object built without setting it holds null here.
    /// </summary>
    public string DataType { get; init; }

    /// <summary>
    /// Null means no limit is expressed by this registration.
    /// </summary>
    public int? MaxConnections { get; init; }

    /// <summary>
    /// The documented DOM↔instance target-identity mapping: the node boundary stamps
    /// data-blow-handle-key onto every current handle (pseudo markup included); the
    /// surface resolves that fixed vocabulary back to the keyed instance — including the
    /// pseudo-provided default binding. Type+id stays the registration identity for
    /// connection records and the information pipeline.
    /// </summary>
    public static string Key(string nodeId, BlowHandleType type, string? handleId) =>
        $"{nodeId}\u001F{type}\u001F{handleId ?? string.Empty}";
}
