/*
 * Init-only settings for starting a tour; Resume and StopOthers default to true, and every other
 * option defaults to null, false or the enum's default.
 */
using System.Collections.Generic;


namespace Bit.Bonboarding;


public sealed class BonboardingStartOptions
{
    public string? StartAtStepId { get; init; }

    public int? StartAtIndex { get; init; }

    public bool Resume { get; init; } = true;

    public bool Force { get; init; }

    public IReadOnlyDictionary<string, object?>? State { get; init; }

    public bool StopOthers { get; init; } = true;

    public BonboardingBusyBehavior WhenBusy { get; init; }

    public bool Automatic { get; init; }

    public bool Preview { get; init; }
}
