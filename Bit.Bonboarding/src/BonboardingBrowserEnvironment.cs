namespace Bit.Bonboarding;

/// <summary>
/// Facts about the browser a tour is playing in.
/// </summary>
/// <remarks>
/// A record rather than four constructor arguments because they always travel, and are
/// always read, together.
/// </remarks>
public sealed record BonboardingBrowserEnvironment
{
    /// <summary>Whether the user asked for reduced motion.</summary>
    public bool ReducedMotion { get; init; }

    /// <summary>Whether the document is laid out right to left.</summary>
    public bool RightToLeft { get; init; }

    /// <summary>The viewport size; 1024 by 768 unless measured.</summary>
    public BonboardingSize Viewport { get; init; } = new(1024, 768);

    /// <summary>Whether the primary input is coarse, i.e. a touch screen.</summary>
    public bool CoarsePointer { get; init; }

    /// <summary>An environment that has not been measured.</summary>
    public static BonboardingBrowserEnvironment Unknown { get; } = new();
}
