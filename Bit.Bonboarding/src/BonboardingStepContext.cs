/*
 * Bundles what a step's callbacks receive: the tour session, the step definition, its index, a
 * service provider and a cancellation token, each fixed at construction.
 */
using System;
using System.Threading;

namespace Bit.Bonboarding;


public sealed class BonboardingStepContext
{
    private readonly IBonboardingTourSession session;
    private readonly BonboardingStepDefinition step;
    private readonly int index;
    private readonly IServiceProvider services;
    private readonly CancellationToken cancellationToken;


    /// <summary>
    /// When no token is passed, the default token is used, and it never signals cancellation.
    /// </summary>
    public BonboardingStepContext(IBonboardingTourSession session, BonboardingStepDefinition step, int index, IServiceProvider services, CancellationToken cancellationToken = default)
    {
        this.session = session;
        this.step = step;
        this.index = index;
        this.services = services;
        this.cancellationToken = cancellationToken;
    }

    public IBonboardingTourSession Session => session;

    public BonboardingStepDefinition Step => step;

    public int Index => index;

    public IServiceProvider Services => services;

    public CancellationToken CancellationToken => cancellationToken;

    /// <summary>
    /// Starts as null, and only code inside this class can set it.
    /// </summary>
    public string? ValidationMessage { get; private set; }
}
