/*
 * Attaches the resolved session to the request's options and, when caller capture applies, also
 * the call site from BevToolsCallSites. Capture is shared by this handler's SendAsync and by the
 * recorder's CaptureSession.
 */
namespace Bit.BevTools;

/// <summary>
/// Captures the active BevTools session once per outbound HTTP request and forwards the request.
/// </summary>
internal sealed class BevToolsHttpSessionHandler : DelegatingHandler
{
    internal static readonly HttpRequestOptionsKey<BevToolsSession> SessionKey = new("Bit.BevTools.Session");
    internal static readonly HttpRequestOptionsKey<BevToolsCallSites.CallSite> CallerKey = new("Bit.BevTools.Caller");

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Capture(request);
        return base.SendAsync(request, cancellationToken);
    }

    internal static void Capture(HttpRequestMessage request)
    {
        // An existing session entry makes repeat captures no-ops, so the first one wins.
        if (request.Options.TryGetValue(SessionKey, out _))
        {
            return;
        }

        var session = BevToolsSessionResolver.Resolve();
        if (session is null)
        {
            return;
        }

        // The session is stored even when disabled; only the caller lookup below is gated.
        request.Options.Set(SessionKey, session);

        if (session.IsEnabled &&
            session.IsCapturing &&
            session.Options.TrackHttp &&
            session.Options.CaptureHttpCallers)
        {
            request.Options.Set(CallerKey, BevToolsCallSites.Find(skipFrames: 0));
        }
    }
}
