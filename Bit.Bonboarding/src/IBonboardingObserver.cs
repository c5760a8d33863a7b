/*
 * Receives walkthrough events asynchronously, one BonboardingEvent per call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Bonboarding;

/// <summary>
/// Receives walkthrough events.
/// </summary>
public interface IBonboardingObserver
{
    ValueTask OnEventAsync(BonboardingEvent onboardingEvent, CancellationToken cancellationToken = default);
}
