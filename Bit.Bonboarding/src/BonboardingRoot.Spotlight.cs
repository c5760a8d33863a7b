namespace Bit.Bonboarding;

public sealed partial class BonboardingRoot
{
    /// <summary>The spotlight is drawn once there is a measured target and the step is not waiting for it.</summary>
    private bool ShowSpotlight => _options is { ShowSpotlight: true } && _session is { IsWaiting: false } && SpotlightRect is not null;
}
