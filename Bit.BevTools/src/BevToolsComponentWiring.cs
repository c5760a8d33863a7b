namespace Bit.BevTools;

/// <summary>
/// The event bindings (handler delegates) a component pushed to its renderer in its last render,
/// with the total count; <see cref="Unavailable"/> is the reason when they couldn't be read.
/// </summary>
public sealed record BevToolsComponentWiring(IReadOnlyList<BevToolsEventBinding> Bindings, int TotalBindings, string? Unavailable)
{
    /// <summary>
    /// The wiring is <i>not readable</i>: no bindings, a total of zero, and the given reason.
    /// </summary>
    public static BevToolsComponentWiring NotReadable(string reason) => new([], 0, reason);
}
