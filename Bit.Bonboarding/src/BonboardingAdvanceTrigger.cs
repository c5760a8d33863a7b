namespace Bit.Bonboarding;

/// <summary>
/// Advances a step when a DOM event is raised.
/// The selector denotes a descendant event target (<c>Selector</c>), that event target must
/// itself match <c>MatchSelector</c> (defaults to the step selector), and the event must arrive
/// at least <c>DelayMs</c> milliseconds after the step becomes current.
/// </summary>
public sealed class BonboardingAdvanceTrigger
{
    /// <summary>The normalized DOM event name, such as <c>click</c>.</summary>
    public string EventName { get; init; } = "";

    /// <summary>Null means the step selector receives the event directly.</summary>
    public string? Selector { get; init; }

    /// <summary>
    /// Optional selector applied to the resolved event target before the trigger can advance.
    /// Defaults to <see cref="BonboardingStepDefinition.Selector"/>.
    /// </summary>
    public string? MatchSelector { get; init; }

    /// <summary>
    /// Defaults to 0, so a matching event can advance the step as soon as the step is current. With
    /// 500, events in the first half second are ignored.
    /// </summary>
    public int DelayMs { get; init; }
}
