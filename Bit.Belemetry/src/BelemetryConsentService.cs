namespace Bit.Belemetry;

/// <summary>
/// Consent and user id of one session. Outside the server they are the app's own state; on the
/// server the page keeps them, so only the page's script is told, and the session's diagnostics
/// drop what the page no longer grants.
/// </summary>
internal sealed class BelemetryConsentService(
    BelemetrySettings settings, BelemetryConsentState consent, BelemetryJsBridge bridge, BelemetryDiagnosticsService diagnostics)
    : IBelemetryConsent, IBelemetry
{
    public async ValueTask SetAsync(BelemetryFeatures features)
    {
        if (settings.IsServer)
        {
            diagnostics.Purge(bridge.PageConsent.Features & ~features);
            bridge.PageConsent.Update((int)features);
        }
        // Deciding raises Changed: the pipeline revokes what was withdrawn (queued records, stored
        // requests, sends in flight) and the global recorder is purged.
        else consent.Decide(features);
        // The script stores the decision (localStorage when Consent.Persist) and gates the page.
        await bridge.SetConsentAsync(features);
    }

    public async ValueTask SetUserAsync(string userId)
    {
        if (!settings.IsServer) consent.SetUser(userId);
        await bridge.SetUserAsync(userId);
    }
}
