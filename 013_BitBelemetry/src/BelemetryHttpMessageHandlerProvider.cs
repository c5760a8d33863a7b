namespace Bit.Belemetry;

/// <summary>
/// Supplies the inner HTTP handler of the telemetry's own named client.
/// </summary>
public sealed class BelemetryHttpMessageHandlerProvider
{
    /// The injection point. This build provides no handler and throws on access.
    public HttpMessageHandler? Handler
    {
        // NoInlining keeps the throwing getter a separate call, so callers do not inline the
        // throw.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => throw new NotSupportedException("Linked away");
    }
}
