/*
 * Carries an action name and detail text with each Changed event; the authentication provider
 * sends its trigger and a summary such as "anonymous".
 */
namespace Bit.BevTools;

/// <summary>Describes one change raised by <see cref="IBevToolsStateProvider.Changed"/>.</summary>
public sealed record BevToolsStateChangeInfo(string? Action = null, string? Detail = null)
{
    public string? RestoreToken { get; init; }

    public IReadOnlyList<KeyValuePair<string, object?>>? Arguments { get; init; }

    public static readonly BevToolsStateChangeInfo Empty = new(null, null);
}
