namespace Bit.Belemetry;

/// <summary>
/// Supplies the inner HTTP handler of the telemetry's own named client.
/// </summary>
public sealed class BelemetryHttpMessageHandlerProvider
{
    /// The injection point: the handler the exporters' HttpClient sends through, null for the default.
    public HttpMessageHandler? Handler { get; set; }
}
