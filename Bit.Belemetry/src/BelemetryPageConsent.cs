namespace Bit.Belemetry;

/// <summary>
/// The consent flags the page's script last reported, as the browser sees them.
/// </summary>
internal sealed class BelemetryPageConsent
{
    private int _features;

    public BelemetryFeatures Features => (BelemetryFeatures)Volatile.Read(ref _features);

    public void Update(int features) => Volatile.Write(ref _features, features);
}
