/*
 * Bundles the tour definition, the service provider and an optional session into a read-only
 * object that is filled once through the constructor.
 */
namespace Bit.Bonboarding;

/// <summary>
/// Context passed to event callbacks and downstream actions.
/// </summary>
public sealed class BonboardingTourContext
{
    private readonly BonboardingTourDefinition _tour;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Stays null when the constructor is called without a session, because the parameter defaults
    /// to null.
    /// </summary>
    private readonly IBonboardingTourSession? _session;

    public BonboardingTourContext(
        BonboardingTourDefinition tour,
        IServiceProvider services,
        IBonboardingTourSession? session = null)
    {
        _tour = tour;
        _services = services;
        _session = session;
    }

    public BonboardingTourDefinition Tour => _tour;

    public IServiceProvider Services => _services;

    public IBonboardingTourSession? Session => _session;
}
