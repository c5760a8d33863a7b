namespace Bit.Bonboarding;

/// <summary>
/// Exception raised for Bonboarding tour, step, and selector failures.
/// </summary>
public sealed class BonboardingException : Exception
{
    /// <summary>
    /// This is the only constructor. TourId and StepId are supplied through an object initializer
    /// after it runs and stay null when omitted.
    /// </summary>
    public BonboardingException(string message) : base(message) { }

    /// <summary>The affected tour ID, when known.</summary>
    public string? TourId { get; init; }

    /// <summary>The affected step ID, when known.</summary>
    public string? StepId { get; init; }
}
