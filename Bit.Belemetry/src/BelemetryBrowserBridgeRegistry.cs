/*
 * Holds optional async callbacks for sending request batches, setting consent features and setting
 * the user; the consent and user setters store into private fields.
 */
namespace Bit.Belemetry;

internal sealed class BelemetryBrowserBridgeRegistry
{
    public Func<IReadOnlyList<BelemetryHttpRequest>, ValueTask>? SendRequests { get; set; }
    public Func<BelemetryFeatures, ValueTask>? SetConsent { set => SetConsentAsync = value; }
    public Func<string, ValueTask>? SetUser { set => SetUserAsync = value; }

    private Func<BelemetryFeatures, ValueTask>? SetConsentAsync;
    private Func<string, ValueTask>? SetUserAsync;
}
