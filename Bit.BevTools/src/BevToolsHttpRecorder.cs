/*
 * Gates recording of outbound HTTP calls: a session is looked up from the request, and the call
 * goes either to the message handler's recording path or straight to the given next delegate.
 */
namespace Bit.BevTools;

/// <summary>
/// HTTP recorder that resolves the active <see cref="BevToolsSession"/> fresh on every call.
/// </summary>
internal sealed class BevToolsHttpRecorder : IBevToolsHttpRecorder
{
    public static readonly BevToolsHttpRecorder Instance = new();

    public void CaptureSession(HttpRequestMessage request)
    {
        BevToolsHttpSessionHandler.Capture(request);
    }

    public Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> next,
        bool attachedSessionsOnly,
        CancellationToken cancellationToken)
    {
        var session = BevToolsHttpMessageHandler.ResolveSession(request);
        // A null session or any failed check, including a session not attached at runtime when
        // attachedSessionsOnly is set, skips recording.
        if (session?.IsEnabled == true &&
            session.Options.TrackHttp &&
            (!attachedSessionsOnly || session.IsAttachedAtRuntime))
        {
            return BevToolsHttpMessageHandler.RecordAsync(session, session.Options, request, next, cancellationToken);
        }

        return next(request, cancellationToken);
    }
}
