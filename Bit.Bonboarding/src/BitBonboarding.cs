namespace Bit.Bonboarding;

/// <summary>
/// Entry points for code that reaches the library by reflection or lazy loading.
/// </summary>
public static class BitBonboarding
{
    /// <summary>
    /// The onboarding service of <paramref name="services"/>' circuit, whether the services were
    /// registered or the 'Bit.Bonboarding.LazyLoad' switch builds them.
    /// </summary>
    public static IBonboardingService GetBonboardingService(IServiceProvider services) => BonboardingRuntime.Of(services).Service;
}
