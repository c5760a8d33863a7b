namespace Bit.Bonboarding;

/// <summary>
/// A <see cref="BonboardingAdvanceTrigger"/> as the browser library consumes it.
/// </summary>
public sealed record BonboardingAdvanceTriggerDescriptor
{
    /// <summary>The event listened for.</summary>
    public required string EventName { get; init; }

    /// <summary>
    /// The element the listener is attached to, or <see langword="null"/> to listen on
    /// the step's own target.
    /// </summary>
    public string? Selector { get; init; }

    /// <summary>
    /// A selector a dispatched event's <c>target</c> must match, or
    /// <see langword="null"/> to accept it whatever it is.
    /// </summary>
    public string? MatchSelector { get; init; }

    /// <summary>
    /// How long the page must stay settled before the step advances, in milliseconds.
    /// </summary>
    public int DelayMs { get; init; }
}
