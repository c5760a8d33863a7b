namespace Bit.BlazorUI;

/// <summary>
/// Suggested next prompts, offered quietly alongside a finished turn.
/// </summary>
public sealed record BitAiFollowUpsEvent : BitAiEvent
{
    /// <summary>Creates a follow-ups event.</summary>
    /// <param name="followUps">The suggestions.</param>
    /// <exception cref="ArgumentNullException"><paramref name="followUps"/> is <see langword="null" />.</exception>
    public BitAiFollowUpsEvent(IReadOnlyList<string> followUps)
    {
        // Only the list reference is checked: an empty list, or null or blank entries inside it,
        // are accepted and kept as given.
        ArgumentNullException.ThrowIfNull(followUps);
        FollowUps = followUps;
    }

    /// <summary>The suggested next prompts.</summary>
    public IReadOnlyList<string> FollowUps { get; }

    /// <inheritdoc />
    public override string Type => "follow_ups";
}
