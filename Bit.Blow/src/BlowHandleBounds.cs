namespace Bit.Blow;

/// <summary>
/// One handle's geometry in node-local pixels; its origin is the node's local origin.
/// The gesture layer hit tests and snaps against these, so the visible handle and its
/// live behavior cannot drift apart.
/// </summary>
public readonly record struct BlowHandleBounds(string HandleId, BlowHandleType Type, BlowPosition Position, double OffsetX, double OffsetY, bool ConnectableEnd = true)
{
    /// <summary>The stable identity key for a handle by type and id.</summary>
    public static string Key(BlowHandleType type, string? handleId)
    {
        // Null and empty ids both fall through to the bare type key, so they share one identity.
        if (!string.IsNullOrEmpty(handleId))
        {
            // A source and a target handle with the same id still get distinct keys, e.g.
            // "Source:a" and "Target:a".
            return $"{type}:{handleId}";
        }

        return type == BlowHandleType.Source ? "Source:" : "Target:";
    }
}
