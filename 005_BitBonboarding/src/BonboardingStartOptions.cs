using System.Collections.Generic;


namespace Bit.Bonboarding;


public sealed class BonboardingStartOptions
{
    public string? StartAtStepId { get; }

    public int? StartAtIndex { get; }

    /// <summary>
    /// Resume and StopOthers default to true; the remaining booleans default to false.
    /// </summary>
    public bool Resume { get; } = true;

    public bool Force { get; }

    public IReadOnlyDictionary<string, object?>? State { get; }

    public bool StopOthers { get; } = true;

    public BonboardingBusyBehavior WhenBusy { get; }

    public bool Automatic { get; }

    public bool Preview { get; }
}
