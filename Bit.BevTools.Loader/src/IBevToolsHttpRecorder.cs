namespace Bit.BevTools;

/// <summary>
/// Where the loader's HTTP hooks report the app's sends, once BevTools has set one
/// (<see cref="BevToolsHooks.Http"/>).
/// </summary>
internal interface IBevToolsHttpRecorder
{
    /// <summary>
    /// Notes, on the request, the session of the flow that is sending it.
    /// </summary>
    void CaptureSession(HttpRequestMessage request);

    /// <summary>
    /// Sends the request through <paramref name="next"/>, recording it for the session it belongs to.
    /// </summary>
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> next, bool attachedSessionsOnly, CancellationToken cancellationToken);
}
