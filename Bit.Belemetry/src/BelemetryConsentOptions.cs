namespace Bit.Belemetry;

/// <summary>
/// `?` Configures Belemetry consent handling.
/// </summary>
public sealed class BelemetryConsentOptions
{
    /// <summary>
    /// Consent is persisted unless explicitly turned off.
    /// </summary>
    private bool _persist = true;
    private bool _honorGlobalPrivacyControl = true;
    /// <summary>
    /// Once this many events are waiting for a consent decision, no more are buffered.
    /// </summary>
    private int _pendingLimit = 500;

    /// <summary>`?` Default consent until the user makes an explicit choice. Default: none.</summary>
    public BelemetryFeatures Default { get; set; }

    /// <summary>`?` Store explicit consent in the browser (localStorage). Default: true.</summary>
    public bool Persist { get => _persist; set => _persist = value; }

    /// <summary>`?` Honor the browser Global Privacy Control signal. Default: true.</summary>
    public bool HonorGlobalPrivacyControl { get => _honorGlobalPrivacyControl; set => _honorGlobalPrivacyControl = value; }

    /// <summary>`?` BOUND-QUEUE. Maximum events buffered while consent is undecided. Default: 500.</summary>
    public int PendingLimit { get => _pendingLimit; set => _pendingLimit = value; }
}
