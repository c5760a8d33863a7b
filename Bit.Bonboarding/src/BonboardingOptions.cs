namespace Bit.Bonboarding;

/// <summary>
/// Service-level Bonboarding defaults.
/// Applied when a tour or step does not specify its own configuration.
/// </summary>
public sealed class BonboardingOptions : BonboardingStepOptions
{
    /// <summary>
    /// Localized labels used by built-in controls.
    /// </summary>
    public BonboardingLabels Labels { get; set; } = new();

    /// <summary>
    /// Gets a value indicating whether tour progress is persisted in the current scope.
    /// Disable this option to use in-memory progress only.
    /// </summary>
    public bool Persist { get; set; } = true;

    /// <summary>
    /// Prefix used to namespace persisted state keys.
    /// </summary>
    public string? StorageKeyPrefix { get; set; } = "bit-bonboarding:";

    /// <summary>
    /// Where progress is persisted: <c>Browser</c>, <c>Server</c>, or <c>Application</c>.
    /// </summary>
    public BonboardingStorageLocation StorageLocation { get; set; }

    /// <summary>
    /// Optional scope resolver for per-user, per-tenant, or other server-side isolation.
    /// </summary>
    public Func<IServiceProvider, CancellationToken, ValueTask<string>>? StorageScope { get; set; } = null;
    
    /// <summary>
    /// Whether the browser is navigated to a step's route before the step becomes current.
    /// </summary>
    public bool AutoNavigateToStepRoute { get; set; } = true;

    /// <summary>
    /// Optional global policy for automatic starts declared by a tour or step.
    /// </summary>
    public Func<BonboardingTourContext, ValueTask<bool>>? CanAutoStart { get; set; } = null;

    /// <summary>Records JavaScript diagnostics in the console.</summary>
    public bool EnableJsDiagnostics { get; set; } = false;
}
